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
            Assembly = assembly;
        }

        public Assembly Assembly { get; }

        public string License { get; set; }
    }
}
