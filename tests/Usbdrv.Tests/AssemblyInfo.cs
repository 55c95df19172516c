using System.Runtime.CompilerServices;

// The card reader waits 50 ms for some replies, and its firmware check reads a folder of the
// working directory: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Usbdrv.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Serial replies arrive on the thread pool; enough threads keep them within those timeouts.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => ThreadPool.SetMinThreads(32, 32);
}
