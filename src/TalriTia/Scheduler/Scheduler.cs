using System.Globalization;

namespace TalriTia.Scheduler;

/// <summary>
/// Runs the registered actions only when Process is called, at fixed times of day and/or after
/// every interval. The caller must call Process repeatedly.
/// </summary>
public class Scheduler {
    private TimeSpan? _interval;
    public bool Activated {
        get { return _active; }
        set {
            // Before _earliestActivationTime the setter is ignored, so DeactivateFor cannot be
            // ended early through Activated.
            if (DateTime.Now > _earliestActivationTime) { _active = value; }
        }
    }

    public void DeactivateFor(TimeSpan timeSpan) {
        _active = false;
        // For example, DeactivateFor(10 minutes) at 12:00 ignores setting Activated to true until
        // after 12:10. Activated stays false until it is set again.
        _earliestActivationTime = DateTime.Now + timeSpan;
    }

    private readonly List<Action> _actions = new List<Action>();
    private readonly List<Func<Task>> _asyncActions = new List<Func<Task>>();
    /// <summary>
    /// MinValue means never run, so the first Process runs interval actions right away.
    /// </summary>
    private DateTime _lastIntervalExecution = DateTime.MinValue;

    private DateTime _lastScheduleExecution = DateTime.MinValue;

    private readonly bool _emitLogWhenExecutingAction;
    private readonly bool _executeActionOnStart;
    private List<TimeOnly> _timeSchedule = new List<TimeOnly>();

    private DateTime _earliestActivationTime = DateTime.MinValue;
    private bool _active = true;
    private readonly string? _name;

    /// <summary>
    ///     Initializes a new instance of the <see
    ///     cref="Scheduler"/> class.
    /// </summary>
    /// <param
    ///     name="executeActionOnStart"
    /// >whether the action should directly be executed at the start of the Scheduler<br
    /// />Default is <see langword="true"/></param>
    /// <param
    ///     name="executeOnStartIfAnyTimeIsInThePast"
    /// >whether the action should directly be executed at the start of the async Scheduler. If false,
    /// it will wait until the next execution-time is in the future to execute the
    /// action<br />Default is <see langword="false"/></param>
    /// <param
    ///     name="processInOwnThread"
    /// >whether the Scheduler should run in a seperate thread or not</param>
    /// <param
    ///     name="emitLogWhenExecutingAction"
    /// >whether the Scheduler should log anything when an action is (being) executed. Executing
    /// actions of the scheduler will still be logged regardless of this setting<br
    /// />Default is <see langword="false"/></param>
    public Scheduler(bool executeActionOnStart = true, bool executeOnStartIfAnyTimeIsInThePast = false,
        bool processInOwnThread = false, bool emitLogWhenExecutingAction = false, string? name = null) {
        _name = name;
        _executeActionOnStart = executeActionOnStart;
        _emitLogWhenExecutingAction = emitLogWhenExecutingAction;
        if (!executeOnStartIfAnyTimeIsInThePast) {
            // Marks today as already run, so times that passed before construction are skipped
            // until tomorrow.
            _lastScheduleExecution = DateTime.Now;
        }

        if (processInOwnThread) {
            throw new NotImplementedException();
        }

        if (!_executeActionOnStart) {
            // Delays the first interval run by one full interval.
            _lastIntervalExecution = DateTime.Now;
        }
    }

    /// <summary>
    ///     Adds an execution-time for the scheduler. Actions registered via RegisterAction
    ///     will be executed when their specific time has come. if resetScheduler is
    ///     <see langword="false"/>, registered actions will be added once to the schedule!
    /// </summary>
    /// <param name="time">          the time when the Actions should be executed</param>
    /// <param
    ///     name="resetScheduler"
    /// >deletes existing execution-times if set to <see langword="true"/></param>
    public void AddExecutionTime(TimeOnly time, bool resetScheduler = false) {
        if (resetScheduler) {
            _timeSchedule.Clear();
        }

        _timeSchedule.Add(time);
        // Kept sorted because ProcessSchedule treats index 0 as the earliest time of day.
        // Duplicates are kept.
        _timeSchedule = _timeSchedule.OrderBy(x => x).ToList();
    }

