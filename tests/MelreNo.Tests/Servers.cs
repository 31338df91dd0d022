using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MelreNo.Tests;

/// <summary>
/// The real servers the tests talk to, on loopback and free ports, each started on first use and
/// stopped when the test run ends. .ci/run installs them from Debian's packages and creates the
/// SFTP test user.
/// </summary>
public static class Servers
{
    public const string User = "melrenotest";
    public const string Password = "MelreNo-Test1";
    public const string GraphTenant = "tenant-1";
    public const string GraphClientId = "6f1c3a52-7a0e-4c1e-9d43-2b1f0c9e8a11";
    public const string GraphSecret = "geheim";

    /// <summary>
    /// Every started server process, killed at process exit; the lock covers starts running at the
    /// same time as the exit handler.
    /// </summary>
    private static readonly List<Process> Started = new();

    public record Server(int Port, string Folder);

    /// <summary>
    /// Lazy starts a server only when a test first uses it, and only once even when test classes
    /// run in parallel.
    /// </summary>
    private static readonly Lazy<Server> FtpServer = new(() =>
        Start((folder, port) => $"/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p {port} -w -d {folder} -u {User} -P {Password}"));

    private static readonly Lazy<Server> SmtpServer = new(() =>
        Start((folder, port) => $"/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {folder}/maildir"));

    private static readonly Lazy<Server> GraphServer = new(() =>
        Start((folder, port) => $"/usr/bin/python3 {StubPath()} {port} {GraphTenant} {GraphClientId} {GraphSecret} {folder}"));

    private static readonly Lazy<Server> SftpServer = new(() => Start((folder, port) =>
    {
        // Each run creates a new host key in the server's own folder.
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {folder}/host_key");
        // Password login for the test user only, without PAM; the trailing empty entry ends the
        // file with a newline.
        File.WriteAllText(Path.Combine(folder, "sshd_config"), string.Join('\n',
            $"Port {port}", "ListenAddress 127.0.0.1", $"HostKey {folder}/host_key", $"PidFile {folder}/sshd.pid",
            "PasswordAuthentication yes", "KbdInteractiveAuthentication no", "UsePAM no", $"AllowUsers {User}",
            "Subsystem sftp internal-sftp", "StrictModes no", "LogLevel ERROR", ""));
        // sshd refuses to start without its privilege separation directory.
        Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground so the started process is the server, and -e sends its
        // log to stderr, which Start captures.
        return $"/usr/sbin/sshd -D -e -f {folder}/sshd_config";
    }));

    public static Server Ftp => FtpServer.Value;
    public static Server Smtp => SmtpServer.Value;
    public static Server Graph => GraphServer.Value;
    public static Server Sftp => SftpServer.Value;

    static Servers()
    {
        // Kill(true) ends the whole process tree; errors are ignored because a server may already
        // have exited.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            lock (Started)
                foreach (var process in Started)
                    try { process.Kill(true); } catch { }
        };
    }

    private static string StubPath()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output until a directory holds the stubs folder.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent!;
        return Path.Combine(directory.FullName, "stubs", "graph", "graph_stand_in.py");
    }

    private static void Run(string file, string arguments) =>
        Process.Start(file, arguments).WaitForExit();

    /// <summary>Starts a server on a free port and waits until it listens.</summary>
    private static Server Start(Func<string, int, string> commandLine)
    {
        var folder = TestSupport.TempDirectory();
        // Port 0 lets the system pick a free port; the listener is stopped again so the server can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var command = commandLine(folder, port);
        // The first space separates the program from its arguments.
        var parts = command.Split(' ', 2);
        var errors = new System.Text.StringBuilder();
        var process = Process.Start(new ProcessStartInfo(parts[0], parts[1]) { RedirectStandardError = true })!;
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        lock (Started) Started.Add(process);

        // Up to 100 attempts, 100 ms apart, give a server about 10 seconds to listen.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return new Server(port, folder);
            }
            catch (SocketException)
            {
                // Once the process has ended no retry can succeed, so its stderr goes into the
                // exception.
                if (process.HasExited)
                    throw new InvalidOperationException($"{command} ended: {errors}");
                Thread.Sleep(100);
            }
        }

        throw new TimeoutException(command + " does not listen");
    }
}
