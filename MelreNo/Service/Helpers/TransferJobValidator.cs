/*
 * Checks a JobDefinition before a transfer and throws JobConfigurationException, with a German
 * message naming the job, at the first missing setting. Both directories are required. The source
 * file name must be set, and the target name may stay empty only when the source name is a
 * wildcard pattern.
 */
using MelreNo.Core.Enums;
using MelreNo.Core.Models;

namespace MelreNo.Service.Helpers;

public static class TransferJobValidator
{
    public static void Validate(JobDefinition job)
    {
        if (string.IsNullOrWhiteSpace(job.DirectoryIn))
            throw new JobConfigurationException($"Job '{job.Name}': lokales Verzeichnis (DirectoryIn) ist leer.");

        if (string.IsNullOrWhiteSpace(job.DirectoryOut))
            throw new JobConfigurationException($"Job '{job.Name}': Remote-Verzeichnis (DirectoryOut) ist leer.");

        // Any direction other than Upload is checked as a download, with FileOut as source and
        // FileIn as target.
        if (job.TransferDirection == TransferDirection.Upload)
        {
            if (string.IsNullOrWhiteSpace(job.FileIn))
                throw new JobConfigurationException($"Job '{job.Name}' (Upload): lokale Datei (FileIn) ist leer. Dateiname oder Muster wie '*' bzw. '*.csv' eintragen.");

            // Example: FileIn "*.csv" with empty FileOut passes; FileIn "a.csv" with empty FileOut
            // throws.
            if (!WildcardHelper.IsPattern(job.FileIn) && string.IsNullOrWhiteSpace(job.FileOut))
                throw new JobConfigurationException($"Job '{job.Name}' (Upload): Remote-Dateiname (FileOut) ist leer.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(job.FileOut))
                throw new JobConfigurationException($"Job '{job.Name}' (Download): Remote-Datei (FileOut) ist leer. Dateiname oder Muster wie '*' bzw. '*.csv' eintragen.");

            if (!WildcardHelper.IsPattern(job.FileOut) && string.IsNullOrWhiteSpace(job.FileIn))
                throw new JobConfigurationException($"Job '{job.Name}' (Download): lokaler Dateiname (FileIn) ist leer.");
        }
    }
}
