/*
 * Kinds of job; JobRunner's factory picks the executor by this value.
 */
namespace MelreNo.Core.Enums;

public enum JobType
{
    FTP,
    SFTP,
    TSQL,
    REST,
    Executable,
    Backup,
    Email
}
