using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Intel.WebStorage;
using Xunit;

public class WebStorageTests : IDisposable
{
    private readonly WebStorageServer.Program mServer = new WebStorageServer.Program();
    private readonly WebStorageConnection mConnection = new WebStorageConnection("127.0.0.1", "admin", "P@ssw0rd", false);
    private readonly string mDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public WebStorageTests()
    {
        mServer.Start("http://127.0.0.1:16992/");
        Directory.CreateDirectory(mDir);
    }

    public void Dispose()
    {
        mServer.Stop();
    }

    private string MakeFile(string name, byte[] content)
    {
        string path = Path.Combine(mDir, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void PutGetAndDeleteAFileSpanningSeveralChunks()
    {
        // The byte cast keeps i modulo 256, so the content cycles through 0 to 255, for example i
        // = 300 gives 44.
        byte[] content = Enumerable.Range(0, 15000).Select(i => (byte)i).ToArray();
        mConnection.Put(MakeFile("page.htm", content), "dir1", "sub1", "Page");
        Assert.Equal(content, mConnection.Get("dir1", "sub1", "page.htm"));
        // The directory listing of dir1/sub1 must name the file.
        Assert.Contains("page.htm", mConnection.GetContent("dir1", "sub1"));

        mConnection.Delete("dir1", "sub1", "page.htm");
        // After Delete, Get of the same file raises WebStorageConnectionException.
        Assert.Throws<WebStorageConnectionException>(() => mConnection.Get("dir1", "sub1", "page.htm"));
    }

    [Fact]
    public void ArgumentsAreCheckedBeforeAnyRequest()
    {
        string good = MakeFile("ok.htm", new byte[] { 1 });
        // Put with only a file path stores into the main directory. Each assert triggers a
        // different check: name length, characters, empty content, extension.
        Assert.Contains("11 characters", Assert.Throws<WebStorageException>(() => mConnection.Put(MakeFile("longername1.htm", new byte[] { 1 }))).Message);
        Assert.Contains("letters and numbers", Assert.Throws<WebStorageException>(() => mConnection.Put(MakeFile("a_b.htm", new byte[] { 1 }))).Message);
        Assert.Contains("empty", Assert.Throws<WebStorageException>(() => mConnection.Put(MakeFile("empty.htm", new byte[0]))).Message);
        Assert.Contains("extension", Assert.Throws<WebStorageException>(() => mConnection.Put(MakeFile("a.exe", new byte[] { 1 }))).Message);
        // "Intel" is rejected as a reserved directory name even though the file itself passes
        // every check.
        Assert.Contains("reserved", Assert.Throws<WebStorageException>(() => mConnection.Put(good, "Intel", "sub", "x")).Message);
        Assert.Contains("letters and numbers", Assert.Throws<WebStorageException>(() => mConnection.Put(good, "my-dir", "sub", "x")).Message);
        // "directory12" has 11 characters and passes, while "subdirectory" has 12 and fails the
        // limit of 11.
        Assert.Contains("up to 11", Assert.Throws<WebStorageException>(() => mConnection.Put(good, "directory12", "subdirectory", "x")).Message);
        // A null directory with a subdirectory given is rejected, whereas null for both names is
        // accepted, as in the next test.
        Assert.Throws<WebStorageException>(() => mConnection.GetContent(null, "sub"));
    }

    [Fact]
    public void AFileInTheMainDirectoryIsReadWithNoDirectoryNames()
    {
        mConnection.Put(MakeFile("main.htm", new byte[] { 1, 2, 3 }));
        Assert.Equal(new byte[] { 1, 2, 3 }, mConnection.Get(null, null, "main.htm"));
    }

    [Fact]
    public void MetadataValuesAreEscapedAndAnEmptyCertificateNameDropsTheCertificate()
    {
        Headers headers = new Headers { ContentType = "text/html", Link = "Q&A <1>" };
        // Parsing the header text back gives the raw value, so & and < were escaped when it was
        // written.
        Assert.Equal("Q&A <1>", XElement.Parse(headers.ToString()).Element("link").Value);

        mConnection.Options.ClientCertificate = new X509Certificate2();
        mConnection.Options.ClientCertificateCommonName = "";
        // Setting the common name to empty clears ClientCertificate to null, even though a
        // certificate was set just before.
        Assert.Null(mConnection.Options.ClientCertificate);
    }
}
