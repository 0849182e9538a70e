/*
 * Backs an overview page for today's presence and time entries ("Erfassung"), reading both from
 * the two injected today-view-models and exposing status strings, totals, button texts, colors and
 * visibility. Nothing is cached: every getter recomputes from the view-models, so the page only
 * refreshes when change notifications are raised. Those notifications come from messenger handlers
 * registered in the constructor: a finished data load re-raises almost every property, a
 * permissions change re-raises button visibility, and selecting a Mandant restores the pause flag
 * from the stored pause start time. The Pause, Presence and Erfassung methods forward user actions
 * to the two view-models and log any exception instead of rethrowing it.
 */
using System.Diagnostics;
using PocketTime.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PocketTime.Model.Database.Mandanten;
using TalriTia.DateTimeHelper;
using CommunityToolkit.Mvvm.Messaging;
using PocketTime.Model.Database;
using PocketTime.Resources;
using TalriTia.Database.Grundlagen;
using TalriTia.Maui.Theme;

namespace PocketTime.UserInterface;

public partial class ViewModelOverview : ObservableObject
{
    public static readonly Microsoft.Maui.Graphics.Color TimeStoppedButtonColor = Microsoft.Maui.Graphics.Colors.Transparent;

    /// <summary>
    /// Re-evaluated on every read, so after a theme switch the next property notification picks up
    /// the matching dark or light color.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color TimeRunningButtonColor
    {
        get
        {
            if (ThemeHelper.IsDarkModeEnabled)
            {
                return TimeColors.ErfassungSelectedButtonColorDark;
            }
            else
            {
                return TimeColors.ErfassungSelectedButtonColorLight;
            }
        }
    }

    private readonly ViewModelPresenceToday _vmPresence;
    private readonly ViewModelErfassungToday _vmErfassung;
    private readonly IMandant _mandant;
    private readonly ActiveUserPermissions _permissions;

    /// <summary>
    /// Guards the data-load handler so a message arriving while it is still raising notifications
    /// is ignored instead of re-entering.
    /// </summary>
    private bool _running = false;

    public ViewModelOverview(IMandant mandant, ActiveUserPermissions permissions, 
        ViewModelErfassungToday vmErfassung, ViewModelPresenceToday vmPresence)
    {
        _permissions = permissions;

        // The Mandant handler captures this parameter directly rather than the _mandant field
        // assigned below.
        RegisterMessanges(mandant);

        _vmPresence = vmPresence;
        _vmErfassung = vmErfassung;
        _mandant = mandant;
    }

    public string StringPresenceStatus
    {
        get
        {
            if (_vmPresence.HasOpenEntity)
            {
                string res = "T Eingestempelt";

                var openPresence = _vmPresence.GetOpenEntity();
                if (openPresence == null)
                {
                    TalriTia.Log.logger.Warn("openPresence was null. Should not happen");
                    return res;
                }

                // Example: a presence opened at 08:15 and read at 10:45 gives " seit 08:15
                // (02:30h)"; a start time later than now is clamped to zero.
                TimeSpan since = DateTime.Now - openPresence.StartTime;

                if (since < TimeSpan.Zero)
                {
                    since = TimeSpan.Zero;
                }

                res += ($" seit {openPresence.StartTime:HH:mm} ({since:hh\\:mm}h)");
                return res;
            }
            else
            {
                return "T Ausgestempelt";
            }
        }
    }

    public double PercentageToday
    {
        get
        {
            // Returns Erfassung hours as a share of presence hours, e.g. 6h of 8h gives 75; with
            // no presence time it returns 0 rather than dividing by zero.
            var pt = _vmPresence.GetTotalTimeForDay(DateTimeHelper.Today).TotalHours;
            if (pt <= 0)
            {
                return 0;
            }
            return _vmErfassung.GetTotalTimeForDay(DateTimeHelper.Today).TotalHours / pt *
                   100;
        }
    }

    public string StringPresenceToday
    {
        get
        {
            var ts = _vmPresence.GetTotalTimeForDay(DateTimeHelper.Today);
            return ts.FormatAsDecimal(LangRes.DimensionHoursShort);
        }
    }

    public string StringErfassungToday
    {
        get
        {
            var ts = _vmErfassung.GetTotalTimeForDay(DateTimeHelper.Today);
            return ts.FormatAsDecimal(LangRes.DimensionHoursShort);
        }
    }

