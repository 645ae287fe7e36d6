namespace Shared.Networking
{
    /// <summary>
    /// Simple class to represent a game invite detected by the platform
    /// </summary>
    public class GameInvite
    {
        /// <summary>
        /// Stays null here; only derived types set it.
        /// </summary>
        protected LobbyInfo lobby;
        public LobbyInfo Lobby { get { return lobby; } }
    }
}
