/*
 * Declares five save-sync actions and a separate two-valued sync choice enum.
 */
using Microsoft.Win32;

namespace evraDex.Core
{
    public enum SaveSyncAction
    {
        None,
        Import,
        Export,
        Deferred,
        Conflict
    }

    public enum SaveSyncChoice
    {
        Local,
        Ubisoft
    }
}
