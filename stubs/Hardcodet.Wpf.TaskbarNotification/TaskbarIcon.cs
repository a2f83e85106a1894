// Stand-in for the Hardcodet.Wpf.TaskbarNotification package, which is not served here: its TaskbarIcon
// hands the tray icon's work on to H.NotifyIcon.Wpf and adds only the balloon call that MainWindow makes.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info = NotificationIcon.Info
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
