/*
 * IDryRun that reports dry run as disabled and allows every dangerous operation. Never is a shared
 * instance.
 */
namespace Alrimex.Rfid.Common;

public class NeverDryRun : IDryRun
{
    public static IDryRun Never = new NeverDryRun();

    public bool IsDryRunEnabled => false;

    public bool CanDoDangerousOperation(string operationName, string memberName, string sourceFilePath)
    {
        return true;
    }

    public bool SkipDangerousOperation(string operationName, string memberName = "", string sourceFilePath = "")
    {
        return false;
    }
}
