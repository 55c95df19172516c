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
        /// The last balloon asked for; there is no tray to show it in.
        /// </summary>
        public string LastBalloon { get; private set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            LastBalloon = $"{symbol}: {title}: {message}";
        }

        public void Dispose()
        {
        }
    }
}
