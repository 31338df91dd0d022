/*
 * Moves files between a local folder and an FTP server for one job, in either direction, as a
 * single file or a wildcard batch. ExecuteAsync validates the job, opens one AsyncFtpClient for
 * the whole run and passes it to UploadAsync or DownloadAsync. These build the paths and pass each
 * finished file to AfterUpload or AfterDownloadAsync for backup and deletion. DirectoryIn is
 * always the local folder and DirectoryOut the remote one, whatever the direction.
 */
using FluentFTP;
using MelreNo.Core.Enums;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Core.Utils;
using MelreNo.Service.Helpers;
using Serilog;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelreNo.Jobs
{
    public class FtpJobExecutor : IJobExecutor
    {
        public async Task ExecuteAsync(
                    JobDefinition job,
                    CancellationToken cancellationToken)
        {
            TransferJobValidator.Validate(job);
            // Only the result of CryptoHelper.UnprotectString reaches the client, never
            // job.Password itself.
            string password = CryptoHelper.UnprotectString(job.Password);

            // The client is created before the try so that finally disposes it even when Connect
            // or a transfer throws; the exception still reaches the caller.
            var client = new AsyncFtpClient(job.Server, job.Username,
                password, job.Port);

            try
            {
                // Set before Connect, so the connection attempt is logged as well.
                client.Logger = new FluentFtpSerilogLogger();

                Log.Debug("FTP verbinde: {Server}:{Port} als {Username}",
                    job.Server, job.Port, job.Username);

                await client.Connect(cancellationToken);

                Log.Information("FTP verbunden: {Server}", job.Server);

                // Any direction other than Upload is treated as a download.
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
                client.Dispose();
            }
        }

        private static async Task UploadAsync(
            AsyncFtpClient client,
            JobDefinition job,
            CancellationToken cancellationToken)
        {
            // In pattern mode FileIn is a search pattern for Directory.GetFiles, so only the top
            // level of DirectoryIn is searched, each file keeps its own name on the server, and
            // FileOut is not used.
            if (WildcardHelper.IsPattern(job.FileIn))
            {
                string[] files = Directory.GetFiles(
                    job.DirectoryIn, job.FileIn);

                // No match is not an error: a warning is logged and the job ends normally.
                if (files.Length == 0)
                {
                    Log.Warning(
                        "MPUT: keine Dateien gefunden für Muster {Pattern} in {Directory}",
                        job.FileIn, job.DirectoryIn);
                    return;
                }

                Log.Debug("MPUT: {Count} Datei(en) gefunden für Muster {Pattern}",
                    files.Length, job.FileIn);

                foreach (string localPath in files)
                {
                    // Checked between files, so a cancel stops the batch while files already sent,
                    // backed up or deleted stay that way.
                    cancellationToken.ThrowIfCancellationRequested();

                    // TrimEnd leaves exactly one slash at the join: DirectoryOut "/in/" with a.txt
                    // gives "/in/a.txt", and "/" gives "/a.txt".
                    string remotePath = job.DirectoryOut.TrimEnd('/') + "/"
                                        + Path.GetFileName(localPath);

                    Log.Debug("MPUT: lade {Local} -> {Remote}",
                        localPath, remotePath);

                    // A remote file of the same name is overwritten, and the upload is not
                    // verified.
                    await client.UploadFile(localPath, remotePath,
                        FtpRemoteExists.Overwrite, false,
                        FtpVerify.None, progress: null,
                        token: cancellationToken);

                    Log.Information("FTP Upload fertig: {Remote}", remotePath);

                    AfterUpload(localPath, job, cancellationToken);
                }

                return;
            }

            var local = Path.Combine(job.DirectoryIn, job.FileIn);
            var remote = job.DirectoryOut.TrimEnd('/') + "/" + job.FileOut;

            Log.Debug("Lade {Local} -> {Remote}", local, remote);

            await client.UploadFile(local, remote,
                FtpRemoteExists.Overwrite, false,
                FtpVerify.None, progress: null,
                token: cancellationToken);

            Log.Information("FTP Upload fertig: {Remote}", remote);

            AfterUpload(local, job, cancellationToken);
        }

        private static async Task DownloadAsync(
            AsyncFtpClient client,
            JobDefinition job,
            CancellationToken cancellationToken)
        {
            // A missing local folder is created, so it cannot fail the download; an existing one
            // is left as is.
            Directory.CreateDirectory(job.DirectoryIn);

            if (WildcardHelper.IsPattern(job.FileOut))
            {
                // DirectoryOut is listed once, and only plain files matching FileOut are kept, so
                // folders and links are skipped; each download keeps the server's file name and
                // FileIn is not used.
                var listing = await client.GetListing(job.DirectoryOut, cancellationToken);

                var matches = listing
                    .Where(item => item.Type == FtpObjectType.File
                                   && WildcardHelper.IsMatch(item.Name, job.FileOut))
                    .ToList();

                if (matches.Count == 0)
                {
                    Log.Warning("MGET: keine Dateien gefunden für Muster {Pattern} in {Directory}",
                        job.FileOut, job.DirectoryOut);
                    return;
                }

                Log.Debug("MGET: {Count} Datei(en) gefunden für Muster {Pattern}",
                    matches.Count, job.FileOut);

                foreach (var item in matches)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string remotePath = job.DirectoryOut.TrimEnd('/') + "/" + item.Name;
                    string localPath;

                    // Selbstschutz: ein manipulierter Dateiname kann nicht mehr aus
                    // job.DirectoryIn heraus zeigen - also auch nicht
                    // deleteAfterTransfer eine fremde Datei löschen.
                    if (!LocalPathGuard.TryGetLocalPath(
                            job.DirectoryIn, item.Name, out localPath, out string guardError))
                    {
                        Log.Error("MGET: {Remote} übersprungen - {Reason}. Die Datei wird "
                                  + "weder heruntergeladen noch auf dem Server gelöscht.",
                            remotePath, guardError);
                        // Only this file is skipped; the rest of the batch continues and the job
                        // does not fail for it.
                        continue;
                    }

                    Log.Debug("MGET: lade {Remote} -> {Local}", remotePath, localPath);

                    await client.DownloadFile(localPath, remotePath,
                        FtpLocalExists.Overwrite, FtpVerify.None,
                        progress: null, token: cancellationToken);

                    Log.Information("FTP Download fertig: {Local}", localPath);

                    await AfterDownloadAsync(client, localPath, remotePath,
                        job, cancellationToken);
                }

                return;
            }

            // In single-file mode the local copy is named by FileIn, so a file can be renamed on
            // the way in.
            var local = Path.Combine(job.DirectoryIn, job.FileIn);
            var remote = job.DirectoryOut.TrimEnd('/') + "/" + job.FileOut;

            Log.Debug("Lade {Remote} -> {Local}", remote, local);

            await client.DownloadFile(local, remote,
                FtpLocalExists.Overwrite, FtpVerify.None,
                progress: null, token: cancellationToken);

            Log.Information("FTP Download fertig: {Local}", local);

            await AfterDownloadAsync(client, local, remote,
                job, cancellationToken);
        }

        // Nach dem Hochladen: Backup erstellen und danach die lokale Datei löschen
        internal static void AfterUpload(string localPath,
            JobDefinition job, CancellationToken cancellationToken)
        {
            // Backup runs before deletion because both act on the local file; with
            // DeleteAfterTransfer alone no local copy is kept.
            if (job.BackupEnabled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BackupHelper.CreateTimestampedBackup(localPath, job);
            }

            if (job.DeleteAfterTransfer)
            {
                // A cancel that arrives after the upload but before this check keeps the local
                // file.
                cancellationToken.ThrowIfCancellationRequested();
                File.Delete(localPath);
                Log.Information("Lokale Datei gelöscht: {Local}", localPath);
            }
        }

        // Nach dem Herunterladen: Remote-Datei löschen und danach Backup erstellen
        private static async Task AfterDownloadAsync(AsyncFtpClient client,
            string localPath, string remotePath, JobDefinition job,
            CancellationToken cancellationToken)
        {
            // The order is the reverse of AfterUpload: the server copy is deleted first, then the
            // backup is made from the downloaded file, which this method never removes.
            if (job.DeleteAfterTransfer)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await client.DeleteFile(remotePath, cancellationToken);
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
