/*
 * End-to-end tests that start the built program through dotnet, with one long-running receiver in
 * its own empty folder and short sender runs from a second folder. Each test instance gets a fresh
 * temporary root holding rx and tx, made in the constructor and removed in Dispose after the
 * receiver's process tree is killed. StartReceiver must run before Server or Connect are used,
 * because it picks and stores the port. The receiver's output is collected in the background into
 * a locked log, and Eventually polls that log or the rx folder until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Runs the built program as a user does: a receiver process in an empty folder and a sender
// process, both on 127.0.0.1 only.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// The program is expected next to the test assembly and is run with the dotnet host.
    /// </summary>
    static readonly string ProgramDll = Path.Combine(AppContext.BaseDirectory, "Program.dll");

    /// <summary>
    /// A new GUID per test instance keeps tests from sharing folders.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "bfrtest-" + Guid.NewGuid().ToString("n"));
    readonly string rx;
    readonly string tx;
    /// <summary>
    /// Written from the output event thread and read from the test thread, so every access locks
    /// it.
    /// </summary>
    readonly StringBuilder receiverLog = new StringBuilder();
    Process receiver;
    /// <summary>
    /// Stays zero until StartReceiver sets it.
    /// </summary>
    int port;

    public ProgramTests()
    {
        rx = Directory.CreateDirectory(Path.Combine(root, "rx")).FullName;
        tx = Directory.CreateDirectory(Path.Combine(root, "tx")).FullName;
    }

    public void Dispose()
    {
        if (receiver != null)
        {
            // Killing the whole tree stops the host and its children before the folder under them
            // is deleted.
            receiver.Kill(true);
            receiver.WaitForExit();
        }
        Directory.Delete(root, true);
    }

    static Process Start(string folder, params string[] args)
    {
        // Standard input and output are redirected so tests can type answers and read prompts, and
        // redirection requires UseShellExecute to be false.
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument whole, so paths with spaces such as "Café Report.TXT"
        // stay one argument.
        info.ArgumentList.Add(ProgramDll);
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        return Process.Start(info);
    }

    // Runs the program to its end with the given typed lines and returns what it printed.
    string Run(string input, params string[] args)
    {
        using (Process p = Start(tx, args))
        {
            p.StandardInput.Write(input);
            // Closing input ends the typed lines, so the program cannot wait for more of them.
            p.StandardInput.Close();
            // Output is read before waiting, so a full pipe cannot stall the child while the test
            // waits.
            var output = p.StandardOutput.ReadToEndAsync();
            // After 30 seconds the process is killed and the assert fails the test instead of
            // hanging it.
            bool ended = p.WaitForExit(30000);
            if (!ended)
            {
                p.Kill(true);
            }
            Assert.True(ended, "the program did not end");
            return output.Result;
        }
    }

    void StartReceiver()
    {
        // Port 0 lets the system choose a free port, and the listener is stopped so the receiver
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        receiver = Start(rx, "receive", port.ToString());
        receiver.OutputDataReceived += (s, e) => { lock (receiverLog) receiverLog.AppendLine(e.Data); };
        receiver.BeginOutputReadLine();
        // No sender connects until the receiver has printed text containing "one of the
        // following".
        Eventually(() => Log().Contains("one of the following"));
    }

    string Log()
    {
        lock (receiverLog) return receiverLog.ToString();
    }

    static void Eventually(Func<bool> condition)
    {
        // Up to 100 checks 100 ms apart, about ten seconds; the final assert checks once more.
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    string Server => "127.0.0.1:" + port;

    [Fact]
    public void FileArrivesWithSameBytesAndSameNameIsThenRefused()
    {
        StartReceiver();
        string file = Path.Combine(tx, "a.bin");
        byte[] data = new byte[100000];
        new Random(1).NextBytes(data);
        File.WriteAllBytes(file, data);

        string output = Run("", "send", file, Server, "-");
        Assert.Contains("Uploading: " + file, output);
        Assert.DoesNotContain("Done.", output);
        Eventually(() => File.Exists(Path.Combine(rx, "a.bin")));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(rx, "a.bin")));
        Assert.Contains("Request to recieve 'a.bin' Allowed, saving...", Log());

        // Changing the source proves that a refused name leaves the received copy untouched.
        File.WriteAllText(file, "changed");
        output = Run("", "send", file, Server, "-");
        Assert.Contains("Skipping: " + file + " (file already exists)", output);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(rx, "a.bin")));
    }

    [Fact]
    public void NameWithCapitalsAndNonAsciiArrivesUnchanged()
    {
        StartReceiver();
        string file = Path.Combine(tx, "Café Report.TXT");
        File.WriteAllText(file, "report");

        Run("", "send", file, Server, "-");
        Eventually(() => File.Exists(Path.Combine(rx, "Café Report.TXT")));
        // Exactly one file must remain, so no temp file or renamed copy is left behind.
        Assert.Equal(new[] { Path.Combine(rx, "Café Report.TXT") }, Directory.GetFiles(rx));
        Assert.Equal("report", File.ReadAllText(Path.Combine(rx, "Café Report.TXT")));
    }

    [Fact]
    public void FolderSendsOnlyItsTopLevelFiles()
    {
        StartReceiver();
        File.WriteAllText(Path.Combine(tx, "one.txt"), "1");
        File.WriteAllText(Path.Combine(tx, "two.txt"), "2");
        Directory.CreateDirectory(Path.Combine(tx, "sub"));
        File.WriteAllText(Path.Combine(tx, "sub", "three.txt"), "3");

        Run("", "send", tx, Server, "-");
        Eventually(() => File.Exists(Path.Combine(rx, "one.txt")) && File.Exists(Path.Combine(rx, "two.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(rx, "two.txt")));
        Assert.False(File.Exists(Path.Combine(rx, "three.txt")));
    }

    Socket Connect()
    {
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(IPAddress.Loopback, port);
        return client;
    }

    static string Ask(Socket client, string name)
    {
        // The name ends with '#', and the reply is whatever a single Receive of up to 1024 bytes
        // returns.
        client.Send(Encoding.UTF8.GetBytes(name + "#"));
        byte[] reply = new byte[1024];
        return Encoding.UTF8.GetString(reply, 0, client.Receive(reply));
    }

    [Fact]
    public void ReceiverRefusesBadAndTakenNamesAndDropsTempFileOnTimeout()
    {
        StartReceiver();
        // An existing temp file with this suffix makes "busy.txt" count as taken.
        File.WriteAllText(Path.Combine(rx, "busy.txt.bfr_temp"), "");
        using (Socket client = Connect())
        {
            Assert.Equal("bad file name", Ask(client, ".."));
        }
        using (Socket client = Connect())
        {
            Assert.Equal("file already exists", Ask(client, "busy.txt"));
        }
        using (Socket client = Connect())
        {
            Assert.Equal("send", Ask(client, "slow.txt"));
            // Only four bytes are sent before going silent, so the receiver's read times out.
            client.Send(Encoding.UTF8.GetBytes("part"));
            Eventually(() => Log().Contains("Timeout or read error: "));
        }
        Assert.Contains("Denied, bad file name.", Log());
        // After the timeout the temp file goes, no final file appears, and the next ask finds the
        // name free again.
        Eventually(() => !File.Exists(Path.Combine(rx, "slow.txt.bfr_temp")));
        Assert.False(File.Exists(Path.Combine(rx, "slow.txt")));
        using (Socket client = Connect())
        {
            Assert.Equal("send", Ask(client, "slow.txt"));
        }
    }

    [Fact]
    public void PromptsAskAgainUntilAnswersFitAndErrorsAreReported()
    {
        StartReceiver();
        string file = Path.Combine(tx, "typed.txt");
        File.WriteAllText(file, "typed");

        // "x", the missing path and "noport" are each refused and asked again, followed by "s",
        // the real file and the server, and the empty last line answers the closing key prompt.
        string output = Run("x\ns\n" + Path.Combine(tx, "none") + "\n" + file + "\nnoport\n" + Server + "\n\n");
        // Splitting on a prompt gives one piece more than the number of times it appears.
        Assert.Equal(2, output.Split("Transfer mode (Send / Recieve): ").Length - 1);
        Assert.Equal(2, output.Split("File or directory path: ").Length - 1);
        Assert.Equal(2, output.Split("Upload server (ip:port) MUST BE RUNNING: ").Length - 1);
        Assert.Contains("Done. Press any key to exit...", output);
        Eventually(() => File.Exists(Path.Combine(rx, "typed.txt")));

        // Arguments that don't fit are asked for again at the prompts.
        output = Run("s\n" + file + "\n" + Server + "\n\n", "x", Path.Combine(tx, "none"), "noport");
        Assert.Contains("Skipping: " + file + " (file already exists)", output);

        // Run returns only after the program ends, so a non-numeric port must make the receiver
        // report an error and stop.
        Assert.Contains("An error occurred: ", Run("", "receive", "notaport"));
    }
}
