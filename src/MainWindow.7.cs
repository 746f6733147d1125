using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;
using RectType = System.Windows.Shapes.Rectangle;
namespace AlnoTec;

internal partial class MainWindow : Window {
 private async Task RunUpdateCycle(bool installRequested) {
  if (exiting||updateBusy||!UpdateService.IsConfigured)return;
  if(installRequested&&updates.Available==null)return;
  // An update that is already waiting is retried only once UpdateMustWait allows it. Until then
  // the cycle returns without touching the status or the timer.
  if(updates.Waiting&&UpdateMustWait())return;
  var attempt=++updateAttempt;
  // A waiting update is installed even on a timer-driven check, so idle polling completes it
  // without a click.
  bool install=updates.Waiting||installRequested;
  updateBusy=true;updateError=false;
  updateStatus=install?(updates.Waiting?"Restarting to update…":"Preparing update…"):null;
  RefreshUpdateIndicator();
  try{
   // The callback reports only for this attempt. Once a later cycle has bumped updateAttempt, or
   // the app is exiting, progress from the stale download cannot overwrite the newer status.
   var downloadProgress=new Progress<int>(p=>{if(updateBusy&&!exiting&&updateAttempt==attempt){updateStatus="Downloading update · "+p+"%";RefreshUpdateIndicator();}});
   // When Advance returns Started, the app exits to apply the update. WaitingForIdle keeps the
   // Waiting state, and the finally block then polls every 2 seconds instead of every 6 hours.
   switch(await updates.Advance(installRequested,UpdateMustWait,downloadProgress,maintenanceCancellation.Token,!UpdateService.IsInstalledCopy,release=>release.SignalRoot==null||release.SignalPath==null||release.NgdRoot==null||release.NgdPath==null)){case UpdateOutcome.Started:updateStatus="Restarting to apply the verified update…";ExitApplication();break;case UpdateOutcome.WaitingForIdle:updateStatus="Update ready. Waiting for current work to finish.";break;case UpdateOutcome.AlreadyAttempted:updateError=true;updateStatus="Previous installation did not finish. Click to retry.";break;default:updateStatus=null;break;}
  }catch(OperationCanceledException){updateStatus=null;}catch(Exception ex){updateError=install;updateStatus=install?"Could not install update. "+ex.Message:null;}
  finally{updateBusy=false;RefreshUpdateIndicator();if(updateTimer!=null){updateTimer.Interval=updates.Waiting?TimeSpan.FromSeconds(2):TimeSpan.FromHours(6);if(!exiting)updateTimer.Start();else updateTimer.Stop();}FinishExitIfReady();}
 }
 private async void CheckUpdatesClicked(object sender,RoutedEventArgs e){await CheckUpdates(true);}
 private async void CheckUpdatesStarted(object sender,RoutedEventArgs e){await CheckUpdates(false);}
 private async void UpdateTimerTicked(object sender,EventArgs e){await CheckUpdates(false);}

