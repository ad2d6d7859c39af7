/*
 * The setup copies the running executable to the temp folder and to the install root. Under Mono,
 * Polyfill's Environment.ProcessPath names the mono binary, so inside the setup it names the
 * running Elmeza.Setup.exe instead.
 */
namespace Elmeza.Setup;

internal static class SetupEnvironment
{
    extension(Environment)
    {
        public static string? ProcessPath => Application.ExecutablePath;
    }
}
