/*
 * Runs a timeline of annotations (audio clips, images, subtitle sets, bookmarks) against the
 * player behind IPlayerApiTimeline, and tells the player to start, stop, show, hide or seek each
 * one as the position moves. A one-shot 33 ms timer drives OnTimer. Each tick works out the
 * position, either from wall-clock time since iStartTime scaled by iPlayRate or, while recording,
 * from how much has been recorded. It then walks the annotation list to stop, hide and start
 * annotations and to handle pause bookmarks and the end of the play range. Nearly every method
 * serialises on lock(iAnnotationList) and sends work to the player through asynchronous calls,
 * each carrying a property container. Other members split or cut annotations around an inserted or
 * removed span, build waveform data on a low-priority queue, switch the GUI's feature bits, and
 * write or read canonical 44-byte PCM WAV headers.
 */
using System;
using System.IO;
using System.Timers;
using System.Collections;
using System.Diagnostics;
using NCommon;
using NSubtitles;
using NDxShHelper;
using System.Collections.Generic;
using CMCCommon;

namespace NTimeline
{
  // AVQ908
  public partial class CTimeline : SubtitleOwnerIface, IDisposable
  {
    /// <summary>
    /// Pairs an annotation with the property container handle that came with it; instances are kept
    /// in listBufferedAnnotationsForVoiceInsert.
    /// </summary>
    private class BufferedAddItem
    {
      public CAnnotation  annotation;
      public UInt32       propertyContainer;

      public BufferedAddItem(CAnnotation aAnnotation, UInt32 aPropertyContainer)
      {
        annotation        = aAnnotation;
        propertyContainer = aPropertyContainer;
      }
    }

    /// <summary>
    /// While true, StartActiveAnnotation and RestartActiveAnnotations skip STUDENT annotations.
    /// </summary>
    private bool                        isrecrunning;
    /// <summary>
    /// OnTimer derives the position from the VoIP recording length when this is true and the player
    /// state is neither PLAYBACK nor SPEAK.
    /// </summary>
    private bool                        isrecrunningvoip;
    /// <summary>
    /// While true, each OnTimer tick only stops annotations that left their window; hiding,
    /// bookmark handling, end-of-range handling and starting are all skipped.
    /// </summary>
    private bool                        isInsertRecRunning;
    /// <summary>
    /// Set by ReleaseResources; once true, the Create, Show, Start, Stop, Pause, Seek, Hide and
    /// Close annotation methods return without contacting the player.
    /// </summary>
    private bool                        exited;
    private IPlayerApiTimeline          iPlayerApi;
    private TSpeakMode                  iSpeakMode;
    private TPlayerMode                 iSpeakPlain;
    private int                         iVoipRecording;
    /// <summary>
    /// Speed factor: OnTimer multiplies elapsed milliseconds by it, and UpdateCurrentPos divides by
    /// it, so the two stay inverse to each other.
    /// </summary>
    private float                       iPlayRate;
    private String                      StudentSaveTemp;
    /// <summary>
    /// Last id handed out; GetNextAnnotationId pre-increments it, so the first generated id is 1.
    /// </summary>
    private int                         iAnnotationIdCount;
    /// <summary>
    /// Both events are constructed signalled, so the first WaitOne on each returns at once.
    /// </summary>
    public System.Threading.AutoResetEvent iEventEventcall;
    public System.Threading.AutoResetEvent iTimerEvent;
    /// <summary>
    /// Runs waveform-building jobs one after another on a thread set to the lowest priority.
    /// </summary>
    private CMCCommon.AsyncDelegateQueue audioGraphQueue;
    /// <summary>
    /// Besides holding the annotations, this list is the lock object that serialises the timer tick
    /// with every annotation operation.
    /// </summary>
    private List<CAnnotation>           iAnnotationList;                  // All annotations
    private List<CAnnotation>           iAnnotationListToBeCreated;       // All annotations that need creation
    /// <summary>
    /// Holds long[] { start, end } pairs; EnablePauseBookmark keeps at most one.
    /// </summary>
    private ArrayList                   listPauseBookmarks;
    public long                         iSpeakCount;
    /// <summary>
    /// One-shot timer (AutoReset false) that OnTimer restarts in its finally block, so ticks never
    /// overlap and each starts about 33 ms after the previous one finished.
    /// </summary>
    private System.Timers.Timer         iTimer;
    /// <summary>
    /// Wall-clock instant treated as timeline position 0 at the current play rate; GetCurrentPos
    /// measures elapsed time from it.
    /// </summary>
    private DateTime                    iStartTime;                  // OTK-3366
    /// <summary>
    /// Makes TimerEnable and TimerDisable act once per transition; repeated calls in the same state
    /// do nothing.
    /// </summary>
    private bool                        iTimerEnabled;
    private bool                        iGraphData;
    private bool                        iAutoplayed;
    /// <summary>
    /// Pending-notification flags: UpdatePosition sends UPDATE_END_POS or UPDATE_LENGTH once and
    /// clears the flag.
    /// </summary>
    private bool                        iUpdateEndPos;
    private bool                        iUpdateLength;
    private Int16                       iTestingSpeakCounter;
    //////////////////
    // Recording
    private int                         recLengthInBytes;      // OTK-3857
    /// <summary>
    /// GetRecLengthVoip turns these two into milliseconds; while the rate is 0 the length reads as
    /// 0.
    /// </summary>
    private int                         recLengthInBytesVoip;
    private bool                        recEmptyVoip;
    private BinaryWriter                mRecordWavFile;
    private int                         mRecordSampleRate;
    private BinaryWriter                mRecordWavFileVoip;
    private int                         mRecordSampleRateVoip;
    /// <summary>
    /// Created by InitializeTimeline, so it stays null until that method has run.
    /// </summary>
    private List<BufferedAddItem>       listBufferedAnnotationsForVoiceInsert;
    //////////////////
    // Misc
    private List<CAnnotationGraphInfo>  listGraphInfo;
    private List<long>                  iRecapPositions;
    /// <summary>
    /// One-second timer; OnRecapTimer disables it on its first tick, so every enable produces
    /// exactly one tick.
    /// </summary>
    private System.Timers.Timer         iRecapTimer;
    private TPlayerMode                 iRecapPlayerMode;
    private Int16                       iUpdatePositionInterval;
    /// <summary>
    /// Serialises the DoFeature* methods so their read-modify-write updates of the FEATURES bit
    /// mask do not interleave.
    /// </summary>
    private object                      oFeatureLock;         // OTK-3473
    private object                      oRecordingLock;       // JIRA-120

    /// <summary>
    /// Only allocates state and wires the Elapsed handlers; neither timer is started here, and the
    /// player properties are configured later by InitializeTimeline.
    /// </summary>
    public CTimeline(IPlayerApiTimeline aPlayerApi)
    {
      oFeatureLock = "playerfeaturelock";    // OTK-3473
      oRecordingLock = "playerrecordinglock";       // JIRA-120

      iPlayerApi             = aPlayerApi;
      // Waveform generation runs on this queue so that it gets the lowest thread priority.
      audioGraphQueue        = new AsyncDelegateQueue("audiograph");    // OTK-4102
      audioGraphQueue.Priority = System.Threading.ThreadPriority.Lowest;    // OTK-4102
      exited                 = false;
      isrecrunning           = false;
      isrecrunningvoip       = false;
      isInsertRecRunning     = false;
      recLengthInBytes       = 0;
      recLengthInBytesVoip   = 0;     // JIRA SCAVQ-85
      recEmptyVoip           = true;  // JIRA SCAVQ-85
      mRecordWavFile         = null;
      mRecordWavFileVoip     = null;
      mRecordSampleRate      = 0;     // OTK-3857
      mRecordSampleRateVoip  = 0;     // JIRA SCAVQ-85
      StudentSaveTemp        = String.Empty;
      iSpeakPlain            = TPlayerMode.NONE;
      iVoipRecording         = 0;
      iGraphData             = false;
      iAutoplayed            = false;
      // At rate 1.0 the position equals the elapsed milliseconds.
      iPlayRate              = 1.0f;
      iUpdatePositionInterval= 1;
      iAnnotationIdCount     = 0;
      iAnnotationList        = new System.Collections.Generic.List<CAnnotation>();
      iAnnotationListToBeCreated = new System.Collections.Generic.List<CAnnotation>();
      listPauseBookmarks     = new ArrayList();

      iTimer           = new System.Timers.Timer();  // OTK-3857
      // A 33 ms one-shot interval gives roughly 30 ticks per second; OnTimer's finally block
      // re-arms the timer after each tick.
      iTimer.Elapsed  += new System.Timers.ElapsedEventHandler(OnTimer);  // OTK-3857
      iTimer.Interval  = 33d; // OTK-3928
      iTimer.AutoReset = false;     // OTK-3928
      iTimerEnabled    = false;

      iEventEventcall = new System.Threading.AutoResetEvent(true);
      iTimerEvent = new System.Threading.AutoResetEvent(true);

      // Recap Timer
      iRecapTimer           = new System.Timers.Timer(1000);
      // The recap handler picks STOP_SPEAK or PLAY from iRecapPlayerMode when the second has
      // passed.
      iRecapTimer.Elapsed  += new System.Timers.ElapsedEventHandler(OnRecapTimer);
      iRecapTimer.Interval  = 1000; // 1 second
      listGraphInfo         = new System.Collections.Generic.List<CAnnotationGraphInfo>();
      iRecapPositions     = new System.Collections.Generic.List<long>();
      mRecordSampleRate   = 0;
    }

