using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NCommon;
using NTimeline;

namespace TimelineExample
{
  /// <summary>
  /// The player's part, as the example plays it: it keeps the properties, hands queued commands back to the
  /// timeline, and prints what the timeline asks of it (into Printed too). The microphone and the VoIP line are
  /// device stand-ins: a timer that feeds 100 ms of a generated tone every 100 ms.
  /// </summary>
  public class ExamplePlayer : IPlayerApiTimeline
  {
    public const Int32 SAMPLE_RATE = 16000;

    public CTimeline          Timeline;
    public List<String>       Printed = new List<String>();
    private Dictionary<UInt32, Dictionary<TProperty, object>> iContainers = new Dictionary<UInt32, Dictionary<TProperty, object>>();
    private Int32             iContainerCount;
    private Timer             iMicrophone;
    private Timer             iVoip;

    public ExamplePlayer()
    {
      SetProperty(TProperty.POSITION_INVALID, 1L);    // the timeline reports positions
    }

    public T GetProperty<T>(TProperty aProperty)
    {
      return GetProperty<T>(aProperty, 0);
    }

    public T GetProperty<T>(TProperty aProperty, UInt32 aPropertyContainer)
    {
      lock (iContainers)
      {
        Dictionary<TProperty, object> properties;
        object value;
        if (iContainers.TryGetValue(aPropertyContainer, out properties) && properties.TryGetValue(aProperty, out value))
        {
          return (T)value;
        }
        return default(T);
      }
    }

    public void SetProperty<T>(TProperty aProperty, T aValue)
    {
      SetProperty(aProperty, aValue, 0);
    }

    public void SetProperty<T>(TProperty aProperty, T aValue, UInt32 aPropertyContainer)
    {
      lock (iContainers)
      {
        if (!iContainers.ContainsKey(aPropertyContainer))
        {
          iContainers[aPropertyContainer] = new Dictionary<TProperty, object>();
        }
        iContainers[aPropertyContainer][aProperty] = aValue;
      }
    }

    public UInt32 GetPropertyContainer()
    {
      return (UInt32)Interlocked.Increment(ref iContainerCount);
    }

    public void EventCall(TEventCall aEventCall, UInt32 aPropertyContainer)
    {
      ThreadPool.QueueUserWorkItem(state =>
      {
        try
        {
          Timeline.EventCall(aEventCall, aPropertyContainer);
        }
        catch (Exception e)
        {
          Print(aEventCall + " failed: " + e.Message);
        }
      });
    }

    public void AsyncEventCallback(TEventCallback aEventCallback)
    {
      if (aEventCallback == TEventCallback.UPDATE_SUBTITLE)
      {
        Print("subtitle: \"" + GetProperty<String>(TProperty.SUBTITLE_TEXT) + "\"");
      }
      else if (aEventCallback == TEventCallback.ERROR)
      {
        Print("error " + (TError)GetProperty<long>(TProperty.ERROR) + ": " + GetProperty<String>(TProperty.ERROR_TEXT));
      }
      else if (aEventCallback != TEventCallback.UPDATE_POSITION)    // that one comes every tick
      {
        Print(aEventCallback.ToString());
      }
    }

    public void AsyncAnnotationCall(TAnnotationCallType aCallType, CAnnotation aAnnotation, UInt32 aPropertyContainer)
    {
      String line = aCallType + " " + aAnnotation.iType + " " + aAnnotation.iId;
      if ((aCallType == TAnnotationCallType.START) || (aCallType == TAnnotationCallType.SEEK))
      {
        line += " at " + GetProperty<long>(TProperty.ANNOTATION_START_OFFSET, aPropertyContainer);
      }
      Print(line);
      if (aCallType == TAnnotationCallType.CREATE)
      {
        UInt32 container = GetPropertyContainer();
        SetProperty(TProperty.EVENT_ID, aAnnotation, container);
        EventCall(TEventCall.ANNOT_CREATED, container);
      }
    }

    public void TimelineInfoHandler(TimelineInfo aTimelineInfo)
    {
      Print("timeline at " + aTimelineInfo.Position + ": program " + (aTimelineInfo.ProgramTrackSilent ? "silent" : "sounding") +
            ", student " + (aTimelineInfo.StudentTrackSilent ? "silent" : "sounding"));
    }

    public void StartMicRecord()
    {
      iMicrophone = new Timer(state => Timeline.MicRecordData(Tone(100), SAMPLE_RATE), null, 100, 100);
    }

    public void StopMicRecord()
    {
      iMicrophone?.Dispose();
    }

    public void StartVoipRecord()
    {
      iVoip = new Timer(state => Timeline.VoipRecordData(Tone(100), SAMPLE_RATE), null, 100, 100);
    }

    public void StopVoipRecord()
    {
      iVoip?.Dispose();
    }

    /// <summary>
    /// A command with its one parameter, in a property container of its own
    /// </summary>
    public void Command<T>(TEventCall aEventCall, TProperty aProperty, T aValue)
    {
      UInt32 container = GetPropertyContainer();
      SetProperty(aProperty, aValue, container);
      Timeline.EventCall(aEventCall, container);
    }

    /// <summary>
    /// An annotation as the player reads it from a lesson; the timeline gives it its id
    /// </summary>
    public static CAnnotation NewAnnotation(TAnnotationType aType, TAVQTrackType aTrack, Int64 aStartPos, Int64 aPeriod)
    {
      CAnnotation result = new CAnnotation(0);
      result.iType         = aType;
      result.iAVQTrackType = aTrack;
      result.iStartPos     = aStartPos;
      result.iPeriod       = aPeriod;
      return result;
    }

    public void Print(String aLine)
    {
      lock (Printed)
      {
        Printed.Add(aLine);
      }
      Console.WriteLine(aLine);
    }

    /// <summary>
    /// aMilliseconds of a 440 Hz tone at half scale, 16 kHz 16-bit mono
    /// </summary>
    public static byte[] Tone(Int32 aMilliseconds)
    {
      byte[] result = new byte[SAMPLE_RATE / 1000 * aMilliseconds * 2];
      for (Int32 i = 0; i < result.Length / 2; i++)
      {
        BitConverter.TryWriteBytes(new Span<byte>(result, i * 2, 2), (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / SAMPLE_RATE)));
      }
      return result;
    }

    /// <summary>
    /// A new WAV file of aMilliseconds of the tone
    /// </summary>
    public static String WriteToneWav(Int32 aMilliseconds)
    {
      String result = Path.Combine(Path.GetTempPath(), "avq-program-" + Guid.NewGuid() + ".wav");
      using (WaveFileWriter writer = new WaveFileWriter(result, new WaveFormat(SAMPLE_RATE, 16, 1)))
      {
        byte[] tone = Tone(aMilliseconds);
        writer.Write(tone, 0, tone.Length);
      }
      return result;
    }
  }
}
