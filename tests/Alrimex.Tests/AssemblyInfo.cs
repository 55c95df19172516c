using System.Runtime.CompilerServices;

// The reader's replies are awaited with timeouts of 50 ms, which tests running side by side could
// exceed; Usbdrv's card reader also reads a firmware folder of the working directory. Both test
// projects compile this file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrimex.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Serial replies arrive on the thread pool; enough threads keep them within those timeouts.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => ThreadPool.SetMinThreads(32, 32);
}
