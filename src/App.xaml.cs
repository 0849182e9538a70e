using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.Database.Grundlagen;
using Microsoft.Maui.Devices;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
#endif
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using PocketTime.ViewModel;
#if WINDOWS
using WinRT.Interop;
#endif

namespace PocketTime;

public partial class App : Application
{
    private readonly IGrundlagen _grundlagen;
    private readonly IMandant _sqLiteMandant;
    private readonly ViewModelApp _viewModel;
    private readonly CloudCommunication _cloudCommunication;
    private readonly IAppSettings _appSettings;
    
    private const int WindowWidth = 500;
    private const int WindowHeight = 800;

    private DateTime _lastTimeAppActive = DateTime.MinValue;
    private DateTime _lastTimeUpdateCheck = DateTime.MinValue;

    public App(IGrundlagen grundlagen, IMandant mandant, ViewModelApp viewModelApp, CloudCommunication cloudCommunication, IAppSettings appSettings)
    {
        InitializeComponent();
        _cloudCommunication = cloudCommunication;
        _appSettings = appSettings;

#if WINDOWS
        // Window Mapper
        WindowHandler.Mapper.AppendToMapping("IWindow", async (handler, view) =>
        {
            var MauiWinUIWindow = handler.PlatformView;
            MauiWinUIWindow.Activate();
            var NativeWindowHandle = WindowNative.GetWindowHandle(MauiWinUIWindow);
            var windowId = Win32Interop.GetWindowIdFromWindow(NativeWindowHandle);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            
            appWindow.Resize(new (WindowWidth, WindowHeight));

            while (mandant.GrundlagenMandant == null)
            {
                await Task.Delay(100);
            }

            if (await mandant.GrundlagenMandant.TryReadAsync<bool>(KeyNameMandant.SettingWindowsFullScreen, true))
            {
                appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }

        });
#endif
        
        MainPage = new AppShell(viewModelApp);
        
        _grundlagen = grundlagen;
        _sqLiteMandant = mandant;
        _viewModel = viewModelApp;
    }
    
    protected override async void OnStart()
    {
        base.OnStart();
        Log.logger.Trace("App Started");
        _cloudCommunication.ResumeTask();
        
        var lastMandantId = await _grundlagen.TryReadAsync<int>(KeyNameAppSettings.LastMandantId, true);
        if (lastMandantId == 0)
        {
            WeakReferenceMessenger.Default.Send(new UserLoginMessage(UserLoginStatus.NotLoggedIn));
            MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync("///LoginPage"));
        }
        else
        {
            await _sqLiteMandant.SelectMandant(lastMandantId, true);
        }

        try
        {
            if(await _appSettings.IsTerminalActive())
                MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync("/Terminal"));
        }
        catch (Exception e)
        {
            Log.logger.Error(e);
        }
        
        OnResume();
    }

    public TimeSpan HowMuchTimeSinceLastAcitvation()
    {
        return DateTime.UtcNow - _lastTimeAppActive;
    }

    private bool NeedToCheckForUpdate()
    {
        return DateTime.UtcNow - _lastTimeUpdateCheck > TimeSpan.FromHours(11);
    }

    protected override void OnResume()
    {
        base.OnResume();
        Log.logger.Info("App Resumed");
        _cloudCommunication.ResumeTask();
        if (HowMuchTimeSinceLastAcitvation() > TimeSpan.FromSeconds(1))
            _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.All));
        
        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI && NeedToCheckForUpdate())
        {
            _lastTimeUpdateCheck = DateTime.UtcNow;
            _viewModel.CheckForUpdate();
        }
        
        if(_sqLiteMandant.MandantId != 0)
        {
            WeakReferenceMessenger.Default.Send(new AppBecomesActiveMessage(DateTime.UtcNow - _lastTimeAppActive));
            _lastTimeAppActive = DateTime.UtcNow;
        }
        
        
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        Log.logger.Info("App goes to sleep");
        
        _cloudCommunication.PutTaskToSleepWithDelay();
        _lastTimeAppActive = DateTime.UtcNow;
        
        //should be long enough to keep the app awake
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 300; i++)
            {
                await Task.Delay(100);
            }
        });
    }
}
