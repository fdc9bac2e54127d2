using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// فایلِ پروژهٔ برنامه به خودِ برنامه باز می‌شود.
    /// </summary>
    public static class FileAssociation
    {
        public const string ProgId = "etabsplugin.project";

        /// <summary>ثبتِ سطحِ کاربر — بدونِ دسترسیِ مدیر، و نصبِ تازه هم سراغش می‌رود.</summary>
        public static void EnsureRegistered()
        {
            bool changed = false;
            try
            {
                // Registration runs on every start. Moving the executable therefore rewrites the
                // command and icon on the next run.
                // A host with no entry assembly (a test runner) still names this program.
                var exe = (Assembly.GetEntryAssembly() ?? typeof(FileAssociation).Assembly).Location;
                // %1 is quoted so that paths with spaces reach the program as one argument.
                var open = "\"" + exe + "\" \"%1\"";
                var icon = "\"" + exe + "\",0";
                // Writing under the current user's Classes needs no administrator rights.
                changed |= Set(@"Software\Classes\.epp", null, ProgId);
                changed |= Set(@"Software\Classes\" + ProgId, null, "پروژهٔ etabsplugin");
                changed |= Set(@"Software\Classes\" + ProgId + @"\DefaultIcon", null, icon);
                changed |= Set(@"Software\Classes\" + ProgId + @"\shell\open\command", null, open);

                if (changed)
                {
                    // This sends the association-changed event so Explorer refreshes icons and
                    // open actions, but only when a value actually changed.
                    SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
                    AppLog.Write("file association registered: " + open);
                }
            }
            catch (Exception exc)
            {
                AppLog.Write("file association: " + exc.Message);
            }
        }

        /// <summary>
        /// This returns true only when a value was written. An equal existing value, compared by
        /// ordinal, is left alone.
        /// </summary>
        static bool Set(string path, string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(path))
            {
                if (key == null) return false;
                if (string.Equals(key.GetValue(name ?? "") as string, value, StringComparison.Ordinal))
                    return false;
                key.SetValue(name ?? "", value);
                return true;
            }
        }

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    }
}
