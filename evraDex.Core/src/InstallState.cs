/*
 * Declares five install states ranging from no game to installed.
 */
namespace evraDex.Core
{
    public enum InstallState
    {
        NoGame,
        NotInstalled,
        UbisoftLoaderMissing,
        UpdateAvailable,
        Installed,
    }
}
