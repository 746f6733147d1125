/*
 * Draws the connection-setup step and the Settings page, collects and checks NNTP logins, and
 * wires drag-to-reorder onto queue cards. The username box, password box and password caption are
 * built once as a draft and moved into each redrawn form, so typed values survive navigation. A
 * login check runs the verify delegate on a worker thread. ApplyJobFreeze is called before and
 * after it, so the active job is paused while the check runs, and leaving the page releases the
 * hold through viewToken. The NewsGroupDirect account view is created once and reused, and its
 * route decides where finishing leads; a Pro server editor is parked in checkoutServerDraft while
 * the signup page is shown. Queue dragging uses WPF DragDrop, with all feedback and drops passed
 * to RouteQueueDrag.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Authentication;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;

namespace AlnoTec;

internal partial class MainWindow : Window
{
    private void DrawSetupSection()
    {
        // Step 1 shows the news-server pane; every other step value shows the NZBGeek pane.
        bool news = step == 1;
        Header(news ? "Connect your news server" : "Open your NZBGeek account",
            news ? "Your news server supplies the files behind each NZB you download."
                 : "Browse NZBGeek and click a release’s NZB download link to add it to AlnoTec.");
        // The info card is placed in column 0 and the form card in column 2, with column 1 as the
        // gap.
        var two = Ui.Columns(-0.88, 16, -1.12);
        var about = new StackPanel();
        var art = new ProviderArt(!news);
        Ui.Add(about, art, 0);
        Ui.Add(about, Ui.Label(news ? "NewsGroupDirect" : "New to NZBGeek?", 23, "#232A25", true), 15);
        Ui.Add(about, Ui.Label(news ? NewsPlanRecommendation : "Create your account inside AlnoTec so you can browse here after signup.", 13, "#546259", false), 6);
        var signup = Ui.Button(news ? "View plans & sign up" : "Create NZBGeek account", "light", "arrow");
        signup.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        signup.Click += (_, _) =>
        {
            // News signups use the embedded account view with its default SetupSignup route;
            // NZBGeek links go through OpenGeekSite instead.
            if (news) OpenNewsAccount(Providers.NewsSignupUrl);
            else OpenGeekSite(Providers.GeekSignupUrl);
        };
        Ui.Add(about, signup, 15);
        Ui.Place(two, Ui.Card(about, "#EFF1E9", "#D7DCCF", 16, 10), 0);
        var form = new StackPanel();
        if (news)
        {
            // Credentials are checked with Providers.TestNews and only persisted through
            // SettingsStore.Save after that check succeeds.
            DrawNewsCredentials(form, Providers.TestNews, SettingsStore.Save);
        }
        else
        {
            Ui.Add(form, Ui.Label("Already have an account?", 21, "#232A25", true), 0);
            Ui.Add(form, Ui.Label("Sign in on the NZBGeek website inside AlnoTec. The app reuses that website session when you come back.", 14, "#546259", false), 8);
            var open = Ui.Button("Open NZBGeek", "primary", "arrow");
            open.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            open.Click += (_, _) => OpenGeekSite(Providers.GeekAccountUrl);
            Ui.Add(form, open, 17);
        }
        Ui.Place(two, Ui.Card(form, "#FFFFFF", "#D7DCD3", 21, 10), 2);
        Ui.Add(body, two, 24);
        // The encryption note appears only under the news form, below both cards.
        if (news)
        {
            var panel = new DockPanel();
            var shield = Ui.Icon("lock", 15, "#546259");
            shield.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(shield, System.Windows.Controls.Dock.Left);
            panel.Children.Add(shield);
            panel.Children.Add(Ui.Label("Credentials are encrypted for your Windows account.", 12, "#546259", false));
            Ui.Add(body, panel, 16);
        }
    }

    /// <summary>
    /// The view is created on first use with a browser profile folder under Program.DataPath, and
    /// later calls reuse it with Open(url). The callback the view invokes goes back to Settings
    /// when ReturnsToSettings is set; otherwise it returns to setup step 1 with the username field
    /// focused and editing marked.
    /// </summary>
    private void OpenNewsAccount(string url, NewsAccountRoute route = NewsAccountRoute.SetupSignup)
    {
        if (newsAccountView is null)
        {
            newsAccountView = new NewsAccountView(System.IO.Path.Combine(Program.DataPath, "NewsGroupDirectProfile"), Providers.NewsSignupUrl, url, () =>
            {
                if (newsAccountView!.ReturnsToSettings) Navigate("Settings");
                else { step = 1; focusNewsUser = editingNewsCredentials = true; Navigate("Connection setup"); }
            });
        }
        else newsAccountView.Open(url);
        // The route is set on every call, so a reused view always follows the latest caller.
        newsAccountView.SetRoute(route);
        // This must run before Navigate, because PreserveProServerDraft only parks the editor
        // while page is still "Settings".
        if (route == NewsAccountRoute.SettingsSignup) PreserveProServerDraft();
        Navigate(NewsAccountPage);
    }

    private void DrawNewsCredentials(StackPanel form, Action<string, string, CancellationToken> verify, Action<AppSettings> save)
    {
        Ui.Add(form, Ui.Label("NNTP server credentials", 21, "#232A25", true), 0);
        Ui.Add(form, Ui.Label("Find your login after signup", 14, "#232A25", true), 12);
        Ui.Add(form, Ui.Label("Under Login Information on the confirmation page, the first line is for your website account. Use the next line for AlnoTec.", 13, "#546259", false), 6);
        Ui.Add(form, Ui.Label("Paste the NNTP (newsserver) username into NNTP username and the initial NNTP password into NNTP password. Your NewsGroupDirect welcome email also contains these details.", 13, "#546259", false), 6);
        Ui.Add(form, Ui.Label("Choose Connect & continue to test and save your server login.", 13, "#546259", false), 6);
        // The draft controls are built once and then reused by every redraw of this form.
        if (draftNewsUser is null) CreateNewsCredentialDraft();
        var signupPage = newsAccountView;
        // The return button is added only when the signup page can be resumed right now. Its
        // visibility is then bound to the view's property, so it hides itself once resuming is no
        // longer possible.
        if (signupPage is not null && signupPage.CanResumeSignupPage)
        {
            var back = Ui.Button("Return to signup page", "light");
            back.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            back.SetBinding(VisibilityProperty, new Binding { Source = signupPage, Path = new PropertyPath(NewsAccountView.CanResumeSignupPageProperty), Converter = new BooleanToVisibilityConverter() });
            back.Click += (_, _) => Navigate(NewsAccountPage);
            Ui.Add(form, back, 8);
        }
        var user = draftNewsUser!;
        var secret = draftNewsPassword!;
        // A WPF element can have only one parent. The retained controls may still sit in the
        // previous form, so each one is detached before it is added here.
        if (user.Parent is Panel formerUserParent) formerUserParent.Children.Remove(user);
        if (secret.Parent is Panel formerSecretParent) formerSecretParent.Children.Remove(secret);
        if (draftPasswordLabel!.Parent is Panel formerLabelParent) formerLabelParent.Children.Remove(draftPasswordLabel);
        // The handler from an earlier draw is removed, so one Enter press does not also run a
        // stale connect bound to the old form.
        if (submitNewsKey is not null) secret.KeyDown -= submitNewsKey;
        // Restoring a retained draft must also unlock retained editing controls.
        user.IsEnabled = secret.IsEnabled = true;
        Ui.Add(form, Ui.Label("NNTP username", 13, "#232A25", true), 12);
        Ui.Field(user, "NNTP username"); Ui.Add(form, user, 5);
        Ui.Add(form, draftPasswordLabel!, 12); Ui.Field(secret, "NNTP password"); Ui.Add(form, secret, 5);
        var server = Ui.Label("news.newsgroupdirect.com · 563 / SSL/TLS", 11, "#546259", false); server.FontFamily = Ui.Mono; Ui.Add(form, server, 10);
        var status = Ui.Label("", 12, "#965018", false); status.Visibility = Visibility.Collapsed; Ui.Add(form, status, 10);
        var success = ConnectionSuccessHeading(); Ui.Add(form, success, 10);
        var next = Ui.Button("Connect & continue", "primary", "arrow"); next.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // The screen id and token are captured here so continuations after an await can tell
        // whether the user has navigated away.
        var current = screenId; var token = viewToken.Token;
        async Task connect()
        {
            next.IsEnabled = false; status.Visibility = success.Visibility = Visibility.Collapsed;
            // This call takes the queue hold. The matching call in finally releases it.
            ApplyJobFreeze();
            try
            {
                var name = user.Text.Trim();
                var password = PasswordSource.SubmittedValue(secret, settings.NewsPassword);
                // An empty field is reported through the general catch, which shows this message
                // in the status line.
                if (name.Length == 0 || password.Length == 0) throw new Exception("Enter your NNTP username and password, then try again.");
                // verify blocks, so it runs on the thread pool. The token lets navigation cancel
                // both the task and the check.
                await Task.Run(() => verify(name, password, token), token);
                // After navigating away nothing is saved; the finally block still runs.
                if (current != screenId) return;
                // The change is made on a copy, so settings stays unchanged if save throws.
                var saved = settings.Copy(); saved.NewsUsername = name; saved.NewsPassword = password;
                save(saved); settings = saved; editingNewsCredentials = false; status.Visibility = Visibility.Collapsed;
                // This branch runs on Pro, or when the view returns to Settings, and only when a
                // view exists that cannot resume signup. With no view at all, control takes the
                // else branch.
                if ((Edition.IsPro || newsAccountView?.ReturnsToSettings == true) && newsAccountView is { CanResumeSignupPage: false })
                {
                    success.Visibility = Visibility.Collapsed;
                    Navigate("Settings");
                }
                else
                {
                    // SUCCESS stays visible for one second. Then the signup page is resumed if it
                    // can be; otherwise setup moves to the next step.
                    success.Visibility = Visibility.Visible;
                    await Task.Delay(1000, token);
                    if (current != screenId) return;
                    if (newsAccountView?.ResumeSignupPage() == true) { Navigate(NewsAccountPage); return; }
                    step++; Navigate("Connection setup");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { success.Visibility = Visibility.Collapsed; ShowStatus(status, ConnectionError(ex), "#965018"); }
            finally
            {
                // When the page has gone, its controls are left alone, except that Settings is
                // redrawn if it is the current page.
                if (token.IsCancellationRequested || current != screenId)
                {
                    if (page == "Settings") Navigate("Settings");
                }
                else
                {
                    // The button stays disabled while a news form on another page still holds the
                    // queue. When it is enabled, the second ApplyJobFreeze finds jobFreezeHost
                    // equal to body and releases the hold.
                    next.IsEnabled = newsFormBusyHost is null;
                    if (next.IsEnabled) ApplyJobFreeze();
                }
            }
        }
        next.Click += async (_, _) => await connect();
        // The handler is kept in a field so the next draw can unhook it from the reused password
        // box.
        submitNewsKey = async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await connect(); } };
        secret.KeyDown += submitNewsKey;
        Ui.Add(form, next, 16);
        if (focusNewsUser)
        {
            focusNewsUser = false;
            // Focus waits until Loaded priority so the box is in the live tree. The caret is then
            // placed after the existing text.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                user.Focus();
                user.CaretIndex = user.Text.Length;
            }));
        }
    }

    /// <summary>
    /// Three flags track the password box. usingSaved means it holds the stored password,
    /// passwordEdited means the user has typed in it, and applyingSaved marks changes made by code.
    /// </summary>
    private void CreateNewsCredentialDraft()
    {
        var user = draftNewsUser = new TextBox { Text = settings.NewsUsername ?? "" };
        var secret = draftNewsPassword = new PasswordBox();
        bool usingSaved = settings.IsNewsConfigured;
        var caption = draftPasswordLabel = Ui.Label(usingSaved ? "NNTP password (saved)" : "NNTP password", 13, "#232A25", true);
        if (usingSaved) secret.Password = settings.NewsPassword;
        bool passwordEdited = false;
        bool applyingSaved = false;
        // For example, if the saved user is "user1", typing "user12" clears the password and drops
        // "(saved)" from the caption. Going back to "user1" refills the stored password. After the
        // user edits the password, username changes no longer touch it.
        user.TextChanged += (_, _) =>
        {
            if (page == "Connection setup" && step == 1) editingNewsCredentials = true;
            bool matchesSaved = settings.IsNewsConfigured && string.Equals(user.Text.Trim(), settings.NewsUsername, StringComparison.Ordinal);
            // Nothing changes when the password was edited or the match state is unchanged.
            if (passwordEdited || usingSaved == matchesSaved) return;
            usingSaved = matchesSaved;
            applyingSaved = true;
            try
            {
                if (usingSaved) secret.Password = settings.NewsPassword;
                else secret.Clear();
            }
            finally { applyingSaved = false; }
            caption.Text = usingSaved ? "NNTP password (saved)" : "NNTP password";
        };
        secret.PasswordChanged += (_, _) =>
        {
            // Programmatic fills set applyingSaved, so they are not counted as user edits.
            if (applyingSaved) return;
            passwordEdited = true;
            usingSaved = false;
            caption.Text = "NNTP password";
            if (page == "Connection setup" && step == 1) editingNewsCredentials = true;
        };
    }

    /// <summary>
    /// The heading starts collapsed; callers make it visible after a successful check.
    /// </summary>
    internal static TextBlock ConnectionSuccessHeading()
    {
        var heading = Ui.Label("SUCCESS", 42, "#16713C", false);
        heading.FontWeight = FontWeights.Bold; heading.Visibility = Visibility.Collapsed; return heading;
    }

    private static string ConnectionError(Exception ex)
    {
        // A TLS handshake failure gets a clock hint. Socket failures found anywhere in the inner
        // exception chain report their error code. Everything else shows the exception message.
        if (ex is AuthenticationException) return "The secure connection could not be established. Check your Windows date and time, then try again.";
        if (ex.GetBaseException() is SocketException net) return "Could not reach the server. Check your connection and try again. (" + net.SocketErrorCode + ")";
        return ex.Message;
    }

    private static void ShowStatus(TextBlock status, string text, string color)
    {
        status.Text = text;
        status.Foreground = Ui.Brush(color);
        status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The page body whose news login check holds the download queue; null while none does.
    /// </summary>
    private StackPanel jobFreezeHost;

    /// <summary>
    /// A news form on another page that still holds the queue. Leaving a page ends its hold, so
    /// a check on the page shown finds none.
    /// </summary>
    private StackPanel newsFormBusyHost => jobFreezeHost != body ? jobFreezeHost : null;

    /// <summary>
    /// Called as a news login check starts and again as it ends. In between, the running download
    /// yields with its checkpoint and no job starts, so the check gets a free connection to the
    /// news server; leaving the page ends the hold too, since that check never reports back.
    /// </summary>
    private void ApplyJobFreeze()
    {
        // The method toggles. A second call from the same page releases the hold instead of taking
        // it again.
        if (jobFreezeHost == body) { ReleaseJobFreeze(); return; }
        jobFreezeHost = body;
        // Cancelling viewToken on navigation also releases the hold, because an abandoned check
        // never makes its second call.
        viewToken.Token.Register(ReleaseJobFreeze);
        PauseActiveJob("Paused while the news server login is checked.");
    }

    private void ReleaseJobFreeze()
    {
        jobFreezeHost = null;
        // StartQueue is posted to the dispatcher rather than called inline, so it runs on the UI
        // thread even when cancellation triggered this.
        Dispatcher.BeginInvoke(new Action(StartQueue));
    }

    private AppSettings CopySettings() => settings.Copy();

    // MARK: Settings
    private void DrawSettings()
    {
        Ui.Add(body, Ui.Label("Settings", 34, "#232A25", true), 0);
        // Pro shows the editable server list and the NewsGroupDirect buttons. Other editions show
        // the single-server test card.
        if (Edition.IsPro)
        {
            DrawProServers();
            Ui.Add(body, Ui.Label(NewsPlanRecommendation, 13, "#546259", false), 14);
            var serviceActions = new WrapPanel();
            var plans = Ui.Button("View NewsGroupDirect plans", "light", "arrow");
            plans.Margin = new Thickness(0, 0, 8, 4);
            // The SettingsSignup route parks the server editor so it can be restored after
            // checkout.
            plans.Click += (_, _) => OpenNewsAccount(Providers.NewsSignupUrl, NewsAccountRoute.SettingsSignup);
            serviceActions.Children.Add(plans);
            var account = Ui.Button("Manage NewsGroupDirect.com account", "light", "arrow");
            account.Click += (_, _) => OpenNewsAccount(Providers.NewsMemberUrl, NewsAccountRoute.Member);
            serviceActions.Children.Add(account);
            Ui.Add(body, serviceActions, 10);
        }
        else
        {
            DrawServerTest(Providers.TestNews);
        }

        var folder = new StackPanel();
        Ui.Add(folder, Ui.Label("Download folder", 19, "#232A25", true), 0);
        var path = Ui.Label(settings.DownloadFolder, 14, "#546259", false);
        Ui.Add(folder, path, 7);
        var choose = Ui.Button("Choose folder", "light", "folder");
        choose.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        choose.Click += (_, _) =>
        {
            // If the dialog is cancelled, settings and the label are left unchanged.
            using var dialog = new Forms.FolderBrowserDialog
            {
                Description = "Choose a folder for AlnoTec downloads",
                SelectedPath = settings.DownloadFolder,
            };
            if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
            // A failed save shows an alert. settings and the shown path only change after the save
            // succeeds.
            try
            {
                var copy = CopySettings();
                copy.DownloadFolder = dialog.SelectedPath;
                SettingsStore.Save(copy);
                settings = copy;
                path.Text = copy.DownloadFolder;
            }
            catch (Exception ex) { Alert(ex.Message); }
        };
        Ui.Add(folder, choose, 12);
        Ui.Add(body, Ui.Card(folder, "#FFFFFF", "#D7DCD3", 20, 10), 10);
        // Only non-Pro editions show the upgrade section.
        if (!Edition.IsPro) DrawProUpgradeSettings();
        DrawVlcSettings();
        DrawLegalSettings();
        Ui.Add(body, Ui.Label("AlnoTec " + UpdateService.CurrentVersion, 13, "#546259", false), 12);
    }

    private void DrawServerTest(Action<string, string, CancellationToken> verify)
    {
        var card = new StackPanel();
        var two = Ui.Columns(-1, 12, 0);
        var about = new StackPanel();
        Ui.Add(about, Ui.Label("NewsGroupDirect", 19, "#232A25", true), 0);
        Ui.Add(about, Ui.Label(settings.IsNewsConfigured ? "news.newsgroupdirect.com · SSL/TLS 563 · Up to 100 connections" : "Connect your newsreader account to test the server.", 13, "#546259", false), 4);
        var configure = Ui.Button("Configure", "light");
        // Configure reopens setup at the news-server step.
        configure.Click += (_, _) => { step = 1; Navigate("Connection setup"); };
        Ui.Place(two, about, 0);
        Ui.Place(two, configure, 2);
        Ui.Add(card, two, 0);
        var test = Ui.Button("Test server connection", "light", "link");
        // The test needs saved credentials, so it is disabled until the news login is configured.
        test.IsEnabled = settings.IsNewsConfigured;
        test.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var success = ConnectionSuccessHeading();
        var status = Ui.Label("", 13, "#546259", false); status.Visibility = Visibility.Collapsed;
        var token = viewToken.Token;
        test.Click += async (_, _) =>
        {
            test.IsEnabled = false; success.Visibility = status.Visibility = Visibility.Collapsed;
            ApplyJobFreeze();
            // The check uses the saved credentials rather than any draft text.
            try { await Task.Run(() => verify(settings.NewsUsername!.Trim(), settings.NewsPassword!, token), token); success.Visibility = Visibility.Visible; ShowStatus(status, "Connected successfully.", "#16713C"); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { ShowStatus(status, ConnectionError(ex), "#965018"); }
            finally
            {
                // After navigating away the controls are gone, and the token registration has
                // already released the hold.
                if (!token.IsCancellationRequested)
                {
                    // The hold is released only when no news form on another page holds the queue.
                    test.IsEnabled = settings.IsNewsConfigured && newsFormBusyHost is null;
                    if (newsFormBusyHost is null) ApplyJobFreeze();
                }
            }
        };
        Ui.Add(card, test, 12);
        Ui.Add(card, success, 10);
        Ui.Add(card, status, 6);
        var manage = Ui.Button("Manage NewsGroupDirect.com account", "light", "arrow");
        manage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        manage.Click += (_, _) => OpenNewsAccount(Providers.NewsMemberUrl, NewsAccountRoute.Member);
        Ui.Add(card, manage, 16);
        Ui.Add(card, Ui.Label("Sign in with your signup email to manage billing. Choose Save if the browser offers to remember your password. To reset it, choose “Forgot password?” and check your email.", 12, "#546259", false), 5);
        Ui.Add(body, Ui.Card(card, "#FFFFFF", "#D7DCD3", 18, 10), 18);
    }

    private void Alert(string text) =>
        System.Windows.MessageBox.Show(this, text, "AlnoTec", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);

    private void OpenWeb(string url)
    {
        try
        {
            // Only absolute https URLs are opened through the shell; any other value is ignored
            // without a message.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { Alert(ex.Message); }
    }

    private void OpenDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path)) { Alert("This folder is no longer available."); return; }
            // For example, "C:\Downloads\" is passed as "\"C:\Downloads\"". Trimming keeps a
            // trailing backslash from sitting right before the closing quote.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + System.IO.Path.GetFullPath(path).TrimEnd('\\') + "\"")
            {
                UseShellExecute = false,
            });
        }
        catch (Exception ex) { Alert(ex.Message); }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. So this is true when the Settings editor has unsaved
    /// changes, or when a parked checkout draft has them on any page.
    /// </summary>
    private bool ProServerEditInProgress => page == "Settings" && serverPanel?.IsDirty == true || checkoutServerDraft?.IsDirty == true;

    private void PreserveProServerDraft()
    {
        if (page == "Settings" && serverPanel is not null)
        {
            // The panel is detached from its card so a later DrawProServers can place it in a new
            // card.
            if (serverPanel.Parent is Border border) border.Child = null;
            checkoutServerDraft = serverPanel;
        }
    }

    private void DrawProServers()
    {
        // A parked draft is taken back and its slot cleared, so a draft is restored at most once.
        serverPanel = checkoutServerDraft; checkoutServerDraft = null;
        if (serverPanel is null)
        {
            // The ReturnToCheckout handler is attached only when the panel is built, so a restored
            // draft keeps its single handler.
            serverPanel = CreateProServerPanel();
            serverPanel.ReturnToCheckout.Click += (_, _) =>
            {
                if (newsAccountView?.Route == NewsAccountRoute.SettingsSignup && newsAccountView.ResumeSignupPage())
                {
                    PreserveProServerDraft();
                    Navigate(NewsAccountPage);
                }
            };
        }
        // The panel gets the current page's token on every draw.
        serverPanel.ViewToken = viewToken.Token;
        var back = serverPanel.ReturnToCheckout;
        // The return button is bound to the view only during a Settings signup that can still
        // resume; otherwise it is hidden.
        if (newsAccountView?.Route == NewsAccountRoute.SettingsSignup && newsAccountView.CanResumeSignupPage)
        {
            back.SetBinding(VisibilityProperty, new Binding { Source = newsAccountView, Path = new PropertyPath(NewsAccountView.CanResumeSignupPageProperty), Converter = new BooleanToVisibilityConverter() });
            serverPanel.SuggestSignupHost();
        }
        else back.Visibility = Visibility.Collapsed;
        Ui.Add(body, Ui.Card(serverPanel, "#FFFFFF", "#D7DCD3", 20, 10), 14);
    }

    /// <summary>
    /// The save callback replaces the server list on a copy and saves it before adopting it. During
    /// a pending Settings signup it finishes the handoff and disposes the view unless checkout is
    /// still running. It then redraws the rail and restarts the queue.
    /// </summary>
    private ProServerPanel CreateProServerPanel() => new(settings.Servers, servers =>
    {
        var copy = CopySettings(); copy.Servers.Clear(); copy.Servers.AddRange(servers);
        SettingsStore.Save(copy); settings = copy;
        if (newsAccountView?.Route == NewsAccountRoute.SettingsSignup && newsAccountView.CanResumeSignupPage)
        {
            newsAccountView.FinishSignupHandoff();
            if (!newsAccountView.HasCheckoutInProgress) { newsAccountView.Dispose(); newsAccountView = null; }
            serverPanel!.ReturnToCheckout.Visibility = Visibility.Collapsed;
        }
        DrawRail(); StartQueue();
    }, CheckSetupNntpConnection, viewToken.Token);

    /// <summary>
    /// The walk starts with the item itself. It follows visual parents for Visual elements and
    /// logical parents otherwise, so content elements such as text runs still reach their
    /// container.
    /// </summary>
    private static T? QueueAncestor<T>(DependencyObject? item) where T : DependencyObject
    {
        while (item is not null)
        {
            if (item is T match) return match;
            item = item is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item);
        }
        return null;
    }

    private void WireQueueDragging(Border card, Job job)
    {
        // With no other reorderable job there is nowhere to move this one, so no handle is added.
        if (!queue.Jobs.Any(other => other != job && CanReorderJob(other))) return;

        // Place a frameless handle beside the row.
        var badged = new Grid();
        // The grip goes in column 0 and the original row content in column 2.
        var two = Ui.Columns(11, 9, -1);
        var row = card.Child;
        // The row is detached from the card before it is placed in the new grid.
        card.Child = null;
        var grip = new Canvas
        {
            Width = 11,
            Height = 19,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Drag to change queue order",
            Background = System.Windows.Media.Brushes.Transparent
        };
        // There are six 3px dots in two columns and three rows. Left is 1 + (n % 2) * 6, giving 1
        // or 7, and top is 2 + (n / 2) * 6, giving 2, 8 or 14, which fits the 11×19 canvas.
        for (int n = 0; n < 6; n++)
        {
            var dot = new Ellipse { Width = 3, Height = 3, Fill = Ui.Brush("#758378") };
            Canvas.SetLeft(dot, 1 + n % 2 * 6);
            Canvas.SetTop(dot, 2 + n / 2 * 6);
            grip.Children.Add(dot);
        }
        Ui.Place(two, grip, 0);
        Ui.Place(two, row, 2);
        badged.Children.Add(two);
        // The insertion line shares the row's grid cell. It ignores hit testing so it never takes
        // a drop meant for the card.
        var marker = new Border
        {
            Height = 3,
            Background = Ui.Brush("#AE641D"),
            CornerRadius = new CornerRadius(1.5),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        AutomationProperties.SetName(marker, "Queue insertion line");
        AutomationProperties.SetName(grip, "Drag to reorder · " + job.Title);
        AutomationProperties.SetName(card, "Queue item · " + job.Title);
        AutomationProperties.SetHelpText(card, "Drag to move this download, or use the move buttons.");
        badged.Children.Add(marker);
        card.Child = badged;

        // Use WPF drag/drop; presses on buttons keep their own activation.
        card.AllowDrop = true;
        card.Cursor = System.Windows.Input.Cursors.SizeAll;
        // AllowDrop on body marks that the list-level handlers are already attached. Drops in gaps
        // between cards go through GapTarget.
        if (!body.AllowDrop)
        {
            var list = body;
            list.AllowDrop = true;
            list.DragOver += (_, e) => RouteQueueDrag(GapTarget(list, e), e, false);
            list.Drop += (_, e) => RouteQueueDrag(GapTarget(list, e), e, true);
            list.DragLeave += (_, _) => { ClearQueueMarker(); StopQueueScroll(); };
        }
        var target = new QueueRowTarget { Job = job, Card = card, Marker = marker }; card.Tag = target;
        Point? pressed = null;
        // A press is recorded only for a reorderable job and not on a button, so buttons keep
        // their clicks. The mouse is captured to follow the drag.
        card.PreviewMouseLeftButtonDown += (sender, e) => { if (CanReorderJob(job) && QueueAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is null) { pressed = e.GetPosition(card); card.CaptureMouse(); } };
        card.PreviewMouseLeftButtonUp += (_, _) => { pressed = null; if (card.IsMouseCaptured) card.ReleaseMouseCapture(); };
        card.LostMouseCapture += (_, _) => pressed = null;
        card.PreviewMouseMove += (sender, e) =>
        {
            // Moves are ignored without a recorded press, once the button is up, or while another
            // drag is running.
            if (pressed is null || e.LeftButton != MouseButtonState.Pressed || queueDragSource is not null) return;
            var movement = e.GetPosition(card) - pressed.Value;
            // Movement under the system drag threshold on both axes is still treated as a click.
            if (Math.Abs(movement.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(movement.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Capture is released before DoDragDrop, which runs its own mouse loop.
            pressed = null; if (card.IsMouseCaptured) card.ReleaseMouseCapture();
            // The job is checked again because it may have finished or left the queue since the
            // press.
            if (!CanReorderJob(job) || !queue.Jobs.Contains(job)) return;
            queueDragSource = job; card.Opacity = 0.62;
            try
            {
                var data = new DataObject();
                // The data carries only the format marker; the dragged job is read from
                // queueDragSource.
                data.SetData(queueDragFormat, "", false);
                DragDrop.DoDragDrop(card, data, System.Windows.DragDropEffects.Move);
            }
            finally
            {
                // DoDragDrop returns only when the drag ends, so this cleanup runs after every
                // drop or cancel.
                ClearQueueMarker(); StopQueueScroll();
                queueDragSource = null; card.Opacity = 1;
            }
            e.Handled = true;
        };
        void feedback(object? _, System.Windows.DragEventArgs e) => RouteQueueDrag(target, e, false);
        card.PreviewDragEnter += feedback;
        card.PreviewDragOver += feedback;
        // The marker is cleared only if it belongs to this card, so leaving one card does not
        // erase another card's line.
        card.PreviewDragLeave += (_, _) => { if (ReferenceEquals(queueDropMarker, marker)) ClearQueueMarker(); };
        // Drops on a card commit through the same routing that gives hover feedback.
        card.PreviewDrop += (_, e) => RouteQueueDrag(target, e, true);
    }

}
