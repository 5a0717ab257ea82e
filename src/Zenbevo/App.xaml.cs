using System.Diagnostics;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using NAudio.Wave;
using Windows.Graphics;
using Zenbevo.Services;
using Zenbevo.ViewModels;
using Zenbevo.Views;

namespace Zenbevo;

public partial class App : Application
{
    private Window? _popup;
    private MediaSessionWatcher? _mediaWatcher;

    public App()
    {
        InitializeComponent();
        // State exists before any view, which all read it.
        State = new AppState(Version, ForegroundApp.GetName,
            () => new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1) },
            url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
            RunInstaller);
    }

    public static AppState State { get; private set; } = null!;

    public static string Version { get; } = typeof(App).Assembly.GetName().Version!.ToString(3);

    public static MainWindow? MainWindow { get; private set; }

    public static TrayIcon? TrayIcon { get; private set; }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();

        var icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "zenbevo.ico"));
        TrayIcon = new TrayIcon { ToolTip = "zenbevo", Icon = icon.Handle };
        TrayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                MainWindow.DispatcherQueue.TryEnqueue(ShowPopup);
        };
        TrayIcon.Create();

        _mediaWatcher = new MediaSessionWatcher(State.NowPlaying);
        await _mediaWatcher.StartAsync();
        await State.StartAsync();
    }

    /// <summary>Shows the TrayPopup in a small borderless window, hidden again when it loses focus.</summary>
    private void ShowPopup()
    {
        if (_popup == null)
        {
            _popup = new Window { Content = new TrayPopup() };
            _popup.AppWindow.Resize(new SizeInt32(320, 640));
            _popup.AppWindow.IsShownInSwitchers = false;
            if (_popup.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(false, false);
                presenter.IsResizable = false;
                presenter.IsAlwaysOnTop = true;
            }
            _popup.Activated += (_, e) =>
            {
                if (e.WindowActivationState == WindowActivationState.Deactivated)
                    _popup.AppWindow.Hide();
            };
        }
        var area = DisplayArea.GetFromWindowId(_popup.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        _popup.AppWindow.Move(new PointInt32(area.X + area.Width - 330, area.Y + area.Height - 650));
        _popup.Activate();
    }

    /// <summary>Starts the downloaded installer, then leaves so it can replace the app.</summary>
    private static void RunInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        MainWindow?.DispatcherQueue.TryEnqueue(() =>
        {
            TrayIcon?.Dispose();
            Current.Exit();
        });
    }
}
