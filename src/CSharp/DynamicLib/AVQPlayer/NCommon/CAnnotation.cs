/*
 * Defines the annotation record shared by the player and the timeline. CAnnotation keeps its data
 * in public mutable fields and exposes five of them read-only through IAnnotation.
 * CAnnotationGraphInfo copies the fields needed to place an annotation's waveform, and it compares
 * and hashes by id alone.
 */
using System;
using NSubtitles;

namespace NCommon
{
  public interface IAnnotation
  {
    Int32           Id       { get; }
    TAnnotationType Type     { get; }
    Int64           StartPos { get; }
    Int64           Period   { get; }
    String          Filename { get; }
  }

  public class CAnnotation : IAnnotation
  {
    public Int32            iId;
    public TAnnotationType  iType;
    public TAnnotationState iState;
    public TAVQTrackType    iAVQTrackType;
    public String           iFilename;
    public Int64            iStartPos;
    public Int64            iPeriod;          // -1: the whole duration (images, subtitle sets)
    public Int64            iSeekPosition;    // offset into the file
    public Int32            iGuiSlot;
    public bool             iCreated;
    public SubtitleSet      iSubtitles;

    public CAnnotation(Int32 aId)
    {
      iId = aId;
    }

    public Int32           Id       { get { return iId; } }
    public TAnnotationType Type     { get { return iType; } }
    public Int64           StartPos { get { return iStartPos; } }
    public Int64           Period   { get { return iPeriod; } }
    public String          Filename { get { return iFilename; } }
  }

  public class CAnnotationGraphInfo
  {
    public Int32           iId;
    public TAnnotationType iType;
    public Int64           iStartPos;
    public Int64           iPeriod;
    public Int64           iSeekPos;
    public Int64           iOrigSeekPos;
    public short[]         iData;

    /// <summary>
    /// The seek offset goes into both fields, so iOrigSeekPos keeps the starting value if iSeekPos
    /// is moved later.
    /// </summary>
    public CAnnotationGraphInfo(CAnnotation aAnnotation)
    {
      iId          = aAnnotation.iId;
      iType        = aAnnotation.iType;
      iStartPos    = aAnnotation.iStartPos;
      iPeriod      = aAnnotation.iPeriod;
      iSeekPos     = aAnnotation.iSeekPosition;
      iOrigSeekPos = iSeekPos;
    }

    /// <summary>
    /// Type and start position keep their defaults here: PROGRAM, the first enum member, and 0.
    /// </summary>
    public CAnnotationGraphInfo(Int32 aId, Int64 aSeekPos, Int64 aPeriod)
    {
      iId          = aId;
      iSeekPos     = aSeekPos;
      iOrigSeekPos = aSeekPos;
      iPeriod      = aPeriod;
    }

    /// <summary>
    /// Two snapshots with the same id are equal and hash alike whatever their positions, so a set
    /// or dictionary holds at most one per annotation.
    /// </summary>
    public override bool Equals(object aObject)
    {
      CAnnotationGraphInfo other = aObject as CAnnotationGraphInfo;
      return (other != null) && (other.iId == iId);
    }

    public override int GetHashCode()
    {
      return iId;
    }
  }
}
