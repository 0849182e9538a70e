/*
 * Entries with a date, optional start and end times, and a duration.
 */
using System;

namespace PocketTime.Model.Database.Interfaces;
public interface IDateTypeWithStartStop
{
    DateOnly Date { get; set; }
    DateTime? TimeStart { get; set; }
    DateTime? TimeEnd { get; set; }
    double Duration { get; set; }
}
