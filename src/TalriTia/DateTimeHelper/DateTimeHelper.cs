using System.Globalization;
using System;
using System.Linq;

namespace TalriTia.DateTimeHelper;

public static class DateTimeHelper
{
    /// <summary>
    /// Gets the first day of a week from a given DateTime element
    /// </summary>
    public static DateTime WeekStart(this DateTime dateTime)
    {
        // Weeks start on Monday. DayOfWeek counts Sunday as 0, so Wednesday (3) gives an offset of
        // 2.
        int offSetDaysToWeekStart = (int)dateTime.DayOfWeek - 1;

        if (dateTime.DayOfWeek == DayOfWeek.Sunday)
        {
            // Sunday would give -1 and land on the next Monday, so it is forced back six days.
            offSetDaysToWeekStart = 6; // +7 must substract
        }
        
        // Date drops the time of day, so the result is always midnight.
        return dateTime.AddDays(-offSetDaysToWeekStart).Date;
    }
    
    public static DateOnly WeekStart(this DateOnly date)
    {
        return DateOnly.FromDateTime(date.ToDateTime(TimeOnly.MinValue).WeekStart());
    }
    
    /// <summary>
    /// Gets the last day of a week from a given DateTime element
    /// </summary>
    public static DateTime WeekEnd(this DateTime dateTime)
    {
        DateTime start = dateTime.WeekStart();
        // This is Sunday at midnight, not the end of that day, so a range check against it
        // excludes Sunday's later hours.
        return start.AddDays(6);
    }
    
    public static DateOnly WeekEnd(this DateOnly date)
    {
        return DateOnly.FromDateTime(date.ToDateTime(TimeOnly.MinValue).WeekEnd());
    }

    /// <summary>
    /// Gets the first day of a month from a given DateTime element
    /// </summary>
    public static DateTime MonthStart(this DateTime dateTime)
    {
        // Day 17 moves back 16 days to day 1.
        return dateTime.AddDays(1 - dateTime.Day).Date;
    }
    
    public static DateOnly MonthStart(this DateOnly date)
    {
        DateTime dt = date.ToDateTime(TimeOnly.MinValue);
        return DateOnly.FromDateTime(dt.MonthStart());
    }

    /// <summary>
    /// Gets the last day of a month from a given DateTime element
    /// </summary>
    public static DateTime MonthEnd(this DateTime dateTime)
    {
        // DaysInMonth accounts for leap years, giving 29 for February in a leap year. The input's
        // time and Kind are dropped.
        return new DateTime(dateTime.Year, dateTime.Month, DateTime.DaysInMonth(dateTime.Year, dateTime.Month), 0, 0, 0, DateTimeKind.Unspecified).Date;

    }
    
    public static DateOnly MonthEnd(this DateOnly date)
    {
        return DateOnly.FromDateTime(date.ToDateTime(TimeOnly.MinValue).MonthEnd());
    }
    
    /// <summary>
    /// Gets the start of the year of a given DateTime element
    /// </summary>
    public static DateTime YearStart(this DateTime dateTime)
    {
        return new DateTime(dateTime.Year, 1, 1, 0, 0, 0, DateTimeKind.Unspecified).Date;
    }
    
    /// <summary>
    /// Gets the end of the year of a given DateTime element
    /// </summary>
    public static DateTime YearEnd(this DateTime dateTime)
    {
        return new DateTime(dateTime.Year, 12, 31, 0, 0, 0, DateTimeKind.Unspecified).Date;
    }

    /// <summary>
    /// Format the timespan as hours + minutes (as a string)
    /// </summary>
    ///<code>
    /// TimeSpan t = new TimeSpan(1,30,0);
    /// t.FormatAsHoursMinutes("h")
    ///
    /// => Output: 01:30 h
    /// </code>
    public static string FormatAsHoursMinutes(this TimeSpan? t, string dimension = null) =>
        t is not null
            ? $"{(int)t.Value.TotalHours:00}:{t.Value.Minutes:00} {dimension ?? ""}"
            : "";
    