    public void ExecuteAtNextProcessing() {
        // Both timestamps then fall on an old date. Without executeActionOnStart, schedule actions
        // still need a time that has passed today.
        _lastScheduleExecution = DateTime.MinValue;
        _lastIntervalExecution = DateTime.MinValue;
    }

    public async Task Process() {
        // Schedule runs first, then interval. Both can fire in one call, which runs every action
        // twice.
        await ProcessSchedule();
        await ProcessInterval();
    }

    public void RegisterAction(Action action) {
        _actions.Add(action);
    }

    public void RegisterAction(Func<Task> action) {
        _asyncActions.Add(action);
    }

    public void SetPeriodicExecutionInterval(TimeSpan interval) {
        _interval = interval;
    }

    public bool TryParseExecutionTimes(string scheduledTimes, char delimeter = ';', bool resetScheduler = true) {
        if (resetScheduler) {
            _timeSchedule.Clear();
        }

        bool executionSuccessful = true;
        // Entries without ':' are skipped silently. For example, "08:00;x;12:30" gives two times
        // and returns true.
        foreach (string stringTime in scheduledTimes.Split(delimeter).Where(t => t.Contains(':'))) {
            if (!TimeOnly.TryParse(stringTime.Trim(), CultureInfo.CurrentCulture, out TimeOnly time)) {
                Log.logger.Warn("Scheduler: Could not Parse Time " + stringTime + ". Skipping");
                executionSuccessful = false;
            } else {
                AddExecutionTime(time);
            }
        }

        return executionSuccessful;
    }

    internal void _setLastExecution(DateTime dateTime) {
        _lastScheduleExecution = dateTime;
        _lastIntervalExecution = dateTime;
    }

    private async Task ExecuteActionsInterval() {
        // While deactivated the timestamp stays, so the run happens at the first Process after
        // reactivation.
        if (!Activated) {
            return;
        }

        // The timestamp is set before the actions run. A throwing action therefore still counts as
        // a run and is not retried at once.
        _lastIntervalExecution = DateTime.Now;
        await ExecuteRegisteredActions();
    }

    private async Task ExecuteActionsSchedule() {
        if (!Activated) {
            return;
        }

        _lastScheduleExecution = DateTime.Now;
        await ExecuteRegisteredActions();
    }

    private async Task ExecuteRegisteredActions() {
        if (_emitLogWhenExecutingAction) {
            Log.logger.Trace($"scheduler {_name} is executing {_actions.Count + _asyncActions.Count} Actions");
        }

        // Sync actions run first, then async ones one by one, each in registration order. An
        // exception stops the remaining actions.
        foreach (Action action in _actions) {
            action();
        }

        foreach (Func<Task> action in _asyncActions) {
            await action();
        }
    }

    private async Task ProcessInterval() {
        if (_interval != null && _lastIntervalExecution + _interval <= DateTime.Now) {
            await ExecuteActionsInterval();
        }
    }

    private async Task ProcessSchedule() {
        if (!_timeSchedule.Any()) {
            return;
        }

        // A MinValue date means never run. With executeActionOnStart, the actions then run
        // immediately, whatever the time.
        if (_executeActionOnStart && _lastScheduleExecution.Date == DateTime.MinValue.Date) {
            await ExecuteActionsSchedule();
        } else if (_lastScheduleExecution.Date != DateTime.Now.Date) {
            TimeOnly currentTime = TimeOnly.FromDateTime(DateTime.Now);
            if (currentTime > _timeSchedule[0]) {
                await ExecuteActionsSchedule();
            }

            return;
        }

        // Takes the times after today's last run. For example, with a last run at 08:05 and times
        // 08:00 and 12:00, the next run comes at the first Process after 12:00.
        IOrderedEnumerable<TimeOnly> remainingExecutionTimes = _timeSchedule
            .Where(x => x > TimeOnly.FromDateTime(_lastScheduleExecution)).OrderBy(x => x);
        if (remainingExecutionTimes.Any() && TimeOnly.FromDateTime(DateTime.Now) > remainingExecutionTimes.First()) {
            await ExecuteActionsSchedule();
        }
    }
}
