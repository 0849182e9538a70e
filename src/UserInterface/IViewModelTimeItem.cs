/*
 * Contract for an editable time item: start and end are nullable TimeSpan values with HasStart and
 * HasEnd flags, alongside full DateTime bounds, a duration and a type.
 */
using LanmeNo.Model.Database.Datatypes;
using PocketTime.Model.Database.Interfaces;
using System;

namespace PocketTime.UserInterface;
public interface IViewModelTimeItem
{
    DateOnly EntityDate { get; }
    TimeSpan? TimeStart { get; set; }
    TimeSpan? TimeEnd { get; set; }
    bool HasStart { get; }
    bool HasEnd { get; }
    bool IsNewItem { get; }
    DateTime StartTime { get; }
    DateTime EndTime { get; }
    DateTime? CreationTime { get; }
    double Duration { get; set; }
    ErfassungKostenartType Type { get; }
}
