using System.Reflection;

namespace Alrimex.Tests;

public class HostsHelperTests
{
    private const string Entry = "127.0.0.1\tlocalhost.vendor.example";

    private static string Run(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Assembly.Load("HostsHelper").EntryPoint!.Invoke(null, [args]);
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }

    private static string HostsFile(string content)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void AddsTheEntryOnceToAFileThatLacksIt()
    {
        var path = HostsFile("127.0.0.1\tlocalhost");
        Run(path);
        Run(path);
        Assert.Equal("127.0.0.1\tlocalhost\n" + Entry, File.ReadAllText(path));
    }

    [Theory]
    [InlineData("127.0.0.1 LOCALHOST.Vendor.Example\n")]
    [InlineData("  # 127.0.0.1 localhost.vendor.example\n")]
    public void LeavesAFileThatHasIt(string content)
    {
        var path = HostsFile(content);
        Run(path);
        Assert.Equal(content, File.ReadAllText(path));
    }

    [Fact]
    public void CommentedLineDoesNotCount()
    {
        var path = HostsFile("#127.0.0.1 localhost.vendor.example");
        Run(path);
        Assert.EndsWith("\n" + Entry, File.ReadAllText(path));
    }

    [Fact]
    public void NoArgumentDoesNothingAndAnUnreadablePathPrintsTheMessage()
    {
        Assert.Equal("", Run());
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "hosts");
        Assert.Contains("Could not find", Run(missing));
    }
}
