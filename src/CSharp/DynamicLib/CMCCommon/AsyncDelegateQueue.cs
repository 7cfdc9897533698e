using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CMCCommon
{
  /// <summary>
  /// One background worker that calls the queued delegates in order, one at a time.
  /// </summary>
  public class AsyncDelegateQueue : IDisposable
  {
    private BlockingCollection<Tuple<Delegate, object[]>> iQueue;
    private Thread                                        iThread;

    public AsyncDelegateQueue(String aName)
    {
      iQueue  = new BlockingCollection<Tuple<Delegate, object[]>>();
      iThread = new Thread(Run);
      iThread.Name         = aName;
      iThread.IsBackground = true;
      iThread.Start();
    }

    public ThreadPriority Priority
    {
      get { return iThread.Priority; }
      set { iThread.Priority = value; }
    }

    public void Queue(Delegate aDelegate, object[] aArgs)
    {
      iQueue.Add(Tuple.Create(aDelegate, aArgs));
    }

    private void Run()
    {
      foreach (Tuple<Delegate, object[]> call in iQueue.GetConsumingEnumerable())
      {
        try
        {
          call.Item1.DynamicInvoke(call.Item2);
        }
        catch (Exception)
        {
          // a call that throws does not stop the queue
        }
      }
    }

    public void Dispose()
    {
      iQueue.CompleteAdding();
    }
  }
}
