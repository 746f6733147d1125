/*
 * Collects byte counts from concurrent connections and reports download progress with a smoothed
 * speed. Progress sends stage changes at once. A 500 ms timer reports, during the Downloading
 * stage, a rate measured over about four seconds. If the report callback throws, the timer stores
 * the exception and cancels the stop source, and ThrowCallbackError rethrows it. Finish writes
 * totals, and Dispose stops further reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AlnoTec
{
  internal sealed class TransferRate : IDisposable
  {
    private readonly Action<DownloadProgress> report;
    private readonly CancellationTokenSource stop;
    private readonly Timer timer;
    private readonly object gate = new object();
    /// <summary>
    /// Pairs of timestamp and byte total, oldest first.
    /// </summary>
    private readonly Queue<KeyValuePair<long, long>> samples = new Queue<KeyValuePair<long, long>>();
    private long bytes;
    private long firstRead;
    private long lastRead;
    private int connections;
    private int connectionLimit = DownloadEngine.DefaultConnections;
    private bool closed;
    private DownloadProgress latest;
    private ExceptionDispatchInfo callbackError;

    internal TransferRate(Action<DownloadProgress> report, CancellationTokenSource stop)
    {
      this.report=report; this.stop=stop;
      if(null!=report) timer=new Timer(Tick, null, 500, 500);
    }
    internal void Receive(int count)
    {
      long now=Stopwatch.GetTimestamp();
      // Only the first call sets firstRead, because the exchange succeeds only while it is zero.
      Interlocked.CompareExchange(ref firstRead, now, 0);
      Interlocked.Add(ref bytes, count);
      Interlocked.Exchange(ref lastRead, now);
    }
    internal void SetConnections(int count)
    { Volatile.Write(ref connections, count); }
    internal void SetLimit(int maximum)
    {
      lock(gate) connectionLimit=maximum;
    }
    internal void Progress(DownloadProgress state)
    {
      if(null==report) return;
      bool stageChanged;
      lock(gate)
      {
        stageChanged=latest==null||latest.Stage!=state.Stage;
        state.ActiveConnections=Volatile.Read(ref connections);
        state.ConnectionLimit=connectionLimit;
        latest=state;
        // A report for the same stage only replaces latest, which the timer reports. A new stage
        // restarts the window from the current total.
        if(!stageChanged||closed) return;
        // A resumed part or a rebuild changes the accounting base. Never report
        // a rate that spans that change because it would show unrelated bytes.
        samples.Clear();
        samples.Enqueue(new KeyValuePair<long, long>(
          Stopwatch.GetTimestamp(), Interlocked.Read(ref bytes)));
        report(state);
      }
    }
    private void Tick(object ignored)
    {
      lock(gate)
      {
        if(closed||null==latest||latest.Stage!="Downloading"||null!=callbackError) return;
        long now=Stopwatch.GetTimestamp();
        long current=Interlocked.Read(ref bytes);
        samples.Enqueue(new KeyValuePair<long, long>(now, current));
        // Samples older than four seconds are dropped, but one always remains. For example, 8 MB
        // read since a sample 4 s old gives 2 MB/s, and a lone fresh sample gives 0.
        long window=now-(4L*Stopwatch.Frequency);
        while(samples.Count>1&&samples.Peek().Key<window) samples.Dequeue();
        KeyValuePair<long, long> first=samples.Peek();
        double speed=now==first.Key?0:(current-first.Value)*
          (double)Stopwatch.Frequency/(now-first.Key);
        try
        {
          report(new DownloadProgress
          {
            Stage=latest.Stage, Percent=latest.Percent,
            TotalBytes=latest.TotalBytes,
            CompletedBytes=latest.CompletedBytes, BytesPerSecond=speed,
            ActiveConnections=Volatile.Read(ref connections),
            ConnectionLimit=connectionLimit
          });
        }
        catch(Exception error)
        {
          // Preserve the progress target's exception identity for callers.
          callbackError=ExceptionDispatchInfo.Capture(error);
          stop.Cancel(); return;
        }
      }
    }
    internal void ThrowCallbackError()
    {
      lock(gate) if (null!=callbackError) callbackError.Throw();
    }
    internal void Finish(DownloadResult result)
    {
      result.ReceivedBytes=Interlocked.Read(ref bytes);
      long ticks=Interlocked.Read(ref lastRead)-Interlocked.Read(ref firstRead);
      // The time spans the first to the last Receive. A single read gives zero seconds and an
      // average of 0.
      result.TransferSeconds=Math.Max(0, ticks)/(double)Stopwatch.Frequency;
      result.AverageBytesPerSecond=result.TransferSeconds==0?0:
        result.ReceivedBytes/result.TransferSeconds;
    }
    public void Dispose()
    {
      lock(gate) closed=true;
      if(null!=timer) timer.Dispose();
    }
  }
}
