// Stand-in for Risk of Rain 2 (no registry serves it): a player's items, the Scrapper, its item picker and the prompt's messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    /// <summary>
    /// Items are a plain dictionary from pickup index to count here, where the game keeps them in
    /// an Inventory component.
    /// </summary>
    public class CharacterMaster : NetworkBehaviour
    {
        public readonly Dictionary<int, int> inventory = new Dictionary<int, int>();
    }

    public class NetworkUIPromptController : NetworkBehaviour
    {
        public Action<NetworkReader> messageFromClientHandler;
        public CharacterMaster currentParticipantMaster { get; private set; }
        public bool isDisplaying { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetParticipantMaster(CharacterMaster newParticipantMaster)
        {
            currentParticipantMaster = newParticipantMaster;
            if (isDisplaying == newParticipantMaster) return;
            isDisplaying = newParticipantMaster;
            GetComponent<PickupPickerController>().SetDisplay(isDisplaying);
        }

        public NetworkWriter BeginMessageToServer() => NetworkClient.active ? new NetworkWriter() : null;

        /// <summary>
        /// Delivers the message in-process, calling the handler at once with NetworkServer.active
        /// forced on, where the game sends it over the network to the server.
        /// </summary>
        public void FinishMessageToServer(NetworkWriter writer)
        {
            bool server = NetworkServer.active;
            NetworkServer.active = true;
            try { messageFromClientHandler(new NetworkReader(writer.ToArray())); }
            finally { NetworkServer.active = server; }
        }
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option { public int pickupIndex; public bool available; }

        public Option[] options = new Option[0];
        public Action<int> onPickupSelected;
        private NetworkUIPromptController prompt;
        private PickupPickerPanel panel;

        private void Awake()
        {
            prompt = GetComponent<NetworkUIPromptController>();
            prompt.messageFromClientHandler = HandleClientMessage;
        }

        internal void SetDisplay(bool display)
        {
            if (!display)
            {
                Destroy(panel.gameObject);
                return;
            }
            panel = new GameObject("PickupPickerPanel").AddComponent<PickupPickerPanel>();
            panel.pickerController = this;
            panel.SetPickupOptions(options);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitChoice(int choiceIndex)
        {
            if (NetworkServer.active)
            {
                HandleChoice(choiceIndex);
                return;
            }
            NetworkWriter writer = prompt.BeginMessageToServer();
            if (writer == null) return;
            writer.Write((byte)0);
            writer.Write(choiceIndex);
            prompt.FinishMessageToServer(writer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleClientMessage(NetworkReader reader)
        {
            switch (reader.ReadByte())
            {
                case 0: HandleChoice(reader.ReadInt32()); break;
                case 1: prompt.SetParticipantMaster(null); break;
            }
        }

        private void HandleChoice(int choiceIndex)
        {
            if (options[choiceIndex].available) onPickupSelected?.Invoke(options[choiceIndex].pickupIndex);
            prompt.SetParticipantMaster(null);
        }
    }

    public class ScrapperController : NetworkBehaviour
    {
        public int maxItemsToScrapAtATime = 10;

        private void Awake() => GetComponent<PickupPickerController>().onPickupSelected = BeginScrapping;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginScrapping(int intPickupIndex)
        {
            Dictionary<int, int> inventory = GetComponent<NetworkUIPromptController>().currentParticipantMaster.inventory;
            inventory[intPickupIndex] -= Math.Min(maxItemsToScrapAtATime, inventory[intPickupIndex]);
        }
    }
}

namespace RoR2.UI
{
    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            foreach (PickupPickerController.Option option in options)
            {
                GameObject button = new GameObject("Option");
                button.transform.SetParent(transform, false);
                button.AddComponent<Text>().text = "item " + option.pickupIndex;
            }
        }
    }
}
