using System;
using System.IO;

namespace Usbdrv
{
    public static class Consts
    {
        /// <summary>
        /// The settings file of the current user; its folder is created when missing.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Usbdrv");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "Settings.xml");
            }
        }
    }
}
