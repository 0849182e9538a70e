/*
 * Maps a localized view-name string to a target view, a time filter and a grouping.
 * ParseTimeFilter checks the input against nine resource strings, in three families of day, week
 * and month names, and picks the filter. ParseTargetView calls ParseTimeFilter first, then uses
 * the family the string belongs to (presence, time-based or object-based) to choose the view and
 * grouping. Input that matches no resource string falls back to Day with Presence and ByTime.
 */
using System;
using PocketTime.Resources;


namespace PocketTime.UserInterface;

public static class ErfassungTimeFiltersHelper
{
    // Extension method for converting a string to ErfassungTimeFilters
    private static ErfassungTimeFilters ParseTimeFilter(this string input)
    {
        // The comparisons are ordinal and ignore case, so each filter accepts its object,
        // time-based and presence name in any letter casing.
        if (string.Equals(input, LangRes.ViewErfassungDayObject, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungDay, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewPresenceDay, StringComparison.OrdinalIgnoreCase))
        {
            return ErfassungTimeFilters.Day;
        }

        if (string.Equals(input, LangRes.ViewErfassungWeekObject, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungWeek, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewPresenceWeek, StringComparison.OrdinalIgnoreCase))
        {
            return ErfassungTimeFilters.Week;
        }

        if (string.Equals(input, LangRes.ViewErfassungMonthObject, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungMonth, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewPresenceMonth, StringComparison.OrdinalIgnoreCase))
        {
            return ErfassungTimeFilters.Month;
        }

        // Input matching none of the nine names still yields Day rather than failing.
        return ErfassungTimeFilters.Day;
    }

    public static (ErfassungViews ResultView, ErfassungTimeFilters Filters, ErfassungGrouping Grouping) ParseTargetView(this string input)
    {
        // The filter is worked out on its own, so the view and grouping below only add to it. For
        // example, the presence week name yields (Presence, Week, ByTime) and the object month
        // name yields (Erfassung, Month, ByObject).
        var filters = ParseTimeFilter(input);

        if (string.Equals(input, LangRes.ViewPresenceDay, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewPresenceWeek, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewPresenceMonth, StringComparison.OrdinalIgnoreCase))
        {
            return new (ErfassungViews.Presence, filters, ErfassungGrouping.ByTime);
        }

        if (string.Equals(input, LangRes.ViewErfassungDay, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungWeek, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungMonth, StringComparison.OrdinalIgnoreCase))
        {
            return new(ErfassungViews.Erfassung, filters, ErfassungGrouping.ByTime);
        }

        if (string.Equals(input, LangRes.ViewErfassungDayObject, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungWeekObject, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(input, LangRes.ViewErfassungMonthObject, StringComparison.OrdinalIgnoreCase))
        {
            return new(ErfassungViews.Erfassung, filters, ErfassungGrouping.ByObject);
        }

        // An unknown string gets the same view and grouping as the presence family, and Day from
        // ParseTimeFilter.
        return new(ErfassungViews.Presence, filters, ErfassungGrouping.ByTime);
    }
}
