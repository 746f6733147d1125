using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoTec
{
    /// <summary>
    /// The NewsGroupDirect signup and account page: a browser on its own profile folder, under a
    /// bar whose button leaves for Settings or the news login step through the close callback.
    /// </summary>
    internal sealed class NewsAccountView : DockPanel, IDisposable
    {
        internal static readonly DependencyProperty CanResumeSignupPageProperty = DependencyProperty.Register(
            nameof(CanResumeSignupPage), typeof(bool), typeof(NewsAccountView), new PropertyMetadata(false));

        private readonly string profile, signupUrl;
        private readonly Action close;
        private readonly WebView2 web = new WebView2();
        private readonly Button leave;
        private readonly TextBlock status = Ui.Label("", 13, "#965018");
        // The address waiting for the browser to be ready; landing marks a visit to the signup
        // link, and plans is the page that visit ended on, so later pages are the checkout;
        // resumed marks a visit whose signup page was already returned to once.
        private string address, plans;
        private bool landing, disposed, resumed;

        internal NewsAccountRoute Route { get; private set; }
        internal bool ReturnsToSettings => Route != NewsAccountRoute.SetupSignup;

        /// <summary>
        /// True once the user has left a signup page that is still open here, until the page is
        /// resumed or the signup handoff is finished; the pages that offer a way back bind to it.
        /// </summary>
        internal bool CanResumeSignupPage
        {
            get { return (bool)GetValue(CanResumeSignupPageProperty); }
            private set { SetValue(CanResumeSignupPageProperty, value); }
        }

        /// <summary>
        /// A signup has moved on from the plans page into the order, on this site or a payment
        /// page; it keeps the view alive and update checks away.
        /// </summary>
        internal bool HasCheckoutInProgress =>
            !disposed && Route != NewsAccountRoute.Member && plans != null && web.CoreWebView2 != null &&
            !string.Equals(web.CoreWebView2.Source, plans, StringComparison.Ordinal);

        internal NewsAccountView(string profile, string signupUrl, string url, Action close)
        {
            this.profile = profile; this.signupUrl = signupUrl; this.close = close;
            leave = Ui.Button("", "light");
            leave.HorizontalAlignment = HorizontalAlignment.Left;
            leave.Click += delegate
            {
                if (!resumed && Route != NewsAccountRoute.Member && plans != null) CanResumeSignupPage = true;
                close();
            };
            var bar = new StackPanel { Margin = new Thickness(18, 10, 18, 10) };
            bar.Children.Add(leave);
            status.Visibility = Visibility.Collapsed;
            Ui.Add(bar, status, 6);
            SetDock(bar, Dock.Top);
            Children.Add(bar);
            Children.Add(web);
            SetRoute(NewsAccountRoute.SetupSignup);
            Open(url);
            BrowserRuntime.WhenAttached(this, () => !disposed, Start);
        }

        private async void Start()
        {
            try
            {
                var environment = await BrowserRuntime.Environment(profile);
                if (disposed) return;
                await web.EnsureCoreWebView2Async(environment);
                if (disposed) return;
                var core = web.CoreWebView2;
                BrowserRuntime.Configure(core);
                core.NavigationCompleted += (s, e) => { if (landing) { landing = false; plans = core.Source; } };
                core.Navigate(address);
            }
            catch (Exception)
            {
                if (disposed) return;
                status.Text = "The NewsGroupDirect page could not open. Check the Microsoft WebView2 runtime.";
                status.Visibility = Visibility.Visible;
            }
        }

        // Shows url in the existing view, so the website session is kept.
        internal void Open(string url)
        {
            landing = url == signupUrl;
            if (landing) resumed = false;
            if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(url);
            else address = url;
        }

        internal void SetRoute(NewsAccountRoute route)
        {
            Route = route;
            if (route == NewsAccountRoute.Member) CanResumeSignupPage = false;
            var text = ReturnsToSettings ? "Back to Settings" : "Enter your NNTP login";
            ((TextBlock)((StackPanel)leave.Content).Children[0]).Text = text;
            AutomationProperties.SetName(leave, text);
        }

        /// <summary>
        /// Leaving for Settings keeps a running checkout: Settings then offers the way back to it.
        /// </summary>
        internal void RetainCheckoutForSettings()
        {
            if (!HasCheckoutInProgress) return;
            SetRoute(NewsAccountRoute.SettingsSignup);
            CanResumeSignupPage = true;
        }

        // True once per visit of the signup link when its page is still here to return to; the
        // caller then shows this view.
        internal bool ResumeSignupPage()
        {
            if (disposed || !CanResumeSignupPage) return false;
            CanResumeSignupPage = false; resumed = true;
            return true;
        }

        // The server login from the signup is saved, so no page offers the way back any more.
        internal void FinishSignupHandoff() => CanResumeSignupPage = false;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            CanResumeSignupPage = false;
            web.Dispose();
        }
    }
}
