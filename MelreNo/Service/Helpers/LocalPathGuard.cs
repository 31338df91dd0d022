/*
 * Checks a file name from a server in two steps. A name check first rejects empty, dot,
 * separator-containing and rooted names. Then the resolved full path must start with the folder's
 * full path plus a separator.
 */
namespace MelreNo.Service.Helpers;

/// <summary>
/// Keeps a file name that comes from a server from pointing outside the local folder.
/// </summary>
public static class LocalPathGuard
{
    public static bool TryGetLocalPath(string directory, string name, out string path, out string error)
    {
        path = string.Empty;

        if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ||
            name.IndexOfAny(['/', '\\']) >= 0 || Path.IsPathRooted(name))
        {
            error = $"ungültiger Dateiname '{name}'";
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var candidate = Path.GetFullPath(Path.Combine(root, name));
        // The trailing separator stops a sibling such as "data2" from passing for the folder
        // "data"; the comparison ignores case.
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            error = $"'{name}' liegt außerhalb von '{root}'";
            return false;
        }

        path = candidate;
        error = string.Empty;
        return true;
    }
}
