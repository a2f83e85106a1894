/*
 * Collects and checks a stream code and a WHIP port before the main window opens.
 * ConfirmButton_Click checks, in order, for a non-blank code, a successful
 * StreamCodeDecoder.TryDecode, non-empty Host, ID and Token, and a port from 1 to 65535. The first
 * failure shows in ErrorText and leaves the dialog open. Only after every check passes does it
 * save the auto-start choice and set WhipPort, StreamCode and DialogResult true, which the caller
 * reads after ShowDialog.
 */
using System;
using System.Windows;
using VelneNia.Models;
using VelneNia.Services;

namespace VelneNia.Views
{
    public partial class StreamCodeDialog : Window
    {
        public string? StreamCode { get; private set; }
        public string? WhipPort { get; private set; }

        public StreamCodeDialog(string? existingCode = null, string currentPort = "8888")
        {
            InitializeComponent();

            // Focus is deferred to Loaded because the text box cannot take focus before the window
            // is shown.
            Loaded += (_, _) => CodeTextBox.Focus();

            Logger.Info($"对话框创建，existingCode = {(existingCode != null ? "有值" : "空")}", ".ctor");

            if (!string.IsNullOrEmpty(existingCode))
            {
                CodeTextBox.Text = existingCode;
                Logger.Info("已填充已有推流码到输入框", ".ctor");
            }

            PortTextBox.Text = currentPort;
            // The checkbox shows the current auto-start state; it is written back only when
            // Confirm passes every check.
            AutoStartCheckBox.IsChecked = StartupManager.IsAutoStartEnabled();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is what becomes StreamCode, so surrounding whitespace never reaches
            // the caller.
            var code = CodeTextBox.Text?.Trim();
            Logger.Info($"点击确认按钮，code长度 = {code?.Length ?? 0}", "ConfirmButton_Click");

            // 检查是否为空
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowError("请输入推流码");
                return;
            }

            // 尝试解码验证
            if (!StreamCodeDecoder.TryDecode(code, out var info) || info == null)
            {
                ShowError("推流码格式无效，请检查后重新输入");
                Logger.Error("推流码解码失败", null, "ConfirmButton_Click");
                return;
            }

            Logger.Info($"推流码解码成功: host={info.Host}, port={info.Port}, id={info.ID}", "ConfirmButton_Click");

            // 检查必要字段
            if (string.IsNullOrEmpty(info.Host) || string.IsNullOrEmpty(info.ID) || string.IsNullOrEmpty(info.Token))
            {
                ShowError("推流码缺少必要信息（host、id 或 token）");
                Logger.Error("推流码缺少必要字段", null, "ConfirmButton_Click");
                return;
            }

            // 验证 WHIP 端口
            var portText = PortTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(portText))
            {
                ShowError("请输入 WHIP 端口");
                return;
            }

            // "0", "70000" or "abc" are rejected; WhipPort keeps the trimmed text rather than the
            // parsed number, so "08888" stays "08888".
            if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
            {
                ShowError("端口无效，请输入 1-65535 之间的数字");
                return;
            }

            WhipPort = portText;

            // 保存开机启动设置
            var autoStart = AutoStartCheckBox.IsChecked == true;
            // Runs on every successful confirm, even when the checkbox was not changed.
            StartupManager.SetAutoStart(autoStart);
            Logger.Info($"开机启动: {autoStart}, WHIP端口: {WhipPort}", "ConfirmButton_Click");

            // 通过验证
            StreamCode = code;
            Logger.Info("设置 DialogResult = true", "ConfirmButton_Click");
            // Setting DialogResult closes the dialog and makes ShowDialog return true; the code
            // and port are already set by then.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Info("点击取消按钮", "CancelButton_Click");
            // Closes the dialog with ShowDialog returning false, so StreamCode stays null and App
            // exits.
            DialogResult = false;
        }

        private void ShowError(string message)
        {
            // The same label shows each new error in place of the last; it is never hidden again,
            // since success closes the dialog.
            ErrorText.Text = "⚠ " + message;
            ErrorText.Visibility = Visibility.Visible;
            Logger.Info($"显示错误: {message}", "ShowError");
        }
    }
}
