/*
 * Turns the player's commands into timeline changes and records the microphone and VoIP lines into
 * temporary WAV files. EventCall reads each command's parameters from the property container the
 * player passes and holds the iAnnotationList lock for the whole switch, so commands and the list
 * edits below run one at a time. Added annotations go through AddAnnotation, which either holds
 * them back while an insert recording runs or creates them; AnnotationCreated then moves them onto
 * the live list. Audio comes in through MicRecordData and VoipRecordData, which write under
 * oRecordingLock, and StopSpeak and StopVoipRecord close the file and add it as an annotation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NCommon;
using NSubtitles;
using NDxShHelper;

namespace NTimeline
{
  // The commands of the timeline, the speak and VoIP recordings, and the helpers that CTimeline.cs calls
  public partial class CTimeline
  {
    private delegate void delegateGenerateAnnotationWaveformData(CDxShHelper DxHelper, double silenceMs);

    /// <summary>
    /// Path of the current VoIP recording's temporary WAV file; StartVoipRecord sets it and
    /// StopVoipRecord gives it to the VOIP annotation, so each new recording replaces it.
    /// </summary>
    private String                      VoipSaveTemp;

    /// <summary>
    /// A command sent this way reads its parameters from container 0, which holds the player's own
    /// properties.
    /// </summary>
    public void EventCall(TEventCall aEventCall)
    {
      EventCall(aEventCall, 0);
    }

    /// <summary>
    /// The locks taken again below, by AddAnnotation, DeleteAnnotation and the rest, are re-entered
    /// on the same thread, because C# lock is reentrant. A command with no case here does nothing.
    /// </summary>
    public void EventCall(TEventCall aEventCall, UInt32 aPropertyContainer)
    {
      lock (iAnnotationList)
      {
        switch (aEventCall)
        {
          case TEventCall.PLAY:
            // PLAY starts from the stored POSITION. In the tests, a program at 1000 with seek
            // offset 200, played from 1500, starts at offset 700.
            iPlayerApi.SetProperty(TProperty.STATE, (Int64)TPlayerMode.PLAYBACK);
            UpdateCurrentPos(iPlayerApi.GetProperty<long>(TProperty.POSITION));
            StartActiveAnnotation(iPlayerApi.GetProperty<long>(TProperty.POSITION));
            DoFeaturePlay();
            break;

          case TEventCall.PAUSE:
            // A running speak recording is ended first, so its file is closed and its annotation
            // added before the other annotations pause.
            StopSpeak();
            PauseAllAnnotation();
            iPlayerApi.SetProperty(TProperty.STATE, (Int64)TPlayerMode.NONE);
            DoFeaturePause();
            break;

          case TEventCall.STOP:
          // Both recordings end before the annotations stop, so each is added as an annotation
          // first; only CLEAR also turns the timer off.
          case TEventCall.CLEAR:
            StopSpeak();
            StopVoipRecord();
            StopAllAnnotation();
            iPlayerApi.SetProperty(TProperty.STATE, (Int64)TPlayerMode.NONE);
            DoFeatureStop();
            if (aEventCall == TEventCall.CLEAR)
            {
              TimerDisable();
              DoFeatureClear();
            }
            break;

          case TEventCall.UPDATE_MANUAL_POSITION:
            // The new position is stored at once whatever the state, so a seek while paused only
            // moves the position and the next PLAY starts from it.
            Int64 position = iPlayerApi.GetProperty<long>(TProperty.MANUAL_POSITION, aPropertyContainer);
            iPlayerApi.SetProperty(TProperty.POSITION, position);
            UpdateCurrentPos(position);
            // Only in PLAYBACK are the running annotations touched: first stopped, then seeked,
            // then started, all at the new position.
            if (iPlayerApi.GetProperty<long>(TProperty.STATE) == (Int64)TPlayerMode.PLAYBACK)
            {
              StopUnactiveAnnotation(position);
              SeekActiveAnnotation(position);
              StartActiveAnnotation(position);
            }
            UpdatePosition(true);
            break;

          case TEventCall.ADD_ANNOT:
            // The container holds the caller's own annotation object, so the id is set in place
            // and the caller can read it once the command returns.
            CAnnotation annotation = iPlayerApi.GetProperty<CAnnotation>(TProperty.EVENT_ID, aPropertyContainer);
            annotation.iId = GetNextAnnotationId();
            AddAnnotation(annotation, aPropertyContainer);
            break;

          case TEventCall.DELETE_ANNOT_AFTER:
            // Unlike ADD_ANNOT, the annotation keeps the iId it already has.
            AddAnnotation(iPlayerApi.GetProperty<CAnnotation>(TProperty.EVENT_ID, aPropertyContainer), aPropertyContainer);
            break;

          case TEventCall.ANNOT_CREATED:
            // Only the id of the annotation in the container is used. An id no longer waiting in
            // iAnnotationListToBeCreated, because it was already created or was deleted, is
            // ignored.
            CAnnotation created = GetAnnotationToBeCreated(iPlayerApi.GetProperty<CAnnotation>(TProperty.EVENT_ID, aPropertyContainer).iId);
            if (created != null)
            {
              AnnotationCreated(created);
            }
            break;

          case TEventCall.DELETE_ANNOT:
            DeleteAnnotation(iPlayerApi.GetProperty<CAnnotation>(TProperty.EVENT_ID, aPropertyContainer).iId);
            break;

          case TEventCall.DELETE_STUDENT_ANNOT_AFTER_EDIT:
            // This id comes as a long property and is cast to Int32.
            DeleteAnnotation((Int32)iPlayerApi.GetProperty<long>(TProperty.EVENT_STUDENT_EDIT_ID, aPropertyContainer));
            break;

          case TEventCall.REINIT_DEVICES:
            ReinitDevices();
            break;

          case TEventCall.SPEAK:
            StartSpeak(aPropertyContainer);
            break;

          case TEventCall.STOP_SPEAK:
            StopSpeak();
            break;

          case TEventCall.VOIP_RECORD:
            StartVoipRecord();
            break;

          case TEventCall.STOP_VOIP_RECORD:
            StopVoipRecord();
            break;
        }
      }
    }

    /// <summary>
    /// While an insert recording runs, the annotation is parked with its container. StopSpeak adds
    /// it afterwards, once the insert has moved the later annotations.
    /// </summary>
    private void AddAnnotation(CAnnotation aAnnotation, UInt32 aPropertyContainer)
    {
      lock (iAnnotationList)
      {
        if (isInsertRecRunning)   // AVQ908: added once the voice insert is done
        {
          listBufferedAnnotationsForVoiceInsert.Add(new BufferedAddItem(aAnnotation, aPropertyContainer));
          return;
        }
        // If CreateAnnotation returns false and the period is above 0, the annotation is listed at
        // once. If it returns true, or the period is 0 or less, the annotation waits for
        // ANNOT_CREATED from the player.
        if (!CreateAnnotation(aAnnotation, aPropertyContainer) && (aAnnotation.iPeriod > 0))
        {
          AnnotationCreated(aAnnotation);    // a known length needs no asynchronous creation
        }
        UpdateTimelineLength();
        TimerEnable();
      }
    }

    /// <summary>
    /// Moves the annotation from the waiting list to iAnnotationList and marks it created.
    /// List.Remove does nothing when the annotation was never waiting, which the direct call from
    /// AddAnnotation relies on.
    /// </summary>
    private void AnnotationCreated(CAnnotation aAnnotation)
    {
      lock (iAnnotationList)
      {
        iAnnotationListToBeCreated.Remove(aAnnotation);
        aAnnotation.iCreated = true;
        iAnnotationList.Add(aAnnotation);
        // Only PROGRAM and STUDENT annotations with a period above 0 get waveform levels. A 2000
        // ms program does; a bookmark of length 0 does not.
        if (((aAnnotation.iType == TAnnotationType.PROGRAM) || (aAnnotation.iType == TAnnotationType.STUDENT)) &&
            (aAnnotation.iPeriod > 0))
        {
          GenerateAnnotationWaveformData(aAnnotation);
        }
        UpdateTimelineLength();
      }
    }

    /// <summary>
    /// Searches the live list first and then the waiting list, so an annotation still being created
    /// can be deleted too. An unknown id returns before anything changes.
    /// </summary>
    private void DeleteAnnotation(Int32 aId)
    {
      lock (iAnnotationList)
      {
        CAnnotation annotation = GetAnnotation(aId);
        if (annotation == null)
        {
          annotation = GetAnnotationToBeCreated(aId);
        }
        if (annotation == null)
        {
          return;
        }
        StopAnnotation(annotation);
        CloseAnnotation(annotation);
        iAnnotationList.Remove(annotation);
        iAnnotationListToBeCreated.Remove(annotation);
        RemoveGraphInfo(annotation);
        UpdateTimelineLength();
        // The player hears of it only after the graph info is gone, so it reads graph data without
        // the deleted annotation.
        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_GRAPH_DATA);
      }
    }

    private void Clear()
    {
      // Drops every annotation, including the waiting ones, along with the pause bookmarks and the
      // graph info. listGraphInfo is cleared under its own lock, the one GetWaveformUnsafe reads
      // under.
      lock (iAnnotationList)
      {
        StopAllAnnotation();
        CloseAllAnnotations();
        iAnnotationList.Clear();
        iAnnotationListToBeCreated.Clear();
        listPauseBookmarks.Clear();
        lock (listGraphInfo)
        {
          listGraphInfo.Clear();
        }
        UpdateTimelineLength();
        iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_GRAPH_DATA);
      }
    }

    private CAnnotation GetAnnotation(Int32 aId)
    {
      return FindAnnotation(iAnnotationList, aId);
    }

    private CAnnotation GetAnnotationToBeCreated(Int32 aId)
    {
      return FindAnnotation(iAnnotationListToBeCreated, aId);
    }

    /// <summary>
    /// Returns the first annotation with that id, or null if there is none.
    /// </summary>
    private CAnnotation FindAnnotation(List<CAnnotation> aList, Int32 aId)
    {
      lock (iAnnotationList)
      {
        return aList.Find(anAnno => anAnno.iId == aId);
      }
    }

    /// <summary>
    /// A pause bookmark that aPosition lies in is taken off the list, so the play after the pause goes on past it
    /// </summary>
    private bool HasPauseBookmarkHit(Int64 aPosition, ref Int64 aEndPos, ref Int64 aStartPos)
    {
      // bookmark[0] is the start and bookmark[1] the end, both inclusive: a 300..600 bookmark is
      // hit at 300 and at 600.
      bool result = false;
      foreach (long[] bookmark in listPauseBookmarks)
      {
        if ((aPosition >= bookmark[0]) && (aPosition <= bookmark[1]))
        {
          aStartPos = bookmark[0];
          aEndPos   = bookmark[1];
          // The break right after Remove stops the foreach from going on over the changed list,
          // which would throw.
          listPauseBookmarks.Remove(bookmark);
          result = true;
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// The levels of one track over the timeline, one per 100 ms; the highest level wins where graphs overlap
    /// </summary>
    private bool GetWaveformUnsafe(ref TGraphData aData, TTrackConvert aTrack)
    {
      bool result = false;
      TAnnotationType type = (aTrack == TTrackConvert.PROGRAM) ? TAnnotationType.PROGRAM : TAnnotationType.STUDENT;
      lock (listGraphInfo)
      {
        // The array is rebuilt on every call with one slot per 100 ms of LENGTH, using integer
        // division: a 3050 ms timeline gets 30 slots and its last 50 ms gets none. A LENGTH of 0
        // gives an empty array.
        aData.iLength = iPlayerApi.GetProperty<long>(TProperty.LENGTH);
        aData.iData   = new short[aData.iLength / 100];
        foreach (CAnnotationGraphInfo info in listGraphInfo)
        {
          if ((info.iType != type) || (info.iData == null))
          {
            continue;
          }
          // first skips the levels in front of a changed seek: a graph whose seek moved 500 ms
          // past its original seek begins at level 5, laid from slot iStartPos / 100.
          Int64 first = (info.iSeekPos - info.iOrigSeekPos) / 100;
          for (Int64 i = 0; i < info.iPeriod / 100; i++)
          {
            Int64 target = info.iStartPos / 100 + i;
            // Levels that fall outside either array are skipped. The result is true as soon as any
            // graph of the type has data, even if none of its levels lands in range.
            if ((first + i < 0) || (first + i >= info.iData.Length) || (target < 0) || (target >= aData.iData.Length))
            {
              continue;
            }
            aData.iData[target] = Math.Max(aData.iData[target], info.iData[first + i]);
          }
          result = true;
        }
      }
      return result;
    }

    /// <summary>
    /// AVQ908: on a voice insert a subtitle or image after the insert point moves right, one that spans it grows
    /// </summary>
    private void ShiftSubtitleSetsAndImageAnnotationsToRight(CAnnotation aSplittingAnnotation, CAnnotation aAnnotation)
    {
      // Worked example for an insert at 500 with shift s: subtitle 0..400 stays, 400..700 keeps
      // its start and ends at 700+s, and 800..900 becomes 800+s..900+s. A start exactly at the
      // insert point moves; an end exactly at it stays.
      Int64 insertPos = aSplittingAnnotation.iStartPos;
      Int64 shift     = aSplittingAnnotation.iPeriod;
      if (aAnnotation.iType == TAnnotationType.SUBTITLE_SET)
      {
        for (Int32 i = 0; i < aAnnotation.iSubtitles.Count; i++)
        {
          Subtitle subt = aAnnotation.iSubtitles.GetByIndex(i);
          if (subt.Start.Time >= insertPos)
          {
            subt.Start.Time += shift;
          }
          if (subt.End.Time > insertPos)
          {
            subt.End.Time += shift;
          }
        }
      }
      else if (aAnnotation.iStartPos >= insertPos)
      {
        aAnnotation.iStartPos += shift;
      }
      else if (aAnnotation.iStartPos + aAnnotation.iPeriod > insertPos)
      {
        aAnnotation.iPeriod += shift;
      }
    }

    public void SubtitleChanged(SubtitleSet aSubtitles, Subtitle aSubtitle)
    {
      // A null subtitle, such as a gap between lines, shows as empty text. The text is set before
      // the callback so the player reads the new value.
      iPlayerApi.SetProperty(TProperty.SUBTITLE_TEXT, (aSubtitle == null) ? String.Empty : aSubtitle.Text);
      iPlayerApi.AsyncEventCallback(TEventCallback.UPDATE_SUBTITLE);
    }

    //////////////////
    // Recording: mono 16-bit PCM into a temporary WAV file
    private void StartSpeak(UInt32 aPropertyContainer)
    {
      // Every step up to StartMicRecord is inside the try. If the temporary file or its header
      // cannot be made, for example when the temp folder is missing, the result is
      // ERR_VOICE_RECORD_INIT through RecError.
      iSpeakMode = (TSpeakMode)iPlayerApi.GetProperty<long>(TProperty.SPEAK_MODE, aPropertyContainer);
      try
      {
        // The writer, the byte count and the running flag are set together under the lock, so
        // MicRecordData never sees the flag set with an older writer.
        lock (oRecordingLock)
        {
          StudentSaveTemp  = Path.GetTempFileName();
          mRecordWavFile   = _WaveHeaderOUT(StudentSaveTemp, 0, 1, 0, 16);
          recLengthInBytes = 0;
          isrecrunning     = true;
        }
        isInsertRecRunning = (iSpeakMode == TSpeakMode.INSERT);
        iSpeakCount++;
        // Stores the position where recording starts; StopSpeak uses it as the new annotation's
        // iStartPos.
        iPlayerApi.SetProperty(TProperty.EVENT_LENGTH_STUDENT, iPlayerApi.GetProperty<long>(TProperty.POSITION));
        StopAllStudentAnnotation();
        // In INSERT mode every annotation is also paused; NORMAL mode stops only the student
        // annotations.
        if (isInsertRecRunning)
        {
          PauseAllAnnotation();
        }
        UpdateCurrentPos(iPlayerApi.GetProperty<long>(TProperty.POSITION));
        iPlayerApi.SetProperty(TProperty.STATE, (Int64)TPlayerMode.SPEAK);
        TimerEnable();
        DoFeatureSpeak();
        // The microphone starts last, so the first data that reaches MicRecordData finds the file
        // already open.
        iPlayerApi.StartMicRecord();
      }
      catch (Exception)
      {
        RecError(TError.ERR_VOICE_RECORD_INIT);
      }
    }

    private void StopSpeak()
    {
      // Returns at once when no speak is running, so PAUSE, STOP and CLEAR can call it every time.
      if (!isrecrunning)
      {
        return;
      }
      lock (oRecordingLock)
      {
        // isrecrunning is cleared under the lock before the file is closed, so any later
        // MicRecordData call writes nothing to the closed writer.
        isrecrunning = false;
        CloseRecordFile(mRecordWavFile, recLengthInBytes, mRecordSampleRate);
      }
      iPlayerApi.StopMicRecord();

      CAnnotation annotation = null;
      // A recording that got no bytes adds nothing. Otherwise the annotation runs from the start
      // position for the recorded length, and SplitMoveAnnotations deals with the annotations
      // under it.
      if (recLengthInBytes > 0)
      {
        annotation = NewRecordedAnnotation(TAnnotationType.STUDENT, StudentSaveTemp,
                                           iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH_STUDENT), GetRecLength());
        SplitMoveAnnotations(annotation, isInsertRecRunning);
      }
      // Cleared before the buffered annotations are added, because while it is set AddAnnotation
      // would only buffer them again.
      isInsertRecRunning = false;
      if (annotation != null)
      {
        AddAnnotation(annotation, 0);
      }
      foreach (BufferedAddItem item in listBufferedAnnotationsForVoiceInsert)
      {
        AddAnnotation(item.annotation, item.propertyContainer);
      }
      // Emptied only after the loop, because adding to the list while iterating it would throw.
      listBufferedAnnotationsForVoiceInsert.Clear();
      iPlayerApi.SetProperty(TProperty.STATE, (Int64)TPlayerMode.NONE);
      DoFeatureSpeakStop();
    }

    public void MicRecordData(byte[] aData, Int32 aSampleRate)
    {
      TError error;
      lock (oRecordingLock)
      {
        // Once the recording has stopped, WriteRecordData drops any data that still arrives and
        // reports no error.
        error = WriteRecordData(isrecrunning, mRecordWavFile, aData, aSampleRate, ref recLengthInBytes, ref mRecordSampleRate);
      }
      if (error != TError.ERR_NONE)
      {
        RecError(error);    // outside oRecordingLock: it ends in EventCall(STOP)
      }
    }

    /// <summary>
    /// The same steps as StartSpeak, for the VoIP file, but with no player mode or feature change.
    /// recEmptyVoip starts out true, so a recording that gets no data adds no annotation.
    /// </summary>
    private void StartVoipRecord()
    {
      try
      {
        lock (oRecordingLock)
        {
          VoipSaveTemp         = Path.GetTempFileName();
          mRecordWavFileVoip   = _WaveHeaderOUT(VoipSaveTemp, 0, 1, 0, 16);
          recLengthInBytesVoip = 0;
          recEmptyVoip         = true;
          isrecrunningvoip     = true;
        }
        iPlayerApi.SetProperty(TProperty.EVENT_LENGTH_VOIP, iPlayerApi.GetProperty<long>(TProperty.POSITION));
        UpdateCurrentPos(iPlayerApi.GetProperty<long>(TProperty.POSITION));
        TimerEnable();
        iPlayerApi.StartVoipRecord();
      }
      catch (Exception)
      {
        RecErrorVoip(TError.ERR_VOICE_RECORD_INIT);
      }
    }

    private void StopVoipRecord()
    {
      if (!isrecrunningvoip)
      {
        return;
      }
      lock (oRecordingLock)
      {
        isrecrunningvoip = false;
        CloseRecordFile(mRecordWavFileVoip, recLengthInBytesVoip, mRecordSampleRateVoip);
      }
      iPlayerApi.StopVoipRecord();
      // Starting and stopping with no data in between adds nothing.
      if (!recEmptyVoip)
      {
        AddAnnotation(NewRecordedAnnotation(TAnnotationType.VOIP, VoipSaveTemp,
                                            iPlayerApi.GetProperty<long>(TProperty.EVENT_LENGTH_VOIP), GetRecLengthVoip()), 0);
      }
    }

    public void VoipRecordData(byte[] aData, Int32 aSampleRate)
    {
      TError error;
      lock (oRecordingLock)
      {
        error = WriteRecordData(isrecrunningvoip, mRecordWavFileVoip, aData, aSampleRate, ref recLengthInBytesVoip, ref mRecordSampleRateVoip);
        // Worked out again after every call, from the byte count alone, whether the write
        // happened, was dropped or failed.
        recEmptyVoip = (recLengthInBytesVoip == 0);
      }
      if (error != TError.ERR_NONE)
      {
        RecErrorVoip(error);
      }
    }

    private TError WriteRecordData(bool aRunning, BinaryWriter aWriter, byte[] aData, Int32 aSampleRate, ref Int32 aLength, ref Int32 aRecordSampleRate)
    {
      TError result = TError.ERR_NONE;
      // When nothing is recording, the result is ERR_NONE and nothing is written.
      if (!aRunning)
      {
        return result;
      }
      // The Int64 cast keeps the sum from overflowing. With 2147483000 bytes written, a 700-byte
      // chunk gives 2147483736, which is more than 2147483647, so the chunk is refused whole.
      if ((Int64)aLength + aData.Length + 36 > Int32.MaxValue)    // what the 32-bit RIFF header can state
      {
        result = TError.ERR_WAVEFILESIZE_TOO_BIG;
        return result;
      }
      try
      {
        aWriter.Write(aData);
        // The rate of the last chunk written is the one the header gets.
        aRecordSampleRate = aSampleRate;
        aLength += aData.Length;
      }
      catch (IOException)
      {
        // Only an IOException becomes ERR_DISK_FULL; any other exception goes on to the caller.
        result = TError.ERR_DISK_FULL;
      }
      return result;
    }

    private void CloseRecordFile(BinaryWriter aWriter, Int32 aLength, Int32 aSampleRate)
    {
      // Before the writer is closed, the header gets the final byte count and sample rate, as mono
      // 16-bit.
      _WaveHeaderUpdate(aWriter, aLength, 1, aSampleRate, 16);
      aWriter.Close();
    }

    private CAnnotation NewRecordedAnnotation(TAnnotationType aType, String aFilename, Int64 aStartPos, Int64 aPeriod)
    {
      // Unlike ADD_ANNOT annotations, these get their id here and always go on the AUDIO_LANE.
      CAnnotation result = new CAnnotation(GetNextAnnotationId());
      result.iType         = aType;
      result.iAVQTrackType = TAVQTrackType.AUDIO_LANE;
      result.iFilename     = aFilename;
      result.iStartPos     = aStartPos;
      result.iPeriod       = aPeriod;
      return result;
    }
  }
}
