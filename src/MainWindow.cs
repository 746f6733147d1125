/*
 * Builds the Downloads page and handles the queue actions behind it: pause and resume, reordering,
 * cancel, retry, remove, remove all and opening a finished result. The running transfer is steered
 * through shared fields rather than direct calls. `activeJob`, `yieldingJob` and `removingJob`
 * mark which job is stopping and why. `activeCheckpoint.PauseRequested` marks a stop as a pause,
 * and cancelling `transferCancellation` stops the transfer. Most actions follow the same order:
 * change and save the job, redraw with `Navigate("Downloads")`, then call `StartQueue`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace AlnoTec
{
internal partial class MainWindow : Window
{
 static FrameworkElement BrowseDownloadGuide()
 {
  return new BrowseGuideLayout();
 }

 const string NewsAccountPage="NewsgroupDirect account";
 const string NewsPlanRecommendation="For year-round use, we recommend Yearly Unlimited. It’s listed as Unlimited Yearly on the plans page and offers uncapped speeds for less than 12 monthly payments.";

 Job activeJob;

 /// <summary>
 /// The active job while "Remove all" is stopping it. It is drawn as "Removing from queue…", its
 /// Cancel button is disabled, and `CanReorderJob` excludes it.
 /// </summary>
 Job removingJob;
 /// <summary>
 /// Set by `PauseActiveJob` and drawn as "Pausing…". Cancel and "Remove all" clear it before
 /// cancelling the transfer, so that stop is not flagged as a pause.
 /// </summary>
 Job yieldingJob;

 /// <summary>
 /// `PauseRequested` is set true before a pause and false before a cancel or removal, each time
 /// ahead of cancelling `transferCancellation`.
 /// </summary>
 DownloadCheckpoint activeCheckpoint;

 /// <summary>
 /// Once cancellation has been requested, `PauseActiveJob` does nothing and `CanReorderJob` rejects
 /// the active job unless it is the one yielding.
 /// </summary>
 CancellationTokenSource transferCancellation;

 /// <summary>
 /// `imports` above zero keeps "Remove all" enabled even when no queue entries remain.
 /// `queueGeneration` is bumped at the start of `RemoveAllJobs`.
 /// </summary>
 int imports,queueGeneration;

 TextBlock progressText;
 ProgressBar progressBar;

 /// <summary>
 /// Set when `SaveStatus` fails, which shows the retry banner. It is cleared after a full
 /// successful retry, or when `RemoveAllJobs` leaves the queue empty.
 /// </summary>
 bool queueStorageFailed;

 readonly IndexerNavigation indexer=new IndexerNavigation();
 readonly List<Window> indexerPopups=new List<Window>();
 readonly Dictionary<CoreWebView2,bool> secureIndexerViews=new Dictionary<CoreWebView2,bool>();

 TextBox websiteAddress;
 Button bookmarksButton;
 bool addressDirty;
 Border indexerWelcome;
 readonly CancellationTokenSource maintenanceCancellation=new CancellationTokenSource();
 /// <summary>
 /// These are delegate fields defaulting to the `VlcInstaller` methods, so they can be reassigned
 /// without touching the callers.
 /// </summary>
 Func<bool> isVlcInstalled=VlcInstaller.IsInstalled;
 Func<bool> canRepairVlc=VlcInstaller.CanRepair;
 Func<bool,IProgress<int>,CancellationToken,Task> runVlcSetup=VlcInstaller.InstallAsync;
 Button settingsVlcButton;
 TextBlock settingsVlcDescription;
 TextBlock settingsVlcStatus;
 bool settingsVlcInstalled;
 bool settingsVlcRepairable;
 bool vlcError;
 bool playerBusy;
 bool updateBusy;
 bool updateError;
 string vlcProgress;
 string vlcResult;
 string updateStatus;
 int vlcAttempt;int updateAttempt;
 readonly UpdateCycle updates;
 DispatcherTimer updateTimer;

 AppSettings settings;
 readonly JobStore queue;
 // The rail on the left and the page pane beside it.
 readonly Grid shell=Ui.Columns(220,-1);
 readonly DockPanel sidebar=new DockPanel();
 readonly DockPanel pane=new DockPanel();
 readonly ContentControl content=new ContentControl();
 readonly TextBlock pageTitle=new TextBlock{FontFamily=Ui.Sans,FontSize=22,FontWeight=FontWeights.SemiBold,Foreground=Ui.Brush("#232A25"),VerticalAlignment=VerticalAlignment.Center};
 readonly Border pageBanner;
 readonly Grid headerActions=Ui.Columns(0,0);
 readonly ContentControl pageUpdateSlot=new ContentControl{VerticalAlignment=VerticalAlignment.Center};
 TextBlock browserRailStatus;
 readonly Button updateButton=Ui.Button("Install update","light");
 readonly TextBlock updateLabel;
 readonly TextBlock updateNotice=Ui.Label("",12,"#546259");
 readonly TextBlock serverStatus=Ui.Label("",12,"#C6CEC2");
 readonly TextBlock railSpeed=Ui.Label("",12,"#C6CEC2");
 TextBlock failedCount;
 StackPanel body;

 /// <summary>
 /// `page` is the name of the page currently shown. `step` is set to 1 before navigating to server
 /// setup from the Downloads prompt.
 /// </summary>
 string page;int step;int screenId;CancellationTokenSource viewToken;bool exiting;
 readonly string settingsError;

 NewsAccountView newsAccountView;
 TextBox draftNewsUser;
 PasswordBox draftNewsPassword;
 TextBlock draftPasswordLabel;
 KeyEventHandler submitNewsKey;
 bool focusNewsUser;
 bool editingNewsCredentials;
 int setupConnectionTests;
 ProServerPanel serverPanel;
 ProServerPanel checkoutServerDraft;
 readonly string queueDragFormat="AlnoTec.QueueRow";
 Job queueDragSource;
 Border queueDropMarker;
 DispatcherTimer queueScrollTimer;
 ScrollViewer queueScrollHost;
 double queueScrollStep;

 WebView2 siteView;DockPanel siteLayout;Grid siteToolbar;ContentControl siteUpdateSlot;CheckBox pageDefault;TextBlock siteStatus;
 readonly List<BrowserTransfer> siteTransfers=new List<BrowserTransfer>();
 bool geekAccountFlow;
 bool siteReady,websiteLoaded;
 string visibleBookmarkPage;
 string requestedSiteUrl;
 int siteLifetime;
 WindowState lastOpenState;
 bool sessionEnding,cleanupStarted,windowClosed,finishScheduled,hideRequested;
 System.Windows.Forms.NotifyIcon trayIcon;
 System.Drawing.Icon trayArtwork;
 /// <summary>
 /// Rebuilds the page into `body`. The progress controls are nulled first, so a previous render's
 /// controls are never updated. They are reassigned only if the active job is drawn.
 /// </summary>
 void DrawJobs()
 {
  progressBar=null;progressText=null;
  Header("Downloads",queue.IsPaused?"Downloads are paused. New items will wait in the queue.":"Follow each release from the queue through extraction.");
  WrapPanel tools=new WrapPanel();
  if(Edition.IsPro)
  {
   Button add=Ui.Button("Add NZB files","primary");
   add.Margin=new Thickness(0,0,8,0);add.Click+=async delegate{await ChooseLocalNzbs();};tools.Children.Add(add);
  }
  Button pauseResume=Ui.Button(queue.IsPaused?"Resume":"Pause",queue.IsPaused?"primary":"light",queue.IsPaused?"resume":"pause");pauseResume.MinWidth=98;
  pauseResume.Margin=new Thickness(0,0,8,0);
  pauseResume.ToolTip=queue.IsPaused?"Continue downloads in queue order.":"Save download progress and pause the queue.";
  pauseResume.Click+=delegate{ToggleQueuePause();};
  tools.Children.Add(pauseResume);
  Button open=Ui.Button("Open folder","light","folder");
  open.Click+=delegate{try{Directory.CreateDirectory(settings.DownloadFolder);OpenDirectory(settings.DownloadFolder);}catch(Exception error){Alert(error.Message);}};tools.Children.Add(open);
  Button removeAll=Ui.Button("Remove all","light");
  removeAll.Margin=new Thickness(8,0,0,0);
  // The button stays enabled while any entry other than the one already being removed remains, or
  // while imports are in progress.
  removeAll.IsEnabled=queue.Jobs.Any(j=>j!=removingJob)||imports>0;
  removeAll.ToolTip="Stop the active download and clear the queue. Downloaded files stay in their folders.";
  removeAll.Click+=delegate{RemoveAllJobs();};tools.Children.Add(removeAll);
  Ui.Add(body,tools,18);
  if(!settings.IsNewsConfigured)
  {
   Button setup=Ui.Button(Edition.IsPro?"Set up servers":"Connect your news server","light","arrow");
   setup.Click+=delegate{step=1;Navigate(Edition.IsPro?"Settings":"Connection setup");};
   Grid prompt=Ui.Columns(-1,10,0);Ui.Place(prompt,Ui.Label(Edition.IsPro?"Enable a news server to start queued downloads.":"Queued releases will start after you connect NewsGroupDirect.",13,"#232A25",false),0);Ui.Place(prompt,setup,2);
   Ui.Add(body,Ui.Card(prompt,"#FBF1DF","#E7D7B8",13,6),16);
  }
  if(!string.IsNullOrEmpty(queue.ReadWarning))
   Ui.Add(body,Ui.Label(queue.ReadWarning,13,"#965018",false),12);
  if(queueStorageFailed)
  {
   Button retry=Ui.Button("Retry saving queue","light");
   retry.HorizontalAlignment=HorizontalAlignment.Left;
   // Resaves every job. The banner is cleared and the queue restarted only if every save succeeds.
   // The first exception leaves the flag set and shows its root message.
   retry.Click+=delegate{
    try
    {
     foreach(Job item in queue.Jobs)
      queue.Save(item);
     queueStorageFailed=false;Navigate("Downloads");StartQueue();
    }
    catch(Exception error){Alert(error.GetBaseException().Message);}
   };
   Ui.Add(body,Ui.Label("Queue changes could not be saved. Check disk space and folder permissions.",13,"#965018",false),12);
   Ui.Add(body,retry,6);
  }
  if(queue.Jobs.Count==0)
  {
   StackPanel empty=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,24,0,24)};
   Ui.Add(empty,Ui.Card(Ui.Icon("downloads",26,"#202622"),Ui.Accent,Ui.Accent,10,12),0);((FrameworkElement)empty.Children[0]).HorizontalAlignment=HorizontalAlignment.Center;
   Ui.Add(empty,Ui.Label("Your queue is empty",22,"#232A25",true),13);((TextBlock)empty.Children[1]).TextAlignment=TextAlignment.Center;
   Ui.Add(empty,Ui.Label(Edition.IsPro?"Add an NZB file or choose a release from Browse NZBs.":"Choose a release from Browse NZBs to start a download.",14,"#546259",false),7);
   Ui.Add(body,Ui.Card(empty,"#FFFFFF","#D7DCD3",16,10),18);
   return;
  }
  // Queued jobs plus the active job when it is not being stopped. Move buttons and the drag hint
  // appear only when at least two such jobs exist.
  List<Job> reorderable=queue.Jobs.Where(CanReorderJob).ToList();
  if(reorderable.Count>1)
   Ui.Add(body,Ui.Label(activeJob==null||queue.IsPaused?"Drag downloads into the order you want.":"Drag a download above the running one to pause it and switch.",13,"#546259",false),16);
  Ui.Add(body,Ui.Label("If download fails, retry or try an alternate release",13,"#546259",false),reorderable.Count>1?4:16);
  // Active and queued jobs come first, keeping queue order because `OrderBy` is stable and their
  // second key is 0. The rest sort newest first by negated ticks. For example, finished jobs
  // created at ticks 100 and 200 get keys -100 and -200, so the later one is listed first.
  foreach(Job job in queue.Jobs.OrderBy(j=>j==activeJob||j.State=="Queued"?0:1).ThenBy(j=>j==activeJob||j.State=="Queued"?0:-j.Created.Ticks))
  {
   StackPanel card=new StackPanel();
   Grid row=Ui.Columns(-1,10,0);
   StackPanel info=new StackPanel();
   Ui.Add(info,Ui.Label(job.Title,16,"#232A25",true),0);
   string state=job.State;
   // Precedence is removing, then yielding, then paused-queued, then running. So a yielding job
   // reads "Pausing…" even though its state is already "Pausing".
   if(job==removingJob)state="Removing from queue…";
   else if(job==yieldingJob)state="Pausing…";
   else if(queue.IsPaused&&job.State=="Queued")state=job.Percent>0?"Paused · "+job.Percent+"%":"Paused";
   else if(job.State=="Running")state=RunningText(job);
   TextBlock meta=Ui.Label(state,13,job.State=="Failed"||job.State=="Needs attention"?"#965018":"#546259",false);
   Ui.Add(info,meta,4);
   Ui.Place(row,info,0);
   StackPanel actions=new StackPanel{Orientation=Orientation.Horizontal};
   if(job==activeJob||job.State=="Queued")
   {
    if(CanReorderJob(job)&&reorderable.Count>1)
    {
     // Up is disabled for the first reorderable job and down for the last.
     int position=reorderable.IndexOf(job);
     actions.Children.Add(QueueMoveButton(job,-1,position>0));
     actions.Children.Add(QueueMoveButton(job,1,position<reorderable.Count-1));
    }
    Button cancel=Ui.Button("Cancel","light");
    cancel.IsEnabled=job!=removingJob;
    cancel.Click+=delegate
    {
     // The active job is only signalled to stop. The pause flags are cleared first so the stop
     // counts as a cancel, and the button disables itself to prevent repeat clicks.
     if(job==activeJob)
     {
      yieldingJob=null;
      if(activeCheckpoint!=null)activeCheckpoint.PauseRequested=false;
      if(transferCancellation!=null)transferCancellation.Cancel();
      cancel.IsEnabled=false;
      return;
     }
     // A queued job with files already in `Output` keeps them as "Needs attention". Otherwise it
     // becomes "Cancelled", with a resume hint only if a saved checkpoint exists.
     job.State=HasLocalFiles(job)?"Needs attention":"Cancelled";
     if(HasLocalFiles(job))job.Note="Extraction cancelled. The downloaded files are available to retry.";
     else job.Note=queue.Checkpoint(job).Exists?"Cancelled. Retry to resume the saved articles.":"";
     SaveStatus(job);Navigate("Downloads");
    };actions.Children.Add(cancel);
   }
   else
   {
    if(job.State=="Failed"||job.State=="Cancelled"||job.State=="Interrupted"||job.State=="Needs attention")
    {
     // Extraction is retried only if the output folder still exists; otherwise the job falls back
     // to a full download retry.
     bool local=HasLocalFiles(job)&&Directory.Exists(job.Output);
     Button retry=Ui.Button(local?"Retry extraction":"Retry","light");
     retry.Click+=delegate
     {
      // The move happens first, so a failed save aborts before any job state changes.
      try{queue.MoveToEnd(job);}
      catch(Exception error){Alert(error.Message);return;}
      // A full retry clears the output paths and `RetryDigest`. `Percent` is reset only without a
      // checkpoint, so a resumable job keeps showing its saved progress.
      if(!local){job.Output=null;job.RetryDigest=null;job.RevealFile=null;}
      job.State="Queued";job.Note="";if(!queue.Checkpoint(job).Exists)job.Percent=0;SaveStatus(job);Navigate("Downloads");StartQueue();
     };actions.Children.Add(retry);
    }
    if(!string.IsNullOrWhiteSpace(job.Output))
    {
     Button openResult=Ui.Button("Open","light","folder");openResult.Click+=delegate{OpenResult(job);};actions.Children.Add(openResult);
    }
    Button remove=Ui.Button("Remove","light");
    remove.ToolTip="Remove this entry from the queue. Downloaded files stay in their folder.";
    remove.Margin=new Thickness(5,0,0,0);
    remove.Click+=delegate{try{queue.Remove(job);Navigate("Downloads");}catch(Exception error){Alert(error.Message);}};actions.Children.Add(remove);
   }
   Ui.Place(row,actions,2);
   Ui.Add(card,row,0);
   if(job==activeJob)
   {
    // The active job's status line and bar are kept in fields so progress can update them without
    // a redraw. The bar is indeterminate during extraction.
    progressText=meta;
    progressBar=new ProgressBar{Minimum=0,Maximum=100,Value=job.Percent,Height=6,IsIndeterminate=HasLocalFiles(job),Foreground=Ui.Brush("#BB813D"),Background=Ui.Brush("#E8EBE3"),BorderThickness=new Thickness(0)};
    Ui.Add(card,progressBar,12);
   }
   else if(!string.IsNullOrWhiteSpace(job.Note))
   {
    // Completed notes drop the skipped-companion sentence. For example, "Done. Skipped 2
    // unavailable .nfo companions." becomes "Done.".
    string note=job.State=="Complete"?Regex.Replace(job.Note," Skipped [0-9]+ unavailable \\.nfo companions?\\.",""):job.Note;
    Ui.Add(card,Ui.Label(note,13,"#546259",false),6);
   }
   Border item=Ui.Card(card,"#FFFFFF","#D7DCD3",16,10);
   if(CanReorderJob(job))WireQueueDragging(item,job);
   Ui.Add(body,item,10);
  }
 }
 /// <summary>
 /// Iterates over a copy because removal changes `queue.Jobs`. Inactive jobs are removed directly.
 /// The active job is marked and its transfer cancelled in `finally`, so it is stopped even if
 /// `MarkRemoving` throws. Only the last failure message is reported.
 /// </summary>
 void RemoveAllJobs()
 {
  queueGeneration++;
  string failure=null;
  foreach(Job job in queue.Jobs.ToArray())
   try
   {
    if(job!=activeJob)
    {
     queue.Remove(job);continue;
    }
    removingJob=job;
    yieldingJob=null;
    if(activeCheckpoint!=null)activeCheckpoint.PauseRequested=false;
    try{queue.MarkRemoving(job);}finally{if(transferCancellation!=null)transferCancellation.Cancel();}
   }
   catch(Exception error)
   {
    failure=error.GetBaseException().Message;
    // A failed inactive entry stays listed as "Removal pending" with the error, so the user can
    // remove it individually.
    if(job!=activeJob)
    {
     job.State="Removal pending";
     job.Note="Click Remove to try again. "+failure;
    }
   }
  if(queue.Jobs.Count==0)queueStorageFailed=false;
  // While exiting, the page is not redrawn and no alert is shown.
  if(!exiting)Navigate("Downloads");
  if(failure!=null&&!exiting)Alert("Some queue entries could not be removed. "+failure);
 }
 Button QueueMoveButton(Job job,int stepBy,bool enabled)
 {
  string label=stepBy<0?"Move up":"Move down";
  Button button=Ui.Button(stepBy<0?"↑":"↓","light");
  button.ToolTip=label;button.IsEnabled=enabled;
  button.Width=33;button.Padding=new Thickness(2,5,2,5);button.Margin=new Thickness(0,0,4,0);
  AutomationProperties.SetName(button,label+" · "+job.Title);
  button.Click+=delegate
  {
   // The reorderable list is recomputed at click time because the queue can change after the
   // button was drawn. For a job at index 2, up targets index 1 with `after` false (placed before
   // it), and down targets index 3 with `after` true.
   List<Job> jobs=queue.Jobs.Where(CanReorderJob).ToList();
   int index=jobs.IndexOf(job)+stepBy;
   if(index>=0&&index<jobs.Count)MoveJobTo(job,jobs[index],stepBy>0);
  };
  return button;
 }
 bool CanReorderJob(Job job)
 {
  // Queued jobs can always move. The active job can move unless its transfer is being cancelled
  // for a reason other than yielding. Nothing moves while exiting.
  return !exiting&&job!=null&&job!=removingJob&&(job.State=="Queued"||(job==activeJob&&(yieldingJob==job||transferCancellation==null||!transferCancellation.IsCancellationRequested)));
 }
 void ToggleQueuePause()
 {
  if(exiting)return;
  // The new setting is saved before anything else changes. On failure the queue keeps its previous
  // paused state.
  try{queue.SetPaused(!queue.IsPaused);}
  catch(Exception error){Alert("Could not save the queue setting. "+error.GetBaseException().Message);return;}
  if(queue.IsPaused)PauseActiveJob("");
  if(page=="Downloads")Navigate("Downloads");
  if(!queue.IsPaused)StartQueue();
 }
 void PauseActiveJob(string note)
 {
  // Returns early if there is no active transfer or it is already stopping, so a second pause
  // cannot overwrite the state or note.
  if(activeJob==null||transferCancellation==null||transferCancellation.IsCancellationRequested)return;
  yieldingJob=activeJob;
  activeJob.State="Pausing";
  activeJob.Note=note;
  SaveStatus(activeJob);
  if(activeCheckpoint!=null)activeCheckpoint.PauseRequested=true;
  transferCancellation.Cancel();ShowRailRate();
 }
 void MoveJobTo(Job job,Job target,bool after)
 {
  if(!CanReorderJob(job)||!CanReorderJob(target))return;
  try{if(!queue.MovePriority(job,target,after))return;}
  catch(Exception error){Alert("The queue order could not be saved. "+error.Message);return;}
  // Finds the job that should now run: the first reorderable one that can make progress, meaning
  // it has local files to extract or a news server is configured. If that job is not the active
  // one, the active job yields.
  Job next=queue.Jobs.FirstOrDefault(j=>CanReorderJob(j)&&(HasLocalFiles(j)||settings.IsNewsConfigured));
  if(next!=null&&next!=activeJob)PauseActiveJob("Paused for a higher-priority download.");
  if(page=="Downloads")Navigate("Downloads");
  StartQueue();
 }
 void OpenResult(Job job)
 {
  // Falls back to opening the output folder when there is no reveal file or it is missing.
  if(string.IsNullOrEmpty(job.RevealFile)||!File.Exists(job.RevealFile)){OpenDirectory(job.Output);return;}
  try
  {
   string file=Path.GetFullPath(job.RevealFile);
   // The file must lie inside `Output`. The trailing backslash stops `C:\Out2\x` from matching
   // `C:\Out`.
   if(!file.StartsWith(Path.GetFullPath(job.Output).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)){OpenDirectory(job.Output);return;}
   string explorer=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe");
   // Explorer is started from the Windows folder with `/select` and a quoted path. The returned
   // process handle is disposed at once.
   using(Process.Start(new ProcessStartInfo(explorer,"/select,\""+file+"\""){UseShellExecute=false})){}
  }
  catch(Exception error){Alert(error.Message);}
 }
 /// <summary>
 /// An output path with no reveal file is treated as a job whose remaining work is extracting files
 /// already downloaded.
 /// </summary>
 static bool HasLocalFiles(Job job){return !string.IsNullOrWhiteSpace(job.Output)&&string.IsNullOrEmpty(job.RevealFile);}
 static string RunningText(Job job)
 {
  if(HasLocalFiles(job))return "Extracting saved archives…";
  // An empty note means the job is still connecting. Rate and connection count are shown only then
  // or while downloading. For example: "Downloading · 45% · 2.5 MB/s · 8/20 connections".
  bool connecting=string.IsNullOrWhiteSpace(job.Note);string value=connecting?"Connecting to the news server…":job.Note+" · "+job.Percent+"%";
  if(connecting||job.Note=="Downloading")value+=" · "+Rate(job.BytesPerSecond)+" · "+ConnectionCount(job);
  return value;
 }
 static string ConnectionCount(Job job){return job.ActiveConnections+"/"+job.ConnectionLimit+" connections";}
 /// <summary>
 /// Uses decimal megabytes: 2,500,000 bytes per second shows as "2.5 MB/s".
 /// </summary>
 static string Rate(double bytesPerSecond){return (bytesPerSecond/1000000).ToString("0.0")+" MB/s";}
 bool SaveStatus(Job job)
 {
  // Errors are swallowed here and surfaced through the banner that `queueStorageFailed` enables on
  // the next redraw.
  try{queue.Save(job);return true;}
  catch(Exception){queueStorageFailed=true;return false;}
 }
 void CreateIndexerWelcome(Grid host)
 {
  StackPanel copy=new StackPanel();
  Ui.Add(copy,Ui.Label("Open your NZB indexer",26,"#232A25",true),0);
  Ui.Add(copy,Ui.Label("Enter the website address above to browse for downloads.",15,"#546259",false),8);
  // The welcome panel starts collapsed and fills its host cell once it is made visible.
  indexerWelcome=new Border{Child=copy,Padding=new Thickness(32),Background=Ui.Brush("#F7F7F2"),VerticalAlignment=VerticalAlignment.Stretch,Visibility=Visibility.Collapsed};
  host.Children.Add(indexerWelcome);
 }
}
}
