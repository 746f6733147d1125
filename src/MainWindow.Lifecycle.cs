using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;

namespace AlnoTec {
  internal partial class MainWindow {
    /// <summary>
    /// Closing is deferred while any of these is true; each finishing task is expected to call
    /// FinishExitIfReady so the exit resumes.
    /// </summary>
    bool WorkFinishing { get { return activeJob != null || imports > 0 || playerBusy || updateBusy; } }
    void InitializeWindowLifecycle() {
      // Always give the maximized state a real restore target; the task-bar entry can then transition cleanly.
      ShowInTaskbar = true;
      lastOpenState = WindowState;
      // Remember only non-minimized states, so a restore from the tray returns to normal or
      // maximized rather than staying minimized.
      StateChanged += delegate { if (WindowState != WindowState.Minimized) lastOpenState = WindowState; };
      Closing += OnWindowClosing;
      System.Windows.Application app = System.Windows.Application.Current;
      if (app != null) app.SessionEnding += OnSessionEnding;
      // Closed is final: later restore, hide and exit requests all check windowClosed and do
      // nothing.
      Closed += delegate { windowClosed = true; DisposeTray(); if (app != null) app.SessionEnding -= OnSessionEnding; };
    }
    // This can come from WM_QUERYENDSESSION and is deliberately non-cancellable, even with a busy queue.
    void OnSessionEnding(object sender, SessionEndingCancelEventArgs e) { sessionEnding = true; DisposeTray(); BeginExitCleanup(); }
    // A rapid shortcut press can restore before the asynchronous hide request has arrived; ignore only the stale request.
    internal void RestoreFromShortcut() {
      if (exiting || windowClosed || Dispatcher.HasShutdownStarted) return;
      // Clearing the flag makes a HideToTray call that is still queued return without hiding.
      hideRequested = false;
      if (WindowState == WindowState.Minimized) WindowState = lastOpenState;
      if (!IsVisible) Show();
      if (trayIcon != null) trayIcon.Visible = false;
      Activate();
    }
    void HideToTray() {
      // Runs from the dispatcher after Closing was cancelled; a restore in between clears
      // hideRequested and turns this into a no-op.
      if (!hideRequested || exiting || windowClosed || Dispatcher.HasShutdownStarted) return;
      hideRequested = false;
      if (trayIcon == null) {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Show AlnoTec", null, delegate { RestoreFromShortcut(); });
        menu.Items.Add("Exit", null, delegate { ExitApplication(); });
        trayIcon = new NotifyIcon { Text = "AlnoTec", ContextMenuStrip = menu };
        // Prefer the executable icon; fall back only if Windows cannot supply one for this assembly location.
        string assemblyPath = typeof(MainWindow).Assembly.Location;
        if (!String.IsNullOrEmpty(assemblyPath)) { try { trayArtwork = System.Drawing.Icon.ExtractAssociatedIcon(assemblyPath); } catch (System.IO.IOException) { } catch (ArgumentException) { } catch (System.ComponentModel.Win32Exception) { } }
        trayIcon.Icon = trayArtwork ?? System.Drawing.SystemIcons.Application;
        trayIcon.MouseClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) RestoreFromShortcut(); };
      }
      trayIcon.Visible = true;
      Hide();
    }
    void DisposeTray() {
      if (trayIcon == null) return;
      trayIcon.Visible = false;
      // Keep a handle: Dispose clears ContextMenuStrip, so it could not be reached afterward.
      ContextMenuStrip menu = trayIcon.ContextMenuStrip;
      // The menu is disposed last, through the handle read before Dispose.
      trayIcon.Dispose(); trayIcon = null; menu.Dispose();
      // Release the extracted executable icon together with the tray icon.
      if (trayArtwork != null) { trayArtwork.Dispose(); trayArtwork = null; }
    }
    internal void ExitApplication() {
      // Once the window has closed there is nothing to close again.
      if (windowClosed) return;
      exiting = true;
      Close();
    }
    void FinishExitIfReady() {
      // A session end never waits for work, and finishScheduled keeps at most one Close queued at
      // a time.
      if (exiting && !sessionEnding && !windowClosed && !finishScheduled && !WorkFinishing && !Dispatcher.HasShutdownStarted) {
        finishScheduled = true;
        // Conditions are checked again when the callback runs, because work may have started since
        // it was queued.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate { finishScheduled = false; if (!windowClosed && !WorkFinishing) Close(); });
      }
    }
    void OnWindowClosing(object sender, CancelEventArgs e) {
      // A close that is not an exit becomes a hide to the tray; the hide is posted because the
      // window cannot be hidden inside Closing.
      if (!exiting && !Dispatcher.HasShutdownStarted) {
        e.Cancel = true;
        if (WindowState != WindowState.Minimized) lastOpenState = WindowState;
        if (!hideRequested) { hideRequested = true; Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)HideToTray); }
        return;
      }
      // Cleanup starts even when the close is then cancelled to wait for running work.
      BeginExitCleanup();
      // Running work finishes first; FinishExitIfReady repeats Close afterwards.
      if (!sessionEnding && WorkFinishing) { e.Cancel = true; Title = "Finishing current work · AlnoTec"; }
    }
  }
}
