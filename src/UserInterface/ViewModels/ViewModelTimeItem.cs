/*
 * Abstract view-model base for one time entry. Derived classes hold the stored date, start, end,
 * hours, sync and team values, and this class builds display strings, an ordering key, visibility
 * flags and colours from them. Writes through TimeStart, TimeEnd and Duration are ignored until
 * ViewIsLoaded is true. The start and end setters store the time on today's date, while the
 * entry's day stays in EntityDate. An end earlier than the start counts as the next day, and each
 * start or end edit recomputes Duration and then invokes the OnChange callback given to the
 * constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriTia.DateTimeHelper;
using static TalriTia.Log;
using TalriTia.Maui;
using Microsoft.Maui.Graphics;
using PocketTime.Resources;
using PocketTime.Model;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.ViewModel;
using static TalriTia.Maui.Theme.ThemeHelper;


namespace PocketTime.UserInterface;

public abstract partial class ViewModelTimeItem : ObservableObject, IViewModelTimeItem, IViewModelScheduler
{
    /// <summary>
    /// TimeEnd uses these permissions to round an incoming end time before storing it.
    /// </summary>
    protected readonly ActiveUserPermissions _permissions;
    
    
    public abstract ErfassungKostenartType Type { get; set; }
    /// <summary>
    /// Gets the creation time of the item or null if the item has no creation time.
    /// </summary>
    public abstract DateTime? CreationTime { get; }


    public abstract DateOnly EntityDate { get; set; }      // the day
    public abstract SyncStatus SyncStatus { get; set; }    // Synchronisiert
    public abstract SmartSyncStatus SmartSyncStatus { get; }
    /// <summary>
    /// Fixed at construction; it limits ShowNowButtonBis for new entries.
    /// </summary>
    public bool IsNewItem { get; }
    public bool UserAllowedToEditTime { get; protected set; }
    protected virtual bool StartStopEditAllowed { get; } = true;
    public abstract double EntityStd100 { get; set; }
    public abstract DateTime? EntityVon { get; set; }
    public abstract DateTime? EntityBis { get; set; }
    public bool HasStart => EntityVon != null;
    public bool HasEnd => EntityBis != null;

    public abstract bool IsTeam { get; }
    public abstract Guid? TeamGuid { get; set; }

    protected ViewModelTimeItem(bool isNewItem, ActiveUserPermissions permissions, Action? onChange = null)
    {
        OnChange = onChange;
        IsNewItem = isNewItem;

        _permissions = permissions;
    }

    /// <summary>
    /// An end at 17:05 shows "17:05"; with no end this is empty and ViewBisOpen shows the Open text
    /// instead.
    /// </summary>
    public string ViewBis => HasEnd && TimeEnd != null ? $"{TimeEnd.Value.Hours:D2}:{TimeEnd.Value.Minutes:D2}" : "";
    public string ViewBisOpen => HasEnd ? "" : LangRes.Open;

    public string ViewVon => TimeStart != null ? $"{TimeStart.Value.Hours:D2}:{TimeStart.Value.Minutes:D2}" : "";
    public bool ViewHasVonBis => HasStart;

    public Action? OnChange { get; protected set; }

    public abstract bool DidAnythingChange();

    #region DatePretty, DurationPretty, Subject, Location

    public DateTime EntityDateView
    {
        get => EntityDate.ToDateTime(new TimeOnly(0));

        set
        {
            EntityDate = DateOnly.FromDateTime(value);
            // EntityDateWeekDay is derived from EntityDate, so the setter has to raise its change
            // notification by hand.
            OnPropertyChanged(nameof(EntityDateWeekDay));
        }
    }

    /// <summary>
    /// Takes the first two characters of the current culture's abbreviated day name.
    /// </summary>
    public string EntityDateWeekDay => EntityDate.ToString("ddd")[..2];

    /// <summary>
    /// Puts the time of day of the start on the entry's date. A missing start uses the current
    /// clock time, so the value changes from one read to the next.
    /// </summary>
    public DateTime StartTime => EntityDate.ToDateTime(TimeOnly.FromDateTime(EntityVon ?? DateTime.Now));
    public DateTime EndTime => EntityDate.ToDateTime(TimeOnly.FromDateTime(EntityBis ?? DateTime.Now));

    public virtual string DatePretty => $"{EntityDate:dd.MM.yy}";

    public string DurationPretty
    {
        get
        {
            string timespan = "";

            if (HasStart && TimeStart != null)
                timespan = $"{TimeStart.Value.Hours:D2}:{TimeStart.Value.Minutes:D2} - " + (HasEnd && TimeEnd != null ? $"{TimeEnd.Value.Hours:D2}:{TimeEnd.Value.Minutes:D2}" : LangRes.Open ?? "");

            // Pads the text to the right within 30 characters, and it stays all spaces when there
            // is no start.
            return $"{timespan,30}";
        }
    }

    public string Subject => "TimeItem: " + DatePretty;
    public int LabelId => HasEnd ? 0 : 1; // red if running

    public override string ToString()
    {
        return DatePretty + " " + DurationPretty;
    }

    public string Location => "test Ort Erfassung";

    public virtual string DurationFormattedString => $"{Duration:0.00} {LangRes.DimensionHoursShort}";
    /// <summary>
    /// Testing this flag true lets callers skip null checks on TimeEnd and TimeStart; it also gates
    /// the Duration, TimeStart and TimeEnd setters.
    /// </summary>
    [MemberNotNullWhen(true, nameof(TimeEnd), nameof(TimeStart))]
    public bool ViewIsLoaded { get; set; }

    protected void SetDurationFromVonBis()
    {
        if (!HasStart || !HasEnd)
            return;

        // With start 22:00, end 02:00 and the next-day flag set, (02:00 + 24h) - 22:00 gives 4
        // hours. Without the flag, 08:00 to 09:20 gives 1.333… hours, rounded to 1.33.
        var timeDif = TimeEndIsNextDay ? (TimeEnd + TimeSpan.FromDays(1)) - TimeStart : TimeEnd - TimeStart;
        if (timeDif != null)
            Duration = Math.Round(timeDif.Value.TotalHours, 2);
    }
    public double DurationView => Math.Round(EntityStd100, 2);
    
    public virtual double Duration
    {
        get => EntityStd100;

        set
        {
            // Writes made before the view is loaded are dropped and leave EntityStd100 as it was.
            if(!ViewIsLoaded)
                return;

            EntityStd100 = value;
            OnPropertyChanged(nameof(DurationView));
        }
    }

    public bool TimeEndIsNextDay { get; set; }
    [MemberNotNullWhen(true, nameof(EntityBis))]
    public TimeSpan? TimeEnd
    {
        get => EntityBis == null ? null : new TimeSpan(EntityBis.Value.Hour, EntityBis.Value.Minute, 0);
        set
        {
            // Rounding and the reset of the next-day flag happen even when the view is not loaded
            // yet and the write is then dropped.
            var roundedValue = _permissions.GetRoundedTime(value);

            TimeEndIsNextDay = false;
            if (!ViewIsLoaded)
                return;

            if (roundedValue == null)
                EntityBis = null;
            else
            {
                // With no start the lifted comparison is false, so the next-day flag stays off.
                if (TimeStart > roundedValue.Value)
                {
                    logger.Warn($"EndTime {roundedValue} is smaller than StartTime {TimeStart}. Must be over Midnight");
                    TimeEndIsNextDay = true;
                }
                
                // Only the hour and minute are read back by the getter, so the today date part is
                // just a carrier.
                EntityBis = DateTime.Today + roundedValue;
            }

            SetDurationFromVonBis();
            OnChange?.Invoke();
        }
    }

    [MemberNotNullWhen(true, nameof(EntityVon))]
    public TimeSpan? TimeStart
    {
        get => EntityVon == null ? null : new TimeSpan(EntityVon.Value.Hour, EntityVon.Value.Minute, 0);
        set
        {
            if (!ViewIsLoaded)
                return;

            if (value == null)
                EntityVon = null;
            else
                EntityVon = DateTime.Today + value;

            // This is false when either side is null, and it is recomputed because moving the
            // start can flip the order.
            TimeEndIsNextDay = TimeStart > TimeEnd;
            SetDurationFromVonBis();
            OnChange?.Invoke();
        }
    }

    public string TimeStartFormatted
    {
        get => DateTimeHelper.FormatAsHoursMinutes(TimeStart);
        set
        {
            // Only exact "HH:mm"-length text such as "08:30" is taken, and anything else is
            // silently ignored. Unlike TimeStart, this path skips the ViewIsLoaded check, rounding
            // and OnChange.
            if(value.Length == 5 && TimeSpan.TryParse(value, out var resultTimeSpan))
            {
                EntityVon = DateTime.Today + resultTimeSpan;
                TimeEndIsNextDay = TimeStart > TimeEnd;
                SetDurationFromVonBis();
            }
        }
    }

    public string TimeEndFormatted
    {
        get => DateTimeHelper.FormatAsHoursMinutes(TimeEnd);
        set
        {
            if (value.Length == 5 && TimeSpan.TryParse(value, out var resultTimeSpan))
            {
                EntityBis = DateTime.Today + resultTimeSpan;
                TimeEndIsNextDay = TimeStart > TimeEnd;
                SetDurationFromVonBis();
            }
        }
    }


    #endregion



    
    #region Synchronisiert

    /// <summary>
    /// Shows no symbol when SmartSyncStatus is None; otherwise the symbol comes from the plain
    /// SyncStatus.
    /// </summary>
    public string StatusSymbol => SmartSyncStatus == SmartSyncStatus.None ? "" : ViewHelper.GetSymbol(SyncStatus);

    #endregion


    #region Buttons to define visibility

    protected virtual bool OriginalItemHasDurationOnly { get; } = false;

    public bool ShowTimepickerVon => StartStopEditAllowed && HasStart && !OriginalItemHasDurationOnly;
    public bool ShowTimepickerBis => StartStopEditAllowed && HasEnd && !OriginalItemHasDurationOnly;
    /// <summary>
    /// Shown only for a running entry (a start but no end). A new entry also needs the user's right
    /// to edit the time.
    /// </summary>
    public bool ShowNowButtonBis => StartStopEditAllowed && HasStart && !HasEnd && !OriginalItemHasDurationOnly && (!IsNewItem || UserAllowedToEditTime); // only if already running

    // Used for ordering on views
    public DateTime OrderDateView
    {
        get
        {
            // The sort key uses the start time, else the creation time of day, else midnight,
            // always on EntityDate.
            var timeOnly = TimeSpan.Zero;
            if (TimeStart != null)
                timeOnly = TimeStart.Value;
            else if (CreationTime != null)
                timeOnly = CreationTime.Value.TimeOfDay;

            return EntityDate.ToDateTime(TimeOnly.FromTimeSpan(timeOnly));
        }
    }

    public ErfassungViews CurrentView { get; set; }
    public ErfassungTimeFilters CurrentTimeFilter { get; set; }
    public ErfassungGrouping CurrentGrouping { get; set; }

    public bool NeedToPrintObjectOrDateHeader => CurrentView == ErfassungViews.Erfassung;
    public bool IsLastItemInGroup { get; set; }

    public Color OpenItemBackgroundColor
    {
        get
        {
            var backgroundColor = IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : TimeColors.BackgroundSecondaryLightTheme;

            // Only running entries (a start but no end) get the themed highlight; all others are
            // transparent.
            if (!HasStart || HasEnd)
                return Colors.Transparent;
            
            return backgroundColor;
        }
    }

    [Obsolete("To Be implemented by dervived")]
    public virtual string ObjectOrDateHeader => "";
    
    #endregion
}
