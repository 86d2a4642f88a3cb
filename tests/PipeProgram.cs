using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

/// <summary>
/// Starts a pipe service program under Mono, as a user does, and sends it one request per connection.
/// </summary>
public class PipeProgram : IDisposable
{
    private readonly Process mProcess;
    private readonly string mPipeName;

    public PipeProgram(string exe, string arguments, string pipeName)
    {
        mPipeName = pipeName;
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments) { UseShellExecute = false };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        mProcess = Process.Start(info);
    }

    public string Send(params string[] fields)
    {
        // A connection that reaches the listener a server is closing is reset before it is read: try again.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return SendOnce(fields);
            }
            catch (IOException) when (attempt < 5)
            {
                System.Threading.Thread.Sleep(200);
            }
        }
    }

    private string SendOnce(string[] fields)
    {
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", mPipeName, PipeDirection.InOut))
        {
            client.Connect(20000);
            byte[] request = Encoding.UTF8.GetBytes(string.Join("\n", fields));
            client.Write(request, 0, request.Length);
            client.Flush();
            MemoryStream answer = new MemoryStream();
            client.CopyTo(answer);
            return Encoding.UTF8.GetString(answer.ToArray());
        }
    }

    public void Dispose()
    {
        mProcess.Kill();
        mProcess.WaitForExit();
    }
}
