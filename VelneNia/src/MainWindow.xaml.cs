/*
 * Hosts the main view model, takes stream codes sent from later launches, and keeps the app alive
 * in the tray. A WndProc hook, added once the native window exists, reads WM_COPYDATA as UTF-16
 * text, stores it through App.ConfigManager and has the view model refresh its stream info.
 * Minimizing, the close button and a normal close all just hide the window. Only the tray Exit
 * item sets _isExiting so the close goes through, which raises Closed and lets App shut down.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using VelneNia.ViewModels;
using VelneNia.Services;
using Hardcodet.Wpf.TaskbarNotification;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace VelneNia;

public partial class MainWindow : Window
{
    private MainViewModel? _viewModel;

    // WM_COPYDATA 消息常量
    private const uint WM_COPYDATA = 0x004A;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        // Created here, after the constructor's InitializeComponent, so the XAML bindings get
        // their DataContext before the window is shown.
        _viewModel = new MainViewModel();
        DataContext = _viewModel;

        // 加载应用图标
        try
        {
            // app.ico is looked up beside the assembly; if it is missing or fails to load, the
            // tray and title bar keep their default icons.
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var iconPath = Path.Combine(exeDir, "app.ico");
            if (File.Exists(iconPath))
            {
                TrayIcon.Icon = new Icon(iconPath);
                TitleBarIcon.Source = new BitmapImage(new Uri(iconPath));
            }
        }
        catch { /* 图标加载失败不影响功能 */ }
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel?.Dispose();
        base.OnClosed(e);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            // 双击标题栏不拖拽
            return;
        }
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove is valid only while the left button is down, hence the check.
            DragMove();
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The HwndSource exists only from OnSourceInitialized on, so the message hook cannot be
        // added in the constructor.
        var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
        if (source != null)
        {
            source.AddHook(WndProc);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_COPYDATA)
        {
            // lParam points to a COPYDATASTRUCT whose data is valid only during this call, so the
            // bytes are copied into a managed buffer at once.
            var cds = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
            if (cds.lpData != IntPtr.Zero)
            {
                var buffer = new byte[cds.cbData];
                Marshal.Copy(cds.lpData, buffer, 0, cds.cbData);
                // TrimEnd drops trailing NULs in case a sender includes a terminator: 22 bytes for
                // 10 characters plus NUL give back the 10 characters.
                var streamCode = Encoding.Unicode.GetString(buffer).TrimEnd('\0');

                if (!string.IsNullOrEmpty(streamCode))
                {
                    Logger.Info($"收到其他实例传来的推流码: {streamCode[..Math.Min(20, streamCode.Length)]}...", "WndProc");

                    // The hook runs on the window's dispatcher thread, so Invoke runs the update
                    // right away, before the hook returns.
                    Dispatcher.Invoke(() =>
                    {
                        App.ConfigManager.SetStreamCode(streamCode);
                        _viewModel?.RefreshStreamInfo();
                    });
                }
            }

            // Every WM_COPYDATA is marked handled, even an empty one, so it is not passed on to
            // default processing.
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Must keep the same field order as App's COPYDATASTRUCT that the sending instance fills.
    /// </summary>
    private struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    #region 窗口事件

    private void Window_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            TrayIcon?.ShowBalloonTip("酷豹直播", "应用已最小化到系统托盘，双击图标可恢复。", BalloonIcon.Info);
        }
    }

    /// <summary>
    /// Set only by TrayMenu_Exit; decides whether Window_Closing cancels the close or lets it
    /// through.
    /// </summary>
    private bool _isExiting = false;

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isExiting)
        {
            _viewModel?.Dispose();
            return;
        }

        // Cancelling keeps the window object alive, so Closed never fires and the app keeps
        // running in the tray.
        e.Cancel = true;
        WindowState = WindowState.Minimized;
        Hide();
        Logger.Info("窗口已隐藏到托盘", "Window_Closing");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
        Hide();
    }

    #endregion

    #region 托盘事件

    private void TrayIcon_DoubleClick(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }

    private void TrayMenu_Show(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }

    private void TrayMenu_StartLive(object sender, RoutedEventArgs e)
    {
        _viewModel?.StartLiveCommand.Execute(null);
    }

    private void TrayMenu_StopLive(object sender, RoutedEventArgs e)
    {
        _viewModel?.StopLiveCommand.Execute(null);
    }

    private void TrayMenu_Exit(object sender, RoutedEventArgs e)
    {
        Logger.Info("托盘菜单 - 退出应用", "TrayMenu_Exit");
        _isExiting = true;
        // The tray icon is disposed before Close so it leaves the notification area as the app
        // exits.
        TrayIcon?.Dispose();
        Close();
    }

    private void ShowMainWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        Focus();
        Logger.Info("主窗口已恢复显示", "ShowMainWindow");
    }

    #endregion
}
