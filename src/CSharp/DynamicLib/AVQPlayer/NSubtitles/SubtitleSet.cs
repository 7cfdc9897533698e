/*
 * Keeps a list of subtitles and a software clock whose value is iPosition plus the time passed
 * since iClockStart while a timer runs; Pause freezes that value into iPosition. Every 20 ms
 * OnTimer looks up the subtitle under the clock and tells the owner only when it differs from the
 * last one. The owner hears nothing until SetOwner is called. Each state change, including the
 * timer callback, takes the lock on the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NSubtitles
{
  public interface SubtitleOwnerIface
  {
    void SubtitleChanged(SubtitleSet aSubtitles, Subtitle aSubtitle);   // aSubtitle null: none
  }

  public class SubtitleTime
  {
    public Int64 Time;    // ms

    public SubtitleTime(Int64 aTime)
    {
      Time = aTime;
    }
  }

  public class Subtitle
  {
    public SubtitleTime Start;
    public SubtitleTime End;
    public String       Text;

    public Subtitle(Int64 aStart, Int64 aEnd, String aText)
    {
      Start = new SubtitleTime(aStart);
      End   = new SubtitleTime(aEnd);
      Text  = aText;
    }
  }

  /// <summary>
  /// A set of subtitles with its own clock: while it plays, a short timer tells the owner
  /// each time the subtitle under the clock changes.
  /// </summary>
  public class SubtitleSet
  {
    private List<Subtitle>      iSubtitles = new List<Subtitle>();
    private SubtitleOwnerIface  iOwner;
    private Subtitle            iCurrent;
    private Int64               iPosition;     // clock at iClockStart
    private DateTime            iClockStart;
    private Timer               iTimer;        // null: the clock holds

    public int Count
    {
      get { return iSubtitles.Count; }
    }

    public Subtitle GetByIndex(int aIndex)
    {
      return iSubtitles[aIndex];
    }

    public void Add(Subtitle aSubtitle)
    {
      lock (iSubtitles)
      {
        iSubtitles.Add(aSubtitle);
      }
    }

    public void SetOwner(SubtitleOwnerIface aOwner)
    {
      iOwner = aOwner;
    }

    /// <summary>
    /// While playing, the clock carries on from aPosition; while paused, aPosition is the value
    /// Play resumes from.
    /// </summary>
    public void Seek(Int64 aPosition)
    {
      lock (iSubtitles)
      {
        iPosition   = aPosition;
        iClockStart = DateTime.Now;
      }
    }

    public void Play()
    {
      lock (iSubtitles)
      {
        if (iTimer == null)
        {
          iClockStart = DateTime.Now;
          iTimer      = new Timer(OnTimer, null, 0, 20);
        }
      }
    }

    public void Pause()
    {
      lock (iSubtitles)
      {
        if (iTimer != null)
        {
          // Freezes the clock before the timer is disposed: after Seek(500), Play and 1200 ms,
          // iPosition becomes about 1700.
          iPosition = GetClock();
          iTimer.Dispose();
          iTimer = null;
        }
      }
    }

    public void Stop()
    {
      lock (iSubtitles)
      {
        Pause();
        SetCurrent(null);
      }
    }

    private Int64 GetClock()
    {
      return iPosition + (Int64)(DateTime.Now - iClockStart).TotalMilliseconds;
    }

    private void OnTimer(object aState)
    {
      lock (iSubtitles)
      {
        // Skips a callback that fired just before Pause cleared the timer.
        if (iTimer != null)
        {
          Int64 clock = GetClock();
          // The first match in insertion order wins; with no match the result is null, and the
          // owner is told that none is shown.
          SetCurrent(iSubtitles.Find(s => (s.Start.Time <= clock) && (clock < s.End.Time)));
        }
      }
    }

    private void SetCurrent(Subtitle aSubtitle)
    {
      if (aSubtitle != iCurrent)
      {
        iCurrent = aSubtitle;
        if (iOwner != null)
        {
          iOwner.SubtitleChanged(this, aSubtitle);
        }
      }
    }
  }
}
