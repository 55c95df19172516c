using System.Reflection;

namespace Usbdrv
{
    /// <summary>
    /// What the about dialog shows of an assembly.
    /// </summary>
    public class AssemblyInfo
    {
        public AssemblyInfo(Assembly assembly)
        {
        }

        public string License { get; set; }
    }
}
