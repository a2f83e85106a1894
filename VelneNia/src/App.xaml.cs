using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using VelneNia.Models;
using VelneNia.Services;
using VelneNia.Views;
using Microsoft.Win32;

namespace VelneNia
{
    public class App : System.Windows.Application
    {
        /// <summary>
        /// Kept in a static field so the first instance's mutex stays referenced for the whole run;
        /// a later launch disposes its own handle at once.
        /// </summary>
        private static Mutex? _mutex;
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so a copy
        /// started in another user session also counts as a duplicate.
        /// </summary>
        private const string MutexName = @"Global\VelneNia_SingleInstance_v3";
        private const string ProtocolName = "valdedex";
        
        /// <summary>
        /// ShowWindow command that restores a minimized window to its earlier size and position.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const uint WM_COPYDATA = 0x004A;
        /// <summary>
        /// FindWindow finds the running instance by this exact caption, so the main window's title
        /// has to equal it for a forwarded stream code to arrive.
        /// </summary>
        private const string WindowTitle = "酷豹直播 ValdeDex Live";

        /// <summary>
        /// Makes InitializeComponent load app.xaml only once; later calls return immediately.
        /// </summary>
        private bool _contentLoaded;

        /// <summary>
        /// Assigned only in OnStartup of the first instance; until then, and in a duplicate
        /// process, it holds null despite the null! initializer.
        /// </summary>
        public static ConfigManager ConfigManager { get; private set; } = null!;
        public static string? ProtocolStreamCode { get; private set; }

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT that WM_COPYDATA points to in lParam; sequential layout
        /// keeps the field order the receiving window reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs on every launch before the instance check, so even a duplicate process rewrites
            // the handler command with its own executable path.
            RegisterProtocol();
            // Parsing has to come before the mutex check, because a duplicate process needs
            // ProtocolStreamCode to forward it.
            ParseProtocolArgs(e.Args);

            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                Logger.Error("未处理的异常", ex, "OnStartup");
            };

            DispatcherUnhandledException += (_, args) =>
            {
                Logger.Error("UI线程异常", args.Exception, "OnStartup");
                MessageBox.Show($"发生错误: {args.Exception.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after the message box
                // instead of letting the UI thread exception end the process.
                args.Handled = true;
            };

            // === 先检测首个实例 ===
            // 创建互斥体，createdNew 为 false 说明已有实例
            _mutex = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew)
            {
                Logger.Info("应用已在运行，激活现有实例或OBS", "OnStartup");
                // A mutex that already existed is not owned by this thread, so disposing only
                // closes this process's handle and leaves the first instance's lock in place.
                _mutex.Dispose();
                ActivateExistingInstanceOrObs();
                
                // 如果有协议传入的推流码，通过 WM_COPYDATA 发送给现有实例
                if (!string.IsNullOrEmpty(ProtocolStreamCode))
                {
                    SendStreamCodeToExistingInstance(ProtocolStreamCode);
                }
                
                // The duplicate ends here without creating any window.
                Shutdown();
                return;
            }

            Logger.Info("创建互斥体成功，首个实例", "OnStartup");

            Logger.Info("===== 应用启动（首个实例）=====", "OnStartup");

