/*
 * Describes a player in a lobby: display name, whether they are local or remote, their input type
 * and whether a P2P link to them is open, with key-value player data left to subclasses. SetInfo
 * derives the local or remote type from the input type. Byte arrays are stored as one int entry
 * per element under indexed keys, and bools as 0 or 1, both built on the abstract int accessors.
 */
using Shared.Inputs;

namespace Shared.Networking
{
    public abstract class NetworkPlayer
    {
        // Properties
        protected string name;
        public string Name
        {
            get { return name; }
            internal set { name = value; }
        }
        public abstract bool IsLobbyOwner { get; }
        public abstract string ID { get; }

        protected NetworkPlayerType type = NetworkPlayerType.Unknown;
        public NetworkPlayerType Type
        {
            get { return type; }
            internal set { type = value; }
        }

        protected InputType inputType = InputType.Invalid;
        public InputType InputType
        {
            get { return inputType; }
            internal set { inputType = value; }
        }

        protected bool p2pConnectionOpen;
        public virtual bool P2PConnectionOpen
        {
            get { return p2pConnectionOpen; }
            internal set { p2pConnectionOpen = value; }
        }

        public NetworkPlayer()
        {

        }

        // Player data
        public abstract bool SetPlayerData(string key, int data);
        public abstract bool SetPlayerData(string key, float data);
        public abstract bool SetPlayerData(string key, string data);

        public abstract bool GetPlayerData(string key, ref int data);
        public abstract bool GetPlayerData(string key, ref float data);
        public abstract bool GetPlayerData(string key, ref string data);

        public void SetInfo(string name, InputType inputType)
        {
            this.name = name;
            this.inputType = inputType;
            // Only the Online input type marks a player as Remote; every other input type, Invalid
            // included, makes them Local.
            type = inputType == InputType.Online ? NetworkPlayerType.Remote : NetworkPlayerType.Local;
        }

        // Data streaming (multiple player data)
        public virtual bool SetPlayerData(string key, byte[] data)
        {
            bool success = true;
            for (int i = 0; i < data.Length; ++i)
            {
                string keyI = string.Format("{0}[{1}]", key, i);
                success = SetPlayerData(keyI, (int)data[i]) && success;
            }
            return success;
        }
        public virtual bool SetPlayerData(string key, bool data)
        {
            int intData = data ? 1 : 0;
            return SetPlayerData(key, intData);
        }

        /// <summary>
        /// The array's length decides how many indexed keys are read, so the caller must size it
        /// beforehand. An entry that is not found leaves that byte unchanged and makes the result
        /// false, and a stored int above 255 is truncated by the cast, so 300 becomes 44.
        /// </summary>
        public virtual bool GetPlayerData(string key, ref byte[] data)
        {
            bool success = true;
            for (int i = 0; i < data.Length; ++i)
            {
                string keyI = string.Format("{0}[{1}]", key, i);

                int myByte = data[i]; // Convert to int for success flag, which might be false if the key could not be found
                if (GetPlayerData(keyI, ref myByte))
                    data[i] = (byte)myByte;
                else
                    success = false;
            }
            return success;
        }
        public virtual bool GetPlayerData(string key, ref bool data)
        {
            // The current value is passed in, so if the int lookup leaves intData as it was, the
            // bool keeps its prior value; any nonzero stored int reads as true.
            int intData = data ? 1 : 0;
            bool bSuccess = GetPlayerData(key, ref intData);
            data = (intData != 0);

            return bSuccess;
        }
    }
}
