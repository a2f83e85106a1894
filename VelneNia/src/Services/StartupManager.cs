/*
 * Turns launch at sign-in on and off through a value under the current user's Run registry key,
 * and reports whether that value is present. Both methods catch registry errors, log them and
 * carry on.
 */
using System;
using Microsoft.Win32;

namespace VelneNia.Services
{
    /// <summary>
    /// 开机启动：HKCU\Software\Microsoft\Windows\CurrentVersion\Run 下以应用命名的值
    /// </summary>
    public static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "VelneNia";

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                // A missing key or a missing value both count as disabled.
                return key?.GetValue(AppName) != null;
            }
            catch (Exception ex)
            {
                Logger.Error("读取开机启动设置失败", ex, "IsAutoStartEnabled");
                return false;
            }
        }

        public static void SetAutoStart(bool enabled)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it if not, so a missing key
                // never makes enabling fail.
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (enabled)
                {
                    var exePath = Environment.ProcessPath;
                    // With no known executable path, the method returns without writing anything
                    // and without logging.
                    if (string.IsNullOrEmpty(exePath)) return;
                    // The path is quoted so that a path containing spaces is still read as one
                    // command.
                    key.SetValue(AppName, $"\"{exePath}\"");
                }
                else
                {
                    // Passing false means deleting a value that is not there does not throw.
                    key.DeleteValue(AppName, false);
                }

                Logger.Info($"开机启动已{(enabled ? "开启" : "关闭")}", "SetAutoStart");
            }
            catch (Exception ex)
            {
                Logger.Error("设置开机启动失败", ex, "SetAutoStart");
            }
        }
    }
}
