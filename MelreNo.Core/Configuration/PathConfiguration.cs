namespace MelreNo.Core.Configuration;

/// <summary>
/// Where MelreNo keeps its data. The environment variable MELRENO_BASEDIR, when set, replaces the
/// default base directory (CommonApplicationData\MelreNo).
/// </summary>
public class PathConfiguration
{
    public string BaseDirectory { get; init; } = "";
    public string LogDirectory { get; init; } = "";
    public string DatabasePath { get; init; } = "";
    /// <summary>Empty: LicenseManager then uses the application folder.</summary>
    public string LicenseDirectory { get; init; } = "";

    public static PathConfiguration Create()
    {
        var baseDirectory = Environment.GetEnvironmentVariable("MELRENO_BASEDIR");
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            baseDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelreNo");
        }

        return new PathConfiguration
        {
            BaseDirectory = baseDirectory,
            LogDirectory = Path.Combine(baseDirectory, "Logs"),
            DatabasePath = Path.Combine(baseDirectory, "Data", "scheduler.db")
        };
    }
}
