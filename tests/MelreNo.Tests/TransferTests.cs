/*
 * Runs the FTP and SFTP job executors end to end against test servers on the loopback address.
 * Each job gets a fresh local DirectoryIn, while DirectoryOut names the remote folder; FileIn is
 * the local name or pattern and FileOut the remote one. The tests check renaming, wildcard
 * selection, backup, deletion after transfer, refusal of a job without FileOut, and skipping of
 * remote names that would escape the local folder.
 */
using MelreNo.Core.Enums;
using MelreNo.Core.Models;
using MelreNo.Jobs;
using MelreNo.Service.Helpers;

namespace MelreNo.Tests;

public class TransferTests
{
    private static JobDefinition Job(JobType type, Servers.Server server, TransferDirection direction, string remote) => new()
    {
        Name = "transfer", Type = type, Server = "127.0.0.1", Port = server.Port, Username = Servers.User,
        Password = Servers.Password, TransferDirection = direction, DirectoryIn = TestSupport.TempDirectory(),
        DirectoryOut = remote
    };

    /// <summary>A folder on the server that the SFTP test user may write to: its absolute path.</summary>
    private static string SftpFolder()
    {
        var folder = TestSupport.TempDirectory();
        // Mode 0777 lets the SFTP server's user write here. The tests then read the same path
        // locally, so the server sees this folder as it is on disk.
        File.SetUnixFileMode(folder, (UnixFileMode)0b111_111_111);
        return folder;
    }

    [Fact]
    public async Task Ftp_upload_renames_the_file_then_backs_it_up_and_deletes_it()
    {
        Directory.CreateDirectory(Path.Combine(Servers.Ftp.Folder, "up"));
        var job = Job(JobType.FTP, Servers.Ftp, TransferDirection.Upload, "/up/");
        job.FileIn = "bericht.csv";
        job.FileOut = "umbenannt.csv";
        job.BackupEnabled = true;
        // The backup folder is not created here, so the executor has to create it itself.
        job.BackupDirectory = Path.Combine(job.DirectoryIn, "backup");
        job.DeleteAfterTransfer = true;
        File.WriteAllText(Path.Combine(job.DirectoryIn, "bericht.csv"), "a;b");

        await new FtpJobExecutor().ExecuteAsync(job, CancellationToken.None);

        Assert.Equal("a;b", File.ReadAllText(Path.Combine(Servers.Ftp.Folder, "up", "umbenannt.csv")));
        Assert.False(File.Exists(Path.Combine(job.DirectoryIn, "bericht.csv")));
        // Exactly one backup is expected, named after the local file plus an underscore suffix,
        // and holding the original content.
        var backup = Assert.Single(Directory.GetFiles(job.BackupDirectory));
        Assert.StartsWith("bericht_", Path.GetFileName(backup));
        Assert.Equal("a;b", File.ReadAllText(backup));
    }

    [Fact]
    public async Task Ftp_download_of_a_wildcard_set_deletes_the_files_on_the_server()
    {
        // The FTP path /down maps to this folder under the server's root. c.log is the file that
        // the *.txt pattern must leave behind.
        var remote = Directory.CreateDirectory(Path.Combine(Servers.Ftp.Folder, "down")).FullName;
        foreach (var name in new[] { "a.txt", "b.txt", "c.log" })
            File.WriteAllText(Path.Combine(remote, name), name);
        var job = Job(JobType.FTP, Servers.Ftp, TransferDirection.Download, "/down");
        job.FileOut = "*.txt";
        job.DeleteAfterTransfer = true;

        await new FtpJobExecutor().ExecuteAsync(job, CancellationToken.None);

        // Order sorts the names, since a directory listing comes back in no guaranteed order.
        Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(job.DirectoryIn).Select(Path.GetFileName).Order());
        Assert.Equal("c.log", Path.GetFileName(Assert.Single(Directory.GetFiles(remote))));
    }

    [Fact]
    public async Task Transfer_with_an_empty_FileOut_is_refused_before_any_connection()
    {
        // Job never sets FileOut, so the check on it must throw before the executor would use the
        // server given here.
        var job = Job(JobType.FTP, new Servers.Server(1, ""), TransferDirection.Download, "/down");

        var error = await Assert.ThrowsAsync<JobConfigurationException>(() => new FtpJobExecutor().ExecuteAsync(job, CancellationToken.None));
        Assert.Contains("FileOut", error.Message);
    }

    [Fact]
    public async Task Sftp_upload_of_a_wildcard_set()
    {
        var remote = SftpFolder();
        var job = Job(JobType.SFTP, Servers.Sftp, TransferDirection.Upload, remote);
        job.FileIn = "*.csv";
        foreach (var name in new[] { "x1.csv", "x2.csv", "y.txt" })
            File.WriteAllText(Path.Combine(job.DirectoryIn, name), name);

        await new SftpJobExecutor().ExecuteAsync(job, CancellationToken.None);

        // y.txt does not match *.csv, so it stays local only.
        Assert.Equal(new[] { "x1.csv", "x2.csv" }, Directory.GetFiles(remote).Select(Path.GetFileName).Order());
        Assert.Equal("x2.csv", File.ReadAllText(Path.Combine(remote, "x2.csv")));
    }

    [Fact]
    public async Task Sftp_download_of_one_file_under_the_local_name()
    {
        var remote = SftpFolder();
        File.WriteAllText(Path.Combine(remote, "daten.txt"), "inhalt");
        var job = Job(JobType.SFTP, Servers.Sftp, TransferDirection.Download, remote);
        job.FileOut = "daten.txt";
        job.FileIn = "lokal.txt";

        await new SftpJobExecutor().ExecuteAsync(job, CancellationToken.None);

        Assert.Equal("inhalt", File.ReadAllText(Path.Combine(job.DirectoryIn, "lokal.txt")));
        // DeleteAfterTransfer is not set in this test, so the remote file must still exist.
        Assert.True(File.Exists(Path.Combine(remote, "daten.txt")));
    }

    [Fact]
    public async Task Sftp_download_skips_a_remote_name_that_would_leave_the_local_folder()
    {
        var remote = SftpFolder();
        File.WriteAllText(Path.Combine(remote, "gut.txt"), "gut");
        // On Unix, which SetUnixFileMode requires, the backslash is an ordinary character. This
        // writes a file literally named ..\boese.txt inside remote, a name that would point to the
        // parent folder if the backslash were read as a separator.
        File.WriteAllText(Path.Combine(remote, "..\\boese.txt"), "böse");
        var job = Job(JobType.SFTP, Servers.Sftp, TransferDirection.Download, remote);
        job.FileOut = "*.txt";
        job.DeleteAfterTransfer = true;

        await new SftpJobExecutor().ExecuteAsync(job, CancellationToken.None);

        Assert.Equal("gut.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(job.DirectoryIn))));
        // The skipped file is neither downloaded nor deleted on the server, even with
        // DeleteAfterTransfer on.
        Assert.Equal("..\\boese.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(remote))));
        // The guard itself must also refuse a bare parent reference and an absolute path.
        Assert.False(LocalPathGuard.TryGetLocalPath(job.DirectoryIn, "..", out _, out _));
        Assert.False(LocalPathGuard.TryGetLocalPath(job.DirectoryIn, "/etc/passwd", out _, out _));
    }
}