    /// <summary>
    /// Shutdown path called only from Dispose(true); errors from Clear are swallowed so the
    /// remaining teardown still runs.
    /// </summary>
    private void ReleaseResources()
    {
      try
      {
        Clear();
      }
      catch (Exception) { ; }

      // exited is set only after Clear, so the exited guards in the annotation methods stay open
      // while Clear runs.
      exited = true;
      
      if (iTimer != null)   // OTK-3857
      {
        // Disabling and then nulling the timer lets an in-flight OnTimer see null and skip the
        // restart in its finally block; UpdatePosition also returns false once it is null.
        iTimer.Enabled      = false;
        iTimer              = null;
      }
      
      iRecapPositions = null;

      if (iAnnotationList is IDisposable)
      {
        ((IDisposable)iAnnotationList).Dispose();
      }
      if (listGraphInfo is IDisposable)
      {
        ((IDisposable)listGraphInfo).Dispose();
      }
      iAnnotationList              = null;
      iAnnotationListToBeCreated   = null;

      // Stops the waveform queue; jobs still queued are handed to its Dispose.
      audioGraphQueue.Dispose();   // OTK-4102
      audioGraphQueue = null;

      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Prepares a fresh session: creates the voice-insert buffer, enables the add/remove-annotation
    /// feature bit, resets the seek position to 0 before Clear, then sets the update intervals that
    /// UpdatePosition later copies into the timer.
    /// </summary>
    public void InitializeTimeline()
    {
      // AVQ908
      listBufferedAnnotationsForVoiceInsert = new List<BufferedAddItem>();
      // Called here outside oFeatureLock, which DoFeature* take for the same FEATURES
      // read-modify-write.
      SetAddRemoveAnnotationFeature(true);
      // AVQ908

      iPlayerApi.SetProperty(TProperty.SEEK_POSITION, 0L);
      Clear();
      // UpdatePosition copies TIMELINE_UPDATE_INTERVAL into iTimer.Interval on each position
      // update, so this keeps the 33 ms tick.
      iPlayerApi.SetProperty(TProperty.TIMELINE_UPDATE_INTERVAL, 33L);  // OTK-3857
      // VisualEffects
      iPlayerApi.SetProperty(TProperty.TIMELINE_UPDATE_VISUAL, 1L);    // ON      // OTK-3857
      iPlayerApi.SetProperty(TProperty.TIMELINE_UPDATE_VISUAL_INTERVAL, 750L);  // OTK-3857
      // Resets the recording byte count so GetRecLength starts from 0 for the new session.
      recLengthInBytes       = 0;
      iSpeakCount            = 0;

      iUpdateEndPos          = false;
      iUpdateLength          = false;
      iTestingSpeakCounter   = 0;
    }

    private void OTRACE(string aDebugString)
    {
    }

    /// <summary>
    /// OnTimer event like a polling, when Slave polling timer is on (to communicate between player and GUI app)
    /// </summary>
    private void OnTimer(Object aSource, ElapsedEventArgs aEventArgs)
    {
      // ReleaseResources nulls the timer; a tick already queued when that happens ends here.
      if (iTimer == null)     // OTK-3866
      {
        return;
      }
      try //Need to enable timer at the end always anyway.
      {
        if (iTimer != null)    // OTK-3866
        {
          // The whole tick runs under the annotation-list lock, so splits, creations and other
          // annotation calls cannot interleave with it.
          lock (iAnnotationList)
          {
            // Elapsed milliseconds since iStartTime, not yet scaled by the play rate.
            long currentPos = GetCurrentPos();

            // Check everything which updates iPosition first (note: play case and record case for PROGRAM)
            bool flagTimer = false;
            bool flagLength = false;
            // Playback: the position is elapsed time times iPlayRate, clamped to LENGTH for the
            // player property; the unclamped currentPos is what the annotation checks below use.
            if (iPlayerApi.GetProperty<long>(TProperty.STATE) == (Int32)TPlayerMode.PLAYBACK)
            {
              //If in playback mode, position is determined by time
              //note: record won't have begin/end other than record cut, so with voip colision this works fine.
              flagTimer = true;
              // UpdateCurrentPos set iStartTime to now minus pos/rate, so multiplying recovers the
              // timeline position. Example: a seek to 3000 at rate 1.5 back-dates by 2000 ms; 1000
              // ms later the elapsed time is 3000, giving 4500.
              currentPos = (Int64)(currentPos * iPlayRate);   // OTK-3969
              // Example: with LENGTH 2500 and a computed 3000, POSITION is set to 2500.
              if (currentPos > iPlayerApi.GetProperty<long>(TProperty.LENGTH))
              {
                iPlayerApi.SetProperty(TProperty.POSITION, iPlayerApi.GetProperty<long>(TProperty.LENGTH));
              }
              else
              {
                iPlayerApi.SetProperty(TProperty.POSITION, currentPos);
              }
              // Forwards the new position to the GUI when the player marks it invalid.
              UpdatePosition(false);
            }
            else if (iPlayerApi.GetProperty<long>(TProperty.STATE) == (Int32)TPlayerMode.SPEAK)
            {
              //If in record mode, increment positiona automatically (because in speak mode, we don't have clicks to increment it manually)
              //note: record won't have begin/end other than record cut, so with voip colision this works fine.
              flagTimer = true;
              // flagLength suppresses the end-of-range stop below, since recording may extend the
              // timeline.
              flagLength = true;
              // The position is the lane's existing event length plus the milliseconds recorded so
              // far, taken from whichever lane reaches further. Example: student 5000 + 1200 =
              // 6200 against VoIP 4000 + 3000 = 7000, so the VoIP values are used and POSITION
              // becomes 7000.
              Int64 iLineLength = iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH_STUDENT);
              Int64 iStudentRecLength = GetRecLength();
              Int64 iLineLengthVoip = iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH_VOIP);
              Int64 iVoipRecLength = GetRecLengthVoip();

              if (iLineLengthVoip + iVoipRecLength > iLineLength + iStudentRecLength)
              {
                iLineLength = iLineLengthVoip; // Update length to capture the longest lane in the timeline
                iStudentRecLength = iVoipRecLength;
              }

              Int64 iRemainLen = iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH);
              // When the recording runs past EVENT_LENGTH, the length grows to match and
              // iUpdateLength makes UpdatePosition send UPDATE_LENGTH on this same tick.
              if (iLineLength + iStudentRecLength > iRemainLen)
              {
                //Recording exceeds file length
                //-> set new file length + update position
                iPlayerApi.SetProperty(TProperty.POSITION, iLineLength + iStudentRecLength);
                iPlayerApi.SetProperty(TProperty.EVENT_LENGTH, iLineLength + iStudentRecLength);
                iUpdateLength = true;
                UpdatePosition(false);
              }
              else
              {
                //Recording inside file limits
                //-> only update position
                iPlayerApi.SetProperty(TProperty.POSITION, iLineLength + iStudentRecLength);
                UpdatePosition(false);
              }
            }
            else if (isrecrunningvoip)
            {
              // VoIP-only recording: same length-extension rule as the SPEAK case, using only the
              // VoIP lane.
              flagTimer = true;
              Int64 iLineLengthVoip = iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH_VOIP);
              Int64 iVoipRecLength = GetRecLengthVoip();
              Int64 iRemainLen = iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH);
              flagLength = true;

              // Example: VoIP lane 4000 plus 1500 ms recorded gives 5500; if EVENT_LENGTH is 5000,
              // both POSITION and EVENT_LENGTH become 5500.
              if (iLineLengthVoip + iVoipRecLength > iRemainLen)
              {
                //Recording exceeds file lnegth
                //-> set new length + update
                iPlayerApi.SetProperty(TProperty.POSITION, iLineLengthVoip + iVoipRecLength);
                iPlayerApi.SetProperty(TProperty.EVENT_LENGTH, iLineLengthVoip + iVoipRecLength);
                iUpdateLength = true;
                UpdatePosition(false);
              }
              else
              {
                //Recording inside file limits
                iPlayerApi.SetProperty(TProperty.POSITION, iLineLengthVoip + iVoipRecLength);
                UpdatePosition(false);
              }
            }


