// Stand-in for ExitGames.Client.Photon (Photon's client library): event data, send options and its Hashtable.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    // An event as delivered to IOnEventCallback.OnEvent: its code, its content (the object raised, not serialized)
    // and the actor number of the player who raised it.
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}
