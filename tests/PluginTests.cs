/*
 * xUnit tests load DepositAllPlugin the way the host does, build a crafting panel, a player and
 * chests with the example's Scene helpers, and run stub frames. They then check the settings file,
 * the single Harmony postfix on InventoryGui.UpdateRecipe, the Deposit button's place, label and
 * state, and what every inventory holds after a click. The constructor and Dispose both destroy
 * the active GameObjects, delete the settings file and reset the language, so each test begins on
 * a cleared scene. Parallel runs are turned off because the scene list, Player.m_localPlayer,
 * Localization.instance and the settings file are all shared statics.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimDepositAll;
using Xunit;
using Object = UnityEngine.Object;
using Privacy = Container.PrivacySetting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimDepositAll.Tests
{
    // Each test loads the plug-in as BepInEx does, lays out its world and runs frames.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The stub BaseUnityPlugin builds this path from the plug-in's GUID plus ".cfg" under
        /// BepInEx/config.
        /// </summary>
        private const string SettingsFile = "BepInEx/config/SelvaVia.ValheimDepositAll.cfg";
        /// <summary>
        /// This point is 2 units from the player at the origin.
        /// </summary>
        private static readonly Vector3 Near = new Vector3(2f, 0f, 0f);
        private GameObject _host;

        public PluginTests()
        {
            // The directory must exist before Load writes settings into it.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // Clearing first removes whatever an earlier test or run left behind.
            Dispose();
        }

        public void Dispose()
        {
            // Children destroyed along with their parent already compare equal to null, so
            // Destroy's first check skips them when their turn comes.
            foreach (Transform t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
            File.Delete(SettingsFile);
            Localization.instance.SetLanguage("English");
        }

        private Player Load(string settings = null)
        {
            // The stub ConfigFile reads the file in its constructor, which the plug-in's base
            // constructor calls. That is why settings must be on disk before AddComponent. Lines
            // go under [General] as key = value.
            if (settings != null) File.WriteAllText(SettingsFile, "[General]\n" + settings + "\n");
            _host = new GameObject("BepInEx_Manager");
            _host.AddComponent<DepositAllPlugin>();
            // Each Load makes a fresh player with ID 1 and replaces Player.m_localPlayer.
            return Scene.LocalPlayer(1);
        }

        private static Transform DepositButton(Button craft) => craft.transform.parent.Find("DepositAllButton");

        // A long frame passes the plug-in's container cache; then the button is clicked as a user does.
        private static string Click(Player player)
        {
            // This frame of 10 seconds also lets chests added between clicks be found.
            Engine.RunFrame(10f);
            // Each test builds one panel, so the first InventoryGui holds the only craft button.
            DepositButton(Object.FindObjectsOfType<InventoryGui>()[0].m_craftButton)
                .GetComponent<Button>().onClick.Invoke();
            return player.m_lastMessage;
        }

        /// <summary>
        /// The format is name/q&lt;quality&gt; x&lt;stack&gt; in inventory order, for example
        /// "Wood/q1 x50".
        /// </summary>
        private static string Holds(Inventory inv) =>
            string.Join(", ", inv.GetAllItems().Select(it => it.m_shared.m_name + "/q" + it.m_quality + " x" + it.m_stack));

        [Fact]
        public void LoadBindsSettingsAndPatchesOnceAndUnloadRemovesBoth()
        {
            Button craft = Scene.CraftingPanel(() => { });
            Load();
            string settings = File.ReadAllText(SettingsFile);
            // Each key is checked after a newline, so it must begin a line, the way the stub's
            // Save writes "key = value".
            foreach (string key in new[] { "Enabled", "Range", "UseStationBuildRange", "RequireAccess", "KeepEquipped",
                                           "SkipHotbar", "AddButton", "ButtonLabel", "ShowMessage", "DebugLogging" })
                Assert.Contains("\n" + key + " = ", settings);
            MethodInfo target = AccessTools.Method(typeof(InventoryGui), "UpdateRecipe");
            // Exactly one postfix means the plug-in patched once.
            Assert.Single(Harmony.GetPatchInfo(target).Postfixes);
            Engine.RunFrame(0.02f);
            Assert.NotNull(DepositButton(craft));

            Object.Destroy(_host);

            var patches = Harmony.GetPatchInfo(target);
            // GetPatchInfo may give null once no patch is left, so both outcomes count as
            // unpatched.
            Assert.True(patches == null || patches.Postfixes.Count == 0);
            Assert.Null(DepositButton(craft));
            // The button is still absent after a frame, so nothing rebuilds it once the plug-in is
            // gone.
            Engine.RunFrame(0.02f);
            Assert.Null(DepositButton(craft));
        }

        [Fact]
        public void DepositButtonStandsUnderCraftButtonAndClicksApart()
        {
            int crafted = 0;
            Button craft = Scene.CraftingPanel(() => crafted++);
            Player player = Load();
            player.GetInventory().AddItem(Scene.Item("Wood", 10, 50), 0, 1);
            Scene.Chest("Chest", Near, Privacy.Public, 0, Scene.Item("Wood", 5, 50));
            Engine.RunFrame(10f);

            Transform button = DepositButton(craft);
            // The Deposit button must sit right after the craft button among the panel's children.
            Assert.Equal(craft.transform.GetSiblingIndex() + 1, button.GetSiblingIndex());
            Assert.Equal("Deposit", button.GetComponentInChildren<TMP_Text>(true).text);
            // The craft button's UITooltip must not appear on the Deposit button.
            Assert.Null(button.GetComponent<UITooltip>());
            // The expected y is the craft y of -100, minus its height of 40, minus a gap of 4,
            // giving -144.
            Assert.Equal(-100f - 40f - 4f, ((RectTransform)button).anchoredPosition.y);

            button.GetComponent<Button>().onClick.Invoke();
            // The craft counter stays 0, so a Deposit click must not reach the craft button's
            // listener.
            Assert.Equal(0, crafted);
            Assert.Empty(player.GetInventory().GetAllItems());

            player.m_lastMessage = null;
            craft.onClick.Invoke();
            Assert.Equal(1, crafted);
            // A craft click must leave no message behind.
            Assert.Null(player.m_lastMessage);
        }

        [Fact]
        public void ButtonFollowsLanguageAndSettings()
        {
            Button craft = Scene.CraftingPanel(() => { });
            Localization.instance.SetLanguage("Chinese");
            Load();
            Engine.RunFrame(0.02f);
            Assert.Equal("分发", DepositButton(craft).GetComponentInChildren<TMP_Text>(true).text);
            Object.Destroy(_host);

            // A ButtonLabel setting must win over the built-in label.
            Load("ButtonLabel = Stash");
            Engine.RunFrame(0.02f);
            Assert.Equal("Stash", DepositButton(craft).GetComponentInChildren<TMP_Text>(true).text);
            Object.Destroy(_host);

            // With AddButton off, no Deposit button may exist even after a frame.
            Load("AddButton = false");
            Engine.RunFrame(0.02f);
            Assert.Null(DepositButton(craft));
        }

        [Fact]
        public void ButtonIsDisabledForDeadOrTeleportingAndMadeAgainWhenDestroyed()
        {
            Button craft = Scene.CraftingPanel(() => { });
            Player player = Load();
            player.m_dead = true;
            Engine.RunFrame(0.02f);
            Assert.False(DepositButton(craft).GetComponent<Button>().interactable);
            player.m_dead = false;
            player.m_teleporting = true;
            Engine.RunFrame(0.02f);
            Assert.False(DepositButton(craft).GetComponent<Button>().interactable);
            player.m_teleporting = false;
            Engine.RunFrame(0.02f);
            // Once the player is neither dead nor teleporting, the button must become clickable
            // again.
            Assert.True(DepositButton(craft).GetComponent<Button>().interactable);

            Object.Destroy(DepositButton(craft).gameObject);
            Engine.RunFrame(0.02f);
            // A destroyed button must be made again on the next frame.
            Assert.NotNull(DepositButton(craft));
        }

        [Fact]
        public void DepositFillsNearestChestHoldingEachKind()
        {
            Scene.CraftingPanel(() => { });
            Player player = Load();
            Inventory inv = player.GetInventory();
            inv.AddItem(Scene.Item("Wood", 40, 50), 0, 1);
            inv.AddItem(Scene.Item("Stone", 30, 50), 1, 1);
            inv.AddItem(Scene.Item("Flint", 7, 50), 2, 1);
            Container near = Scene.Chest("Near", Near, Privacy.Public, 0, Scene.Item("Wood", 45, 50));
            Container far = Scene.Chest("Far", new Vector3(4f, 0f, 0f), Privacy.Public, 0,
                Scene.Item("Wood", 10, 50), Scene.Item("Stone", 20, 50));

            // Wood 40 goes to the near chest: 5 tops up its 45 to 50 and 35 starts a new stack.
            // Stone 30 goes to the far chest, taking its 20 to 50. That gives 70 into 2 chests. No
            // chest holds Flint, so its 7 stay with the player.
            Assert.Equal("Deposited 70 item(s) into 2 container(s), 7 had no matching container, kept in inventory",
                Click(player));
            Assert.Equal("Wood/q1 x50, Wood/q1 x35", Holds(near.GetInventory()));
            // The far chest also holds Wood, yet its 10 are unchanged, because the nearer chest
            // took all the wood.
            Assert.Equal("Wood/q1 x10, Stone/q1 x50", Holds(far.GetInventory()));
            Assert.Equal("Flint/q1 x7", Holds(inv));
            // Both chests that received items must be owned afterwards.
            Assert.True(near.GetComponent<ZNetView>().IsOwner() && far.GetComponent<ZNetView>().IsOwner());
        }

        [Fact]
        public void HotbarAndEquippedStayAndOtherQualityTakesItsOwnCell()
        {
            Scene.CraftingPanel(() => { });
            Player player = Load();
            Inventory inv = player.GetInventory();
            inv.AddItem(Scene.Item("Wood", 5, 50), 0, 0);
            inv.AddItem(Scene.Item("Helmet", 1, 1, equipped: true), 1, 1);
            inv.AddItem(Scene.Item("Arrow", 30, 100, quality: 2), 2, 1);
            Container chest = Scene.Chest("Chest", Near, Privacy.Public, 0,
                Scene.Item("Wood", 1, 50), Scene.Item("Helmet", 1, 1), Scene.Item("Arrow", 20, 100));

            // Wood at (0, 0) is in row 0 and the helmet is equipped, so both stay. Only the 30
            // quality-2 arrows move.
            Assert.Equal("Deposited 30 item(s) into 1 container(s)", Click(player));
            Assert.Equal("Wood/q1 x5, Helmet/q1 x1", Holds(inv));
            // The chest's arrows are quality 1, so the quality-2 arrows take a cell of their own.
            Assert.Equal("Wood/q1 x1, Helmet/q1 x1, Arrow/q1 x20, Arrow/q2 x30", Holds(chest.GetInventory()));
        }

        [Fact]
        public void ClickMessagesTellWhyNothingMoved()
        {
            Scene.CraftingPanel(() => { });
            Player player = Load();
            ItemDrop.ItemData wood = Scene.Item("Wood", 5, 50);
            player.GetInventory().AddItem(wood, 0, 1);
            // With no chest in the scene, the first message must be given.
            Assert.Equal("No accessible containers nearby", Click(player));

            Scene.Chest("Stone", Near, Privacy.Public, 0, Scene.Item("Stone", 1, 50));
            // A chest holding only Stone gives the next message.
            Assert.Equal("No nearby container holds this kind of item", Click(player));

            // In the stub, a stack of 500 with a maximum of 50 becomes 10 stacks of 50, filling
            // all 10 cells of the default 5 by 2 chest, so no room is left.
            Scene.Chest("Full", Near, Privacy.Public, 0, Scene.Item("Wood", 500, 50));
            Assert.Equal("Matching containers are full, nothing was deposited", Click(player));

            player.GetInventory().RemoveItem(wood, 5);
            // With the inventory emptied, the plug-in must say there is nothing to deposit, and in
            // Chinese after the language changes.
            Assert.Equal("Nothing to deposit", Click(player));
            Localization.instance.SetLanguage("Chinese");
            Assert.Equal("身上没有可分发的物品", Click(player));
        }

        [Fact]
        public void OnlyChestsThePlayerMayOpenTakeItems()
        {
            Scene.CraftingPanel(() => { });
            Player player = Load();
            player.GetInventory().AddItem(Scene.Item("Wood", 10, 50), 0, 1);
            Container other = Scene.Chest("Other's", new Vector3(1f, 0f, 0f), Privacy.Private, 2, Scene.Item("Wood", 1, 50));
            Container group = Scene.Chest("Group", Near, Privacy.Group, 1, Scene.Item("Wood", 1, 50));
            Container own = Scene.Chest("Own", new Vector3(3f, 0f, 0f), Privacy.Private, 1, Scene.Item("Wood", 1, 50));

            // The other player's private chest and the Group chest are both skipped, even though
            // the Group chest was made by player 1. The own private chest at x = 3 takes all 10,
            // although it is the farthest.
            Assert.Equal("Deposited 10 item(s) into 1 container(s)", Click(player));
            Assert.Equal("Wood/q1 x1", Holds(other.GetInventory()));
            Assert.Equal("Wood/q1 x1", Holds(group.GetInventory()));
            Assert.Equal("Wood/q1 x11", Holds(own.GetInventory()));
        }

        [Theory]
        [InlineData(true, "Deposited 10 item(s) into 1 container(s)")]
        [InlineData(false, "No accessible containers nearby")]
        public void StationBuildRangeReachesChestsOnlyWhenOn(bool useStation, string message)
        {
            Scene.CraftingPanel(() => { });
            // The bool is written as "True" or "False", which the stub parses back. The bench at x
            // = 14 with range 20 covers the chest at x = 15, which is 15 from the player but 1
            // from the bench.
            Player player = Load("UseStationBuildRange = " + useStation);
            player.GetInventory().AddItem(Scene.Item("Wood", 10, 50), 0, 1);
            player.m_currentStation = Scene.Station(new Vector3(14f, 0f, 0f), 20f);
            Scene.Chest("By the bench", new Vector3(15f, 0f, 0f), Privacy.Public, 0, Scene.Item("Wood", 1, 50));

            Assert.Equal(message, Click(player));
        }
    }
}
