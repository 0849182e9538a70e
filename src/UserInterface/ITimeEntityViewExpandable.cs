/*
 * View data for one time entry in a grouped list: formatted from and to texts, duration and amount
 * strings, a status symbol and a background color. It also holds the current view, time filter and
 * grouping, which are settable, and flags for group headers and for the last item in a group.
 */
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using System;

namespace PocketTime.UserInterface;
public interface ITimeEntityViewExpandable
{
    string ViewVon { get; }
    string ViewBis { get; }
    string ViewBisOpen { get; }
    bool ViewHasVonBis { get; }
    bool ViewHasDetailKostenart { get; }
    string ViewZeileDetail { get; }
    DateOnly EntityDate { get; }
    DateTime OrderDateView { get; }
    string DurationFormattedString { get; }
    string AmountFormattedString { get; }
    double Duration { get; }
    string ViewObject { get; }
    DbIdentifier DbIdentifier { get; }
    string StatusSymbol { get; }
    ErfassungViews CurrentView { get; set; }
    ErfassungTimeFilters CurrentTimeFilter { get; set; }
    ErfassungGrouping CurrentGrouping { get; set; }
    Color OpenItemBackgroundColor { get; }
    Guid Guid { get; }
    bool IsLastItemInGroup { get; set; }
    bool NeedToPrintObjectOrDateHeader { get; }
    string ObjectOrDateHeader { get; }
    bool IsTeam { get; }
}
