// Stand-in for the network library the game ships: it can't be had here, and no server is rebuilt.
// The room is local; only the members the plugin reads, with the kinds it reads them as.
using System;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class WebFlags { }

    public class Player
    {
        public int ActorNumber { get; set; }
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Sent to everyone in the room; here it is kept and printed.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            Console.WriteLine($"Photon: custom properties of player {ActorNumber} sent: {string.Join(", ", propertiesToSet.Select(p => p.Key + "=" + p.Value))}");
            return true;
        }
    }

    public class Room
    {
        public int PlayerCount => GameDirector.instance.PlayerList.Count(p => p);
        public int MaxPlayers { get; set; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; }
        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; set; }
        public static Player MasterClient { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
    }
}
