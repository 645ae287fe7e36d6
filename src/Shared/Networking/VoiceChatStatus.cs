/*
 * Voice chat state: silent, talking or muted, plus Count.
 */
namespace Shared.Networking
{
    public enum VoiceChatStatus
    {
        Silent,
        Talking,
        Muted,
        Count
    }
}
