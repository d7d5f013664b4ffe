/*
 * Declares four host-check outcomes: no host, invalid, reachable and unreachable.
 */
namespace evraDex.Core
{
    public enum HostCheckStatus
    {
        NoHost,
        Invalid,
        Reachable,
        Unreachable
    }
}
