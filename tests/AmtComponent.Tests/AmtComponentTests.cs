/*
 * Drives AmtComponent.exe through its Amt2357Dameon pipe by way of PipeProgram, one request per
 * call, with a command first and the AMT address second. The reply is compared as a plain string:
 * OK, EXIST_LIFE, UNEXIST or an error text. xUnit builds a new instance for each test, so each
 * test gets its own process, which Dispose kills, and its own temp folder for image files. Within
 * a test the order matters, because a start leaves a session that later queries and stops see.
 */
using System;
using System.IO;
using Xunit;

public class AmtComponentTests : IDisposable
{
    private readonly PipeProgram mProgram = new PipeProgram("AmtComponent.exe", "", "Amt2357Dameon");
    private readonly string mDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public AmtComponentTests()
    {
        Directory.CreateDirectory(mDir);
    }

    public void Dispose()
    {
        mProgram.Dispose();
    }

    private string Image(string name)
    {
        // Writes 512 bytes so that the path exists when the program checks the image files.
        string path = Path.Combine(mDir, name);
        File.WriteAllBytes(path, new byte[512]);
        return path;
    }

    private string Start(string ip, string iso, string floppy)
    {
        // Field order is start, address, user, password, "1", ISO path, floppy path.
        return mProgram.Send("start", ip, "admin", "P@ssw0rd", "1", iso, floppy);
    }

    [Fact]
    public void SessionStartsOnceIsQueriedAndStops()
    {
        string iso = Image("disk.iso"), floppy = Image("disk.img");
        Assert.Equal("OK", Start("127.0.0.1", iso, floppy));
        Assert.Equal("EXIST_LIFE", mProgram.Send("query", "127.0.0.1"));
        // A second start for an address that already has a session answers EXIST_LIFE instead of
        // OK.
        Assert.Equal("EXIST_LIFE", Start("127.0.0.1", iso, floppy));
        Assert.Equal("OK", mProgram.Send("stop", "127.0.0.1"));
        Assert.Equal("UNEXIST", mProgram.Send("query", "127.0.0.1"));
    }

    [Fact]
    public void EmptyImageFieldsUseTheDefaultImages()
    {
        Assert.Equal("OK", Start("127.0.0.1", "", ""));
        Assert.Equal("EXIST_LIFE", mProgram.Send("query", "127.0.0.1"));
    }

    [Fact]
    public void FailuresAreAnsweredAndKeepNoSession()
    {
        string missing = Path.Combine(mDir, "missing.iso");
        Assert.Equal("File does not exist =>" + missing, Start("127.0.0.1", missing, Image("disk.img")));
        Assert.Equal("amt connection create fail", Start("192.0.2.1", Image("disk.iso"), Image("disk.img")));
        Assert.Equal("UNEXIST", mProgram.Send("query", "127.0.0.1"));
        // Stopping an address that never got a session answers UNEXIST, like a query.
        Assert.Equal("UNEXIST", mProgram.Send("stop", "192.0.2.1"));
    }
}
