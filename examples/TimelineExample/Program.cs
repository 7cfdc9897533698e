/*
 * Drives the timeline through a fixed script as a player would. It wires an ExamplePlayer and a
 * CTimeline to each other and adds three annotations. It then plays, pauses, seeks, speaks and
 * records VoIP, sleeping between steps so the timeline's threads can act, and prints the result.
 * Commands that carry a parameter go through ExamplePlayer.Command, which puts the value in a
 * fresh property container before calling the timeline; commands without one go straight to
 * iTimeline.EventCall. Position and state are read back from the player's container 0.
 */
using System;
using System.Threading;
using NCommon;
using NSubtitles;
using NTimeline;

namespace TimelineExample
{
  /// <summary>
  /// Plays the player's part: puts a program recording, a bookmark and subtitles on the timeline, plays, pauses,
  /// seeks, lets the student speak and records a VoIP stretch, and prints what the timeline reports.
  /// </summary>
  public static class Program
  {
    private static ExamplePlayer iPlayer;
    private static CTimeline     iTimeline;

    public static void Main()
    {
      iPlayer   = new ExamplePlayer();
      iTimeline = new CTimeline(iPlayer);
      // ExamplePlayer.Command, its queued EventCall and both recording timers all call through
      // Timeline, so the link is set before any command is sent.
      iPlayer.Timeline = iTimeline;
      iTimeline.InitializeTimeline();

      Step("Add a 3 s program recording, a bookmark at 1.5 s and a subtitle set");
      // The 3000 ms period matches the 3000 ms tone that the next line writes to the WAV file.
      CAnnotation program = ExamplePlayer.NewAnnotation(TAnnotationType.PROGRAM, TAVQTrackType.AUDIO_LANE, 0, 3000);
      program.iFilename = ExamplePlayer.WriteToneWav(3000);
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, program);
      CAnnotation bookmark = ExamplePlayer.NewAnnotation(TAnnotationType.BOOKMARK, TAVQTrackType.AUDIO_LANE, 1500, 0);
      bookmark.iGuiSlot = 1;
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, bookmark);
      CAnnotation subtitles = ExamplePlayer.NewAnnotation(TAnnotationType.SUBTITLE_SET, TAVQTrackType.SUBTITLE_TRACK, 0, -1);
      subtitles.iSubtitles = new SubtitleSet();
      subtitles.iSubtitles.Add(new Subtitle(0, 1000, "Good morning."));
      // SubtitleSet treats these ranges as half-open, so at exactly 1000 ms the first subtitle has
      // ended and this one is shown.
      subtitles.iSubtitles.Add(new Subtitle(1000, 2600, "How are you today?"));
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, subtitles);
      Thread.Sleep(300);    // the player creates the bookmark and the subtitle set
      Console.WriteLine("length " + iPlayer.GetProperty<long>(TProperty.LENGTH) + " ms, bookmark 1 at " + iTimeline.GetBookmarkPosition(1) + " ms");

      Step("Play for 1.2 s from 500 ms");
      // The L suffix boxes an Int64, and the player's GetProperty<T> unboxes with a direct cast,
      // which succeeds only when the value is read back as exactly long.
      iPlayer.Command(TEventCall.UPDATE_MANUAL_POSITION, TProperty.MANUAL_POSITION, 500L);
      iTimeline.EventCall(TEventCall.PLAY);
      Thread.Sleep(1200);
      Position();

      Step("Pause");
      iTimeline.EventCall(TEventCall.PAUSE);
      Position();

      Step("Seek to 2 s and play on to the end");
      iPlayer.Command(TEventCall.UPDATE_MANUAL_POSITION, TProperty.MANUAL_POSITION, 2000L);
      iTimeline.EventCall(TEventCall.PLAY);
      Thread.Sleep(1300);
      Position();

      Step("Speak for 1 s from 1 s");
      iPlayer.Command(TEventCall.UPDATE_MANUAL_POSITION, TProperty.MANUAL_POSITION, 1000L);
      iPlayer.Command(TEventCall.SPEAK, TProperty.SPEAK_MODE, (Int64)TSpeakMode.NORMAL);
      Thread.Sleep(1000);
      iTimeline.EventCall(TEventCall.STOP_SPEAK);
      Position();

      Step("Record VoIP for 0.5 s from 0");
      iPlayer.Command(TEventCall.UPDATE_MANUAL_POSITION, TProperty.MANUAL_POSITION, 0L);
      iTimeline.EventCall(TEventCall.VOIP_RECORD);
      Thread.Sleep(500);
      iTimeline.EventCall(TEventCall.STOP_VOIP_RECORD);
      Thread.Sleep(300);    // the waveforms are made in the background

      Step("The timeline now");
      foreach (IAnnotation annotation in iTimeline.GetAnnotations())
      {
        Console.WriteLine(annotation.Type + " " + annotation.Id + ": " + annotation.StartPos + " ms for " + annotation.Period + " ms");
      }
      TGraphData graph = new TGraphData();
      if (iTimeline.GetProgramWaveform(ref graph))
      {
        Console.WriteLine("program waveform (one level per 100 ms): " + String.Join(" ", graph.iData));
      }
      if (iTimeline.GetStudentWaveform(ref graph))
      {
        Console.WriteLine("student waveform (one level per 100 ms): " + String.Join(" ", graph.iData));
      }

      iTimeline.EventCall(TEventCall.STOP);
      iTimeline.Dispose();
    }

    private static void Step(String aText)
    {
      Console.WriteLine();
      Console.WriteLine("== " + aText);
    }

    /// <summary>
    /// Both values come from container 0; a value never set reads as 0, which prints as position 0
    /// and state NONE.
    /// </summary>
    private static void Position()
    {
      Console.WriteLine("position " + iPlayer.GetProperty<long>(TProperty.POSITION) + " ms, state " + (TPlayerMode)iPlayer.GetProperty<long>(TProperty.STATE));
    }
  }
}