    public string StringErfassungDifferenceToday
    {
        get
        {
            var p = _vmPresence.GetTotalTimeForDay(DateTimeHelper.Today);
            var e = _vmErfassung.GetTotalTimeForDay(DateTimeHelper.Today);

            // Presence minus Erfassung, e.g. 8h - 6h = 2h; negative when more time was recorded
            // than was present.
            return (p - e).FormatAsDecimal(null);
        }
    }

    public string StringErfassungPercentageToday
    {
        get
        {
            // The "0." format rounds to a whole number, so 74.6 shows as "75 %".
            return PercentageToday.ToString("0.") + " %";
        }
    }

    public string PresenceButtonText
    {
        get
        {
            if (!_vmPresence.HasOpenEntity)
            {
                return LangRes.Kommen;
            }
            else
            {
                return LangRes.Gehen;
            }
        }
    }

    public string PauseButtonText
    {
        get
        {
            if (!PauseIsActive)
            {
                return LangRes.PauseStart;
            }
            else
            {
                return LangRes.PauseEnd;
            }
        }
    }

    public string PresenceButtonGlyph
    {
        get
        {
            if (!_vmPresence.HasOpenEntity)
            {
                // One of two fixed glyph strings, picked by whether a presence is currently open.
                return "\U000F0FC4";
            }
            else
            {
                return "\U000F0FC5";
            }
        }
    }

    private void RegisterMessanges(IMandant mandant)
    {
        WeakReferenceMessenger.Default.Register<DataLoadFinishedMessage>(
            this, (r, msg) =>
            {
                if (_running)
                {
                    return;
                }

                // Every derived getter reads live view-model state, so raising these names is all
                // that is needed for the page to re-read it.
                _running = true;

                // Also update the presence properties
                TalriTia.Log.logger.Trace("Overview: Reload Data");
                OnPropertyChanged(nameof(StringPresenceStatus));
                OnPropertyChanged(nameof(StringPresenceToday));
                OnPropertyChanged(nameof(PresenceButtonText));
                OnPropertyChanged(nameof(PresenceButtonGlyph));
                OnPropertyChanged(nameof(PresenceButtonColor));

                OnPropertyChanged(nameof(StringErfassungToday));
                OnPropertyChanged(nameof(ErfassungButtonColor));
                OnPropertyChanged(nameof(ErfassungButtonText));
                OnPropertyChanged(nameof(ErfassungButtonVisible));

                OnPropertyChanged(nameof(PresenceButtonVisible));
                OnPropertyChanged(nameof(ErfassungButtonVisible));
                OnPropertyChanged(nameof(ErfassungButtonColor));
                OnPropertyChanged(nameof(ErfassungButtonText));
                OnPropertyChanged(nameof(PauseButtonVisible));
                OnPropertyChanged(nameof(StringErfassungPercentageToday));
                OnPropertyChanged(nameof(StringErfassungDifferenceToday));

                _running = false;
            });

        WeakReferenceMessenger.Default.Register<MandantSelectedMessage>(
            this, async (_, _) =>
            {
                TalriTia.Log.logger.Trace("Overview: Mandant selected");

                // The pause counts as active only if a start time was stored and falls on today or
                // later; a start from yesterday is treated as ended, so a pause left open
                // overnight is not restored.
                DateTime? pauseStarttime = await mandant.GrundlagenMandant.TryReadDateTimeAsync(KeyNameMandant.PauseStartTime);
                if (!pauseStarttime.HasValue)
                {
                    PauseIsActive = false;
                }
                else
                {
                    if (pauseStarttime.Value < DateTime.Today)
                    {
                        PauseIsActive = false;
                    }
                    else
                    {
                        PauseIsActive = true;
                    }
                }


            });

        // Only visibility depends on permissions here, so just those two buttons are refreshed.
        WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(
            this, (_, _) =>
            {
                OnPropertyChanged(nameof(PresenceButtonVisible));
                OnPropertyChanged(nameof(ErfassungButtonVisible));
            });
    }

    /// <summary>
    /// The toolkit generates the public PauseIsActive property from this field; each change also
    /// raises notifications for the pause button's text, visibility and color.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    [NotifyPropertyChangedFor(nameof(PauseButtonVisible))]
    [NotifyPropertyChangedFor(nameof(PauseButtonColor))]
    bool _pauseIsActive = false;

    public bool PresenceButtonVisible => _permissions.AllowPresence;

    /// <summary>
    /// Visible only when the user is not limited to viewing, may still edit today and has the
    /// Erfassung permission.
    /// </summary>
    public bool ErfassungButtonVisible => !_permissions.ZerNurAnsicht && _vmErfassung.IsUserAllowedToEditToday && _permissions.AllowErfassung;

