/*
 * Declares the enums and small data types that the player and the timeline pass between them.
 * Where a property holds an enum, it is stored as Int64 and cast back by ordinal, so reordering
 * members changes the meaning of stored values.
 */
using System;

namespace NCommon
{
  public enum TPlayerMode { NONE, PLAYBACK, SPEAK }

  public enum TSpeakMode { NORMAL, INSERT }

  public enum TEventCall
  {
    PLAY, PAUSE, STOP, UPDATE_MANUAL_POSITION, SPEAK, STOP_SPEAK, VOIP_RECORD, STOP_VOIP_RECORD, ADD_ANNOT,
    ANNOT_CREATED, DELETE_ANNOT, DELETE_ANNOT_AFTER, DELETE_STUDENT_ANNOT_AFTER_EDIT, REINIT_DEVICES, CLEAR
  }

  public enum TEventCallback
  {
    UPDATE_POSITION, UPDATE_LENGTH, UPDATE_END_POS, UPDATE_OPTIONS, UPDATE_GRAPH_DATA, UPDATE_SUBTITLE, ERROR, ERRORNUM
  }

  /// <summary>
  /// These are keys into a property container, and nothing ties a key to a value type, so a reader
  /// must use the same T the writer stored.
  /// </summary>
  public enum TProperty
  {
    STATE, POSITION, POSITION_INVALID, MANUAL_POSITION, SEEK_POSITION, BEGIN_POS, END_POS, LENGTH, LOOPMODE,
    EVENT_ID, EVENT_STUDENT_EDIT_ID, EVENT_LENGTH, EVENT_LENGTH_STUDENT, EVENT_LENGTH_VOIP, ANNOTATION_START_OFFSET,
    TEXT_ANNOTS, SUBTITLE_TEXT, SPEAK_MODE, GRAPH_DATA_SILENCE, ERROR, ERROR_TEXT,
    TIMELINE_UPDATE_INTERVAL, TIMELINE_UPDATE_VISUAL, TIMELINE_UPDATE_VISUAL_INTERVAL,
    FEATURES, FEATURE_OPEN, FEATURE_SAVE, FEATURE_NEW, FEATURE_CAN_CLOSE, FEATURE_PLAY, FEATURE_PAUSE,
    FEATURE_SPEAK, FEATURE_SPEAK_PAUSE, FEATURE_STOP, FEATURE_RECAP, FEATURE_ADD_REMOVE_ANNOTS
  }

  /// <summary>
  /// The example player reads ERROR as long and casts it to this enum, so 0 means ERR_NONE.
  /// </summary>
  public enum TError
  {
    ERR_NONE, ERR_DISK_FULL, ERR_WAVEFILESIZE_TOO_BIG, ERR_VOICE_RECORD_INIT, ERR_PRIDELIO_GRAPHDATA_NOT_INSTALLED,
    ERR_GRAPH_MEDIA_EVENT
  }

  public enum TAnnotationType { PROGRAM, STUDENT, VOIP, BOOKMARK, IMAGE, BACKGROUND_IMAGE, SUBTITLE_SET }

  public enum TAnnotationState { STOPPED, ACTIVE, OUT_SLIDE, MATCH_POINT }

  public enum TAVQTrackType { NO_TRACK, AUDIO_LANE, VIDEO_LANE, MB_LANE, IMAGE_TRACK, TEXT_TRACK, SUBTITLE_TRACK }

  public enum TAnnotationCallType { CREATE, SETDEVICE, START, STOP, PAUSE, SEEK, SHOW, HIDE, CLOSE }

  public enum TTrackConvert { PROGRAM, STUDENT }

  /// <summary>
  /// One level per 100 ms of the timeline, for the GUI to draw
  /// </summary>
  public struct TGraphData
  {
    public Int64   iLength;    // timeline length in ms
    public short[] iData;
  }

  public class TimelineInfo
  {
    public Int64 Position;
    public bool  ProgramTrackSilent;
    public bool  StudentTrackSilent;

    /// <summary>
    /// Both tracks start out silent, so a track counts as sounding only where its flag is cleared.
    /// </summary>
    public TimelineInfo(Int64 aPosition)
    {
      Position           = aPosition;
      ProgramTrackSilent = true;
      StudentTrackSilent = true;
    }
  }
}
