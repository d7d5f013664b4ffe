/*
 * Declares two uninstall outcomes: restored, or still needing verification.
 */
namespace evraDex.Core
{
    public enum UninstallResult
    {
        Restored,
        NeedsVerify
    }
}