    /// <summary>
    /// Stays visible during an active pause even with nothing open, so the pause can be ended.
    /// </summary>
    public bool PauseButtonVisible => PauseIsActive || _vmPresence.HasOpenEntity || _vmErfassung.HasOpenEntity;

    public Microsoft.Maui.Graphics.Color ErfassungButtonColor
    {
        get
        {
            if (!_vmErfassung.HasOpenEntity)
            {
                return TimeStoppedButtonColor;
            }

            return TimeRunningButtonColor;
        }
    }

    public string ErfassungButtonText
    {
        get
        {
            if (!_vmErfassung.HasOpenEntity)
            {
                return LangRes.New;
            }
            else
            {
                return LangRes.Erfassung;
            }
        }
    }

    public Microsoft.Maui.Graphics.Color PresenceButtonColor
    {
        get
        {
            if (!_vmPresence.HasOpenEntity)
            {
                return TimeStoppedButtonColor;
            }

            return TimeRunningButtonColor;
        }
    }

    public Microsoft.Maui.Graphics.Color PauseButtonColor
    {
        get
        {
            if (!PauseIsActive)
            {
                return TimeStoppedButtonColor;
            }

            return TimeRunningButtonColor;
        }
    }

    /// <summary>
    /// Toggles the pause. Ending it reopens a presence when presence is permitted and none is open,
    /// then resumes the Erfassung; starting it records the current time, stops the presence and
    /// pauses the Erfassung.
    /// </summary>
    [RelayCommand]
    public async Task Pause()
    {
        TalriTia.Log.logger.Info("Command Overview Pause");

        try
        {

            DateTime? startTime = null;
            if (PauseIsActive)
            {
                // Setting the flag first raises the pause button notifications before the awaited
                // view-model calls run.
                PauseIsActive = false;

                if (_permissions.AllowPresence)
                {
                    if (!_vmPresence.HasOpenEntity)
                    {
                        await _vmPresence.NewPresence(null!, false);
                    }
                }

                await _vmErfassung.ResumeErfassung();

            }
            else
            {
                PauseIsActive = true;

                startTime = DateTime.Now;

                if (_permissions.AllowPresence)
                {
                    await _vmPresence.StopPresence(false);
                }

                await _vmErfassung.PauseErfassung();
            }


            // Stores the pause start, or null when the pause ends, under the key the
            // Mandant-selected handler reads back to restore the flag.
            if (_mandant?.GrundlagenMandant != null)
            {
                await _mandant.GrundlagenMandant.WriteDateTimeAsync(KeyNameMandant.PauseStartTime, startTime);
            }

            TalriTia.Log.logger.Trace("7");

        }
        catch (Exception exc)
        {
            TalriTia.Log.logger.Error(exc);
        }

    }

    public async Task Presence(DateTime timeStart, bool nacherfassung)
    {
        // The time is rounded by the user's permission settings, falling back to the current time
        // when rounding yields no value.
        timeStart = _permissions.GetRoundedTime(timeStart) ?? DateTime.Now;

        TalriTia.Log.logger.Info("Command Overview Presence");

        try
        {
            // A late entry creates a presence at the given start time; otherwise the call toggles
            // the open presence and the passed time is not used.
            if (nacherfassung)
            {
                await _vmPresence.NewPresence(timeStart, nacherfassung);
                return;
            }

            if (_vmPresence.HasOpenEntity)
            {
                await _vmPresence.StopPresence(true);
            }
            else
            {
                await _vmPresence.NewPresence(null!, false);
            }
        }
        catch (Exception exc)
        {
            TalriTia.Log.logger.Error(exc);
        }
    }

    public async Task Erfassung(DateTime timeStart, bool nacherfassung)
    {
        timeStart = _permissions.GetRoundedTime(timeStart) ?? DateTime.Now;

        TalriTia.Log.logger.Info("Command Overview Erfassung");

        try
        {
            var last = _vmErfassung.GetOpenEntity();
            // A new Erfassung starts when none is open or when recording after the fact; otherwise
            // the open entry is edited by its identifier.
            if (last == null || nacherfassung)
            {
                // Start a new Erfassung with the given start time
                await _vmErfassung.NewErfassung(timeStart);
                return;
            }

            await _vmErfassung.EditErfassung(last.DbIdentifier);
        }
        catch (Exception exc)
        {
            TalriTia.Log.logger.Error(exc);
        }
    }
}
