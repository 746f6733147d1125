using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace AlnoTec
{
    // Where every embedded browser gets its WebView2 environment and common settings.
    internal static class BrowserRuntime
    {
        private static Task loader;

        /// <summary>
        /// An environment on userDataFolder. The first call writes the embedded loader to its
        /// versioned folder and points WebView2 at it; a failed attempt is retried on the next call.
        /// </summary>
        internal static async Task<CoreWebView2Environment> Environment(string userDataFolder)
        {
            if (loader == null || loader.IsFaulted) loader = PrepareLoader();
            await loader;
            return await CoreWebView2Environment.CreateAsync(null, userDataFolder);
        }

        private static async Task PrepareLoader()
        {
            var folder = await Task.Run(() => Program.PrepareBrowser());
            CoreWebView2Environment.SetLoaderDllFolderPath(folder);
        }

        /// <summary>
        /// Runs open once host is in a window, since a browser needs a window handle, and only while
        /// wanted still says yes.
        /// </summary>
        internal static void WhenAttached(FrameworkElement host, Func<bool> wanted, Action open)
        {
            if (host.IsLoaded) { if (wanted()) open(); return; }
            RoutedEventHandler loaded = null;
            loaded = delegate
            {
                host.Loaded -= loaded;
                if (wanted()) open();
            };
            host.Loaded += loaded;
        }

        // Settings every embedded page shares: no developer tools and no bridge into the app.
        internal static void Configure(CoreWebView2 core)
        {
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
        }
    }
}
