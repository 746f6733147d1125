/*
 * Runs the main window's update cycle and a background news-server connection test. RunUpdateCycle
 * uses updateBusy to prevent overlapping runs, calls updates.Advance with a progress callback, and
 * turns the outcome into a status line. Afterwards it reschedules updateTimer to 2 seconds while
 * an update waits, otherwise 6 hours.
 */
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
namespace AlnoTec;

internal partial class MainWindow : Window {
 private async Task RunUpdateCycle(bool installRequested) {
  if (exiting||updateBusy||!UpdateService.IsConfigured)return;
  if(installRequested&&updates.Available==null)return;
  if(updates.Waiting&&UpdateMustWait())return;
  // Each run takes a new attempt number, so the progress callback below ignores reports once this
  // run has finished or a later one has begun.
  var attempt=++updateAttempt;
  bool install=updates.Waiting||installRequested;
  updateBusy=true;updateError=false;
  updateStatus=install?(updates.Waiting?"Restarting to update…":"Preparing update…"):null;
  RefreshUpdateIndicator();
  try{
   var downloadProgress=new Progress<int>(p=>{if(updateBusy&&!exiting&&updateAttempt==attempt){updateStatus="Downloading update · "+p+"%";RefreshUpdateIndicator();}});
   // Started exits the application straight away. Exceptions are marked as errors only when
   // installing; for a plain check the status is cleared instead.
   switch(await updates.Advance(installRequested,UpdateMustWait,downloadProgress,maintenanceCancellation.Token,!UpdateService.IsInstalledCopy,ConfirmInstall)){case UpdateOutcome.Started:updateStatus="Restarting to apply the verified update…";ExitApplication();break;case UpdateOutcome.WaitingForIdle:updateStatus="Update ready. Waiting for current work to finish.";break;case UpdateOutcome.AlreadyAttempted:updateError=true;updateStatus="Previous installation did not finish. Click to retry.";break;default:updateStatus=null;break;}
  }catch(OperationCanceledException){updateStatus=null;}catch(Exception ex){updateError=install;updateStatus=install?"Could not install update. "+ex.Message:null;}
  finally{updateBusy=false;RefreshUpdateIndicator();if(updateTimer!=null){updateTimer.Interval=updates.Waiting?TimeSpan.FromSeconds(2):TimeSpan.FromHours(6);if(!exiting)updateTimer.Start();else updateTimer.Stop();}FinishExitIfReady();}
 }

 /// <summary>
 /// The counter is decremented in finally, so a failed or cancelled test still releases it. Only
 /// servers without a username get the extra anonymous reader test.
 /// </summary>
 private async Task CheckSetupNntpConnection(NewsServer server){var cancellation=viewToken.Token;setupConnectionTests++;try{await Task.Run(()=>{using(var connection=new NewsConnection(server,cancellation,null,null)){if(server.Username.Length==0)connection.TestAnonymousReader();}},cancellation);}finally{setupConnectionTests--;}}
}
