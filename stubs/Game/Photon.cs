// Stand-in for Photon PUN's networking (not available here): the room state is set by the host,
// raised events are printed instead of sent, and the host delivers other players' events.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);

    // Host-only setters: the example plays a client in a room.
    public static bool inRoom;
    public static bool offlineMode;

    public static EventCallback OnEventCall;

    // Printed as one line, e.g. `[Photon] RaiseEvent 113 [TME1, play, uid, wave, 0.00] to Others`.
    public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
    {
        var receivers = options != null ? options.Receivers : ReceiverGroup.Others;
        Console.WriteLine($"[Photon] RaiseEvent {eventCode} {Describe(eventContent)} to {receivers}");
        return true;
    }

    // Host-only: an event another player's client raised reaches this one.
    public static void RaiseEventFromOther(byte eventCode, object content, int senderId)
    {
        OnEventCall?.Invoke(eventCode, content, senderId);
    }

    static string Describe(object content) =>
        content is object[] items ? "[" + string.Join(", ", items.Select(Describe)) + "]"
        : content is float number ? number.ToString("0.00", CultureInfo.InvariantCulture)
        : content?.ToString() ?? "null";
}

public class PhotonView : MonoBehaviour
{
    // The Photon player who owns the object; 0 for the room's own objects.
    public int ownerId;
}

public class RaiseEventOptions
{
    public ReceiverGroup Receivers;
}

public enum ReceiverGroup
{
    Others,
}
