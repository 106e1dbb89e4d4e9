/*
 * Works out once, at type initialization, whether the file system is case sensitive by probing the
 * temp directory in upper and lower case. From that result it derives a matching comparer, a
 * comparison mode and a path normalization. It also copies a directory tree recursively.
 */
namespace eController.Util;

internal static class FileSystemUtil
{
    public static bool IsCaseSensitiveFileSystem { get; } = DetectCaseSensitiveFileSystem();

    public static StringComparer StringComparer { get; } = (IsCaseSensitiveFileSystem ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    public static StringComparison StringComparison { get; } = (IsCaseSensitiveFileSystem ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    private static bool DetectCaseSensitiveFileSystem()
    {
        var tempPath = Path.GetTempPath();

        // Case-insensitive only when both casings resolve to an existing directory; on Linux
        // "/tmp/" becomes "/TMP/", which does not exist, so the file system counts as case
        // sensitive.
        return !(Directory.Exists(tempPath.ToUpperInvariant())
            && Directory.Exists(tempPath.ToLowerInvariant()));
    }

    public static string GetNormalizedPath(string path)
    {
        var fullPath = Path.GetFullPath(path);

        // Lowercasing on case-insensitive systems lets two spellings of one path compare equal as
        // plain strings.
        return IsCaseSensitiveFileSystem
            ? fullPath
            : fullPath.ToLowerInvariant();
    }

    public static void CopyRecursive(DirectoryInfo source, DirectoryInfo target, bool overwrite = false)
    {
        // The check uses the detected comparison, so "C:\Data" and "c:\data" count as one
        // directory on a case-insensitive system.
        if (string.Equals(source.FullName, target.FullName, StringComparison))
        {
            return;
        }

        target.Create();

        CopyRecursiveParent(source, target, overwrite);
    }

    internal static void CopyRecursiveParent(DirectoryInfo source, DirectoryInfo target, bool overwrite)
    {
        // Copy each subdirectory using recursion.
        foreach (var diSourceSubDir in source.GetDirectories())
        {
            var nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
            CopyRecursiveParent(diSourceSubDir, nextTargetSubDir, overwrite);
        }

        // Copy all the files.
        foreach (var fi in source.GetFiles())
        {
            // With overwrite false, an existing target file makes CopyTo throw.
            fi.CopyTo(Path.Combine(target.FullName, fi.Name), overwrite);
        }
    }
}
