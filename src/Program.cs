/*
 * Starts the desktop app as one instance per user SID in the current session. A named mutex picks
 * the primary process, which writes its process id into a 4-byte shared memory block and runs the
 * main window. Later launches read that id, allow it to take the foreground, signal a named
 * restore event and exit with 0. The primary waits on that event on the thread pool and posts a
 * restore to the UI dispatcher. Browser assemblies and loader files come from embedded resources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Reflection;

namespace AlnoTec
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        public static int Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            // Registered before any window is created, so a WebView2 assembly that normal probing
            // cannot find reaches the embedded copy.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveBrowserAssembly;
            // The SID makes the mutex, event and memory names distinct per user, and the "Local\"
            // prefix keeps them within the session.
            var user = WindowsIdentity.GetCurrent().User.Value;
            try
            {
                return RunSingleInstance("Local\\AlnoTec-" + user, RunDesktop);
            }
            catch (Exception ex)
            {
                MessageBox.Show("AlnoTec could not start.\n\n" +
                    ex.GetBaseException().Message, "AlnoTec",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns 0 when an update handoff blocks the launch or another process owns the mutex;
        /// otherwise it returns what primary returns.
        /// </summary>
        internal static int RunSingleInstance(string name,
            Func<EventWaitHandle, int> primary)
        {
            if (UpdateHandoff.BlocksOrdinaryLaunch(name)) return 0;

            using (var activate = new EventWaitHandle(false,
                EventResetMode.AutoReset, name + "-restore"))
            using (var appMutex = new Mutex(false, name))
            {
                bool owns;
                // A zero timeout never blocks. An abandoned mutex means the previous owner exited
                // without releasing it, so ownership passes to this thread.
                try { owns = appMutex.WaitOne(0); }
                catch (AbandonedMutexException) { owns = true; }

                var ownerName = name + "-owner";
                if (!owns)
                {
                    try
                    {
                        using (var existing = MemoryMappedFile.OpenExisting(
                            ownerName, MemoryMappedFileRights.Read))
                        using (var reader = existing.CreateViewAccessor(
                            0, 4, MemoryMappedFileAccess.Read))
                        {
                            // A zero here means the owner has created the block but not yet
                            // written its id, so no foreground permission is granted.
                            var processId = reader.ReadInt32(0);
                            if (processId > 0) AllowSetForegroundWindow(processId);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // The owner may be starting up; activation still succeeds.
                    }
                    // AutoReset wakes the single registered wait once for each Set.
                    activate.Set();
                    return 0;
                }

                try
                {
                    // Checked again now that this process holds the mutex.
                    if (UpdateHandoff.BlocksOrdinaryLaunch(name)) return 0;
                    using (var ownerMemory = MemoryMappedFile.CreateOrOpen(ownerName, 4))
                    using (var writer = ownerMemory.CreateViewAccessor(0, 4,
                        MemoryMappedFileAccess.ReadWrite))
                    using (var process = Process.GetCurrentProcess())
                    {
                        writer.Write(0, process.Id);
                        // The shared block stays mapped only while primary runs, so secondaries
                        // that find no mapping fall into the FileNotFoundException path.
                        return primary(activate);
                    }
                }
                finally { appMutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Passing false as the last argument keeps the wait registered, so every later launch
        /// triggers another restore.
        /// </summary>
        private static int RunDesktop(EventWaitHandle activate)
        {
            var app = new Application();
            var window = new MainWindow();
            NotifyOnFirstRender(window);
            var activation = ThreadPool.RegisterWaitForSingleObject(activate,
                (_, __) =>
                {
                    // Skips posting once shutdown has begun. BeginInvoke moves the restore onto
                    // the UI thread, because the callback runs on a pool thread.
                    if (!app.Dispatcher.HasShutdownStarted)
                        app.Dispatcher.BeginInvoke(new Action(window.RestoreFromShortcut));
                }, null, Timeout.Infinite, false);
            // Unregistering after Run returns stops restore callbacks against a closed window.
            try { return app.Run(window); }
            finally { activation.Unregister(null); }
        }

        /// <summary>
        /// Opens pending update release notes only after the app window has
        /// first rendered.
        /// </summary>
        internal static void NotifyOnFirstRender(Window window)
        {
            EventHandler rendered = null;
            rendered = delegate
            {
                // The handler removes itself, so later ContentRendered events do nothing.
                window.ContentRendered -= rendered;
                try
                {
                    UpdateHandoff.WindowReady(typeof(Program).Assembly,
                        Path.Combine(DataPath, "Updates"),
                        InstallProfile.TakeReleaseReceipt,
                        path => ReleaseNotesWindow.Open(window, path));
                }
                catch (Exception ex)
                {
                    // A failure is reported over the window and the app keeps running.
                    MessageBox.Show(window, "The update release notes could not be opened.\n\n" +
                        ex.Message, "AlnoTec");
                }
            };
            window.ContentRendered += rendered;
        }

        internal static string DataPath { get { return InstallProfile.Current; } }

        private static readonly object BrowserAssemblyLock = new object();
        /// <summary>
        /// Returns null for every other name, so other resolvers or the normal load failure still
        /// apply.
        /// </summary>
        private static Assembly ResolveBrowserAssembly(object sender, ResolveEventArgs e)
        {
            var request = new AssemblyName(e.Name);
            if (request.Name != "Microsoft.Web.WebView2.Core" &&
                request.Name != "Microsoft.Web.WebView2.Wpf") return null;

            // Never let the component select another DLL with a similar name.
            var expected = Array.Find(typeof(Program).Assembly.GetReferencedAssemblies(),
                a => a.Name == request.Name);
            // The full name, including version and public key token, must match this assembly's
            // own reference. Otherwise the request is refused.
            if (expected == null ||
                !string.Equals(expected.FullName, request.FullName,
                               StringComparison.OrdinalIgnoreCase)) return null;

            // The lock stops two threads from loading the same bytes twice, and an assembly
            // already in the domain is reused.
            lock (BrowserAssemblyLock)
            {
                var loaded = Array.Find(AppDomain.CurrentDomain.GetAssemblies(),
                    a => string.Equals(a.FullName, expected.FullName,
                        StringComparison.OrdinalIgnoreCase));
                return loaded ?? Assembly.Load(ReadResource(request.Name + ".dll"));
            }
        }

        /// <summary>
        /// Resources are named "AlnoTec.WebView." plus the file name. A missing one throws instead
        /// of returning null.
        /// </summary>
        internal static byte[] ReadResource(string name)
        {
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream(
                "AlnoTec.WebView." + name))
            using (var output = new MemoryStream())
            {
                if (stream == null)
                    throw new FileNotFoundException(
                        "A browser component is missing from this build.");
                stream.CopyTo(output);
                return output.ToArray();
            }
        }

        internal static string PrepareBrowser()
        {
            // Returns this versioned folder under the data path, creating it when absent.
            var folder = Path.Combine(DataPath, "BrowserSupport", "1.0.3719.77-x64");
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "WebView2Loader.dll", "LICENSE.txt", "NOTICE.txt" })
            {
                var bytes = ReadResource(name);
                var target = Path.Combine(folder, name);
                using (var sha = SHA256.Create())
                {
                    // A file whose SHA-256 matches the embedded bytes is left untouched and the
                    // loop moves on.
                    if (File.Exists(target))
                        using (var existing = File.OpenRead(target))
                            if (Convert.ToBase64String(sha.ComputeHash(existing)) ==
                                Convert.ToBase64String(sha.ComputeHash(bytes))) continue;
                }

                // Replace atomically so another local process can never observe
                // a truncated loader between the existence check and execution.
                var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // Bytes go to a uniquely named temporary file first, which then replaces or
                    // becomes the target. The finally block removes the temporary file if the
                    // replace or move left it behind.
                    File.WriteAllBytes(temporary, bytes);
                    if (File.Exists(target)) File.Replace(temporary, target, null);
                    else File.Move(temporary, target);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            return folder;
        }
    }
}
