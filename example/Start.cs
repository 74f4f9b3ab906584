// The start: BepInEx's part (it loads the plug-ins) and the game's (a player opens a Scrapper or another picker; frames run).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Start
{
    /// <summary>
    /// Pickup index of the one item the player holds; it is the only inventory key, so picker
    /// option 0 is this item.
    /// </summary>
    public const int Item = 7;
    private const float FrameTime = 0.02f;

    public static CharacterMaster Player { get; private set; }
    public static NetworkUIPromptController Prompt { get; private set; }
    public static PickupPickerController Picker { get; private set; }

    public static void Main(string[] args)
    {
        // Held count unless --held gives another. "--held" and "wait" consume the next argument,
        // and other arguments not starting with "--" are actions.
        int held = 12;
        List<string> actions = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--held") held = int.Parse(args[++i]);
            else if (args[i] == "wait") actions.Add("wait " + args[++i]);
            else if (!args[i].StartsWith("--")) actions.Add(args[i]);
        }

        if (args.Contains("--lookingglass")) LoadPlugin("LookingGlass");
        LoadPlugin("ScrapperPlus");
        Open(held, args.Contains("--client"), args.Contains("--other"));
        Console.WriteLine("Picker opened; LookingGlass counts on it: " + Texts().Any(t => t.text.StartsWith("LookingGlass")) + "; " + Row());
        foreach (string action in actions)
        {
            string result = string.Empty;
            // Any other action is a caption's first character followed by how long to hold it,
            // e.g. "+0.5" holds "+" for half a second.
            if (action == "pick")
            {
                // Read before the pick so the line shows, e.g., "held 12 -> 11" after a scrap of
                // one.
                int before = Player.inventory[Item];
                Picker.SubmitChoice(0);
                result = $"held {before} -> {Player.inventory[Item]}; ";
            }
            else if (action.StartsWith("wait ")) Frames(float.Parse(action.Substring(5), CultureInfo.InvariantCulture));
            else Press(action.Substring(0, 1), action.Length > 1 ? float.Parse(action.Substring(1), CultureInfo.InvariantCulture) : 0);
            Console.WriteLine("> " + action + ": " + result + Row());
        }
    }

    public static void LoadPlugin(string assemblyName)
    {
        // The first type marked BepInPlugin goes onto a new GameObject, which runs its Awake at
        // once.
        Type type = Assembly.Load(assemblyName).GetTypes().First(t => t.IsDefined(typeof(BepInPlugin), false));
        new GameObject(type.Name).AddComponent(type);
    }

    public static void Open(int held, bool client, bool other)
    {
        // In client mode the server flag is off, so SubmitChoice goes through the prompt's message
        // path.
        NetworkServer.active = !client;
        NetworkClient.active = true;
        Player = new GameObject("Player").AddComponent<CharacterMaster>();
        Player.inventory[Item] = held;
        GameObject interactable = new GameObject(other ? "Picker" : "Scrapper");
        // Order matters: the picker's Awake looks up the prompt, and the Scrapper's Awake looks up
        // the picker.
        Prompt = interactable.AddComponent<NetworkUIPromptController>();
        Picker = interactable.AddComponent<PickupPickerController>();
        if (!other) interactable.AddComponent<ScrapperController>();
        Picker.options = Player.inventory.Select(item => new PickupPickerController.Option { pickupIndex = item.Key, available = true }).ToArray();
        // Setting the participant shows the panel; the frames after it let every Update run once
        // the panel exists.
        Prompt.SetParticipantMaster(Player);
        Frames(0.1f);
    }

    public static void Frames(float seconds)
    {
        // Steps 0.02 s at a time until the span is covered, so 0.1 s is about five frames.
        for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;) Time.Frame(FrameTime);
    }

    public static void Press(string caption, float seconds)
    {
        // Returns quietly when no picker panel shows that caption, such as on a picker that isn't
        // a Scrapper.
        Text text = Texts().FirstOrDefault(t => t.text == caption);
        if (!text) return;
        PointerEventData pointer = new PointerEventData();
        // The handlers are looked up from the text's own object upward, so down and up reach the
        // same button.
        text.GetComponentInParent<IPointerDownHandler>().OnPointerDown(pointer);
        Frames(seconds);
        text.GetComponentInParent<IPointerUpHandler>().OnPointerUp(pointer);
    }

    public static Text[] Texts() => Object.FindObjectsOfType<PickupPickerPanel>().SelectMany(panel => panel.GetComponentsInChildren<Text>()).ToArray();

    public static string Row()
    {
        Text minus = Texts().FirstOrDefault(t => t.text == "-");
        // Reads the siblings of the "-" text in order, e.g. "count row: - 1 +".
        return minus ? "count row: " + string.Join(" ", minus.transform.parent.GetComponentsInChildren<Text>().Select(t => t.text)) : "no count row";
    }
}
