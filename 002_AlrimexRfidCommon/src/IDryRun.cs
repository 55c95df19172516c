using System.Runtime.CompilerServices;

namespace Alrimex.Rfid.Common;

/// <summary>
/// Decides whether operations that change a card or a reader are carried out.
/// </summary>
public interface IDryRun
{
    public bool IsDryRunEnabled { get; }

    public bool CanDoDangerousOperation(string operationName, string memberName, string sourceFilePath);

    /// <summary>
    /// True when the named operation must not be carried out.
    /// </summary>
    public bool SkipDangerousOperation(string operationName, [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "");
}
