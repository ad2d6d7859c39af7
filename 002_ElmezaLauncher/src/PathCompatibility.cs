/*
 * .NET Framework 4.8 has no Path.IsPathFullyQualified; this gives it the same answer: a drive
 * letter with a separator or a UNC path on Windows, and a leading slash elsewhere.
 */
namespace Elmeza.Launcher;

internal static class PathCompatibility
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/'
                ? path.StartsWith('/')
                : (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/') ||
                  (path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/');
    }
}
