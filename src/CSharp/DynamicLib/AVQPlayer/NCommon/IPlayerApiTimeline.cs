using System;

namespace NCommon
{
  /// <summary>
  /// What the player hands in to the timeline. A property container carries one command's parameters;
  /// container 0 is the player's own properties.
  /// </summary>
  public interface IPlayerApiTimeline
  {
    T GetProperty<T>(TProperty aProperty);
    T GetProperty<T>(TProperty aProperty, UInt32 aPropertyContainer);
    void SetProperty<T>(TProperty aProperty, T aValue);
    void SetProperty<T>(TProperty aProperty, T aValue, UInt32 aPropertyContainer);
    UInt32 GetPropertyContainer();
    void EventCall(TEventCall aEventCall, UInt32 aPropertyContainer);    // queued, handed back to CTimeline.EventCall
    void AsyncEventCallback(TEventCallback aEventCallback);
    void AsyncAnnotationCall(TAnnotationCallType aCallType, CAnnotation aAnnotation, UInt32 aPropertyContainer);
    void TimelineInfoHandler(TimelineInfo aTimelineInfo);
    void StartMicRecord();
    void StopMicRecord();
    void StartVoipRecord();
    void StopVoipRecord();
  }
}
