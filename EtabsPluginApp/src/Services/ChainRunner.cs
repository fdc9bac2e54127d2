/*
 * Formats an integer in invariant culture, then swaps each ASCII digit for the Persian digit of
 * the same value.
 */
using System.Globalization;
using System.Linq;

namespace EtabsPlugin.App.Services
{
    public static class ChainRunner
    {
        /// <summary>عدد با رقم‌های فارسی.</summary>
        public static string Num(int n)
        {
            // Only '0' to '9' are shifted, so a minus sign stays as-is: -205 becomes -۲۰۵.
            return new string(n.ToString(CultureInfo.InvariantCulture)
                .Select(c => c >= '0' && c <= '9' ? (char)('۰' + (c - '0')) : c).ToArray());
        }
    }
}
