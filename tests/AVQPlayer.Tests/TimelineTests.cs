/*
 * xUnit tests that drive a CTimeline through ExamplePlayer, which plays the player's part.
 * Commands go in through ExamplePlayer.Command, each in a fresh property container, and results
 * are read back from the player's properties and from the lines it printed. Each test builds its
 * own player and timeline in the constructor, and Dispose stops and disposes them afterwards.
 * Anything that depends on timing is polled with WaitFor, which fails after 5 s. Program
 * annotations get a generated WAV file of their own length.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using NCommon;
using NSubtitles;
using NTimeline;
using TimelineExample;
using Xunit;

// The timeline runs on wall-clock timers: one test at a time keeps them on time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AVQPlayer.Tests
{
  public class TimelineTests : IDisposable
  {
    private ExamplePlayer iPlayer;
    private CTimeline     iTimeline;

    /// <summary>
    /// Timeline is set on the player before InitializeTimeline, so any command or recording data
    /// the player forwards from then on has a timeline to reach.
    /// </summary>
    public TimelineTests()
    {
      // The timeline's clocks run on the thread pool, where the test host and this test's waiting hold two threads
      ThreadPool.SetMinThreads(8, 8);
      iPlayer   = new ExamplePlayer();
      iTimeline = new CTimeline(iPlayer);
      iPlayer.Timeline = iTimeline;
      iTimeline.InitializeTimeline();
    }

    public void Dispose()
    {
      // iTimeline is null here when the test has already disposed it itself.
      if (iTimeline != null)
      {
        iTimeline.EventCall(TEventCall.STOP);
        iTimeline.Dispose();
      }
    }

    /// <summary>
    /// Command calls EventCall on this thread, so the returned annotation already carries its id.
    /// Whether it is listed yet depends on how it is created, which is why some tests wait for it.
    /// </summary>
    private CAnnotation Add(TAnnotationType aType, TAVQTrackType aTrack, Int64 aStartPos, Int64 aPeriod, String aFilename = null)
    {
      CAnnotation result = ExamplePlayer.NewAnnotation(aType, aTrack, aStartPos, aPeriod);
      result.iFilename = aFilename;
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, result);
      return result;
    }

    private CAnnotation AddProgram(Int64 aStartPos, Int64 aPeriod)
    {
      return Add(TAnnotationType.PROGRAM, TAVQTrackType.AUDIO_LANE, aStartPos, aPeriod, ExamplePlayer.WriteToneWav((Int32)aPeriod));
    }

    private void Seek(Int64 aPosition)
    {
      iPlayer.Command(TEventCall.UPDATE_MANUAL_POSITION, TProperty.MANUAL_POSITION, aPosition);
    }

    private Int64 Get(TProperty aProperty)
    {
      return iPlayer.GetProperty<long>(aProperty);
    }

    /// <summary>
    /// The list is locked because the player also prints from timer and thread-pool threads.
    /// </summary>
    private bool Printed(String aLine)
    {
      lock (iPlayer.Printed)
      {
        return iPlayer.Printed.Contains(aLine);
      }
    }

    private IAnnotation Find(Func<IAnnotation, bool> aMatch)
    {
      return iTimeline.GetAnnotations().FirstOrDefault(aMatch);
    }

    /// <summary>
    /// Checks every 10 ms; the Assert fails the test once 5000 ms have passed.
    /// </summary>
    private static void WaitFor(Func<bool> aCondition)
    {
      Stopwatch watch = Stopwatch.StartNew();
      while (!aCondition())
      {
        Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
        Thread.Sleep(10);
      }
    }

    [Fact]
    public void InitializeTimeline_SetsTheClockAndTheAddRemoveFeature()
    {
      Assert.Equal(33, Get(TProperty.TIMELINE_UPDATE_INTERVAL));
      Assert.Equal(1, Get(TProperty.TIMELINE_UPDATE_VISUAL));
      Assert.Equal(750, Get(TProperty.TIMELINE_UPDATE_VISUAL_INTERVAL));
      Assert.Equal(1, Get(TProperty.FEATURE_ADD_REMOVE_ANNOTS));
      // Only bit 0x400 of FEATURES is checked, whatever the other bits are.
      Assert.Equal(0x400, Get(TProperty.FEATURES) & 0x400);
      Assert.Equal(0, Get(TProperty.LENGTH));
    }

    [Fact]
    public void Features_FollowPlaySpeakAndClear()
    {
      iTimeline.DoFeaturePlay();
      // Mask 0x1836 covers bits 0x1000, 0x800, 0x20, 0x10, 0x4 and 0x2. After play exactly 0x800,
      // 0x20 and 0x4 of these must be set; after speak exactly 0x1000, 0x4 and 0x2.
      Assert.Equal(0x800 | 0x4 | 0x20, Get(TProperty.FEATURES) & 0x1836);
      Assert.Equal(new long[] { 0, 1, 0, 1 }, new[] { Get(TProperty.FEATURE_PLAY), Get(TProperty.FEATURE_PAUSE),
                                                       Get(TProperty.FEATURE_SPEAK_PAUSE), Get(TProperty.FEATURE_STOP) });
      iTimeline.DoFeatureSpeak();
      Assert.Equal(0x1000 | 0x4 | 0x2, Get(TProperty.FEATURES) & 0x1836);
      Assert.Equal(new long[] { 0, 0, 1 }, new[] { Get(TProperty.FEATURE_SPEAK), Get(TProperty.FEATURE_PAUSE), Get(TProperty.FEATURE_SPEAK_PAUSE) });
      iTimeline.DoFeatureClear();
      // Mask 0x1bf6 adds 0x200, 0x100, 0x80 and 0x40. After clear only 0x20, 0x40 and 0x200 of the
      // masked bits may be set.
      Assert.Equal(0x20 | 0x40 | 0x200, Get(TProperty.FEATURES) & 0x1bf6);
      Assert.Equal(new long[] { 1, 0, 1 }, new[] { Get(TProperty.FEATURE_OPEN), Get(TProperty.FEATURE_SAVE), Get(TProperty.FEATURE_CAN_CLOSE) });
    }

    [Fact]
    public void AddAnnotations_ListsThemAndSetsTheLength_IgnoresOnesWithoutTrack()
    {
      CAnnotation program = AddProgram(1000, 2000);
      Assert.Equal(2000, iTimeline.GetIAnnotation(program.iId).Period);
      // A program at 1000 lasting 2000 ms makes both LENGTH and END_POS 1000 + 2000 = 3000.
      Assert.Equal(new long[] { 3000, 3000 }, new[] { Get(TProperty.LENGTH), Get(TProperty.END_POS) });

      // An annotation on NO_TRACK is never listed. The bookmark has length 0, so it is listed only
      // after the player answers CREATE with ANNOT_CREATED on the thread pool, which is why the
      // test waits.
      CAnnotation untracked = Add(TAnnotationType.IMAGE, TAVQTrackType.NO_TRACK, 0, 0);
      CAnnotation bookmark = ExamplePlayer.NewAnnotation(TAnnotationType.BOOKMARK, TAVQTrackType.AUDIO_LANE, 500, 0);
      bookmark.iGuiSlot = 7;
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, bookmark);
      WaitFor(() => iTimeline.GetBookmarkPosition(7) == 500);

      Assert.True(Printed("CREATE BOOKMARK " + bookmark.iId));
      Assert.Null(iTimeline.GetIAnnotation(untracked.iId));
      Assert.Equal(new[] { program.iId, bookmark.iId }, iTimeline.GetAnnotations().Select(a => a.Id));
    }

    [Fact]
    public void Play_StartsAtTheOffsetMovesAndPauses_SeekRestartsTheAnnotation()
    {
      CAnnotation program = AddProgram(1000, 3000);
      // The annotation object is the one the timeline holds, so this seek offset takes effect.
      // Played from 1500 into a program starting at 1000, the start offset is 1500 - 1000 + 200 =
      // 700; from 2500 it is 1700, and a seek to 3500 gives 2700.
      program.iSeekPosition = 200;
      Seek(1500);
      iTimeline.EventCall(TEventCall.PLAY);
      Assert.True(Printed("START PROGRAM 1 at 700"));
      WaitFor(() => Get(TProperty.POSITION) > 1600);

      iTimeline.EventCall(TEventCall.PAUSE);
      // After PAUSE the position must stay still for 100 ms, and the state must be NONE.
      Int64 paused = Get(TProperty.POSITION);
      Thread.Sleep(100);
      Assert.Equal(new long[] { paused, (long)TPlayerMode.NONE }, new[] { Get(TProperty.POSITION), Get(TProperty.STATE) });
      Assert.True(Printed("PAUSE PROGRAM 1"));

      Seek(2500);
      Assert.Equal(2500, Get(TProperty.POSITION));
      iTimeline.EventCall(TEventCall.PLAY);
      Assert.True(Printed("START PROGRAM 1 at 1700"));
      Seek(3500);
      Assert.True(Printed("SEEK PROGRAM 1 at 2700"));
    }

    [Fact]
    public void Play_StopsAtTheEnd_OrLoopsBackToBeginPos()
    {
      // A 0..1000 program played from 800 stops by itself at 1000. With LOOPMODE 1 and BEGIN_POS
      // 300, the same play starts the program again at 300.
      AddProgram(0, 1000);
      Seek(800);
      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => Get(TProperty.STATE) == (long)TPlayerMode.NONE);
      Assert.Equal(1000, Get(TProperty.POSITION));
      Assert.True(Printed("STOP PROGRAM 1"));

      iPlayer.SetProperty(TProperty.LOOPMODE, 1L);
      iPlayer.SetProperty(TProperty.BEGIN_POS, 300L);
      Seek(800);
      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => Printed("START PROGRAM 1 at 300"));
    }

    [Fact]
    public void PauseBookmark_PausesAtItsStartOnce()
    {
      // Playback pauses at the start of the 300..600 bookmark. The second PLAY passes 600 because
      // the hit removed the bookmark.
      AddProgram(0, 3000);
      iTimeline.EnablePauseBookmark(300, 600);
      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => Get(TProperty.STATE) == (long)TPlayerMode.NONE && Get(TProperty.POSITION) == 300);

      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => Get(TProperty.POSITION) > 700);
      Assert.Equal((long)TPlayerMode.PLAYBACK, Get(TProperty.STATE));
    }

    [Fact]
    public void Delete_ClosesTheAnnotationAndShortensTheTimeline_UnknownIdDoesNothing()
    {
      // The programs get ids 1 and 2 in the order they are added. Deleting the 2000 ms one leaves
      // the length of the 1000 ms one, and the unknown id 99 changes nothing.
      AddProgram(0, 1000);
      CAnnotation longer = AddProgram(0, 2000);
      iPlayer.Command(TEventCall.DELETE_ANNOT, TProperty.EVENT_ID, new CAnnotation(99));
      Assert.Equal(2, iTimeline.GetAnnotations().Count);

      iPlayer.Command(TEventCall.DELETE_ANNOT, TProperty.EVENT_ID, longer);
      Assert.True(Printed("CLOSE PROGRAM 2"));
      Assert.Null(iTimeline.GetIAnnotation(longer.iId));
      Assert.Equal(1000, Get(TProperty.LENGTH));
    }

    [Fact]
    public void CloseAllAnnotations_ThenClear_EmptiesTheTimeline()
    {
      AddProgram(0, 1000);
      // CloseAllAnnotations closes the annotation but keeps it listed; only CLEAR empties the
      // list.
      iTimeline.CloseAllAnnotations();
      Assert.True(Printed("CLOSE PROGRAM 1"));
      Assert.Single(iTimeline.GetAnnotations());

      iTimeline.EventCall(TEventCall.CLEAR);
      Assert.Empty(iTimeline.GetAnnotations());
      Assert.Equal(new long[] { 0, 1, 0 }, new[] { Get(TProperty.LENGTH), Get(TProperty.FEATURE_OPEN), Get(TProperty.FEATURE_PLAY) });
    }

    [Fact]
    public void Dispose_ClosesTheAnnotationsAndStopsTheClock()
    {
      AddProgram(0, 3000);
      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => Get(TProperty.POSITION) > 100);
      // After Dispose the annotation must be closed, and the clock must no longer move the
      // position.
      iTimeline.Dispose();
      iTimeline = null;
      Assert.True(Printed("CLOSE PROGRAM 1"));
      Thread.Sleep(50);    // a tick already under way
      Int64 position = Get(TProperty.POSITION);
      Thread.Sleep(100);
      Assert.Equal(position, Get(TProperty.POSITION));
    }

    [Fact]
    public void Waveforms_LayTheLevelsAtTheStart_UnreadableFileHasNone_StudentMovesToProgram()
    {
      // The stub helper cannot read the missing file, so the program gets no levels. The student
      // at 1000..2000 fills slots 10..19 of the 20 slots that a LENGTH of 2000 gives, slot 9 stays
      // 0, and the half-scale tone peaks at 16383.
      Add(TAnnotationType.PROGRAM, TAVQTrackType.AUDIO_LANE, 0, 1000, "missing.wav");
      Add(TAnnotationType.STUDENT, TAVQTrackType.AUDIO_LANE, 1000, 1000, ExamplePlayer.WriteToneWav(1000));
      TGraphData graph = new TGraphData();
      WaitFor(() => iTimeline.GetStudentWaveform(ref graph));    // the graphs are made in order
      Assert.Equal(20, graph.iData.Length);
      Assert.Equal(0, graph.iData[9]);
      Assert.Equal(16383, graph.iData[10]);
      Assert.False(iTimeline.GetProgramWaveform(ref graph));

      // After the move, the former student's levels are read as program levels, ending at slot 19.
      iTimeline.MoveStudentTrackToProgramTrack();
      Assert.False(iTimeline.GetStudentWaveform(ref graph));
      Assert.True(iTimeline.GetProgramWaveform(ref graph));
      Assert.Equal(16383, graph.iData[19]);
    }

    /// <summary>
    /// Seeks, starts a recording in the given mode, runs aWhileSpeaking during it, lets the clock
    /// move 400 ms, then stops. It returns the student annotation that starts at aPosition. SPEAK
    /// runs through Command on this thread, so STATE is already SPEAK when Command returns.
    /// </summary>
    private CAnnotation Speak(TSpeakMode aMode, Int64 aPosition, Action aWhileSpeaking = null)
    {
      Seek(aPosition);
      iPlayer.Command(TEventCall.SPEAK, TProperty.SPEAK_MODE, (Int64)aMode);
      Assert.Equal((long)TPlayerMode.SPEAK, Get(TProperty.STATE));
      aWhileSpeaking?.Invoke();
      WaitFor(() => Get(TProperty.POSITION) >= aPosition + 400);
      iTimeline.EventCall(TEventCall.STOP_SPEAK);
      Assert.Equal((long)TPlayerMode.NONE, Get(TProperty.STATE));
      return (CAnnotation)Find(a => a.Type == TAnnotationType.STUDENT && a.StartPos == aPosition);
    }

    private static void AssertWav(IAnnotation aAnnotation)
    {
      using (WaveFileReader reader = new WaveFileReader(aAnnotation.Filename))
      {
        Assert.Equal(new WaveFormat(ExamplePlayer.SAMPLE_RATE, 16, 1), reader.WaveFormat);
        // The file must be 16 kHz, 16-bit mono, and its length in whole milliseconds, truncated,
        // must equal the annotation's period.
        Assert.Equal(aAnnotation.Period, (long)reader.TotalTime.TotalMilliseconds);
      }
    }

    [Fact]
    public void Speak_RecordsAStudentAnnotationInAWavFile()
    {
      CAnnotation recording = Speak(TSpeakMode.NORMAL, 500);
      Assert.Equal(TAVQTrackType.AUDIO_LANE, recording.iAVQTrackType);
      Assert.True(recording.iPeriod >= 400);
      AssertWav(recording);
    }

    [Fact]
    public void Speak_CutsTheStudentAnnotationsUnderIt()
    {
      // The 3000 ms student is cut to 500 ms. Its rest starts at the recording's end and seeks
      // that far into the same file: for a 450 ms recording, the end is 950, and the rest lasts
      // 2050 ms and seeks 950. The student at 700..800 lies wholly inside the recording and is
      // closed.
      CAnnotation before = Add(TAnnotationType.STUDENT, TAVQTrackType.AUDIO_LANE, 0, 3000, ExamplePlayer.WriteToneWav(3000));
      CAnnotation inside = Add(TAnnotationType.STUDENT, TAVQTrackType.AUDIO_LANE, 700, 100, ExamplePlayer.WriteToneWav(100));
      CAnnotation recording = Speak(TSpeakMode.NORMAL, 500);
      Int64 end = 500 + recording.iPeriod;

      Assert.Equal(500, before.iPeriod);
      WaitFor(() => Find(a => a.StartPos == end) != null && iTimeline.GetIAnnotation(inside.iId) == null);
      CAnnotation rest = (CAnnotation)Find(a => a.StartPos == end);
      Assert.Equal(new long[] { 3000 - end, end }, new[] { rest.iPeriod, rest.iSeekPosition });
      Assert.Equal(before.iFilename, rest.iFilename);
      Assert.True(Printed("CLOSE STUDENT " + inside.iId));
    }

    [Fact]
    public void SpeakInsert_MovesLaterAnnotationsRight_ShiftsSubtitlesAndImages_BuffersAdds()
    {
      // With INSERT and a recording of length s, the program is cut at 500 and its 1500 ms rest
      // moves to 500+s, seeking 500. The image moves from 1000 to 1000+s, and the subtitles shift
      // as worked out in the timeline.
      CAnnotation program = AddProgram(0, 2000);
      CAnnotation image = Add(TAnnotationType.IMAGE, TAVQTrackType.IMAGE_TRACK, 1000, 500);
      CAnnotation subtitles = ExamplePlayer.NewAnnotation(TAnnotationType.SUBTITLE_SET, TAVQTrackType.SUBTITLE_TRACK, 0, -1);
      subtitles.iSubtitles = new SubtitleSet();
      Subtitle[] lines = { new Subtitle(0, 400, "before"), new Subtitle(400, 700, "across"), new Subtitle(800, 900, "after") };
      Array.ForEach(lines, subtitles.iSubtitles.Add);
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, subtitles);
      WaitFor(() => iTimeline.GetAnnotations().Count == 3);
      CAnnotation added = null;

      CAnnotation recording = Speak(TSpeakMode.INSERT, 500, () =>
      {
        // The program added while speaking is buffered, so it is not listed yet. It keeps its
        // start of 1000 because it is added after the shift.
        added = Add(TAnnotationType.PROGRAM, TAVQTrackType.AUDIO_LANE, 1000, 100, program.iFilename);
        Assert.Null(iTimeline.GetIAnnotation(added.iId));
      });
      Int64 shift = recording.iPeriod;

      Assert.Equal(500, program.iPeriod);
      Func<IAnnotation, bool> isRest = a => a.Type == TAnnotationType.PROGRAM && a.StartPos == 500 + shift && a.Id != added.iId;
      WaitFor(() => Find(isRest) != null);
      CAnnotation rest = (CAnnotation)Find(isRest);
      Assert.Equal(new long[] { 1500, 500 }, new[] { rest.iPeriod, rest.iSeekPosition });
      Assert.Equal(1000 + shift, image.iStartPos);
      Assert.Equal(new[] { 0, 400, 400, 700 + shift, 800 + shift, 900 + shift },
                   lines.SelectMany(s => new[] { s.Start.Time, s.End.Time }));
      Assert.Equal(1000, iTimeline.GetIAnnotation(added.iId).StartPos);
    }

    [Fact]
    public void Speak_ThatCannotMakeItsFile_ReportsVoiceRecordInit()
    {
      // On Unix the temp folder follows TMPDIR, so a missing folder makes the temporary file fail.
      // The variable is restored even if the command throws.
      String tmp = Environment.GetEnvironmentVariable("TMPDIR");
      Environment.SetEnvironmentVariable("TMPDIR", "/nonexistent/avq");
      try
      {
        iPlayer.Command(TEventCall.SPEAK, TProperty.SPEAK_MODE, (Int64)TSpeakMode.NORMAL);
      }
      finally
      {
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
      }
      Assert.Equal((long)TError.ERR_VOICE_RECORD_INIT, Get(TProperty.ERROR));
      Assert.True(Printed("error ERR_VOICE_RECORD_INIT: ERROR: Cant' Start Recording"));
      Assert.Equal((long)TPlayerMode.NONE, Get(TProperty.STATE));
      Assert.Empty(iTimeline.GetAnnotations());
    }

    [Fact]
    public void VoipRecord_AddsAVoipAnnotation_OnlyWhenDataCame()
    {
      // No timer tick falls between start and stop, so no data arrives and no annotation is added.
      // The second run lets 300 ms of clock pass, so the 100 ms VoIP timer delivers data.
      iTimeline.EventCall(TEventCall.VOIP_RECORD);
      iTimeline.EventCall(TEventCall.STOP_VOIP_RECORD);
      Assert.Empty(iTimeline.GetAnnotations());

      Seek(200);
      iTimeline.EventCall(TEventCall.VOIP_RECORD);
      WaitFor(() => Get(TProperty.POSITION) >= 500);
      iTimeline.EventCall(TEventCall.STOP_VOIP_RECORD);
      IAnnotation voip = iTimeline.GetAnnotations().Single();
      Assert.Equal(new object[] { TAnnotationType.VOIP, 200L }, new object[] { voip.Type, voip.StartPos });
      AssertWav(voip);
    }

    [Fact]
    public void Subtitles_FollowTheClock_HoldOnPause_ResumeOnPlay()
    {
      // The lines end at 20000, so LENGTH becomes 20000. While paused, the text must still read
      // two after 400 ms, longer than that line lasts.
      CAnnotation subtitles = ExamplePlayer.NewAnnotation(TAnnotationType.SUBTITLE_SET, TAVQTrackType.SUBTITLE_TRACK, 0, -1);
      subtitles.iSubtitles = new SubtitleSet();
      subtitles.iSubtitles.Add(new Subtitle(0, 300, "one"));
      subtitles.iSubtitles.Add(new Subtitle(300, 600, "two"));
      subtitles.iSubtitles.Add(new Subtitle(600, 20000, "three"));
      iPlayer.Command(TEventCall.ADD_ANNOT, TProperty.EVENT_ID, subtitles);
      WaitFor(() => iTimeline.GetAnnotations().Count == 1);
      Assert.Equal(20000, Get(TProperty.LENGTH));

      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => iPlayer.GetProperty<String>(TProperty.SUBTITLE_TEXT) == "two");
      iTimeline.EventCall(TEventCall.PAUSE);
      Thread.Sleep(400);
      Assert.Equal("two", iPlayer.GetProperty<String>(TProperty.SUBTITLE_TEXT));

      iTimeline.EventCall(TEventCall.PLAY);
      WaitFor(() => iPlayer.GetProperty<String>(TProperty.SUBTITLE_TEXT) == "three");
    }

    [Fact]
    public void ReinitDevices_SetsTheDeviceOfEveryAnnotation()
    {
      // REINIT_DEVICES reaches every annotation, the VOIP one too; the ids 1 and 2 follow the
      // order in which they were added.
      AddProgram(0, 1000);
      Add(TAnnotationType.VOIP, TAVQTrackType.AUDIO_LANE, 0, 500);
      iTimeline.EventCall(TEventCall.REINIT_DEVICES);
      Assert.True(Printed("SETDEVICE PROGRAM 1"));
      Assert.True(Printed("SETDEVICE VOIP 2"));
    }
  }
}
