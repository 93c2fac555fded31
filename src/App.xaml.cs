/*
 * Start of the program: applies the OS theme, loads the token and secret (asking for them in the
 * settings dialog on the first start, where cancelling ends the program), creates the API client
 * and the services, and shows the main window with a MainViewModel. The API call count is loaded
 * at start and saved at exit.
 */
using System.Windows;
using SwitchBotWin.Services;
using SwitchBotWin.ViewModels;

namespace SwitchBotWin;

public partial class App : Application
{
    private ThemeManager? _themeManager;
    private SwitchBotApiClient? _apiClient;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The settings dialog may be the only window, so closing it must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _themeManager = new ThemeManager();
        _themeManager.Initialize();

        var settingsManager = new SettingsManager();
        var dialogService = new DialogService();
        var settings = settingsManager.Load();
        if (settings == null)
        {
            if (dialogService.ShowSettingsDialog(settingsManager) != true || (settings = settingsManager.Load()) == null)
            {
                Shutdown();
                return;
            }
        }

        _apiClient = new SwitchBotApiClient(settings.Value.Token, settings.Value.Secret);
        _apiClient.LoadApiCallCount();
        var deviceManager = new DeviceManager(_apiClient);
        var viewModel = new MainViewModel(_apiClient, deviceManager, new MacroManager(_apiClient, deviceManager),
            settingsManager, dialogService, new DeviceFilterService(), new WindowStateManager());

        MainWindow = new MainWindow { DataContext = viewModel };
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _apiClient?.SaveApiCallCount();
        _apiClient?.Dispose();
        _themeManager?.Dispose();
        base.OnExit(e);
    }
}
