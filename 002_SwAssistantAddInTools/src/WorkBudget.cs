using System;
using System.Threading;
namespace SwAssistant.AddIn.Tools{
 /// <summary>Shared deadline for a collection: once it passes, sections are skipped and the answer
 /// comes back with whatever was collected.</summary>
 public static class WorkBudget{
  static long _deadline;
  /// <summary>Starts (or replaces) the shared deadline.</summary>
  public static void Start(int milliseconds){Interlocked.Exchange(ref _deadline,DateTime.UtcNow.Ticks+TimeSpan.FromMilliseconds(milliseconds).Ticks);}
  public static void Clear(){Interlocked.Exchange(ref _deadline,0);}
  /// <summary>Lets a running budget expire at once.</summary>
  public static void Yield(){if(Interlocked.Read(ref _deadline)!=0)Interlocked.Exchange(ref _deadline,1);}
  public static bool Active=>Interlocked.Read(ref _deadline)!=0;
  /// <summary>
  /// Zero means no budget, so Expired is false when none is running; Yield's value 1 is always in
  /// the past.
  /// </summary>
  public static bool Expired=>Interlocked.Read(ref _deadline)is long d&&d!=0&&DateTime.UtcNow.Ticks>d;
 }
}
