// In the namespace of its one reader, so that it hides System.Version from no other file.
namespace Usbdrv.NInitRespPositiveJson
{
    public static class Version
    {
        /// <summary>
        /// The driver's assembly version.
        /// </summary>
        public static string Driver => typeof(Version).Assembly.GetName().Version.ToString();
    }
}
