/*
 * Drives AmtEventHanlder.exe, started with -runamt, over the Amt2357ClientRequest pipe. Send
 * builds the fields in order: mode, address, user, password, then the mode's own fields. The tests
 * cover PET listeners (add, query, remove), web storage files (add, query, get, remove), and the
 * replies for an unreachable AMT and for unknown modes.
 */
using System;
using System.IO;
using Xunit;

public class AmtEventHanlderTests : IDisposable
{
    private readonly PipeProgram mProgram = new PipeProgram("AmtEventHanlder.exe", "-runamt", "Amt2357ClientRequest");

    public void Dispose()
    {
        mProgram.Dispose();
    }

    private string Send(string mode, params string[] more)
    {
        string[] fields = new string[4 + more.Length];
        fields[0] = mode;
        fields[1] = "127.0.0.1";
        fields[2] = "admin";
        fields[3] = "P@ssw0rd";
        more.CopyTo(fields, 4);
        return mProgram.Send(fields);
    }

    [Fact]
    public void PetListenerIsAddedOnceQueriedAndRemoved()
    {
        Assert.Equal("0", Send("PET_QUERY", "10.1.1.1"));
        Assert.Equal("OK", Send("PET_ADD", "10.1.1.1"));
        // Adding the same listener twice still answers OK, and the query after it counts 1, not 2.
        Assert.Equal("OK", Send("PET_ADD", "10.1.1.1"));
        Assert.Equal("1", Send("PET_QUERY", "10.1.1.1"));
        Assert.Equal("0", Send("PET_QUERY", "10.1.1.2"));
        Assert.Equal("OK", Send("PET_REMOVE", "10.1.1.1"));
        Assert.Equal("0", Send("PET_QUERY", "10.1.1.1"));
    }

    [Fact]
    public void StorageFileIsAddedListedReadAndRemoved()
    {
        string file = Path.Combine(Path.GetTempPath(), "note" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        string name = Path.GetFileName(file);

        Assert.Equal("OK", Send("STORAGE_ADD", "docs", "a", file));
        // The query answers directory, subdirectory, file name and size in bytes, separated by
        // commas. The file has three bytes, so the size is 3.
        Assert.Equal("docs,a," + name + ",3", Send("STORAGE_QUERY"));
        // The file content comes back Base64-encoded. The bytes 1, 2, 3 encode to AQID.
        Assert.Equal("AQID", Send("STORAGE_GET", "docs", "a", name));
        Assert.Equal("OK", Send("STORAGE_REMOVE", "docs", "a", name));
        // Getting a file that was removed answers an empty string rather than an error text.
        Assert.Equal("", Send("STORAGE_GET", "docs", "a", name));
        Assert.NotEqual("OK", Send("STORAGE_REMOVE", "docs", "a", name));
        Assert.NotEqual("OK", Send("STORAGE_ADD", "docs", "a", file + ".missing"));
    }

    [Fact]
    public void UnreachableAmtAndUnknownModeAreAnswered()
    {
        Assert.Equal("Don't connect to Amt Server", mProgram.Send("PET_ADD", "192.0.2.1", "admin", "P@ssw0rd", "10.1.1.1"));
        Assert.Equal("0", mProgram.Send("PET_QUERY", "192.0.2.1", "admin", "P@ssw0rd", "10.1.1.1"));
        Assert.Equal("UNKNOWN", Send("PET_LIST", "10.1.1.1"));
        // A numeric mode is not taken as a mode index: it also answers UNKNOWN.
        Assert.Equal("UNKNOWN", Send("3", "10.1.1.1"));
    }
}
