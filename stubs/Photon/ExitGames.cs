// Stand-in for ExitGames.Client.Photon (Photon's transport types). Nothing is serialized or sent over a wire:
// events are handed on in-process by the PhotonNetwork stand-in.
namespace ExitGames.Client.Photon
{
    /// <summary>One received event: its code, its content as raised, and the actor that raised it.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    /// <summary>How an event is sent. Only the reliability flag matters here (it is recorded with sent events).</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability { get; set; }
    }
}
