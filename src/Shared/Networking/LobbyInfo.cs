namespace Shared.Networking
{
    /// <summary>
    /// Simple base class to provide basic information on a lobby
    /// </summary>
    public abstract class LobbyInfo
    {
        /// <summary>
        /// Each platform's lobby type supplies the display name.
        /// </summary>
        public abstract string Name { get; }
    }
}
