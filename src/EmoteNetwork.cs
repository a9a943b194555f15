using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace TooManyEmotes
{
    // Keeps emotes in sync between players in online co-op.
    //
    // The owner's client broadcasts small messages on a custom Photon event; other clients act
    // on them for that player's character.
    //
    // A late joiner asks for the current state ("hello") and still sees emotes that were already going.
    public static class EmoteNetwork
    {
        /// <summary>
        /// First element of every message; it tells this mod's messages apart from others on the
        /// same event code.
        /// </summary>
        const string Magic = "TME1";

        public const string Play = "play";
        public const string Stop = "stop";
        public const string Cancel = "cancel";
        public const string Hello = "hello";

        static ConfigEntry<int> eventCode;

        public static void Init(ConfigFile config)
        {
            eventCode = config.Bind("Network", "Photon event code", 113,
                new ConfigDescription(
                    "Custom Photon event used to sync emotes in co-op. Change it only if another mod uses the same code (every player must use the same value).",
                    new AcceptableValueRange<int>(1, 199)));

            PhotonNetwork.OnEventCall += OnEvent;
        }

        static bool Online => PhotonNetwork.inRoom && !PhotonNetwork.offlineMode;

        // `time` is the playback position in seconds, so looping emotes stay phase-aligned across players.
        public static void SendPlay(Character character, Emote emote, float time) => Send(Play, character, emote.Name, time);
        public static void SendStop(Character character) => Send(Stop, character, "", 0f);
        public static void SendCancel(Character character) => Send(Cancel, character, "", 0f);
        public static void SendHello() => Send(Hello, null, "", 0f);

        // Called with every message that is not broadcast because the game is offline.
        internal static Action<object[]> TestSink;

        static void Send(string op, Character character, string emote, float time)
        {
            // Hello passes no character, so it is always sent.
            if (character != null && !character.IsLocalPlayer) return; // only the owner's client broadcasts

            // Layout [magic, op, UID or "", emote name, time]; OnEvent relies on this order and on
            // at least five elements.
            var message = new object[] { Magic, op, character != null ? character.UID.ToString() : "", emote, time };
            if (Online)
            {
                // Reliable and sent to others only, so a client never receives its own message.
                PhotonNetwork.RaiseEvent((byte)eventCode.Value, message, true, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
                Trace($"sent {op} {(character != null ? character.UID.ToString() : "")} {emote} {time:0.00}");
            }
            else
                TestSink?.Invoke(message);
        }

        static void OnEvent(byte code, object content, int senderId)
        {
            if (code != eventCode.Value || !(content is object[] m) || m.Length < 5 || !(m[0] as string == Magic)) return;

            // A wrong element type throws in the casts; the exception is caught here, so one bad
            // message only logs a warning.
            try { Receive((string)m[1], (string)m[2], (string)m[3], Convert.ToSingle(m[4]), senderId); }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad emote network message: {e.Message}"); }
        }

        internal static void Receive(string op, string characterUID, string emoteName, float time, int senderId)
        {
            Trace($"received {op} {characterUID} {emoteName} {time:0.00} from {senderId}");
            if (op == Hello)
            {
                // The replies go to every other player, so players who already see the emote get a
                // repeated Play.
                SendStateOfLocalPlayers();
                return;
            }

            var character = CharacterManager.Instance?.GetCharacter(characterUID);
            // Messages about our own characters are ignored; a negative senderId skips this and
            // the ownership check.
            if (character == null || (character.IsLocalPlayer && senderId >= 0)) return;

            // Ignore forged messages that claim to be about another player.
            if (senderId >= 0 && character.photonView != null && character.photonView.ownerId != senderId)
            {
                Plugin.Log.LogWarning($"Ignored emote message for {character.Name} from player {senderId} (owner {character.photonView.ownerId})");
                return;
            }

            var controller = EmoteController.For(character);
            switch (op)
            {
                case Play:
                    // Emote names must match between clients; an unknown one is only logged.
                    if (EmoteLibrary.ByName.TryGetValue(emoteName, out var emote))
                        controller.PlayRemote(emote, time);
                    else
                        Plugin.Log.LogWarning($"Unknown emote '{emoteName}' from {character.Name} (different mod version?)");
                    break;

                case Stop:
                    controller.Stop();
                    break;

                case Cancel:
                    // Owner cancelled some other action; drop our local copy of it.
                    if (character.IsCasting || !character.InLocomotion)
                        character.ForceCancel(true, true);
                    break;
            }
        }

        // A joiner asked who was emoting: re-announce our local players.
        static void SendStateOfLocalPlayers()
        {
            foreach (var character in LocalPlayers())
            {
                var controller = character.GetComponent<EmoteController>();
                // CurrentTime lets the joiner start at the same playback position.
                if (controller != null && controller.IsEmoting && controller.Current != null)
                    SendPlay(character, controller.Current, controller.CurrentTime);
            }
        }

        static IEnumerable<Character> LocalPlayers()
        {
            if (CharacterManager.Instance == null) yield break;
            foreach (var character in CharacterManager.Instance.Characters.Values)
                if (character != null && character.IsLocalPlayer) yield return character;
        }

        static void Trace(string message)
        {
            if (Plugin.Verbose) Plugin.Log.LogMessage($"[EmoteNetwork] {message}");
        }
    }
}
