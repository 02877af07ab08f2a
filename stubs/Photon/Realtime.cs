// Stand-in for Photon Realtime (Photon.Realtime): Player and Room with its custom properties.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }

        public override string ToString() => "#" + ActorNumber;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Takes effect at once here; a null value removes the key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }
}