            // Under the default mode, closing the StreamCodeDialog, the only window so far, would
            // end the app; explicit mode leaves exit to the Shutdown calls below and the main
            // window's Closed handler.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            try
            {
                Logger.Info("开始加载配置...", "OnStartup");
                ConfigManager = new ConfigManager(null);
                ConfigManager.Load();
                Logger.Info($"配置加载完成，HasStreamCode = {ConfigManager.HasStreamCode}", "OnStartup");

                // 协议推流码优先级最高（免对话框），其次用已有推流码
                bool hasValidStreamCode = false;
                
                if (!string.IsNullOrEmpty(ProtocolStreamCode))
                {
                    Logger.Info("使用协议传入的推流码", "OnStartup");
                    // DecodeStreamCode takes no argument, so the protocol code has to be set on
                    // the manager first for it to be the one that gets checked.
                    ConfigManager.SetStreamCode(ProtocolStreamCode);
                    var info = ConfigManager.DecodeStreamCode();
                    if (info != null)
                    {
                        Logger.Info($"协议推流码有效: host={info.Host}, id={info.ID}", "OnStartup");
                        hasValidStreamCode = true;
                    }
                }

                // 没有协议推流码时，尝试用已保存的
                if (!hasValidStreamCode && ConfigManager.HasStreamCode)
                {
                    var info = ConfigManager.DecodeStreamCode();
                    if (info != null)
                    {
                        Logger.Info($"推流码有效: host={info.Host}, id={info.ID}", "OnStartup");
                        hasValidStreamCode = true;
                    }
                }

                if (!hasValidStreamCode)
                {
                    Logger.Info("弹出推流码配置对话框...", "OnStartup");
                    // The dialog starts with the saved code and port filled in, so a code that
                    // failed to decode can be corrected instead of retyped.
                    var dialog = new StreamCodeDialog(ConfigManager.Config.StreamCode, ConfigManager.Config.WhipPort);
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    
                    // The dialog has to return true and also give a non-empty code; cancelling or
                    // closing it leaves hasValidStreamCode false, and the app then exits below.
                    if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.StreamCode))
                    {
                        ConfigManager.SetStreamCode(dialog.StreamCode);
                        
                        // 更新 WHIP 端口
                        if (!string.IsNullOrEmpty(dialog.WhipPort) && dialog.WhipPort != ConfigManager.Config.WhipPort)
                        {
                            ConfigManager.Config.WhipPort = dialog.WhipPort;
                            var parts = ConfigManager.Config.Listen.Split(':');
                            if (parts.Length >= 1)
                            {
                                ConfigManager.Config.Listen = parts[0] + ":" + dialog.WhipPort;
                            }
                            // Save is called only in this port-change branch.
                            ConfigManager.Save();
                        }
                        
                        // No second decode is needed because the dialog sets StreamCode only after
                        // StreamCodeDecoder.TryDecode succeeded and Host, ID and Token were
                        // present.
                        hasValidStreamCode = true;
                    }
                }

                if (!hasValidStreamCode)
                {
                    Logger.Info("没有有效推流码，退出应用", "OnStartup");
                    Shutdown();
                    return;
                }

                Logger.Info("创建主窗口...", "OnStartup");
                var mainWindow = new MainWindow();
                MainWindow = mainWindow;
                // With explicit shutdown this handler is the way the app ends once the window
                // exists; hiding to the tray does not raise Closed.
                mainWindow.Closed += (_, _) =>
                {
                    Logger.Info("主窗口关闭，退出应用", "OnStartup");
                    Shutdown();
                };
                mainWindow.Show();
                Logger.Info("主窗口已显示", "OnStartup");
            }
            catch (Exception ex)
            {
                Logger.Error("启动过程发生异常", ex, "OnStartup");
                // Rethrows after logging, so a startup failure is recorded and still propagates
                // instead of being swallowed.
                throw;
            }
        }

        /// <summary>
        /// 注册 valdedex:// 协议到 Windows 注册表
        /// </summary>
        private static void RegisterProtocol()
        {
            try
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath)) return;

                // CreateSubKey opens the key if it already exists, so each launch overwrites the
                // same values; if the write is refused, the exception is logged and startup
                // continues.
                using var key = Registry.ClassesRoot.CreateSubKey(ProtocolName);
                key?.SetValue("", "URL:valdedex Protocol");
                // The empty "URL Protocol" value is what marks the key as a URL scheme handler for
                // Windows.
                key?.SetValue("URL Protocol", "");

                using var commandKey = key?.CreateSubKey(@"shell\open\command");
                commandKey?.SetValue("", $"\"{exePath}\" \"%1\"");
                
                Logger.Info("协议 valdedex:// 已注册", "RegisterProtocol");
            }
            catch (Exception ex)
            {
                Logger.Error("注册协议失败", ex, "RegisterProtocol");
            }
        }

        /// <summary>
        /// 解析命令行参数中的协议 URL
        /// </summary>
        private static void ParseProtocolArgs(string[] args)
        {
            if (args.Length == 0) return;

            foreach (var arg in args)
            {
                if (arg.StartsWith("valdedex://", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("收到协议调用", "ParseProtocolArgs");

                    try
                    {
                        var uri = new Uri(arg);
                        // Only the host "stream" is acted on; any other valdedex URL is logged as
                        // received and then ignored.
                        if (uri.Host == "stream")
                        {
                            var code = GetQueryValue(uri.Query, "code");
                            if (!string.IsNullOrEmpty(code))
                            {
                                ProtocolStreamCode = code;
                                // At most 20 characters are logged; Math.Min keeps the range valid
                                // for shorter codes.
                                Logger.Info($"从协议获取推流码: {code[..Math.Min(20, code.Length)]}...", "ParseProtocolArgs");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("解析协议参数失败", ex, "ParseProtocolArgs");
                    }
                    // The loop stops after the first protocol argument, whether it gave a code,
                    // gave none or threw while parsing.
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the URL-decoded value of the first pair whose name equals key exactly
        /// (case-sensitive), or null; for "?code=a%2Bb&amp;x=1" and "code" it gives "a+b", while a
        /// raw "code=a+b" gives "a b".
        /// </summary>
        private static string? GetQueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query)) return null;
            if (query.StartsWith("?")) query = query[1..];

            var pairs = query.Split('&');
            foreach (var pair in pairs)
            {
                // The limit of 2 keeps any further '=' in the value, e.g. "code=ab==" yields
                // "ab=="; a pair with no '=' is skipped.
                var kv = pair.Split('=', 2);
                if (kv.Length == 2 && kv[0] == key)
                {
                    return WebUtility.UrlDecode(kv[1]);
                }
            }
            return null;
        }

        /// <summary>
        /// 向现有实例发送推流码
        /// </summary>
        private static void SendStreamCodeToExistingInstance(string streamCode)
        {
            try
            {
                // A null class name matches any top-level window with this title; if none exists
                // yet, the code is logged as undelivered and dropped.
                var hWnd = FindWindow(null, WindowTitle);
                if (hWnd == IntPtr.Zero)
                {
                    Logger.Info("未找到现有实例窗口", "SendStreamCodeToExistingInstance");
                    return;
                }

                // UTF-16 bytes with no terminator; cbData carries the exact length, so a
                // 10-character code sends 20 bytes.
                var bytes = Encoding.Unicode.GetBytes(streamCode);
                var ptr = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, ptr, bytes.Length);
                    var cds = new COPYDATASTRUCT
                    {
                        dwData = IntPtr.Zero,
                        cbData = bytes.Length,
                        lpData = ptr
                    };
                    // SendMessage waits until the target window has processed the message, so the
                    // buffer stays allocated for the whole transfer and is freed only afterwards
                    // in finally.
                    SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref cds);
                    Logger.Info("已通过 WM_COPYDATA 发送推流码给现有实例", "SendStreamCodeToExistingInstance");
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("发送推流码失败", ex, "SendStreamCodeToExistingInstance");
            }
        }

        /// <summary>
        /// 激活现有实例或 OBS
        /// </summary>
        private static void ActivateExistingInstanceOrObs()
        {
            try
            {
                // 先查找 OBS
                var obsProcesses = Process.GetProcessesByName("obs64");
                // Process names are tried in the order obs64, obs32, obs, and the first non-empty
                // result is used.
                if (obsProcesses.Length == 0)
                {
                    obsProcesses = Process.GetProcessesByName("obs32");
                }
                if (obsProcesses.Length == 0)
                {
                    obsProcesses = Process.GetProcessesByName("obs");
                }

                if (obsProcesses.Length > 0)
                {
                    // Only the first match is considered; if it has no main window handle, the
                    // method falls through to looking for this app's own processes.
                    var obs = obsProcesses[0];
                    if (obs.MainWindowHandle != IntPtr.Zero)
                    {
                        // SetForegroundWindow does not restore a minimized window, so it is
                        // restored first.
                        if (IsIconic(obs.MainWindowHandle))
                        {
                            ShowWindowAsync(obs.MainWindowHandle, SW_RESTORE);
                        }
                        SetForegroundWindow(obs.MainWindowHandle);
                        Logger.Info($"已激活 OBS (PID={obs.Id})", "ActivateExistingInstanceOrObs");
                        return;
                    }
                }

                // OBS 未找到时，查找酷豹直播自己的已运行实例
                var currentProcess = Process.GetCurrentProcess();
                // Matching on the current process name finds other copies of this executable; the
                // current one is excluded by Id below.
                var processes = Process.GetProcessesByName(currentProcess.ProcessName);
                
                foreach (var proc in processes)
                {
                    // A copy whose window is hidden in the tray may report a zero handle and is
                    // then skipped, so nothing gets activated.
                    if (proc.Id != currentProcess.Id && proc.MainWindowHandle != IntPtr.Zero)
                    {
                        if (IsIconic(proc.MainWindowHandle))
                        {
                            ShowWindowAsync(proc.MainWindowHandle, SW_RESTORE);
                        }
                        SetForegroundWindow(proc.MainWindowHandle);
                        Logger.Info($"已激活现有实例 (PID={proc.Id})", "ActivateExistingInstanceOrObs");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("激活失败", ex, "ActivateExistingInstanceOrObs");
            }
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.11.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            
            global::System.Windows.Application.LoadComponent(this, new global::System.Uri("/VelneNia;component/app.xaml", global::System.UriKind.Relative));
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.11.0")]
        [global::System.STAThreadAttribute()]
        public static void Main() {
            VelneNia.App app = new VelneNia.App();
            // Loads app.xaml before Run, which then raises Startup and so calls OnStartup.
            app.InitializeComponent();
            app.Run();
        }
    }
}
