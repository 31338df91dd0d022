/*
 * Direction of a transfer job; SftpJobExecutor downloads for any non-Upload value.
 */
namespace MelreNo.Core.Enums;

public enum TransferDirection
{
    Upload,
    Download
}
