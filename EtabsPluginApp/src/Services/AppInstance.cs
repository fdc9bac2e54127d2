using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// فقط یک پنجرهٔ برنامه باز می‌شود.
    ///
    /// مشکل: مدلِ ایتبس به OAPI (ProgID «local») وصل است که هر ایتبس در سشنِ خودش
    /// دارد. بنابراین اگر مدل از پنجرهٔ دوم باز می‌شد، ایتبس با خودش حرف نمی‌زد و
    /// می‌پرید توی سشن 1 که وصل نبود — گزارشِ «ایتبس در دسترس نیست» همینجا ته‌نشین
    /// می‌شد. برای کاربر هم عجیب بود: یک برنامه دو پنجره داشت.
    /// </summary>
    public static class AppInstance
    {
        /// <summary>
        /// This is held for the whole process life. Keeping it here is what makes IsPrimary true
        /// and stops the mutex from being released.
        /// </summary>
        static Mutex _mutex;

        /// <summary>تلاش برای اینکه نمایندهٔ نخست باشیم.</summary>
        public static bool TryBecomePrimary(int waitMs = 0)
        {
            try
            {
                bool owned;
                // The Local\ prefix scopes the mutex to the current session. Tag also scopes it to
                // this install folder and user.
                var m = new Mutex(true, @"Local\etabsplugin-" + Tag, out owned);
                if (owned)
                {
                    _mutex = m;
                    return true;
                }
                // پنجرهٔ قبلی می‌رود تا ایتبس را پس بدهد.
                if (waitMs > 0)
                {
                    try
                    {
                        // This waits up to waitMs for the previous instance to exit and release
                        // the mutex.
                        if (m.WaitOne(waitMs)) { _mutex = m; return true; }
                    }
                    catch (AbandonedMutexException)
                    {
                        // آن یکی بی‌آزادکردن بیرون رفته بود.
                        _mutex = m;
                        return true;
                    }
                }
                // This closes only this handle. The primary still holds the mutex.
                m.Dispose();
            }
            catch (Exception exc)
            {
                AppLog.Write("instance mutex: " + exc.Message);
            }
            return false;
        }

        /// <summary>مسیرِ فایلِ دوم‌بار را به نمایندهٔ اصلی می‌فرستد.</summary>
        public static bool SendToPrimary(string file)
        {
            // The value -1 lets any process, including the primary, bring its window to the
            // foreground.
            try { AllowSetForegroundWindow(-1); } catch { }

            var data = Encoding.UTF8.GetBytes(file);
            // نمایندهٔ قبلی ممکن است هنوز تجهیز می‌شود — چند بار تلاش می‌کنیم.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    {
                        client.Connect(500);
                        client.Write(data, 0, data.Length);
                        client.Flush();
                        return true;
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(250);
                }
            }
            return false;
        }

        /// <summary>گوشِ نمایندهٔ اصلی: فایلِ تازه را بازمی‌گرداند.</summary>
        public static void Listen(Action<string> onFile)
        {
            if (!IsPrimary) return;
            new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        // Only one client is served at a time. A fresh server is created for each
                        // connection.
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                        {
                            server.WaitForConnection();
                            var ms = new MemoryStream();
                            var buffer = new byte[4096];
                            int real;
                            // Reading runs until the sender closes. Appending stops once 64 KB are
                            // held, so the total can exceed that by up to one 4 KB buffer.
                            while ((real = server.Read(buffer, 0, buffer.Length)) > 0 && ms.Length < 64 * 1024)
                                ms.Write(buffer, 0, real);
                            var path = Encoding.UTF8.GetString(ms.ToArray()).Trim();
                            // onFile runs on this background thread, not on the UI thread.
                            if (path.Length > 0) onFile(path);
                        }
                    }
                    catch (Exception exc)
                    {
                        AppLog.Write("instance pipe: " + exc.Message);
                        // The pause keeps a pipe that keeps failing from spinning the loop.
                        Thread.Sleep(1000);
                    }
                }
            })
            { IsBackground = true, Name = "etabsplugin-open" }.Start();
        }

        // ───────── هویت ─────────

        /// <summary>نخستین آرگومانی که فایلِ واقعی است. با دو کاراکتری که جدا می‌کنند هم پیدا می‌شود.</summary>
        public static string FileArgument(string[] args)
        {
            if (args == null) return null;
            foreach (var raw in args)
            {
                try
                {
                    // Surrounding quotes are removed because shells may pass a quoted path. Only
                    // an existing .epp file is accepted.
                    var path = (raw ?? "").Trim().Trim('"');
                    if (path.EndsWith(".epp", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                        return Path.GetFullPath(path);
                }
                catch { }
            }
            return null;
        }

        static string Tag
        {
            get
            {
                // The hash gives the same name for the same install folder and user, in any case.
                // The first 8 bytes become 16 hex characters.
                using (var sha = SHA256.Create())
                {
                    var combo = AppPaths.InstallDir.ToLowerInvariant() + "|"
                        + Environment.UserName.ToLowerInvariant();
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combo));
                    return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        static string PipeName { get { return "etabsplugin-open-" + Tag; } }

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int processId);

        public static bool IsPrimary { get { return _mutex != null; } }
    }
}