    /// <summary>
    /// Format the timespan as decimals (as a string)
    /// </summary>
    ///<code>
    /// TimeSpan t = new TimeSpan(1,30,0);
    /// t.FormatAsDecimal("h")
    ///
    /// => Output: 1.50 h
    /// </code>
    public static string FormatAsDecimal(this TimeSpan t, string dimension = null) =>
        $"{t.TotalHours:0.00}{(dimension is not null ? $" {dimension}" : "")}";
    
    /// <summary>
    /// Get the ISO 8601 number of the week from any given DateTime instance
    /// </summary>
    public static int GetWeekOfYear(this DateTime dateTime)
    {
        // In ISO weeks, week 1 holds the first Thursday, so early January can fall in week 52 or
        // 53 of the previous year.
        return ISOWeek.GetWeekOfYear(dateTime);
    }
    
    public static int GetWeekOfYear(this DateOnly date)
    {
        return date.ToDateTime(TimeOnly.MinValue).GetWeekOfYear();
    }
    
    /// <summary>
    /// Get today's date 
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
    
    /// <summary>
    /// Round a timespan element to a minute representation
    /// Same to DateTime.RoundToMinutes
    /// </summary>
    public static TimeSpan? RoundToMinutes(this TimeSpan? time, int minutesToRound)
    {
        if (time is null)
        {
            return null;
        }
            
        // Only the time of day comes back, so whole days are lost: 23:58 rounded to 5 minutes
        // gives 00:00.
        DateTime? date = RoundToMinutes(DateTime.MinValue + time, minutesToRound);

        if (date != null)
        {
            return date.Value.TimeOfDay;
        }

        return null;
    }
    
    /// <summary>
    /// Round a timespan element to a minute representation (e.g. if you have 14 min => will be rounded to 10 or 15 min if minutesToRound is 5 
    /// Same to TimeSpan.RoundToMinutes
    /// </summary>
    public static DateTime? RoundToMinutes(this DateTime? dateTime, int minutesToRound)
    {
        // A step of zero or less returns the input unchanged, which also avoids dividing by zero.
        if (dateTime is null || minutesToRound <= 0)
        {
            return dateTime;
        }

        DateTime d = (DateTime)dateTime;

        // Seconds are ignored. For 14 minutes with a step of 5, 14/5 = 2.8 rounds to 3, giving 15.
        // Halves round up: 15 with a step of 10 gives 20.
        int minutesToAdd = (int) Math.Round((double) d.Minute / minutesToRound, MidpointRounding.AwayFromZero) * minutesToRound; 

        int adjustedHour = d.Hour;
        int adjustedDay = d.Day;
        
        // 10:58 with a step of 5 rounds to 60, which carries into 11:00.
        if (minutesToAdd == 60)
        {
            minutesToAdd = 0;
            adjustedHour += 1;
        }
        
        // An hour of 24 carries into the next day.
        if (adjustedHour == 24)
        {
            adjustedHour = 0;
            adjustedDay += 1;
        }

        // The day carry goes through AddDays, so month and year ends roll over correctly. Seconds
        // are zeroed and Kind is always Local.
        return new DateTime(d.Year, d.Month, d.Day, adjustedHour, minutesToAdd, 0, 0, DateTimeKind.Local).AddDays(adjustedDay - d.Day);
    }
    
    /// <summary>
    /// Checks whether the provided DateTime is on weekend (SAT, SUN)
    /// </summary>
    public static bool IsWeekend(this DateTime dateTime)
    {
        return dateTime.DayOfWeek == DayOfWeek.Saturday || dateTime.DayOfWeek == DayOfWeek.Sunday;
    }
    
    /// <summary>
    /// Checks if time of day is equal - accepts up to a min difference
    /// </summary>
    public static bool IsTimeEqualIgnoreSeconds(this DateTime? dateTime, DateTime? other)
    {
        // Null counts as midnight, and the dates are ignored. 10:00:59 equals 10:00:00, but a gap
        // of exactly one minute does not, and 23:59:30 is not close to 00:00:10.
        return Math.Abs((TimeOnly.FromDateTime(dateTime ?? DateTime.MinValue).ToTimeSpan() -
                         TimeOnly.FromDateTime(other ?? DateTime.MinValue).ToTimeSpan()).TotalMinutes) < 1;
    }
}
