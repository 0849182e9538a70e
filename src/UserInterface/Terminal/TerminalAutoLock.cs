/*
 * Watches for user inactivity and navigates to the terminal page once the configured timeout has
 * passed. The constructor starts the polling loop without awaiting it and registers for
 * settings-change messages, which reload the enabled flag and the timeout. Callers reset the
 * activity time with ResumeCheck, postpone locking with PauseCheck, and set TerminalActive while
 * the terminal is shown so that the loop stops checking.
 */
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using PocketTime.Model;
using PocketTime.Model.Database;

namespace PocketTime.UserInterface;

public class TerminalAutoLock : IRecipient<TerminalSettingsChanged>
{
    private readonly IAppSettings _appSettings;
    private bool _isTerminalEnabled = false;
    private DateTime _lastUserActivity = DateTime.Now;
    private TimeSpan _terminalTimeout = TimeSpan.MaxValue;

    public TerminalAutoLock(IAppSettings appSettings)
    {
        _appSettings = appSettings;
        CheckLock();
        WeakReferenceMessenger.Default.Register<TerminalSettingsChanged>(this);
    }

    public bool IsTerminalEnabled => _isTerminalEnabled;

    private async Task CheckLock()
    {
        // Waits in 100 ms steps until the settings store is initialized, because the first read
        // depends on it.
        while(SqLiteAppSettings.AppSettingsManagerInitialized == false)
        {
            await Task.Delay(100);
        }
        
        
        await ReadTerminalSettings();
        
        // The loop never exits. Each pass waits 500 ms, and any exception is logged without ending
        // the loop.
        while (true)
        {
            try
            {
                if (_isTerminalEnabled && TerminalActive == false)
                {
                    await Task.Delay(500);
                    CheckIfNeedToLock();
                }
                else
                {
                    await Task.Delay(500);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }

    private void CheckIfNeedToLock()
    {
        // Example: with last activity at 10:00 and a 5 minute timeout, the first poll after 10:05
        // navigates.
        if ((_lastUserActivity + _terminalTimeout) < DateTime.Now)
        {
            Log.Info($"Lock to terminal because {_terminalTimeout} have passed");
            NavigateToTerminal();
        }
    }

    public void PauseCheck()
    {
        // Moving the activity time 1000 hours ahead keeps the comparison false until ResumeCheck
        // resets it.
        _lastUserActivity = DateTime.Now + TimeSpan.FromHours(1000);
    }

    public void ResumeCheck() => _lastUserActivity = DateTime.Now;

    public bool TerminalActive { get; set; } = false;

    private void NavigateToTerminal()
    {
        if (TerminalActive) return;

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("///Terminal");
        });
    }
    
    /// <summary>
    /// The handler is async void, and ReadTerminalSettings catches its own exceptions.
    /// </summary>
    public async void Receive(TerminalSettingsChanged message)
    {
        await ReadTerminalSettings();
    }

    private async Task ReadTerminalSettings()
    {
        try
        {
            _isTerminalEnabled = await _appSettings.IsTerminalActive();
            _terminalTimeout =  _appSettings.GetTerminalTimeout();
        }
        catch (Exception e)
        {
            Log.Error("When reading terminal settings");
            Log.Error(e);
        }
    }
}
