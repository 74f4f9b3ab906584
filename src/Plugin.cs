/*
 * Starts the plugin and carries the chosen scrap count between client and server. Awake applies
 * the assembly's Harmony patches, starts the compat retry loop and creates a hidden persistent
 * object running ScrapperPanelWatcher, which keeps ticking that loop. ScrapperCountNetwork writes
 * a count message through a picker's NetworkUIPromptController and parses it back. On the server
 * it keeps a pending count per picker and participant until TryTakePending consumes it. Every
 * count is clamped to the range 1 through VanillaScrapLimit.
 */
using BepInEx;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ScrapperPlus
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class ScrapperPlusPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ScrapperPlus";
        public const string PluginName = "ScrapperPlus";
        public const string PluginVersion = "1.0.4";

        internal const int VanillaScrapLimit = 10;
        internal static int CurrentCount = 1;
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            CurrentCount = 1;
            harmony = new Harmony(PluginGuid);
            // A failure in PatchAll is logged but does not stop the compat layer or the watcher
            // from starting.
            try
            {
                harmony.PatchAll();
                Log.LogInfo("ScrapperPlus " + PluginVersion + " loaded. Game=" + Application.version);
            }
            catch (Exception exception)
            {
                Log.LogError("ScrapperPlus patch failure: " + exception);
            }

            LookingGlassCompat.Initialize(harmony);
            // Makes one immediate attempt here; later attempts come from the watcher's Update,
            // since a static class gets no frame callbacks.
            LookingGlassCompat.Tick();

            // HideAndDontSave keeps the object out of the hierarchy and scene saves, and
            // DontDestroyOnLoad keeps it and its watcher alive across scene loads.
            GameObject watcher = new GameObject("ScrapperPlusWatcher") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(watcher);
            watcher.AddComponent<ScrapperPanelWatcher>();
        }

        private void OnDestroy()
        {
            try
            {
                // Removes only patches made under this plugin's Harmony id, which includes the
                // compat prefix because it shares this instance.
                harmony?.UnpatchSelf();
            }
            catch (Exception exception)
            {
                Log?.LogWarning("Harmony unpatch failed: " + exception);
            }
        }
    }

    internal static class ScrapperCountNetwork
    {
        public const byte MessageId = 83; // "S"
        public const uint Magic = 0x53504C31; // "SPL1"
        public const byte ProtocolVersion = 1;

        /// <summary>
        /// Server-side map from picker instance id and participant net id to the latest requested
        /// count; SetPending overwrites an entry and TryTakePending removes it.
        /// </summary>
        private static readonly Dictionary<Key, int> Pending = new Dictionary<Key, int>();

        private readonly struct Key : IEquatable<Key>
        {
            public readonly int PickerId;
            public readonly uint ParticipantId;

            public Key(int pickerId, uint participantId)
            {
                PickerId = pickerId;
                ParticipantId = participantId;
            }

            public bool Equals(Key other)
            {
                return PickerId == other.PickerId && ParticipantId == other.ParticipantId;
            }

            public override bool Equals(object obj)
            {
                return obj is Key key && Equals(key);
            }

            public override int GetHashCode()
            {
                // Combines both ids so that equal keys always hash equally; collisions are
                // resolved by Equals.
                return (PickerId * 397) ^ (int)ParticipantId;
            }
        }

        public static bool SetPending(PickupPickerController picker, int count)
        {
            if (!picker)
            {
                return false;
            }

            NetworkUIPromptController prompt = picker.GetComponent<NetworkUIPromptController>();
            CharacterMaster master = prompt ? prompt.currentParticipantMaster : null;
            if (!master)
            {
                return false;
            }

            // Once more than 256 entries exist, all of them are dropped, including unconsumed
            // ones, before the new entry is added.
            if (Pending.Count > 256)
            {
                Pending.Clear();
            }

            // Example: a request of 0 is stored as 1, and a request of 25 is stored as 10.
            int clamped = Mathf.Clamp(count, 1, ScrapperPlusPlugin.VanillaScrapLimit);
            Pending[new Key(picker.GetInstanceID(), master.netId.Value)] = clamped;
            return true;
        }

        public static bool TryTakePending(PickupPickerController picker, out int count)
        {
            // count is set to VanillaScrapLimit on every false return, so a caller that ignores
            // the result gets 10.
            count = ScrapperPlusPlugin.VanillaScrapLimit;
            if (!picker)
            {
                return false;
            }

            NetworkUIPromptController prompt = picker.GetComponent<NetworkUIPromptController>();
            CharacterMaster master = prompt ? prompt.currentParticipantMaster : null;
            if (!master)
            {
                return false;
            }

            Key key = new Key(picker.GetInstanceID(), master.netId.Value);
            if (!Pending.TryGetValue(key, out int value))
            {
                return false;
            }

            Pending.Remove(key);
            count = Mathf.Clamp(value, 1, ScrapperPlusPlugin.VanillaScrapLimit);
            return true;
        }

        public static void ClearPicker(PickupPickerController picker)
        {
            if (!picker)
            {
                return;
            }

            int pickerId = picker.GetInstanceID();
            // Matching keys are collected first and removed after the loop, because removing from
            // a Dictionary while enumerating its Keys throws.
            List<Key> stale = null;
            foreach (Key key in Pending.Keys)
            {
                if (key.PickerId == pickerId)
                {
                    (stale ?? (stale = new List<Key>())).Add(key);
                }
            }

            if (stale == null)
            {
                return;
            }

            for (int index = 0; index < stale.Count; index++)
            {
                Pending.Remove(stale[index]);
            }
        }

        public static bool Send(PickupPickerController picker, int count)
        {
            if (!picker)
            {
                return false;
            }

            int clamped = Mathf.Clamp(count, 1, ScrapperPlusPlugin.VanillaScrapLimit);
            bool queuedLocally = false;
            // On a host both branches run: the count is stored locally and is also sent as a
            // message.
            if (NetworkServer.active)
            {
                queuedLocally = SetPending(picker, clamped);
            }

            if (!NetworkClient.active)
            {
                // A server with no local client only stores the count, and the result reports
                // whether that store succeeded.
                return queuedLocally;
            }

            NetworkUIPromptController prompt = picker.GetComponent<NetworkUIPromptController>();
            // Only a prompt currently shown to a participant can carry a message to the server.
            if (!prompt || !prompt.isDisplaying || !prompt.currentParticipantMaster)
            {
                return queuedLocally;
            }

            NetworkWriter writer = prompt.BeginMessageToServer();
            if (writer == null)
            {
                return queuedLocally;
            }

            WriteCount(writer, clamped);
            prompt.FinishMessageToServer(writer);
            // Returns true once the message is written, even if the local store failed.
            return true;
        }

        /// <summary>
        /// Layout is the id byte, the 32-bit magic, the version byte and the 32-bit count;
        /// TryReadCount starts at the magic, so its caller must already have read the id byte.
        /// </summary>
        public static void WriteCount(NetworkWriter writer, int count)
        {
            writer.Write(MessageId);
            writer.Write(Magic);
            writer.Write(ProtocolVersion);
            writer.Write(Mathf.Clamp(count, 1, ScrapperPlusPlugin.VanillaScrapLimit));
        }

        public static bool TryReadCount(NetworkReader reader, out int count)
        {
            count = ScrapperPlusPlugin.VanillaScrapLimit;
            uint magic = reader.ReadUInt32();
            byte version = reader.ReadByte();
            int value = reader.ReadInt32();
            // All three fields are read before the check, so the reader moves past the whole
            // payload even when it is rejected.
            if (magic != Magic || version != ProtocolVersion)
            {
                return false;
            }

            count = Mathf.Clamp(value, 1, ScrapperPlusPlugin.VanillaScrapLimit);
            return true;
        }
    }
}