 private void BindNntpCredentials(NewsAccountView signupPage,Button resume,TextBox user,PasswordBox secret,TextBlock status,TextBlock success,Button next,Action<string,string,CancellationToken> verify,Action<AppSettings> save){
  var current=screenId;var token=viewToken.Token;
  resume.Click+=(_,__)=>{if(signupPage.ResumeSignupPage())Navigate(NewsAccountPage);};
  Func<Task> connect=async()=>{
   // Both the Next button and the Return key call connect. Checking IsEnabled stops a second
   // submit while a check is running, because the controls stay disabled until the finally block.
   if(!next.IsEnabled||current!=screenId||token.IsCancellationRequested||exiting)return;
   var login=user.Text.Trim();var password=secret.Password;
   success.Visibility=Visibility.Collapsed;status.Foreground=Ui.B("#965018");status.Visibility=Visibility.Visible;
   if(string.IsNullOrEmpty(password)||login.Length==0){status.Text="Enter your NNTP username and password.";return;}
   next.IsEnabled=user.IsEnabled=secret.IsEnabled=false;
   status.Foreground=Ui.B("#546259");status.Text="Checking your connection…";
   setupConnectionTests++;
   try{
    await Task.Run(()=>verify(login,password,token),token);
    // Verification runs off the UI thread. If the screen changed, the view was cancelled, or the
    // app is exiting meanwhile, the credentials are not saved and the page is left alone.
    if(current!=screenId||token.IsCancellationRequested||exiting)return;
    // The new settings are saved first and only then assigned to settings, so a failing save
    // leaves the in-memory settings unchanged.
    var updated=CopySettings();updated.NewsUsername=login;updated.NewsPassword=password;save(updated);settings=updated;
    draftNewsUser=null;draftNewsPassword=null;draftPasswordLabel=null;
    // Unhooking the key handler and clearing the password box keeps the accepted password out of
    // the control and stops Return from resubmitting.
    secret.KeyDown-=submitNewsKey;submitNewsKey=null;secret.Clear();editingNewsCredentials=false;
    // The account view is kept while a checkout is in progress, so that checkout is not torn down.
    if(newsAccountView!=null&&!newsAccountView.HasCheckoutInProgress){newsAccountView.Dispose();newsAccountView=null;}
    status.Visibility=Visibility.Collapsed;success.Visibility=Visibility.Visible;success.BringIntoView();
    step=2;StartQueue();
    // The one-second pause leaves the success message visible before moving on. Cancelling the
    // token ends the wait with OperationCanceledException, which is swallowed.
    await Task.Delay(TimeSpan.FromSeconds(1),token);
    if(current==screenId&&!token.IsCancellationRequested&&!exiting)Navigate("Connection setup");
   }catch(OperationCanceledException){}catch(Exception ex){if(current==screenId&&!exiting){success.Visibility=Visibility.Collapsed;status.Visibility=Visibility.Visible;status.Foreground=Ui.B("#965018");status.Text=ConnectionError(ex);}}
   finally{setupConnectionTests--;if(current==screenId&&!exiting)next.IsEnabled=user.IsEnabled=secret.IsEnabled=true;}
  };
  next.Click+=async(_,__)=>await connect();
  submitNewsKey=async(sender,e)=>{if(e.Key!=Key.Return)return;e.Handled=true;await connect();};
  secret.KeyDown+=submitNewsKey;
  // Loaded priority defers focus until layout is done. Focus goes to the password box when a
  // username is already filled in.
  Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>{if(page=="Connection setup"&&step==1){Control target=!string.IsNullOrWhiteSpace(user.Text)?secret:user;target.BringIntoView();target.Focus();}}));
 }

 /// <summary>
 /// This tests the saved credentials, not the text fields. setupConnectionTests counts checks in
 /// flight and is balanced in finally.
 /// </summary>
 private RoutedEventHandler TestNntpLogin(Button test,TextBlock success,TextBlock status,Action<string,string,CancellationToken> verify){var cancellation=viewToken.Token;return async(_,__)=>{if(!test.IsEnabled||cancellation.IsCancellationRequested||exiting)return;test.IsEnabled=false;success.Visibility=Visibility.Collapsed;status.Foreground=Ui.B("#546259");status.Text="Connecting and checking your server login…";status.Visibility=Visibility.Visible;var login=settings.NewsUsername;var password=settings.NewsPassword;setupConnectionTests++;try{await Task.Run(()=>verify(login,password,cancellation),cancellation);if(cancellation.IsCancellationRequested||exiting)return;status.Text="NewsGroupDirect accepted your login over TLS on port "+563+".";success.Visibility=Visibility.Visible;success.BringIntoView();}catch(OperationCanceledException){}catch(Exception ex){if(!cancellation.IsCancellationRequested&&!exiting){status.Foreground=Ui.B("#965018");status.Text=ConnectionError(ex);}}finally{setupConnectionTests--;test.IsEnabled=true;}};}
 /// <summary>
 /// Opening the connection is itself the check. An empty username also runs an anonymous reader
 /// test.
 /// </summary>
 private async Task CheckSetupNntpConnection(NewsServer server){var cancellation=viewToken.Token;setupConnectionTests++;try{await Task.Run(()=>{using(var connection=new NewsConnection(server,cancellation,null,null)){if(server.Username.Length==0)connection.TestAnonymousReader();}},cancellation);}finally{setupConnectionTests--;}}
}
