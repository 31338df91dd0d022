/*
 * Moves files over SFTP for one job, as an upload or a download, on a single connection.
 * ExecuteAsync validates the job, unprotects the password, connects and branches on
 * TransferDirection. DirectoryIn and FileIn always name the local side, and DirectoryOut and
 * FileOut the remote side. A wildcard in the source name (FileIn for an upload, FileOut for a
 * download) turns the run into a multi-file transfer in which each file keeps its own name. Each
 * file gets its after-steps right after its transfer, so a failure partway through leaves the
 * earlier files transferred, backed up and possibly deleted.
 */
using MelreNo.Core.Enums;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Core.Utils;
using MelreNo.Service.Helpers;
using Renci.SshNet;
using Serilog;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelreNo.Jobs
{
    /// <summary>
    /// The SFTP counterpart of FtpJobExecutor, with the same rules: one connection per run, a
    /// wildcard in FileIn (upload) or FileOut (download) transfers every matching file, and backup
    /// and delete follow each file. Port 0 means 22.
    /// </summary>
    public class SftpJobExecutor : IJobExecutor
    {
        public async Task ExecuteAsync(
                    JobDefinition job,
                    CancellationToken cancellationToken)
        {
            // Validation runs before the password is unprotected or any connection is opened.
            TransferJobValidator.Validate(job);
            string password = CryptoHelper.UnprotectString(job.Password);
            // Any port of zero or below falls back to 22; for example, 2222 is kept and -1 becomes
            // 22.
            int port = job.Port <= 0 ? 22 : job.Port;

            using var client = new SftpClient(job.Server, port, job.Username, password);

            Log.Debug("SFTP verbinde: {Server}:{Port} als {Username}",
                job.Server, port, job.Username);

            // The connect is outside the try, so a failed connect skips Disconnect; the using
            // declaration still disposes the client.
            await client.ConnectAsync(cancellationToken);

            Log.Information("SFTP verbunden: {Server}", job.Server);

            try
            {
                if (job.TransferDirection == TransferDirection.Upload)
                {
                    await UploadAsync(client, job, cancellationToken);
                }
                else
                {
                    await DownloadAsync(client, job, cancellationToken);
                }
            }
            finally
            {
                client.Disconnect();
            }
        }

        private static async Task UploadAsync(
            SftpClient client,
            JobDefinition job,
            CancellationToken cancellationToken)
        {
            // The wildcard test is on FileIn, the local source; in pattern mode FileOut is ignored
            // and each remote file takes its local name.
            if (WildcardHelper.IsPattern(job.FileIn))
            {
                string[] files = Directory.GetFiles(job.DirectoryIn, job.FileIn);

                // Finding no match only logs a warning; the run returns normally and is recorded
                // as successful.
                if (files.Length == 0)
                {
                    Log.Warning(
                        "SFTP MPUT: keine Dateien gefunden für Muster {Pattern} in {Directory}",
                        job.FileIn, job.DirectoryIn);
                    return;
                }

                Log.Debug("SFTP MPUT: {Count} Datei(en) gefunden für Muster {Pattern}",
                    files.Length, job.FileIn);

                foreach (string localPath in files)
                {
                    // Checked between files, so cancellation stops before the next file, and the
                    // files already uploaded keep their after-steps.
                    cancellationToken.ThrowIfCancellationRequested();
                    // TrimEnd avoids a doubled slash: DirectoryOut "/in/" and a.csv give
                    // "/in/a.csv".
                    string remotePath = job.DirectoryOut.TrimEnd('/') + "/" + Path.GetFileName(localPath);
                    await UploadFileAsync(client, localPath, remotePath, job, cancellationToken);
                }

                return;
            }

            await UploadFileAsync(client,
                Path.Combine(job.DirectoryIn, job.FileIn),
                job.DirectoryOut.TrimEnd('/') + "/" + job.FileOut,
                job, cancellationToken);
        }

        private static async Task UploadFileAsync(SftpClient client,
            string localPath, string remotePath, JobDefinition job,
            CancellationToken cancellationToken)
        {
            Log.Debug("SFTP lade {Local} -> {Remote}", localPath, remotePath);

            // The stream is closed before the after-steps, so the local file can then be backed up
            // or deleted.
            await using (var input = File.OpenRead(localPath))
            {
                await client.UploadFileAsync(input, remotePath, cancellationToken);
            }

            Log.Information("SFTP Upload fertig: {Remote}", remotePath);

            // The local after-steps are FTP's: backup first, then delete.
            FtpJobExecutor.AfterUpload(localPath, job, cancellationToken);
        }

        private static async Task DownloadAsync(
            SftpClient client,
            JobDefinition job,
            CancellationToken cancellationToken)
        {
            // The local target folder is created even when no remote file matches.
            Directory.CreateDirectory(job.DirectoryIn);

            if (WildcardHelper.IsPattern(job.FileOut))
            {
                var matches = new List<string>();
                // The listing is complete before any download or remote delete begins.
                await foreach (var item in client.ListDirectoryAsync(job.DirectoryOut, cancellationToken))
                {
                    // Only regular files count, so subdirectories and links with matching names
                    // are skipped.
                    if (item.IsRegularFile && WildcardHelper.IsMatch(item.Name, job.FileOut))
                        matches.Add(item.Name);
                }

                if (matches.Count == 0)
                {
                    Log.Warning("SFTP MGET: keine Dateien gefunden für Muster {Pattern} in {Directory}",
                        job.FileOut, job.DirectoryOut);
                    return;
                }

                Log.Debug("SFTP MGET: {Count} Datei(en) gefunden für Muster {Pattern}",
                    matches.Count, job.FileOut);

                foreach (var name in matches)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string remotePath = job.DirectoryOut.TrimEnd('/') + "/" + name;

                    // Remote names come from the server, so each one must resolve inside
                    // DirectoryIn; a name containing a separator, such as "..\x", is refused.
                    if (!LocalPathGuard.TryGetLocalPath(
                            job.DirectoryIn, name, out string localPath, out string guardError))
                    {
                        Log.Error("SFTP MGET: {Remote} übersprungen - {Reason}. Die Datei wird "
                                  + "weder heruntergeladen noch auf dem Server gelöscht.",
                            remotePath, guardError);
                        // A refused file is skipped without failing the run.
                        continue;
                    }

                    await DownloadFileAsync(client, localPath, remotePath, job, cancellationToken);
                }

                return;
            }

            // The single-file download takes its local name from the job's FileIn, so it does not
            // go through LocalPathGuard.
            await DownloadFileAsync(client,
                Path.Combine(job.DirectoryIn, job.FileIn),
                job.DirectoryOut.TrimEnd('/') + "/" + job.FileOut,
                job, cancellationToken);
        }

        private static async Task DownloadFileAsync(SftpClient client,
            string localPath, string remotePath, JobDefinition job,
            CancellationToken cancellationToken)
        {
            Log.Debug("SFTP lade {Remote} -> {Local}", remotePath, localPath);

            // File.Create replaces any existing local file of the same name.
            await using (var output = File.Create(localPath))
            {
                await client.DownloadFileAsync(remotePath, output, cancellationToken);
            }

            Log.Information("SFTP Download fertig: {Local}", localPath);

            // Delete on the server first, then backup, as for FTP.
            if (job.DeleteAfterTransfer)
            {
                // A cancellation noticed here leaves the file downloaded but still on the server.
                cancellationToken.ThrowIfCancellationRequested();
                await client.DeleteFileAsync(remotePath, cancellationToken);
                Log.Information("Remote-Datei gelöscht: {Remote}", remotePath);
            }

            if (job.BackupEnabled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BackupHelper.CreateTimestampedBackup(localPath, job);
            }
        }
    }
}
