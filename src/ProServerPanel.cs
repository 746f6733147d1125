/*
 * Builds an editor for up to three news servers, each a collapsible row of fields, and keeps it in
 * step with the last saved list. Field edits in a row pass through Edited to the panel's Changed,
 * which marks the panel dirty and enables discard. Render rebuilds the visible list and renumbers
 * the rows after any add, remove or discard. Saving reads every row into a NewsServer and passes
 * the list to the save callback; only if that returns does the list become the stored baseline
 * that discard restores. Each row's test button awaits the shared test delegate, and a per-row
 * revision counter together with the view token drops results that arrive after the row was edited
 * or the view was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;

namespace AlnoTec
{
    // Multi-row news server editor.
    internal sealed class ProServerPanel : StackPanel
    {
        /// <summary>
        /// Shared by every row and awaited by each row's test button; an exception it throws is
        /// shown under that row.
        /// </summary>
        private readonly Func<NewsServer, Task> test;
        /// <summary>
        /// Baseline for discard and for SuggestSignupHost, replaced only after the save callback
        /// returns without throwing.
        /// </summary>
        private List<NewsServer> stored;
        /// <summary>
        /// Each test reads this when its button is clicked, so assigning a new token affects only
        /// tests started afterwards.
        /// </summary>
        internal CancellationToken ViewToken { get; set; }
        internal bool IsDirty { get; private set; }

        /// <summary>
        /// List order is both display order and the order of the list handed to save; the add
        /// handler caps it at three.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private readonly StackPanel entries = new StackPanel();
        private readonly Button add = Ui.Button("Add server", "light");
        private readonly Button discard = Ui.Button("Discard changes", "light");
        private readonly TextBlock status = Ui.Label("", 13, "#546259");
        internal readonly Button ReturnToCheckout = Ui.Button("Return to checkout", "light", "arrow");

        internal ProServerPanel(IEnumerable<NewsServer> servers, Action<List<NewsServer>> save, Func<NewsServer, Task> test, CancellationToken token)
        {
            this.test = test;
            ViewToken = token;
            var heading = Ui.Columns(-1, 8, 0);
            Ui.Place(heading, Ui.Label("News servers", 19, "#232A25", true), 0);
            ReturnToCheckout.Visibility = Visibility.Collapsed;
            ReturnToCheckout.ToolTip = "Return to the open NewsGroupDirect page to copy your other NNTP credential.";
            Ui.Place(heading, ReturnToCheckout, 2);
            Ui.Add(this, heading, 0);
            Ui.Add(this, Ui.Label("Add up to three servers. Servers with the same priority share the download. Two priority 1 servers set to 100 connections each can use up to 200 connections together.", 13, "#546259"), 6);
            Ui.Add(this, Ui.Label("Priority 1 goes first. Priority 2 only fetches parts that priority 1 servers couldn’t supply. Priority 3 fills any gaps left by both.", 13, "#546259"), 4);
            Ui.Add(this, entries, 6);

            // ToList takes a private list, so later reads do not enumerate the caller's sequence
            // again.
            stored = servers.ToList();
            foreach (var s in stored) rows.Add(new Row(this, s));
            // The panel starts with at least one row, because the next line expands rows[0].
            if (rows.Count == 0) rows.Add(new Row(this));
            rows[0].Panel.IsExpanded = true;

            var buttons = new WrapPanel();
            // The count check repeats Render's disabling of the button; the new row opens
            // expanded, and Render then numbers it.
            add.Click += (s, e) => { if (rows.Count < 3) { var extra = new Row(this); rows.Add(extra); extra.Panel.IsExpanded = true; Changed(); Render(); } };
            buttons.Children.Add(add);
            var saveButton = Ui.Button("Save servers", "primary");
            saveButton.Margin = new Thickness(8, 0, 0, 0);
            saveButton.Click += (s, e) =>
            {
                try
                {
                    // Read can throw an ArgumentException naming the row, before save runs, so
                    // nothing is saved and the message shows in the status line.
                    var read = rows.Select(r => r.Read()).ToList();
                    save(read);
                    // Pairs rows with saved entries by index, so each row keeps its stored
                    // password until its host, port, TLS or username changes.
                    for (int i = 0; i < rows.Count; i++) rows[i].ProtectSavedPassword(read[i]);
                    stored = read;
                    IsDirty = false;
                    discard.IsEnabled = false;
                    Message("Servers saved.", false);
                }
                catch (Exception ex) { Message(ex.Message, true); }
            };
            buttons.Children.Add(saveButton);
            discard.Margin = new Thickness(8, 0, 0, 0);
            discard.IsEnabled = false;
            discard.Click += (s, e) =>
            {
                // Rows are rebuilt from the stored list, so any passwords typed since the last
                // save are gone.
                rows.Clear();
                foreach (var saved in stored) rows.Add(new Row(this, saved));
                if (rows.Count == 0) rows.Add(new Row(this));
                rows[0].Panel.IsExpanded = true;
                IsDirty = false;
                discard.IsEnabled = false;
                status.Visibility = Visibility.Collapsed;
                Render();
            };
            buttons.Children.Add(discard);
            Ui.Add(this, buttons, 12); Ui.Add(this, status, 7); status.Visibility = Visibility.Collapsed;
            Render();
        }

        /// <summary>
        /// Acts only on the untouched single blank row; setting the host runs Edited, so afterwards
        /// the panel counts as dirty.
        /// </summary>
        internal void SuggestSignupHost()
        {
            if (!IsDirty && stored.Count == 0 && rows.Count == 1) rows[0].SuggestSignupHost();
        }
        private void Changed()
        {
            IsDirty = true;
            discard.IsEnabled = true;
            // Hides the last status message, which no longer describes the current fields.
            status.Visibility = Visibility.Collapsed;
        }
        private void Message(string message, bool error)
        {
            status.Text = message;
            status.Foreground = Ui.Brush(error ? "#965018" : "#546259");
            status.Visibility = Visibility.Visible;
        }
        private void Render()
        {
            // Clearing and re-adding every panel lets Position renumber the rows, so after
            // removing Server 1 the old Server 2 becomes Server 1.
            entries.Children.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Position(i);
                Ui.Add(entries, rows[i].Panel, 6);
            }
            add.IsEnabled = rows.Count < 3;
        }

        private sealed class Row
        {
            internal readonly Expander Panel;
            private readonly TextBox host = new TextBox(), port = new TextBox(), username = new TextBox(), limit = new TextBox();
            private readonly PasswordBox password = new PasswordBox();
            private readonly CheckBox tls = new CheckBox { Content = "Use SSL/TLS" }, enabled = new CheckBox { Content = "Enabled" };
            private readonly ComboBox priority = new ComboBox { ItemsSource = new[] { 1, 2, 3 }, IsEditable = false };
            private readonly Button check = Ui.Button("Test server", "light");
            private readonly TextBlock result = Ui.Label("", 13, "#546259"), success = MainWindow.ConnectionSuccessHeading();
            private readonly ProServerPanel owner;
            /// <summary>
            /// The server whose saved password is still in the box; null once the password is
            /// edited or the row's host, port, TLS or username changes.
            /// </summary>
            private NewsServer saved;

            internal Row(ProServerPanel owner, NewsServer server = null)
            {
                this.owner = owner;
                host.Text = server == null ? "" : server.Host;
                // A new row defaults to port 563, 100 connections, TLS on, enabled and priority 1.
                port.Text = server == null ? "563" : server.Port.ToString();
                limit.Text = server == null ? "100" : server.Connections.ToString();
                tls.IsChecked = server == null || server.UseTls;
                enabled.IsChecked = server == null || server.Enabled;
                username.Text = server == null ? "" : server.Username; priority.SelectedItem = server == null ? 1 : server.Priority;
                tls.ToolTip = "Encrypt the connection using TLS.";
                password.Password = server == null ? "" : server.Password;
                // The password is set before any handler is attached, so loading it does not clear
                // saved or run Edited.
                ProtectSavedPassword(server);

                var content = new StackPanel { Width = 400, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(12, 8, 0, 9) };
                var optionRow = new WrapPanel();
                enabled.Margin = new Thickness(0, 0, 18, 0);
                optionRow.Children.Add(enabled); optionRow.Children.Add(tls);
                content.Children.Add(optionRow);
                var endpointRow = Ui.Columns(270, 12, 84);
                Ui.Place(endpointRow, Field("Hostname or IP address", "Server hostname", host), 0);
                Ui.Place(endpointRow, Field("Port", "Server port", port), 2);
                content.Children.Add(endpointRow);
                var credentialRow = Ui.Columns(194, 12, 194);
                Ui.Place(credentialRow, Field("Username", "Server username", username), 0);
                Ui.Place(credentialRow, Field("Password", "Server password", password), 2);
                content.Children.Add(credentialRow);
                Ui.Add(content, Ui.Label("Leave both login fields blank for anonymous access.", 12, "#546259"), 4);
                var policyRow = Ui.Columns(84, 12, 108);
                Ui.Place(policyRow, Field("Priority", "Server priority", priority), 0);
                Ui.Place(policyRow, Field("Connection limit", "Server connection limit", limit), 2);
                content.Children.Add(policyRow);
                var actionRow = new WrapPanel();
                var remove = Ui.Button("Remove", "light");
                foreach (var action in new[] { check, remove })
                {
                    action.Margin = new Thickness(0, 0, 6, 4);
                    actionRow.Children.Add(action);
                }
                Ui.Add(content, actionRow, 10);
                Ui.Add(content, success, 5); Ui.Add(content, result, 4); result.Visibility = Visibility.Collapsed;
                Panel = new Expander { Content = content, FontFamily = Ui.Sans };
                // Handlers are attached only after Panel exists, because Edited calls Header,
                // which writes to Panel.
                host.TextChanged += (s, e) => Edited();
                port.TextChanged += (s, e) => Edited();
                username.TextChanged += (s, e) => Edited();
                limit.TextChanged += (s, e) => Edited();
                password.PasswordChanged += (s, e) => { saved = null; Edited(); };
                enabled.Click += (s, e) => Edited();
                tls.Click += (s, e) =>
                {
                    // Only a port still at the other default is swapped: unticking TLS on 563
                    // gives 119, but a custom port such as 443 stays as typed.
                    if (tls.IsChecked == true && port.Text == "119") port.Text = "563";
                    else if (tls.IsChecked != true && port.Text == "563") port.Text = "119";
                    Edited();
                };
                priority.SelectionChanged += (s, e) => Edited();
                // Clearing the password raises PasswordChanged, so Edited runs on the row as it is
                // dropped; removing the last row leaves the list empty, and Render re-enables add.
                remove.Click += (s, e) => { owner.rows.Remove(this); password.Clear(); owner.Changed(); owner.Render(); };
                check.Click += async (s, e) =>
                {
                    // The token is captured before the await so the later checks test the token
                    // this run started with.
                    var token = owner.ViewToken;
                    // The disabled button doubles as a guard against a second test starting while
                    // one is running.
                    if (!check.IsEnabled || token.IsCancellationRequested) return;
                    check.IsEnabled = false; success.Visibility = Visibility.Collapsed;
                    // Any edit during the await increments revision, so a mismatch marks the
                    // result as stale.
                    var observedRevision = revision;
                    // A stale or cancelled success returns early, but finally still re-enables the
                    // button.
                    try { var tested = Read(); Report($"Testing {tested.Host}…", false); await owner.test(tested); if (observedRevision != revision || token.IsCancellationRequested) return; result.Visibility = Visibility.Collapsed; success.Visibility = Visibility.Visible; success.BringIntoView(); }
                    catch (OperationCanceledException) { if (observedRevision == revision && token.IsCancellationRequested) result.Visibility = Visibility.Collapsed; }
                    catch (Exception ex) { if (observedRevision == revision && !token.IsCancellationRequested) Report(ex.Message, true); }
                    finally { if (!check.IsEnabled) { if (token.IsCancellationRequested && observedRevision == revision) result.Visibility = Visibility.Collapsed; check.IsEnabled = true; } }
                };
            }

            internal void SuggestSignupHost()
            {
                // Setting the host runs the TextChanged handler, so this counts as an edit.
                host.Text = Providers.NewsHost;
                Panel.IsExpanded = true;
            }

            private static StackPanel Field(string label, string name, Control input)
            {
                // Gives the input the accessible name passed in, separate from its visible label.
                Ui.Field(input, name);
                input.Height = 34; input.Padding = new Thickness(8, 3, 8, 3); input.VerticalContentAlignment = VerticalAlignment.Center;
                var p = new StackPanel(); Ui.Add(p, Ui.Label(label, 13, "#232A25", true), 9); Ui.Add(p, input, 4); return p;
            }

            /// <summary>
            /// Keeps the server only when it has a non-empty password, since there is nothing to
            /// protect otherwise.
            /// </summary>
            internal void ProtectSavedPassword(NewsServer server) { saved = server != null && server.Password.Length > 0 ? server : null; }
            private void Edited()
            {
                // Host compares trimmed and case-insensitive; port compares as text, so saved 563
                // against typed "0563" counts as a change and clears the password.
                if (saved != null && (!string.Equals(saved.Host, host.Text.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    saved.Port.ToString() != port.Text.Trim() || saved.UseTls != (tls.IsChecked == true) || saved.Username != username.Text.Trim()))
                { saved = null; password.Clear(); }
                // Incrementing revision makes any test still awaiting discard its outcome.
                revision++; result.Visibility = success.Visibility = Visibility.Collapsed; owner.Changed(); Header();
            }

            private void Header()
            {
                // With a blank host in the second row this reads "Server 2 · New server · Priority
                // 1".
                var title = $"Server {number} · {(string.IsNullOrWhiteSpace(host.Text) ? "New server" : host.Text.Trim())} · Priority {priority.SelectedItem}";
                if (enabled.IsChecked != true) title += " (disabled)";
                Panel.Header = title;
                AutomationProperties.SetName(Panel, title);
            }
            /// <summary>
            /// number also prefixes errors from Read, so it has to be set through Render before a
            /// save.
            /// </summary>
            internal void Position(int index) { number = index + 1; Header(); }
            private int number;
            private void Report(string message, bool error) { result.Text = message; result.Foreground = Ui.Brush(error ? "#965018" : "#546259"); result.Visibility = Visibility.Visible; }
            private int revision;
            internal NewsServer Read()
            {
                // Text that does not parse leaves 0, which is passed on to the NewsServer
                // constructor as is.
                int.TryParse(limit.Text, out var connections); int.TryParse(port.Text, out var portNumber);
                // The row is expanded so the field behind the error is visible, and the message
                // gains a "Server N." prefix.
                try { return new NewsServer(host.Text, portNumber, tls.IsChecked == true, username.Text, password.Password, connections, enabled.IsChecked == true, (int)priority.SelectedItem!); }
                catch (ArgumentException ex) { Panel.IsExpanded = true; throw new ArgumentException("Server " + number + ". " + ex.Message, ex); }
            }
        }
    }

    /// <summary>
    /// Holds fixed provider endpoints and links, plus a sign-up link read once from an embedded
    /// resource.
    /// </summary>
    public static class Providers
    {
        public const string NewsHost = "news.newsgroupdirect.com";
        public const int NewsPort = 563;
        public const string NewsMemberUrl = "https://newsgroupdirect.com/login-form";
        public const string GeekSignupUrl = "https://nzbgeek.info/register.php";
        public const string GeekAccountUrl = "https://nzbgeek.info/";
        private const string DirectSignup = "https://newsgroupdirect.com/pricing";

        // The affiliate sign-up link is an embedded resource ("AlnoTec.SignupUrl").
        // A missing, malformed or non-HTTPS value falls back to the plain sign-up page.
        private static readonly string AffiliateUrl = ReadAffiliateUrl();

        /// <summary>
        /// Falls back to the direct sign-up page whenever ReadAffiliateUrl returned null.
        /// </summary>
        public static string NewsSignupUrl => AffiliateUrl ?? DirectSignup;

        private static string ReadAffiliateUrl()
        {
            using var stream = typeof(Providers).Assembly.GetManifestResourceStream("AlnoTec.SignupUrl");
            // A signup link is a few dozen bytes; cap what is read regardless.
            if (stream == null || stream.Length > 8192) return null;
            using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
            // Surrounding whitespace and line endings are trimmed before validation.
            var text = reader.ReadToEnd().Trim();

            // Exactly one absolute https URL, without user info or control characters.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.UserInfo.Length > 0 ||
                text.Any(char.IsControl)) return null;
            // Returns the URI's normalized form rather than the raw resource text.
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// Tests against the fixed host and port constants, never a user-entered server.
        /// </summary>
        public static void TestNews(string username, string password, System.Threading.CancellationToken token) =>
            DownloadEngine.TestConnection(NewsHost, NewsPort, username, password, token);
    }
}
