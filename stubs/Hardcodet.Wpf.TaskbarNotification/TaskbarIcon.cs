// Stand-in for the Hardcodet.Wpf.TaskbarNotification package (the Windows tray icon), which is not
// served here. It carries the icon's DataContext and ContextMenu from XAML and shows no icon.
using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        /// <summary>
        /// There is no tray to show the balloon in.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
        }

        public void Dispose()
        {
        }
    }
}