            //Now we know all the positions, modifications, etcetc, time to check imageAnnotations and see if something should have began or ended
            if (iAnnotationList.Count > 0)
            {
              // flagTimer is set only when one of the three branches above advanced the position;
              // otherwise the annotations at the stored POSITION are just shown again.
              if (flagTimer == true)
              {
                //Reset
                iPlayerApi.SetProperty(TProperty.TEXT_ANNOTS, 0L);

                // Stopping comes first, so annotations that left their window stop before new ones
                // start later in the tick.
                StopUnactiveAnnotation(currentPos);
                // During insert recording, only the stop above runs on each tick.
                if (!isInsertRecRunning)
                {
                  HideUnactiveAnnotation(currentPos);
                  // Check for the pause bookmark first and pause the player if required
                  long endPos         = -1;
                  long startPos       = -1;
                  UInt32   nPropCont  = iPlayerApi.GetPropertyContainer();
                  // Pause bookmark hit: with LOOPMODE 0 the player pauses and its manual position
                  // moves to the bookmark start; in loop mode it stops and moves to the bookmark
                  // end.
                  if (HasPauseBookmarkHit(currentPos, ref endPos, ref startPos))
                  {
                    if (iPlayerApi.GetProperty<long>(TProperty.LOOPMODE) == 0)
                    {
                      EventCall(TEventCall.PAUSE);
                      iPlayerApi.SetProperty(TProperty.MANUAL_POSITION, startPos, nPropCont);
                      EventCall(TEventCall.UPDATE_MANUAL_POSITION, nPropCont);
                    }
                    else
                    {
                      EventCall(TEventCall.STOP);
                      iPlayerApi.SetProperty(TProperty.MANUAL_POSITION, endPos, nPropCont);
                      EventCall(TEventCall.UPDATE_MANUAL_POSITION, nPropCont);
                    }
                  }
                  else if (false == flagLength && (currentPos >= iPlayerApi.GetProperty<long>(TProperty.END_POS)))
                  {
                    // Reached only during playback, when currentPos has passed END_POS. Without
                    // looping the player stops; with looping it stops, jumps to BEGIN_POS and
                    // plays again.
                    if (iPlayerApi.GetProperty<long>(TProperty.LOOPMODE) == 0)
                    {
                      EventCall(TEventCall.STOP);
                    }
                    else
                    {
                      EventCall(TEventCall.STOP);
                      iPlayerApi.SetProperty(TProperty.MANUAL_POSITION, iPlayerApi.GetProperty<long>(TProperty.BEGIN_POS), nPropCont);
                      EventCall(TEventCall.UPDATE_MANUAL_POSITION, nPropCont);
                      EventCall(TEventCall.PLAY, nPropCont);
                    }
                  }
                  else
                  {
                    // StartAnnotation ignores annotations that are already ACTIVE, so calling this
                    // on every tick only starts those that just entered their window.
                    StartActiveAnnotation(currentPos);
                  }
                }
              }
              else
              {
                // Uses the POSITION property rather than the elapsed clock, because nothing is
                // advancing the position.
                ShowCurrentAnnotations(iPlayerApi.GetProperty<long>(TProperty.POSITION));   // OTK-3811
              }
            }

          }//lock(iAnnotationList)
        }
      }
      catch (Exception e2)
      {
        OTRACE("Timeline OnTimer Exception: ");
        OTRACE(e2.Message);
        OTRACE(e2.StackTrace);
      }
      finally
      {
        // Re-arms the one-shot timer even after an exception, unless ReleaseResources has already
        // nulled it.
        if (iTimer != null)
        {
          iTimer.Start();
        }
      }
    }

    private void OnRecapTimer(Object aSource, ElapsedEventArgs aEventArgs)
    {
      // Disabling first makes the recap timer fire once; modes other than SPEAK and PLAYBACK raise
      // no event.
      iRecapTimer.Enabled = false;
      if (iRecapPlayerMode == TPlayerMode.SPEAK)
      {
        EventCall(TEventCall.STOP_SPEAK);
      }
      if (iRecapPlayerMode == TPlayerMode.PLAYBACK)
      {
        EventCall(TEventCall.PLAY);
      }
    }

    /// <summary>
    /// Back-dates iStartTime so that GetCurrentPos times iPlayRate equals aCurrentPos. Example:
    /// 3000 at rate 2 gives 1500 ms; iStartTime becomes now minus 1500 ms, and 500 ms later OnTimer
    /// computes (1500 + 500) * 2 = 4000.
    /// </summary>
    private void UpdateCurrentPos(Int64 aCurrentPos)
    {
      // OTK-3969
      long position = (long)(aCurrentPos / iPlayRate);  // Current time from PlayerActiveX
      
      DateTime now = System.DateTime.Now;
      // Milliseconds are turned into DateTime ticks through TimeSpan.TicksPerMillisecond (10,000
      // ticks per millisecond).
      iStartTime = new DateTime(now.Ticks - position * TimeSpan.TicksPerMillisecond); // Original code in PlayerActiveX Seek function
      // OTK-3969
    }

    /// <summary>
    /// OTK-3969  
    /// </summary>
    private Int64 GetCurrentPos() //Updated to read elasped time between timer to always sync with render clock. 
    {
      // Returns raw wall-clock milliseconds since iStartTime; callers that need timeline time
      // scale it by iPlayRate, as OnTimer does in playback.
      Int64 lCurrentPos;

      DateTime now = System.DateTime.Now;
      System.TimeSpan span = new System.TimeSpan(now.Ticks - iStartTime.Ticks);   // Time elasped from the (original clcik + Initial pos used to update) OTK-3969
      lCurrentPos = (Int64)(span.TotalMilliseconds); // Time elasped used to update current position
      
      return lCurrentPos;
    }

    /// <summary>
    /// Pre-increments, so the ids are 1, 2, 3 and so on; the split methods call it while holding
    /// the iAnnotationList lock.
    /// </summary>
    private int GetNextAnnotationId()
    {
      return ++iAnnotationIdCount;
    }

    /// <summary>
    /// Reads the pending-creation list under the same lock that guards it elsewhere.
    /// </summary>
    private bool AnnotationsWaitingForCreate()
    {
      bool result;
      lock (iAnnotationList)
      {
        result = (iAnnotationListToBeCreated.Count != 0);
      }
      return result;
    }

    /// <summary>
    /// OTK-3811
    /// </summary>
    private void RaiseEventTimelineInfo()
    {
      // Builds a TimelineInfo at the current POSITION, clears ProgramTrackSilent on the first
      // ACTIVE PROGRAM annotation and StudentTrackSilent on the first ACTIVE STUDENT one, stops
      // scanning once both are cleared, and then calls the GUI handler after the lock has been
      // released.
      TimelineInfo timelineInfo;
      // Loop through all the current annotations and set up the timeline status
      lock (iAnnotationList)
      {
        long curpos = iPlayerApi.GetProperty<long>(TProperty.POSITION);
        timelineInfo = new TimelineInfo(curpos);

        foreach (CAnnotation annot in iAnnotationList) // OTK-3811
        {
          if ((timelineInfo.ProgramTrackSilent == true) && (annot.iType == TAnnotationType.PROGRAM)
              && (annot.iState == TAnnotationState.ACTIVE))
          {
            timelineInfo.ProgramTrackSilent = false;
          }
          else if ((timelineInfo.StudentTrackSilent == true) && (annot.iType == TAnnotationType.STUDENT)
                   && (annot.iState == TAnnotationState.ACTIVE))
          {
            timelineInfo.StudentTrackSilent = false;
          }

          if ((timelineInfo.ProgramTrackSilent == false) && (timelineInfo.StudentTrackSilent == false))
          {
            break;
          }
        }
      }
      // Call the GUI registered timeline hook   
      iPlayerApi.TimelineInfoHandler(timelineInfo);
    }

    /// <summary>
    /// Sends SETDEVICE for every annotation, then passes the elapsed clock to
    /// RestartActiveAnnotations, all inside one lock.
    /// </summary>
    private void ReinitDevices()
    {
      lock (iAnnotationList)
      {
        // OTK-4135
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          // Property container 0 is passed because SETDEVICE needs no extra properties here.
          iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.SETDEVICE, anAnno, 0);
        }
        // OTK-4135
        RestartActiveAnnotations(GetCurrentPos());
      }
    }

    /// <summary>
    /// Only a STUDENT splitting annotation changes anything: a voice insert shifts annotations to
    /// make room, and anything else cuts its span out of the student track.
    /// </summary>
    private void SplitMoveAnnotations(CAnnotation SplittingAnnotation, bool isVoiceInsert)
    {
      if (SplittingAnnotation.iType == TAnnotationType.STUDENT)
      {
        if (isVoiceInsert)
        {
          SplitMoveAnnotationsVoiceInsert(SplittingAnnotation);
        }
        else
        {
          SplitCutStudentTrackAnnotations(SplittingAnnotation);
        }
      }
    }

    /// <summary>
    /// Opens a gap of SplittingAnnotation.iPeriod at its start S for annotations of every type.
    /// Annotations starting before S that run past S are cut at S and their tail re-created after
    /// the gap; those starting at or after S move right; those ending at or before S are untouched.
    /// </summary>
    private void SplitMoveAnnotationsVoiceInsert(CAnnotation SplittingAnnotation)
    {
      lock (iAnnotationList)
      {
        // Tail pieces are collected here and queued after the loop, because the loop is
        // enumerating iAnnotationList.
        List<CAnnotation> newAnnotations = new List<CAnnotation>();
        // OTK-3736: move all the Program/Student track annotations to the right after the split position
        foreach (CAnnotation workAnnotation in iAnnotationList)
        {
          // The inserted annotation itself must not be shifted by its own length.
          if (workAnnotation.iId == SplittingAnnotation.iId)
          {
            continue;
          }
          // Shift the Subtitle sets and images to the right AVQ908
          if ((workAnnotation.iType == TAnnotationType.SUBTITLE_SET) || 
              (workAnnotation.iType == TAnnotationType.IMAGE))
          {
            // Subtitle sets and images have their own shifting rule, so the time checks below
            // never apply to them.
            ShiftSubtitleSetsAndImageAnnotationsToRight(SplittingAnnotation, workAnnotation);
          }
          else if (workAnnotation.iStartPos < SplittingAnnotation.iStartPos)
          {
            // Split annotation since the Splitting annotation cuts an existing annotation - OTK-3736
            if (workAnnotation.iStartPos + workAnnotation.iPeriod > SplittingAnnotation.iStartPos)
            {
              CAnnotation newAnnotation = new CAnnotation(GetNextAnnotationId());
              newAnnotation.iFilename = workAnnotation.iFilename;
              newAnnotation.iType = workAnnotation.iType;

              // Example: an annotation at 1000 with period 4000 and seek 0, split by an insert at
              // 3000 with period 2000, keeps period 2000, and a new piece at 5000 gets period 2000
              // and seek 2000.
              newAnnotation.iStartPos = SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod;
              newAnnotation.iPeriod = workAnnotation.iPeriod - (SplittingAnnotation.iStartPos - workAnnotation.iStartPos);
              newAnnotation.iSeekPosition = workAnnotation.iSeekPosition + (SplittingAnnotation.iStartPos - workAnnotation.iStartPos);
              workAnnotation.iPeriod = SplittingAnnotation.iStartPos - workAnnotation.iStartPos;
              UpdateGraphTimingInfo(workAnnotation);
              newAnnotations.Add(newAnnotation);
            }
          }
          else
          {
            // Annotations at or after the insert point move right by the inserted period, and
            // their cached waveform timing follows.
            workAnnotation.iStartPos = workAnnotation.iStartPos + SplittingAnnotation.iPeriod;
            UpdateGraphTimingInfo(workAnnotation);
          }
        }
        // New pieces wait in iAnnotationListToBeCreated; the player is told through
        // DELETE_ANNOT_AFTER with the annotation object itself stored in EVENT_ID.
        foreach (CAnnotation newAnnotation in newAnnotations)
        {
          iAnnotationListToBeCreated.Add(newAnnotation);
          // OTK-3811
          UInt32 nPropCont = iPlayerApi.GetPropertyContainer();
          iPlayerApi.SetProperty(TProperty.EVENT_ID, newAnnotation, nPropCont);
          iPlayerApi.EventCall(TEventCall.DELETE_ANNOT_AFTER, nPropCont);
          // OTK-3811
        }
      }
    }

    /// <summary>
    /// Removes the span [S, S+P) of the splitting annotation from the STUDENT track. Pieces fully
    /// inside it are reported for deletion, an annotation covering the whole span is split into
    /// head and tail, and partial overlaps are trimmed; annotations outside the span keep their
    /// positions.
    /// </summary>
    private void SplitCutStudentTrackAnnotations(CAnnotation SplittingAnnotation)
    {
      lock (iAnnotationList)
      {
        // Deletions and new pieces are gathered first because iAnnotationList cannot be changed
        // while foreach enumerates it.
        List<CAnnotation> deleteAnnotations = new List<CAnnotation>();
        List<CAnnotation> newAnnotations = new List<CAnnotation>();
        // OTK-3736: move all the Student track annotations that overlap the Cut section to the left
        foreach (CAnnotation workAnnotation in iAnnotationList)
        {
          if (workAnnotation.iType != TAnnotationType.STUDENT)
          {
            continue;
          }

          // An annotation that ends exactly at S does not overlap, because the span is half-open.
          if ((workAnnotation.iStartPos + workAnnotation.iPeriod) <= SplittingAnnotation.iStartPos)
          {
            continue;
          }

          if (workAnnotation.iStartPos >= (SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod))
          {
            continue;
          }

          if (workAnnotation.iId == SplittingAnnotation.iId)
          {
            continue;
          }

          // Fully inside the cut span: reported for deletion below, but not removed from
          // iAnnotationList here.
          if (workAnnotation.iStartPos >= SplittingAnnotation.iStartPos &&
              (workAnnotation.iStartPos + workAnnotation.iPeriod) <= (SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod))
          {
            deleteAnnotations.Add(workAnnotation);
          }
          else if (workAnnotation.iStartPos < SplittingAnnotation.iStartPos)
          {
            // Split annotation since the Splitting annotation cuts an existing annotation - OTK-3736
            if (workAnnotation.iStartPos + workAnnotation.iPeriod > (SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod))
            {
              // Example: an annotation spanning 1000..7000 with seek 0, cut at 3000..5000, keeps
              // 1000..3000, and a new piece starts at 5000 with period 2000 and seek 4000.
              CAnnotation newAnnotation = new CAnnotation(GetNextAnnotationId());
              newAnnotation.iFilename = workAnnotation.iFilename;
              newAnnotation.iType = workAnnotation.iType;

              newAnnotation.iStartPos = SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod;
              newAnnotation.iPeriod = (workAnnotation.iStartPos + workAnnotation.iPeriod) - (SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod);
              newAnnotation.iSeekPosition = workAnnotation.iSeekPosition + (SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod - workAnnotation.iStartPos);
              workAnnotation.iPeriod = SplittingAnnotation.iStartPos - workAnnotation.iStartPos;
              UpdateGraphTimingInfo(workAnnotation);
              newAnnotations.Add(newAnnotation);
            }
            else
            {
              // Starts before the cut and ends inside it: only its length shrinks so that it ends
              // at S.
              workAnnotation.iPeriod = SplittingAnnotation.iStartPos - workAnnotation.iStartPos;
              UpdateGraphTimingInfo(workAnnotation);
            }
          }
          else
          {
            // Starts inside the cut and ends after it: the front is trimmed. Example: start 4000,
            // period 3000, seek 500 with a cut at 3000..5000 gives start 5000, period 2000, seek
            // 1500.
            Int64 iOldStartPos = workAnnotation.iStartPos;
            workAnnotation.iStartPos = SplittingAnnotation.iStartPos + SplittingAnnotation.iPeriod;
            workAnnotation.iPeriod = workAnnotation.iPeriod - (workAnnotation.iStartPos - iOldStartPos);
            workAnnotation.iSeekPosition = workAnnotation.iSeekPosition + (workAnnotation.iStartPos - iOldStartPos);
            UpdateGraphTimingInfo(workAnnotation);
          }
        }
        // Deleted pieces are identified to the player by their numeric id through
        // DELETE_STUDENT_ANNOT_AFTER_EDIT.
        foreach (CAnnotation workAnnotation in deleteAnnotations)
        {
          UInt32 nPropCont = iPlayerApi.GetPropertyContainer();
          iPlayerApi.SetProperty(TProperty.EVENT_STUDENT_EDIT_ID, (Int64)(workAnnotation.iId), nPropCont);
          iPlayerApi.EventCall(TEventCall.DELETE_STUDENT_ANNOT_AFTER_EDIT, nPropCont);
        }
        // Tail pieces go through the same pending-creation path as in the voice-insert split.
        foreach (CAnnotation newAnnotation in newAnnotations)
        {
          iAnnotationListToBeCreated.Add(newAnnotation);
          UInt32 nPropCont = iPlayerApi.GetPropertyContainer();
          iPlayerApi.SetProperty(TProperty.EVENT_ID, newAnnotation, nPropCont);
          iPlayerApi.EventCall(TEventCall.DELETE_ANNOT_AFTER, nPropCont);
        }
      }
    }
    
    /// <summary>
    /// On the first call after a disable, switches the GUI features to the opened set and starts
    /// the tick timer; it returns true only for that call and false while the timer is already on.
    /// </summary>
    private bool TimerEnable()
    {
      bool result;
      
      if (iTimerEnabled == false)
      {
        // OTK-3473
        DoFeatureOpened();
        // Starts the first tick; later ticks re-arm themselves in OnTimer.
        iTimer.Enabled = true;
        iTimerEnabled  = true;
        result = true;
      }
      else
      {
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Clears the flag, stops the timer and runs Clear; exceptions are swallowed so the flag stays
    /// cleared.
    /// </summary>
    private void TimerDisable()
    {
      if (iTimerEnabled == true)
      {
        try
        {
          // OTK-3473
          iTimerEnabled = false;

          iTimer.Enabled = false;

          Clear();
        }
        catch (Exception e2)
        {
          OTRACE("Exception in TimerDisable");
          OTRACE(e2.Message);
          OTRACE(e2.StackTrace);
        }
      }
    }

    /// <summary>
    /// Decides whether an annotation counts as live at a position. An annotation not yet created
    /// never does. Otherwise the window is half-open: start 1000 with period 2000 is live at 2999
    /// but not at 3000. Outside the window, background images, subtitle sets and annotations on the
    /// subtitle or image tracks still count as live.
    /// </summary>
    private bool IsActiveAnnotation(CAnnotation aAnnotation, Int64 aPosition)
    {
      bool result;
      
      if (!aAnnotation.iCreated)
      {
        result = false;
      }
      else if ((aPosition >= aAnnotation.iStartPos) && (aPosition < (aAnnotation.iStartPos + aAnnotation.iPeriod)))
      {
        result = true;
      }
      else
      {
        // AVQ908
        // If the annotation is an image! Treat it always as if it is an active annotation!
        if (aAnnotation.iType == TAnnotationType.BACKGROUND_IMAGE)
        {
          result = true;
          return result;
        }
        // AVQ908

        // AVQ805
        // If the annotation is a subtitle set... treat it always as if it is an active annotation!
        if (aAnnotation.iType == TAnnotationType.SUBTITLE_SET)
        {
          result = true;
          return result;
        }
        // AVQ805

        if ((aAnnotation.iAVQTrackType == TAVQTrackType.SUBTITLE_TRACK) || (aAnnotation.iAVQTrackType == TAVQTrackType.IMAGE_TRACK))
        {
          result = true;
        }
        else
        {
          result = false;
        }
      }
      
      return result;
    }

    /// <summary>
    /// Re-shows non-student annotations that are live at the position and in the ACTIVE state.
    /// </summary>
    private void ShowActiveAnnotation(Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if ((anAnno.iType != TAnnotationType.STUDENT) && (IsActiveAnnotation(anAnno, aPosition)) && (anAnno.iState == TAnnotationState.ACTIVE))
          {
            ShowAnnotation(anAnno);
          }
        }
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void ShowCurrentAnnotations(Int64 aPosition)
    {
      // Like ShowActiveAnnotation, but any state except OUT_SLIDE qualifies; OnTimer uses it when
      // the position is not advancing.
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if ((anAnno.iType != TAnnotationType.STUDENT) && (IsActiveAnnotation(anAnno, aPosition)) && (anAnno.iState != TAnnotationState.OUT_SLIDE))
          {
            ShowAnnotation(anAnno);
          }
        }
      }
    }
    
    /// <summary>
    /// Starts every annotation live at the position; StartAnnotation turns repeated calls into
    /// no-ops for annotations that are already ACTIVE.
    /// </summary>
    private void StartActiveAnnotation(Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (IsActiveAnnotation(anAnno, aPosition))
          {
            // make sure we don't restart student track annotation when recording, this can happen
            // while the student track annotation is being drawn - carrying forward iCreated state
            if ((isrecrunning) &&
                (anAnno.iType == TAnnotationType.STUDENT))
            {
              continue;
            }
            else
            {
              StartAnnotation(anAnno, aPosition);
            }
          }
        }
      }
    }

    /// <summary>
    /// Seeks every live annotation whatever its state; SeekAnnotation does not check or change the
    /// state.
    /// </summary>
    private void SeekActiveAnnotation(Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (IsActiveAnnotation(anAnno, aPosition))
          {
            SeekAnnotation(anAnno, aPosition);
          }
        }
      }
    }

    /// <summary>
    /// OTK-4032
    /// </summary>
    private void RestartActiveAnnotations(Int64 aPosition)
    {
      // Considers only annotations that are both live and ACTIVE, and hands them to
      // StartAnnotation.
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (IsActiveAnnotation(anAnno, aPosition) && (anAnno.iState == TAnnotationState.ACTIVE))
          {
            // make sure we don't restart student track annotation when recording
            if ((anAnno.iType == TAnnotationType.STUDENT) && (isrecrunning == true))
            {
              continue;
            }
            else
            {
              StartAnnotation(anAnno, aPosition);
            }
          }
        }
      }
    }
    
    /// <summary>
    /// StopAnnotation skips annotations already STOPPED, so each tick only sends STOP for
    /// annotations not yet in that state.
    /// </summary>
    private void StopUnactiveAnnotation(Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (!IsActiveAnnotation(anAnno, aPosition))
          {
            StopAnnotation(anAnno);
          }
        }
      }
    }

    /// <summary>
    /// HideAnnotation acts only on visual tracks and skips annotations already in MATCH_POINT, the
    /// state it sets after sending HIDE.
    /// </summary>
    private void HideUnactiveAnnotation(Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (!IsActiveAnnotation(anAnno, aPosition))
          {
            HideAnnotation(anAnno);
          }
        }
      }
    }

    /// <summary>
    /// Sends CLOSE for every annotation without changing any state.
    /// </summary>
    public void CloseAllAnnotations()
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          CloseAnnotation(anAnno);
        }
      }
    }

    /// <summary>
    /// Hides every visual-track annotation regardless of position.
    /// </summary>
    private void HideAllAnnotation()
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          HideAnnotation(anAnno);
        }
      }
    }

    /// <summary>
    /// Stops every annotation regardless of position.
    /// </summary>
    private void StopAllAnnotation()
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          StopAnnotation(anAnno);
        }
      }
    }

    /// <summary>
    /// Pauses every annotation; afterwards each one is in the STOPPED state.
    /// </summary>
    private void PauseAllAnnotation()
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          PauseAnnotation(anAnno);
        }
      }
    }
    
    /// <summary>
    /// Stops only STUDENT annotations and leaves the other tracks playing.
    /// </summary>
    private void StopAllStudentAnnotation()
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (anAnno.iType == TAnnotationType.STUDENT)
          {
            StopAnnotation(anAnno);
          }
        }
      }
    }

    /// <summary>
    /// Queues an annotation for creation by the player and returns whether it did so.
    /// </summary>
    private bool CreateAnnotation(CAnnotation aAnnotation, UInt32 aPropertyContainer)
    {
      bool result;
      lock (iAnnotationList)
      {
        // After shutdown nothing is created and the result is false.
        if (exited == true)
        {
          result = false;
        }
        else
        {
          result = false;
          // Only annotations with a period of 0 or less, or on the video lane, are created here;
          // any other annotation returns false without being queued.
          if (aAnnotation.iPeriod <= 0 || aAnnotation.iAVQTrackType == TAVQTrackType.VIDEO_LANE)
          {
            // Annotations with no track are skipped and return false.
            if (aAnnotation.iAVQTrackType == TAVQTrackType.NO_TRACK)
            {
              // Need to ignore annotations that are not attached to a track
              // This can happen if an invalid extn is specified in the json
            }
            else
            {
              // An annotation with the same id already pending is not queued twice, but CREATE is
              // still sent again.
              if (GetAnnotationToBeCreated(aAnnotation.iId) == null)    // OTK-3736
              {
                iAnnotationListToBeCreated.Add(aAnnotation);
              }
              // The caller's property container travels with the CREATE call.
              iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.CREATE, aAnnotation, aPropertyContainer);
              result = true;
            }
          }
          // AVQ908
          // Subtitle set should always be shown
          if (aAnnotation.iType == TAnnotationType.SUBTITLE_SET)
          {
            // A subtitle set gets this timeline as its owner whatever the creation result.
            aAnnotation.iSubtitles.SetOwner(this);
          }
          // AVQ908
        }
      }
      return result;
    }

    /// <summary>
    /// Sends SHOW only for visual-track annotations that are neither ACTIVE nor OUT_SLIDE, so
    /// OUT_SLIDE marks an annotation as already shown.
    /// </summary>
    private void ShowAnnotation(CAnnotation aAnnotation)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          // do nothing
        }
        else if (aAnnotation == null)   // OTK-3709
        {
          // do nothing
        }
        else
        {
          if (aAnnotation.iAVQTrackType == TAVQTrackType.MB_LANE ||
              aAnnotation.iAVQTrackType == TAVQTrackType.IMAGE_TRACK ||
              aAnnotation.iAVQTrackType == TAVQTrackType.TEXT_TRACK ||
              aAnnotation.iAVQTrackType == TAVQTrackType.SUBTITLE_TRACK)
          {
            if (aAnnotation.iState == TAnnotationState.ACTIVE)
            {
              // do nothing
            }
            else if (aAnnotation.iState == TAnnotationState.OUT_SLIDE)
            {
              // do nothing
            }
            else
            {
              // The state changes before the asynchronous call, so a second call arriving before
              // the player reacts does not send SHOW again.
              aAnnotation.iState = TAnnotationState.OUT_SLIDE;
              iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.SHOW, aAnnotation, 0);
            }
          }
        }
      }
    }

    /// <summary>
    /// Starts an annotation at a timeline position unless it is already ACTIVE or on the video
    /// lane.
    /// </summary>
    private void StartAnnotation(CAnnotation aAnnotation, Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          // do nothing
        }
        else
        {
          // Video-lane annotations return without any state change.
          if (aAnnotation.iAVQTrackType == TAVQTrackType.VIDEO_LANE)
          {
            return;  // Waiting to sync with video
          }
                    
          // An annotation that is already ACTIVE is not restarted.
          if (aAnnotation.iState != TAnnotationState.ACTIVE)
          {
            if (aAnnotation.iType != TAnnotationType.SUBTITLE_SET)
            {
              // Offset into the media is the seek position plus how far the timeline is past the
              // annotation's start. Example: start 2000, seek 500, position 3200 gives 1700; at or
              // before the start it stays 500.
              Int64 iOffset = aAnnotation.iSeekPosition;
              if (aPosition > aAnnotation.iStartPos)
              {
                iOffset = aAnnotation.iSeekPosition + aPosition - aAnnotation.iStartPos;
              }

              // The offset goes in a fresh property container that travels with the START call.
              UInt32 nPropCont = iPlayerApi.GetPropertyContainer();
              iPlayerApi.SetProperty(TProperty.ANNOTATION_START_OFFSET, iOffset, nPropCont);
              iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.START, aAnnotation, nPropCont);

              // Called while the state is not yet ACTIVE, because ShowAnnotation skips ACTIVE
              // annotations.
              ShowAnnotation(aAnnotation);
              RaiseEventTimelineInfo();
            }
            else
            {
              // there is a starting delay ideally this still needs to be in sync with audio clock
              // hopefully it should be OK as we have read the actual start time and we update the global timing clock
              // accordingly, in worst case we can do a check here in the future
              aAnnotation.iSubtitles.Seek(aPosition);
              aAnnotation.iSubtitles.Play();
            }

            // Marked ACTIVE only after start and show have been issued, so later ticks leave the
            // annotation alone.
            aAnnotation.iState = TAnnotationState.ACTIVE;
          }
        }
      }
    }

    /// <summary>
    /// Sends STOP once per annotation: the STOPPED state makes repeated calls no-ops, and subtitle
    /// sets are stopped directly instead.
    /// </summary>
    private void StopAnnotation(CAnnotation aAnnotation)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          // do nothing
        }
        else
        {
          if (aAnnotation.iState != TAnnotationState.STOPPED)
          {
            // The state changes before dispatch, so the timeline report below already sees the
            // annotation as stopped.
            aAnnotation.iState = TAnnotationState.STOPPED;

            // Subtitle sets are driven by their own object rather than by a player call.
            if (aAnnotation.iType != TAnnotationType.SUBTITLE_SET)
            {
              iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.STOP, aAnnotation, 0);
              RaiseEventTimelineInfo();
            }
            else
            {
              aAnnotation.iSubtitles.Stop();
            }
          }
        }
      }
    }

    /// <summary>
    /// Pauses an annotation and returns true only if its state changed; pausing also sets STOPPED,
    /// so a later StopAnnotation sends nothing for it.
    /// </summary>
    private bool PauseAnnotation(CAnnotation aAnnotation)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          return false;  
        }

        bool ret = false;

        // An annotation already STOPPED returns false and no PAUSE is sent.
        if (aAnnotation.iState != TAnnotationState.STOPPED)
        {
          ret = true;
          aAnnotation.iState = TAnnotationState.STOPPED;

          if (aAnnotation.iType != TAnnotationType.SUBTITLE_SET)
          {
            iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.PAUSE, aAnnotation, 0);
          }
          else
          {
            aAnnotation.iSubtitles.Pause();
          }
          RaiseEventTimelineInfo();
        }

        return ret;
      }
    }

    /// <summary>
    /// Sends SEEK with the same offset rule as StartAnnotation, whatever the annotation's state.
    /// </summary>
    private void SeekAnnotation(CAnnotation aAnnotation, Int64 aPosition)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          return;  // OTK-3473
        }
        // Example: start 1000, seek 0, position 2500 gives offset 1500.
        Int64 iOffset = aAnnotation.iSeekPosition;
        if (aPosition > aAnnotation.iStartPos)
        {
          iOffset = aAnnotation.iSeekPosition + aPosition - aAnnotation.iStartPos;
        }

        UInt32 nPropCont = iPlayerApi.GetPropertyContainer();
        iPlayerApi.SetProperty(TProperty.ANNOTATION_START_OFFSET, iOffset, nPropCont);
        iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.SEEK, aAnnotation, nPropCont);
      }
    }

    /// <summary>
    /// Sends HIDE for visual-track annotations, then records MATCH_POINT so the next call does
    /// nothing.
    /// </summary>
    private void HideAnnotation(CAnnotation aAnnotation)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          // do nothing
        }
        else
        {
          if (aAnnotation.iAVQTrackType == TAVQTrackType.MB_LANE ||
              aAnnotation.iAVQTrackType == TAVQTrackType.IMAGE_TRACK ||
              aAnnotation.iAVQTrackType == TAVQTrackType.TEXT_TRACK ||
              aAnnotation.iAVQTrackType == TAVQTrackType.SUBTITLE_TRACK)
          {
            // MATCH_POINT serves as the hidden marker; ShowAnnotation treats it like any other
            // state that is neither shown nor active.
            if (aAnnotation.iState == TAnnotationState.MATCH_POINT)
            {
              // do nothing
            }
            else
            {
              iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.HIDE, aAnnotation, 0);
              aAnnotation.iState = TAnnotationState.MATCH_POINT;
            }
          }
        }
      }
    }

    /// <summary>
    /// CLOSE is sent whatever the annotation's state, but never after shutdown.
    /// </summary>
    private void CloseAnnotation(CAnnotation aAnnotation)
    {
      lock (iAnnotationList)
      {
        if (exited == true)
        {
          // do nothing
        }
        else
        {
          iPlayerApi.AsyncAnnotationCall(TAnnotationCallType.CLOSE, aAnnotation, 0);
        }
      }
    }

    private void PrintDebugInfo()
    {
    }

    /// <summary>
    /// Added to support visual recording progress feedback on player GUI side.
    /// </summary>
    private int GetRecLength()
    {
      // Student recording length in milliseconds from the byte count: bytes / 2 / sample rate *
      // 1000. Example: 88200 bytes at 22050 Hz gives 2000 ms. The result stays 0 until a sample
      // rate is set.
      int result;
      // Calculate the total time the recording is done in milliseconds
      // OTK-3857
      if (mRecordSampleRate == 0)
      {
        result = 0;
      }
      else
      {
        result = (int)(recLengthInBytes / 2d / mRecordSampleRate * 1000);
      }
      
      return result;
    }

    /// <summary>
    /// Reports a microphone recording error to the GUI and then always stops the player, even for
    /// error codes not listed here.
    /// </summary>
    private void RecError(TError aError)
    {
      // Disk-Full: This error should code should get copied back
      if (aError == TError.ERR_DISK_FULL)
      {
        // ERROR and ERROR_TEXT are set before the callback, so the handler can read them.
        iPlayerApi.SetProperty(TProperty.ERROR, (Int64)aError);
        iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "ERROR: Disk full");
        iPlayerApi.AsyncEventCallback(TEventCallback.ERROR);
      }

      // An oversized file raises only ERRORNUM, not ERROR.
      if (aError == TError.ERR_WAVEFILESIZE_TOO_BIG)
      {
        iPlayerApi.SetProperty(TProperty.ERROR, (Int64)aError);
        iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "ERROR: Wav file size too big");
        iPlayerApi.AsyncEventCallback(TEventCallback.ERRORNUM);
      }

      // An init failure raises both callbacks and stops the microphone before the general STOP
      // below.
      if (aError == TError.ERR_VOICE_RECORD_INIT)
      {
        iPlayerApi.SetProperty(TProperty.ERROR, (Int64)aError);
        iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "ERROR: Cant' Start Recording");
        iPlayerApi.AsyncEventCallback(TEventCallback.ERROR);
        iPlayerApi.AsyncEventCallback(TEventCallback.ERRORNUM);
        iPlayerApi.StopMicRecord();
      }

      // Runs for every error code.
      EventCall(TEventCall.STOP);
    }

    /// <summary>
    /// Added to support visual recording progress feedback on player GUI side.
    /// </summary>
    private int GetRecLengthVoip()
    {
      // Same conversion as GetRecLength, using the VoIP byte count and rate: 44100 bytes at 22050
      // Hz gives 1000 ms.
      int result;
      if (mRecordSampleRateVoip == 0)
      {
        result = 0; 
      }
      else
      {
        result = (int)((recLengthInBytesVoip / 2d) / mRecordSampleRateVoip * 1000);
      }

      return result;
    }

    /// <summary>
    /// Same reporting as RecError, but an init failure stops VoIP recording instead of the
    /// microphone.
    /// </summary>
    private void RecErrorVoip(TError aError)
    {
      // Disk-Full: This error should code should get copied back
      if (aError == TError.ERR_DISK_FULL)
      {
        iPlayerApi.SetProperty(TProperty.ERROR, (Int64)aError);
        iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "ERROR: Disk full");
        iPlayerApi.AsyncEventCallback(TEventCallback.ERROR);
      }

      if (aError == TError.ERR_WAVEFILESIZE_TOO_BIG)
      {
        iPlayerApi.SetProperty(TProperty.ERROR, (Int64)aError);
        iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "ERROR: Wav file size too big");
        iPlayerApi.AsyncEventCallback(TEventCallback.ERRORNUM);
      }

      if (aError == TError.ERR_VOICE_RECORD_INIT)
      {
        iPlayerApi.SetProperty(TProperty.ERROR, (Int64)aError);
        iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "ERROR: Cant' Start Recording");
        iPlayerApi.AsyncEventCallback(TEventCallback.ERROR);
        iPlayerApi.AsyncEventCallback(TEventCallback.ERRORNUM);
        iPlayerApi.StopVoipRecord();
      }

      // Runs for every error code.
      EventCall(TEventCall.STOP);
    }

    /// <summary>
    /// Recomputes the timeline length as the furthest end among live and pending annotations, and
    /// pushes it to the player only when it differs from LENGTH.
    /// </summary>
    private void UpdateTimelineLength()
    {
      long curlength;

      lock (iAnnotationList)
      {
        // Both lists are copied into one so pending annotations also count.
        List<CAnnotation> annotationsList = new List<CAnnotation>();
        annotationsList.AddRange(iAnnotationList);
        annotationsList.AddRange(iAnnotationListToBeCreated);
        curlength = 0;

        foreach (CAnnotation anAnno in annotationsList)
        {
          // AVQ908 - image have period -1 for display over the entire duration, wherever line is, in the case of subtitle set we have to check inside them
          if ((anAnno.iType == TAnnotationType.SUBTITLE_SET))           
          {
            // A subtitle set contributes the latest End.Time among its subtitles rather than its
            // own start and period.
            for (Int16 i = 0; i < anAnno.iSubtitles.Count; i++)
            {
              Subtitle subt = anAnno.iSubtitles.GetByIndex(i);
              if (curlength < subt.End.Time)
              {
                curlength = subt.End.Time;
              }
            }
          } // AVQ908
          else if (anAnno.iPeriod >= 0)
          {
            // Negative periods are skipped; an empty timeline gives 0. Example: annotations 0+3000
            // and 2000+4000 give 6000.
            Int64 endPos = anAnno.iStartPos + anAnno.iPeriod;
            if (endPos > curlength)
            {
              curlength = endPos;
            }
          }
        }

        // Only update file length if the new length differs from the old one
        if (iPlayerApi.GetProperty<long>(TProperty.LENGTH) != curlength)
        {
          // EVENT_LENGTH, LENGTH and END_POS are all set to the new length, and the GUI gets
          // UPDATE_LENGTH and UPDATE_END_POS.
          iPlayerApi.SetProperty(TProperty.EVENT_LENGTH, curlength);
          iPlayerApi.SetProperty(TProperty.LENGTH, curlength);
          iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_LENGTH);
          iPlayerApi.SetProperty(TProperty.END_POS, curlength);
          iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_END_POS);
        }
      }
    }

    public bool GetProgramWaveform(ref TGraphData data)
    {
      return GetWaveformUnsafe(ref data, TTrackConvert.PROGRAM);
    }

    public bool GetStudentWaveform(ref TGraphData data)
    {
      return GetWaveformUnsafe(ref data, TTrackConvert.STUDENT);
    }

    /// <summary>
    /// Copies an annotation's timing and type into its cached waveform entry so the drawn graph
    /// follows moves, splits and track changes.
    /// </summary>
    private void UpdateGraphTimingInfo(CAnnotation aAnno)
    {
      lock (listGraphInfo)
      {
        // The lookup goes through IndexOf with a new CAnnotationGraphInfo, so the match depends on
        // that type's equality; when there is no entry, nothing changes.
        int index = listGraphInfo.IndexOf(new CAnnotationGraphInfo(aAnno));
        if (index == -1)
        {
          return;
        }
        CAnnotationGraphInfo info = listGraphInfo[index];
        info.iStartPos = aAnno.iStartPos;
        info.iPeriod = aAnno.iPeriod;
        info.iSeekPos = aAnno.iSeekPosition;
        info.iType = aAnno.iType;
      }
    }

    /// <summary>
    /// Removes the cached waveform entry that matches this annotation under CAnnotationGraphInfo's
    /// equality.
    /// </summary>
    private void RemoveGraphInfo(CAnnotation aAnno)
    {
      lock (listGraphInfo)
      {
          listGraphInfo.Remove(new CAnnotationGraphInfo(aAnno));
      }
    }

    /// <summary>
    /// Starts building waveform data for an annotation on the background queue.
    /// </summary>
    private void GenerateAnnotationWaveformData(CAnnotation aAnnotation)
    {
      // Snapshot of the annotation's timing at request time; AnnotationWaveformDataReady compares
      // it with the live annotation to drop stale results.
      CAnnotationGraphInfo gInfo = new CAnnotationGraphInfo(aAnnotation);

      CDxShHelper graphHelper = new CDxShHelper(gInfo, aAnnotation.iFilename, aAnnotation.iId, 
          new GraphCallBack(AnnotationWaveformDataReady));
      
      // Silence setting read from the player; it is applied only when positive.
      double silenceMs = iPlayerApi.GetProperty<long>(TProperty.GRAPH_DATA_SILENCE);
      object [] args = new object[] { graphHelper, silenceMs };

      // The args array must match the thread procedure's parameters in order: helper, then
      // silence.
      audioGraphQueue.Queue(new delegateGenerateAnnotationWaveformData(GenerateAnnotationWaveformDataThreadProc), args);   // OTK-3857 based on PlayerActiveX code  // OTK-4102
    }

    /// <summary>
    /// Runs on the queue's thread: applies a positive silence setting, then runs the helper's graph
    /// work.
    /// </summary>
    private static void GenerateAnnotationWaveformDataThreadProc(CDxShHelper DxHelper, double silenceMs)
    {
      if (silenceMs > 0)
      {
        DxHelper.SetSilenceinMs(silenceMs);
      }
      DxHelper.ThreadGraph();
    }

    /// <summary>
    /// Merges one chunk of waveform samples into the annotation's graph buffer, or sets
    /// bCancelGraph when the result is stale.
    /// </summary>
    private void AnnotationWaveformDataReady(short [] mdata, CAnnotationGraphInfo aGraphInfo, CAnnotationGraphInfo aGraphPart, ref bool bCancelGraph)
    {
      if (mdata != null)
      {
        // The annotation was removed while the graph was being built, so the build is cancelled.
        CAnnotation anno = GetAnnotation(aGraphInfo.iId);
        if (anno == null)
        {
          bCancelGraph = true;
          return;
        }

        // If annotation changed while waveform graph was being built, then remove all data from graph and return
        if (anno.iStartPos != aGraphInfo.iStartPos || anno.iSeekPosition != aGraphInfo.iSeekPos || anno.iPeriod != aGraphInfo.iPeriod)
        {
          // Start, seek or period changed since the snapshot, so the samples no longer line up and
          // the build is cancelled.
          bCancelGraph = true;
          return;
        }

        aGraphInfo.iOrigSeekPos = aGraphInfo.iSeekPos;
        // One sample per 100 ms of period plus 200 ms of slack. Example: a period of 4500
        // allocates 47 slots.
        int alloc = (int)((aGraphInfo.iPeriod + 200L) / 100);
        if (aGraphInfo.iData == null)
        {
          aGraphInfo.iData = new short[alloc];
        }
        // Copies at most one sample per 100 ms of the chunk's period, bounded by the samples
        // actually delivered.
        Int64 size = Math.Min((aGraphPart.iPeriod / 100), mdata.Length);
        // Slot offset of this chunk within the whole annotation. Example: chunk seek 1000 against
        // annotation seek 0 gives index 10.
        Int64 index = (aGraphPart.iSeekPos - aGraphInfo.iSeekPos) / 100;
        // Checked only in debug builds; a release build goes straight to Array.Copy.
        System.Diagnostics.Debug.Assert(index >= 0 && index + size <= aGraphInfo.iData.Length);

        // listGraphInfo has its own lock, separate from the annotation list.
        lock (listGraphInfo)
        {
          Array.Copy(mdata, 0, aGraphInfo.iData, index, size);

          // Add our entry to the list if it is not there yet
          if (!listGraphInfo.Contains(aGraphInfo))
          {
            // The entry joins the cached list on its first chunk, so partial data is drawable
            // right away.
            listGraphInfo.Add(aGraphInfo);
          }
        }

        // The GUI is notified after every chunk, not only when the build completes.
        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_GRAPH_DATA);
      }
    }

    /// <summary>
    /// Error-aware callback: a missing graph filter is reported to the GUI and cancels the build, a
    /// graph media event cancels quietly, and anything else is merged through the overload above.
    /// </summary>
    private void AnnotationWaveformDataReady(TError aError, short aId, short[] mdata, CAnnotationGraphInfo aGraphInfo, CAnnotationGraphInfo aGraphPart, ref bool bCancelGraph)
    {
      try
      {
        // ERROR and ERROR_TEXT are set before the ERROR callback so the handler can read them.
        if (aError == TError.ERR_PRIDELIO_GRAPHDATA_NOT_INSTALLED)
        {
          iPlayerApi.SetProperty(TProperty.ERROR, (Int64)TError.ERR_PRIDELIO_GRAPHDATA_NOT_INSTALLED);
          iPlayerApi.SetProperty(TProperty.ERROR_TEXT, "PRIDELIO GraphData filter not installed");
          iPlayerApi.AsyncEventCallback(TEventCallback.ERROR);
          bCancelGraph = true;
          return;
        }

        if (aError == TError.ERR_GRAPH_MEDIA_EVENT)
        {
          bCancelGraph = true;
          return;
        }

        AnnotationWaveformDataReady(mdata, aGraphInfo, aGraphPart, ref bCancelGraph);

        if (mdata != null)
        {
          mdata = null;
        }
      }
      catch (System.Exception e2)
      {
        // Any exception while merging cancels the rest of the build.
        bCancelGraph = true;
        OTRACE("Exception in AnnotationWaveformDataReady");
        OTRACE(e2.Message);
        OTRACE(e2.StackTrace);
      }
    }
    
    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetPlayPauseFeature(bool aEnabled)
    {
      // PLAY Pause
      if (aEnabled)
      {
        // Enabling ORs the feature's bit into FEATURES; disabling ANDs with a mask that has that
        // bit off. FEATURE_PAUSE mirrors the flag as 1 or 0. The other Set*Feature methods follow
        // this same pattern with their own bit and property.
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000800);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xf7ff);
      }
      iPlayerApi.SetProperty(TProperty.FEATURE_PAUSE, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetSpeakPauseFeature(bool aEnabled)
    {
      // Speak Pause
      if (aEnabled)
      {
        // Same pattern with bit 0x1000, mirrored in FEATURE_SPEAK_PAUSE.
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00001000);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xefff);
      }
      iPlayerApi.SetProperty(TProperty.FEATURE_SPEAK_PAUSE, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetPlayFeature(bool aEnabled)
    {
      // Same pattern with bit 0x2, mirrored in FEATURE_PLAY.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000002);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xfffd);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_PLAY, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetStopFeature(bool aEnabled)
    {
      // Same pattern with bit 0x4, mirrored in FEATURE_STOP.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000004);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xfffb);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_STOP, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetRecapFeature(bool aEnabled)
    {
      // Same pattern with bit 0x10, mirrored in FEATURE_RECAP.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000010);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xffef);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_RECAP, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetSpeakFeature(bool aEnabled)
    {
      // Same pattern with bit 0x20, mirrored in FEATURE_SPEAK.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000020);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xffdf);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_SPEAK, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetOpenFeature(bool aEnabled)
    {
      // Same pattern with bit 0x40, mirrored in FEATURE_OPEN.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000040);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xffbf);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_OPEN, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetSaveFeature(bool aEnabled)
    {
      // Same pattern with bit 0x80, mirrored in FEATURE_SAVE.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000080);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xff7f);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_SAVE, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetNewFeature(bool aEnabled)
    {
      // Same pattern with bit 0x100, mirrored in FEATURE_NEW.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000100);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xfeff);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_NEW, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private void SetExitFeature(bool aEnabled)
    {
      // Same pattern with bit 0x200, mirrored in FEATURE_CAN_CLOSE.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000200);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xfdff);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_CAN_CLOSE, (Int64)(aEnabled ? 1U : 0U));
    }
    /// <summary>
    /// AVQ908
    /// </summary>
    private void SetAddRemoveAnnotationFeature(bool aEnabled)
    {
      // Same pattern with bit 0x400, mirrored in FEATURE_ADD_REMOVE_ANNOTS.
      if (aEnabled)
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) | 0x00000400);
      }
      else
      {
        iPlayerApi.SetProperty(TProperty.FEATURES, iPlayerApi.GetProperty<long>(TProperty.FEATURES) & 0xfbff);
      }

      iPlayerApi.SetProperty(TProperty.FEATURE_ADD_REMOVE_ANNOTS, (Int64)(aEnabled ? 1U : 0U));
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    private bool UpdatePosition(bool aForced)
    { 
      // Returns true only when the player flags its position as invalid and the GUI was told about
      // the new one.
      bool result;

      // After ReleaseResources the timer is gone and nothing is sent.
      if (iTimer == null)    // OTK-3866
      {
        result = false;
        return result;
      }

      if (iPlayerApi.GetProperty<long>(TProperty.POSITION_INVALID) == 1)
      {
        // Keeps the tick interval in step with the player's TIMELINE_UPDATE_INTERVAL, which
        // InitializeTimeline sets to 33.
        iTimer.Interval = iPlayerApi.GetProperty<long>(TProperty.TIMELINE_UPDATE_INTERVAL);
        
        // Pending length and end-position notifications go out before UPDATE_POSITION, so the GUI
        // has the new range before the position.
        if (iUpdateLength)
        {
          iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_LENGTH);
          iUpdateLength = false;
        }

        if (iUpdateEndPos)
        {
          iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_END_POS);
          iUpdateEndPos = false;
        }

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_POSITION);

        result = true;
      }
      else
      {
        result = false;
      }

      return result;  // OTK-3473
    }

    /// <summary>
    /// For debug purpose
    /// </summary>
    private void WriteLog(string text)
    {
    }

    /// <summary>
    /// Each DoFeature* method sets a fixed combination of feature bits under oFeatureLock and then
    /// sends a single UPDATE_OPTIONS. After a clear, only Open, Exit and Speak are enabled.
    /// </summary>
    public void DoFeatureClear()
    {
      lock (oFeatureLock)
      {
        SetOpenFeature(true);
        SetSaveFeature(false);
        SetNewFeature(false);
        SetExitFeature(true);

        SetPlayFeature(false);
        SetPlayPauseFeature(false);
        SetSpeakFeature(true);
        SetSpeakPauseFeature(false);
        SetStopFeature(false);
        SetRecapFeature(false);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureOpen()
    {
      // While a file is opening every feature is disabled, including Exit.
      lock (oFeatureLock)
      {
        SetOpenFeature(false);
        SetSaveFeature(false);
        SetNewFeature(false);
        SetExitFeature(false);

        SetPlayFeature(false);
        SetPlayPauseFeature(false);
        SetSpeakFeature(false);
        SetSpeakPauseFeature(false);
        SetStopFeature(false);
        SetRecapFeature(false);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }
    
    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureOpened()
    {
      // Opened state: file operations, Play and Speak are enabled, the pauses and Stop are
      // disabled, and Recap keeps its previous value.
      lock (oFeatureLock)
      {
        SetOpenFeature(true);
        SetSaveFeature(true);
        SetNewFeature(true);
        SetExitFeature(true);

        SetPlayFeature(true);
        SetPlayPauseFeature(false);
        SetSpeakFeature(true);
        SetSpeakPauseFeature(false);
        SetStopFeature(false);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureSave()
    {
      // While saving every feature is disabled.
      lock (oFeatureLock)
      {
        SetOpenFeature(false);
        SetSaveFeature(false);
        SetNewFeature(false);
        SetExitFeature(false);

        SetPlayFeature(false);
        SetPlayPauseFeature(false);
        SetSpeakFeature(false);
        SetSpeakPauseFeature(false);
        SetStopFeature(false);
        SetRecapFeature(false);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureSaved()
    {
      // Only the file operations are re-enabled; the transport buttons keep whatever the save step
      // left, which is all off after DoFeatureSave.
      lock (oFeatureLock)
      {
        SetOpenFeature(true);
        SetSaveFeature(true);
        SetNewFeature(true);
        SetExitFeature(true);
        
        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureStop()
    {
      // Stopped: Play and Speak are enabled, and Stop and both pauses are disabled.
      lock (oFeatureLock)
      {
        SetPlayFeature(true);
        SetPlayPauseFeature(false);
        SetSpeakFeature(true);
        SetSpeakPauseFeature(false);
        SetStopFeature(false);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeaturePlay()
    {
      // Playing: Play pause, Speak and Stop are enabled, and Play and Speak pause are disabled.
      lock (oFeatureLock)
      {
        SetPlayFeature(false);
        SetPlayPauseFeature(true);
        SetSpeakFeature(true);
        SetSpeakPauseFeature(false);
        SetStopFeature(true);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureSpeak()
    {
      // Speaking: Play, Speak pause and Stop are enabled, and Speak and Play pause are disabled.
      lock (oFeatureLock)
      {
        SetPlayFeature(true);
        SetPlayPauseFeature(false);
        SetSpeakFeature(false);
        SetSpeakPauseFeature(true);
        SetStopFeature(true);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeatureSpeakStop()
    {
      // Only the two speak bits change; the play and stop bits keep their values.
      lock (oFeatureLock)
      {
        SetSpeakPauseFeature(false);
        SetSpeakFeature(true);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public void DoFeaturePause()
    {
      // Paused: Play, Speak and Stop are enabled, and both pauses are disabled.
      lock (oFeatureLock)
      {
        SetPlayFeature(true);
        SetPlayPauseFeature(false);
        SetSpeakFeature(true);
        SetSpeakPauseFeature(false);
        SetStopFeature(true);

        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_OPTIONS);
      }
    }

    /// <summary>
    /// OTK-3473
    /// </summary>
    public bool MoveStudentTrackToProgramTrack()
    {
      // Retypes every STUDENT annotation as PROGRAM, updates the type in the cached waveform info,
      // sends one UPDATE_GRAPH_DATA, and always returns true.
      bool result;
      lock (iAnnotationList)
      {
        foreach (CAnnotation anno in iAnnotationList)
        {
          if (anno.iType == TAnnotationType.STUDENT)
          {
            anno.iType = TAnnotationType.PROGRAM;
            UpdateGraphTimingInfo(anno);
          }
        }
        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_GRAPH_DATA);
        result = true;
      }
      return result;
    }

    // Bookmark related functions -> TEMPORARY
    public void  EnablePauseBookmark(Int64 start, Int64 end)
    {
      // Replaces any earlier range, so at most one pause bookmark is active at a time.
      listPauseBookmarks.Clear();
      listPauseBookmarks.Add(new long[] { start, end });
    }

    /// <summary>
    /// Empties the range list, so no later tick finds a bookmark hit.
    /// </summary>
    public void  DisablePauseBookmarks()
    {
      listPauseBookmarks.Clear();
    }
    
    /// <summary>
    /// Returns the start of the first BOOKMARK annotation whose GUI slot equals the id, or -1 when
    /// there is none.
    /// </summary>
    public Int64 GetBookmarkPosition(Int32 BookmarkId)
    {
      lock (iAnnotationList)
      {
        foreach (CAnnotation anAnno in iAnnotationList)
        {
          if (anAnno.iType != TAnnotationType.BOOKMARK)  // We are only concerned with Bookmarks here
          {
            continue;
          }
          // Find the correct pause bookmark
          if (anAnno.iGuiSlot != BookmarkId)
          {
            continue;
          }

          return anAnno.iStartPos;
        }
        return -1;
      }
    }

    public IAnnotation GetIAnnotation(Int32 aId)
    {
      return GetAnnotation(aId);
    }

    /// <summary>
    /// Returns a new list so the caller can iterate without the lock; the entries are still the
    /// live annotation objects.
    /// </summary>
    public List<IAnnotation> GetAnnotations()
    {
      List<IAnnotation> annotationList;
      lock (iAnnotationList)
      {
        annotationList = new List<IAnnotation>();
        foreach (CAnnotation anAnnot in iAnnotationList)
        {
          annotationList.Add(anAnnot);
        }
      }
      return annotationList;
    }

    /// <summary>
    /// Creates or overwrites a file and writes a 44-byte PCM WAV header, returning the open writer
    /// positioned at the start of the sample data. The caller owns the writer.
    /// </summary>
    private BinaryWriter _WaveHeaderOUT(string strPath, int a_Len, short a_Channels, int a_SampleRate, short a_BitsPerSample)
    {
      // FileMode.Create truncates an existing file at this path.
      FileStream stream = new FileStream(strPath, FileMode.Create, FileAccess.Write);  // OTK-3857
      BinaryWriter result = new BinaryWriter(stream);

      // BinaryWriter writes each ASCII char as one byte with its default UTF-8 encoding, so the
      // four calls give the 4-byte "RIFF" id.
      result.Write('R');
      result.Write('I');
      result.Write('F');
      result.Write('F');

      result.Flush();

      // The RIFF size is written as 0 here; _WaveHeaderUpdate fills it in once the data length is
      // known.
      result.Write((Int32)0);

      result.Write('W');
      result.Write('A');
      result.Write('V');
      result.Write('E');
      result.Write('f');
      result.Write('m');
      result.Write('t');
      // The space byte completes the 4-byte "fmt " chunk id.
      result.Write((Byte)32);

      result.Flush();

      // fmt chunk size 16 followed by format code 1, which marks plain PCM.
      result.Write((Int32)16);
      result.Write((Int16)1);
      result.Write((Int16)a_Channels);
      result.Write((Int32)a_SampleRate);
      // Byte rate is the sample rate times the block align. Example: 16-bit mono at 22050 Hz gives
      // block align 2 and 44100 bytes per second.
      result.Write((Int32)(a_SampleRate * (int)(a_BitsPerSample*a_Channels/8))); 
      result.Write((Int16)((int)(a_BitsPerSample*a_Channels/8))); 
      result.Write((Int16)a_BitsPerSample);
      result.Write('d');
      result.Write('a');
      result.Write('t');
      result.Write('a');
      // The data chunk size is the caller's length.
      result.Write(a_Len);

      return result;
    }

    /// <summary>
    /// Opens a WAV file, reads channels, sample rate and bit depth at the fixed offsets of the
    /// 44-byte layout that _WaveHeaderOUT writes, and returns a reader positioned at the first
    /// sample. The caller owns the reader.
    /// </summary>
    private unsafe BinaryReader _WaveHeaderIN(string strPath, int* a_Len, int* a_Channels, int* a_SampleRate, int* a_BitsPerSample)
    {
      // OTK-3857
      FileStream fs = new FileStream(strPath, FileMode.Open, FileAccess.Read);
      BinaryReader result = new BinaryReader(fs);

      // Channels are an Int16 at byte 22, the sample rate an Int32 at 24 and the bit depth an
      // Int16 at 34.
      fs.Position = 22;
      *a_Channels = result.ReadInt16();

      fs.Position = 24;
      *a_SampleRate = result.ReadInt32();

      fs.Position = 34;
      *a_BitsPerSample = result.ReadInt16();

      *a_Len = (int)fs.Length - 44;

      // Data length is taken as the file length minus 44, and the stream is left at byte 44, where
      // the samples begin.
      fs.Position = 44;

      return result;
      // OTK-3857
    }

    /// <summary>
    /// Rewrites the size and format fields of an open WAV file once the data length is known, then
    /// returns the writer to the end so that further writes append.
    /// </summary>
    private void _WaveHeaderUpdate(BinaryWriter writer, int len, short channels, int samplerate, short bits)
    {
      writer.Seek(4, SeekOrigin.Begin);
      // RIFF size counts everything after its own 8-byte header: data length plus the other 36
      // header bytes. Example: 88200 data bytes give 88236.
      writer.Write((int)(len + 36));

      // Channels, rate, byte rate, block align and bits are written back to back from byte 22,
      // matching the layout _WaveHeaderOUT writes.
      writer.Seek(22, SeekOrigin.Begin);
      writer.Write((short)channels);
      writer.Write((int)samplerate);
      writer.Write((int)(samplerate * (int)(bits*channels/8))); 
      writer.Write((short)((int)(bits*channels/8))); 
      writer.Write((short)bits);

      // Byte 40 holds the data chunk size.
      writer.Seek(40, SeekOrigin.Begin);
      writer.Write((int)len);

      // Without this seek, later sample writes would overwrite the header.
      writer.Seek(0, SeekOrigin.End);
    }

    /// <summary>
    /// Releases everything only on the explicit Dispose path; a call with false does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        ReleaseResources(); // OTK-3473
      }
    }

    /// <summary>
    /// Public disposal entry point; it runs ReleaseResources through Dispose(true).
    /// </summary>
    public void Dispose()    // OTK-3857
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
