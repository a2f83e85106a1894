/*
 * Binds the main window to the relay. It starts and stops it, and copies its status into bindable
 * properties. After a start, a one-second timer polls the relay through ReadRelay. Each poll reads
 * all the values, raises a single all-properties change notification and asks WPF to re-check the
 * Start and Stop commands. The stream host, ID and listen address come from the app's
 * ConfigManager, and RefreshStreamInfo reloads them when the code changes.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using MiviDor;
using VelneNia.Models;
using VelneNia.Services;

namespace VelneNia.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly Relay _relay = new();
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so ReadRelay can update bound properties
        /// without marshalling.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

        public event PropertyChangedEventHandler? PropertyChanged;

        public ICommand StartLiveCommand { get; }
        public ICommand StopLiveCommand { get; }

        public string StreamHost { get; private set; } = "";
        public string StreamId { get; private set; } = "";
        public string ListenAddress { get; private set; } = "";

        public bool IsRunning { get; private set; }
        public LiveState State { get; private set; }
        public string StateText => State switch
        {
            LiveState.Live => "直播中",
            LiveState.Connected => "已连接",
            _ => "未连接"
        };
        public string SignalStatus { get; private set; } = "未连接";
        public bool IsSignalRetrying { get; private set; }

        public string StreamTime { get; private set; } = "0:00:00";
        public int LatencyMs { get; private set; }
        public int VideoBitrateKbps { get; private set; }
        public int Fps { get; private set; }
        public string Resolution { get; private set; } = "";
        public string PlaybackUrl { get; private set; } = "";

        public MainViewModel()
        {
            // The two commands are enabled in opposite states, so only one is available at any
            // time.
            StartLiveCommand = new DelegateCommand(StartLive, () => !IsRunning);
            StopLiveCommand = new DelegateCommand(StopLive, () => IsRunning);
            // 中继启动后每秒读取一次状态
            _timer.Tick += (_, _) => ReadRelay();
            // This reads App.ConfigManager, so settings loaded later are not shown until
            // RefreshStreamInfo is called.
            LoadStreamInfo();
        }

        /// <summary>
        /// 推流码变更后重新读取；中继运行中则重启，使新推流码生效
        /// </summary>
        public void RefreshStreamInfo()
        {
            LoadStreamInfo();
            if (IsRunning)
            {
                Logger.Info("推流码已更新，重启中继", "RefreshStreamInfo");
                // Stop comes first because a second Start on the same Relay instance is ignored
                // (see the tests). The timer keeps running across the restart.
                _relay.Stop();
                StartLive();
            }
        }

        private void LoadStreamInfo()
        {
            var info = App.ConfigManager.DecodeStreamCode();
            StreamHost = info?.Host ?? "";
            StreamId = info?.ID ?? "";
            ListenAddress = App.ConfigManager.Config.Listen;
            // A null property name tells WPF that every property has changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        private void StartLive()
        {
            var config = App.ConfigManager.Config;
            Logger.Info($"启动中继，监听地址: {config.Listen}", "StartLive");
            // With no saved code, an empty string reaches Start. The tests show that this throws
            // InvalidOperationException, so in that case the timer is never started.
            _relay.Start(config.StreamCode ?? "", config.Listen);
            ReadRelay();
            _timer.Start();
        }

        private void StopLive()
        {
            Logger.Info("停止中继", "StopLive");
            // The timer stops before the relay, so no tick reads the relay while it is shutting
            // down. The final ReadRelay then shows the stopped state.
            _timer.Stop();
            _relay.Stop();
            ReadRelay();
        }

        private void ReadRelay()
        {
            IsRunning = _relay.IsRunning;
            // The state is Disconnected unless the relay is both running and signal-connected;
            // after that, IsLive decides between Live and Connected.
            State = !IsRunning || !_relay.IsSignalConnected ? LiveState.Disconnected
                : _relay.IsLive ? LiveState.Live : LiveState.Connected;
            SignalStatus = _relay.SignalStatus;
            IsSignalRetrying = _relay.IsSignalRetrying;

            var time = TimeSpan.FromSeconds(_relay.StreamSeconds);
            // TotalHours is cast rather than using Hours, so the hours do not wrap at a day. For
            // example, 3725 seconds shows as 1:02:05.
            StreamTime = $"{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}";
            LatencyMs = _relay.LatencyMs;
            VideoBitrateKbps = _relay.VideoBitrateKbps;
            Fps = _relay.Fps;
            Resolution = IsRunning ? _relay.Resolution : "";
            PlaybackUrl = _relay.GetPlaybackUrl() ?? "";

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            // IsRunning changes without any user input, so the command buttons are refreshed
            // explicitly here.
            CommandManager.InvalidateRequerySuggested();
        }

        public void Dispose()
        {
            // The timer stops before disposal, so no later tick touches a disposed relay.
            _timer.Stop();
            _relay.Dispose();
        }
    }
}
