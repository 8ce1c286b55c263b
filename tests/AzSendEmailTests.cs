/*
 * Each test instance picks a free loopback port and launches the EmailService program on it, with
 * an outbox in its own temporary folder. Both that service and each AzSendEmail run get the same
 * connection string through the environment, so the program under test posts to that service.
 * Message files hold a subject line, then address lines, then body lines. Results are read from
 * exit codes, standard output and the files that land in the outbox, and Dispose kills the service
 * and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Runs the program as a process against the email service stand-in on a free local port.
public class AzSendEmailTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string _outbox;
    private readonly int _port;
    private readonly Process _service;

    public AzSendEmailTests()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        _port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        _outbox = Path.Combine(_dir, "outbox");
        _service = Start("EmailService.dll", $"http://localhost:{_port}/ {_outbox}");
        // The service prints its first line only after its listener has started, so this read
        // keeps the program from running before requests can be taken.
        _service.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // The service loops forever, so it ends only when killed.
        _service.Kill();
        Directory.Delete(_dir, true);
    }

    private Process Start(string dll, string args, string path = "")
    {
        var info = new ProcessStartInfo("dotnet", $"{dll} {args}") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        info.Environment["COMMUNICATION_SERVICES_CONNECTION_STRING"] = $"endpoint=http://localhost:{_port}/;accesskey=test";
        // The given folder goes ahead of the inherited search path, so commands the program starts
        // are looked up there first; callers supply the ':' separator themselves.
        info.Environment["PATH"] = path + info.Environment["PATH"];
        return Process.Start(info);
    }

    private (int Code, string Output) Run(string args, string path = "")
    {
        Process program = Start("AzSendEmail.dll", args, path);
        // Standard output is drained before waiting, so a full pipe cannot stall the child while
        // the test waits on it.
        string output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        return (program.ExitCode, output);
    }

    private string Message(params string[] lines)
    {
        // A fresh file name per call keeps several messages in one test from overwriting each
        // other.
        string file = Path.Combine(_dir, Guid.NewGuid() + ".txt");
        File.WriteAllLines(file, lines);
        return file;
    }

    [Fact]
    public void SendsMessageIntoOutbox()
    {
        var (code, output) = Run(Message("Greetings", "a@x.org; b@y.org;", "c@z.org;", "first line", "second line"));

        Assert.Equal(0, code);
        // The text after "MessageId = " is taken as the id the service used to name its outbox
        // file.
        string sent = File.ReadAllText(Path.Combine(_outbox, output.Split("MessageId = ")[1].Trim() + ".json"));
        foreach (string part in new[] { "Greetings", "a@x.org", "\"b@y.org\"", "c@z.org", @"first line\nsecond line" })
        {
            Assert.Contains(part, sent);
        }
    }

    [Fact]
    public void AnswersMistakesWithTheirExitCodes()
    {
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        Assert.Equal(101, Run("", stubs + ":").Code);
        Assert.Equal(102, Run(Path.Combine(_dir, "none.txt")).Code);
        Assert.Equal(104, Run(Message("Subject", "a@x.org")).Code);
        var (code, output) = Run(Message("Subject", "", "c@z.org", "body"));
        Assert.Equal(2, code);
        Assert.Contains("Missing receiver!", output);
        Assert.Equal(203, Run(Message("Subject", "nobody", "", "body")).Code);
        // None of the rejected runs above, including the 2 and 203 cases, may have left a message
        // behind.
        Assert.Empty(Directory.GetFiles(_outbox));
    }
}
