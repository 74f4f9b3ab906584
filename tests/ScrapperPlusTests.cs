/*
 * Xunit tests that load ScrapperPlus as a plug-in and open Scrapper or other pickers through
 * Start. They check the count row, the scrap a pick makes on server and client, the handling of
 * count messages, and how the plug-in sits beside LookingGlass. Console output is captured for the
 * load log. Each test ends by destroying every object, which also removes the plug-in's patches.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using ScrapperPlus;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// One class, so its tests run one at a time: each loads the plug-in as BepInEx does and ends by clearing the scene.
// The plug-in's statics live on, as in the game, so each test sets the count it needs through the row.
public class ScrapperPlusTests : IDisposable
{
    private readonly StringWriter log = new StringWriter();

    public ScrapperPlusTests()
    {
        // Redirected before loading, because the plug-in logs from its Awake as it is added.
        Console.SetOut(log);
        Start.LoadPlugin("ScrapperPlus");
    }

    public void Dispose()
    {
        // Objects already gone with a destroyed parent are skipped by Destroy.
        foreach (Transform transform in Object.FindObjectsOfType<Transform>()) Object.Destroy(transform.gameObject);
    }

    private static int PatchedByScrapperPlus() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("ScrapperPlus"));

    [Fact]
    public void LoadLogsAndPatchesAndDestroyUnpatches()
    {
        Assert.Contains("[Info   :ScrapperPlus] ScrapperPlus 1.0.4 loaded. Game=", log.ToString());
        // One patch class each for SubmitChoice, HandleClientMessage, BeginScrapping and
        // SetParticipantMaster.
        Assert.Equal(4, PatchedByScrapperPlus());
        Object.Destroy(Object.FindObjectsOfType<ScrapperPlusPlugin>().Single());
        Assert.Equal(0, PatchedByScrapperPlus());
    }

    [Fact]
    public void ScrapperPanelGetsOneRowWhoseButtonsStepWithinOneToTen()
    {
        Start.Open(12, false, false);
        Start.Frames(1);
        Assert.Equal("count row: - 1 +", Start.Row());
        Assert.Single(Start.Texts(), t => t.text == "+");
        // At 1, "-" is refused, so the row stays at 1.
        Start.Press("-", 0);
        Assert.Equal("count row: - 1 +", Start.Row());
        Start.Press("+", 0);
        Assert.Equal("count row: - 2 +", Start.Row());

        PointerEventData pointer = new PointerEventData();
        // Held without release: the step comes on press and the first repeat after more than 0.45
        // s, and three more seconds stop the count at 10.
        Start.Texts().Single(t => t.text == "+").GetComponentInParent<IPointerDownHandler>().OnPointerDown(pointer);
        Assert.Equal("count row: - 3 +", Start.Row());
        Start.Frames(0.45f);
        Assert.Equal("count row: - 3 +", Start.Row());
        Start.Frames(0.1f);
        Assert.Equal("count row: - 4 +", Start.Row());
        Start.Frames(0.2f);
        Assert.Equal("count row: - 5 +", Start.Row());
        Start.Frames(3);
        Assert.Equal("count row: - 10 +", Start.Row());
    }

    [Fact]
    public void PickerThatIsNoScrapperGetsNoRow()
    {
        Start.Open(12, false, true);
        Start.Frames(1);
        Assert.Equal("no count row", Start.Row());
    }

    [Theory]
    [InlineData(false, 3)]
    [InlineData(true, 4)]
    public void PickScrapsTheChosenCount(bool client, int count)
    {
        Start.Open(12, client, false);
        // The count starts at 1, so count - 1 presses of "+" reach it.
        for (int step = 1; step < count; step++) Start.Press("+", 0);
        Assert.Equal("count row: - " + count + " +", Start.Row());
        Start.Picker.SubmitChoice(0);
        Assert.Equal(12 - count, Start.Player.inventory[Start.Item]);
    }

    [Theory]
    [InlineData(0x12345678u, false)]
    [InlineData(0x53504C31u, true)]
    public void WrongMagicOrCancelledCountLeavesTheGamesTen(uint magic, bool cancel)
    {
        Start.Open(12, true, false);
        // A count message of 4 with the given magic. Only the second case's magic is meant to be
        // accepted, and that case cancels the prompt (message 1) and reopens it before the pick.
        Message(writer => { writer.Write((byte)83); writer.Write(magic); writer.Write((byte)1); writer.Write(4); });
        if (cancel)
        {
            Message(writer => writer.Write((byte)1));
            Start.Prompt.SetParticipantMaster(Start.Player);
        }

        Message(writer => { writer.Write((byte)0); writer.Write(0); });
        // Either way the pick of option 0 scraps ten: 12 - 10 = 2.
        Assert.Equal(2, Start.Player.inventory[Start.Item]);
    }

    private static void Message(Action<NetworkWriter> write)
    {
        // Needs NetworkClient.active, which Open sets, or the writer is null.
        NetworkWriter writer = Start.Prompt.BeginMessageToServer();
        write(writer);
        Start.Prompt.FinishMessageToServer(writer);
    }

    [Fact]
    public void LookingGlassHookIsBypassedOnScrapperPanelsOnly()
    {
        Start.LoadPlugin("LookingGlass");
        Start.Frames(2);
        Start.Open(12, false, false);
        Assert.Equal("count row: - 1 +", Start.Row());
        // On a Scrapper panel LookingGlass adds no count text; after the prompt closes, the other
        // picker gets it, with 12 held.
        Assert.Equal(new[] { "item 7", "-", "1", "+" }, Start.Texts().Select(t => t.text));
        Start.Prompt.SetParticipantMaster(null);
        Start.Open(12, false, true);
        Assert.Equal(new[] { "item 7", "LookingGlass counts: 12" }, Start.Texts().Select(t => t.text));
    }
}
