// Stand-in for Photon PUN and ExitGames: one local player, alone or in a room as master or client.
namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given properties into the room's; a null value removes its key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> p in propertiesToSet)
            {
                if (p.Value == null) CustomProperties.Remove(p.Key);
                else CustomProperties[p.Key] = p.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        // Set by the host: the room this player is in (null alone) and whether it is the master.
        public static Room CurrentRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static bool InRoom => CurrentRoom != null;
    }
}
