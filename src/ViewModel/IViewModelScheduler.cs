/*
 * Item shown in a scheduler: label id, time span, subject and location.
 */
using System;

namespace PocketTime.ViewModel;
public interface IViewModelScheduler
{
    int LabelId { get; }
    DateTime StartTime { get; }
    DateTime EndTime { get; }
    string Subject { get; }
    string Location { get; }
}
