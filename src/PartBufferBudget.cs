/*
 * Caps the total bytes of part buffers held at once: Reserve blocks until enough is free, waking
 * every 200 ms to notice cancellation, and Release returns bytes and wakes all waiters.
 */
using System.IO;
using System.Threading;

namespace AlnoTec {
internal sealed class PartBufferBudget {
  private readonly long capacity;
  private long inUse;
  private readonly object gate = new object();

  internal PartBufferBudget(long capacity) { this.capacity = capacity; }

  internal void Reserve(int bytes, CancellationToken token) {
    lock (gate) {
      if (bytes > capacity) throw new InvalidDataException("The article exceeds the transfer memory budget.");
      while (bytes > capacity - inUse) {
        token.ThrowIfCancellationRequested();
        Monitor.Wait(gate, 200);
      }
      token.ThrowIfCancellationRequested();
      inUse += bytes;
    }
  }

  internal void Release(int bytes) {
    lock (gate) { inUse -= bytes; Monitor.PulseAll(gate); }
  }
}
}
