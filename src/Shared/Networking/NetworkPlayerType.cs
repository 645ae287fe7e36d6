/*
 * Whether a networked player is local or remote, with -1 for unknown.
 */
namespace Shared.Networking
{
    public enum NetworkPlayerType
    {
        Unknown = -1,
        Local,
        Remote,
        Count
    };
}
