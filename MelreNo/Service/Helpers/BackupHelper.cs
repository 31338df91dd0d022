/*
 * Copies a job's file into its backup folder under a name stamped with the local time to the
 * millisecond, for example report.csv as report_yyyyMMdd_HHmmss_fff.csv.
 */
using MelreNo.Core.Models;
using Serilog;

namespace MelreNo.Service.Helpers;

public static class BackupHelper
{
    /// <summary>
    /// Copies the file into job.BackupDirectory, created if missing, as name_yyyyMMdd_HHmmss_fff.ext.
    /// </summary>
    public static string CreateTimestampedBackup(string path, JobDefinition job)
    {
        Directory.CreateDirectory(job.BackupDirectory);
        var backupPath = Path.Combine(job.BackupDirectory,
            Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")
            + Path.GetExtension(path));

        // Two backups of the same name within one millisecond replace each other.
        File.Copy(path, backupPath, overwrite: true);
        Log.Information("Backup erstellt: {Source} -> {Backup}", path, backupPath);
        return backupPath;
    }
}
