/*
 * Runs Generator.exe under Mono with an input and an output file, the way a user does. It then
 * checks that the output holds the lowercase hex SHA-1 of the input. For input longer than
 * 0x200000 bytes (2 MiB), only the first 0x200000 bytes are hashed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class GeneratorTests
{
    // Runs Generator.exe under Mono the way a user starts it: Generator IN OUT.
    private static string RunGenerator(byte[] content)
    {
        string input = Path.GetTempFileName();
        string output = Path.GetTempFileName();
        File.WriteAllBytes(input, content);
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Generator.exe");
        // Paths are quoted so that temp paths with spaces stay one argument each. A nonzero exit
        // code fails the test before the output is read.
        Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + input + "\" \"" + output + "\"") { UseShellExecute = false });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return File.ReadAllText(output);
    }

    private static string Sha1Hex(byte[] data, int count)
    {
        // BitConverter gives "A9-99-3E-..."; removing the dashes and lowercasing gives the form
        // Generator writes.
        return BitConverter.ToString(SHA1.Create().ComputeHash(data, 0, count)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void LargeFileHashesOnlyItsFirstTwoMebibytes()
    {
        // 0x200000 + 1000 = 2,098,152 bytes. Seed 7 makes the data the same on every run, and the
        // second assert shows that the last 1000 bytes are left out.
        byte[] data = new byte[0x200000 + 1000];
        new Random(7).NextBytes(data);
        string hash = RunGenerator(data);
        Assert.Equal(Sha1Hex(data, 0x200000), hash);
        Assert.NotEqual(Sha1Hex(data, data.Length), hash);
    }

    [Fact]
    public void SmallFileIsHashedWhole()
    {
        byte[] data = System.Text.Encoding.ASCII.GetBytes("abc");
        // This is the well-known SHA-1 of "abc", so a file shorter than the limit is hashed whole.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", RunGenerator(data));
    }
}
