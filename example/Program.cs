// The start: does the host's part (BepInEx loads the plug-in, the game lays out a world and runs frames),
// clicks the Deposit button once, prints what everyone holds, then quits.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ValheimDepositAll;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // BepInEx creates each plug-in on a GameObject of its own.
            var host = new GameObject("BepInEx_Manager");
            // The stub's AddComponent runs the plug-in's Awake inside this call, so the plug-in
            // starts before any of the world below exists.
            host.AddComponent<DepositAllPlugin>();

            // This sets Player.m_localPlayer, which InventoryGui.Update passes on every frame. The
            // player's transform keeps its default position, the origin, so every distance below
            // is measured from (0, 0, 0).
            Player player = Scene.LocalPlayer(1);
            Inventory inv = player.GetInventory();
            // The axe and the mead sit in row 0, the row whose wood the hotbar test keeps in the
            // inventory. The axe and the helmet are also marked equipped.
            inv.AddItem(Scene.Item("Axe", 1, 1, equipped: true), 0, 0);
            inv.AddItem(Scene.Item("Mead", 3, 10), 1, 0);
            inv.AddItem(Scene.Item("Wood", 40, 50), 0, 1);
            inv.AddItem(Scene.Item("Stone", 30, 50), 1, 1);
            inv.AddItem(Scene.Item("Flint", 7, 50), 2, 1);
            inv.AddItem(Scene.Item("Helmet", 1, 1, equipped: true), 3, 1);
            // The workbench stands at x = 3 with a build range of 20, so along this axis it
            // reaches from -17 to 23. The far chest at x = 100 is 97 away from it.
            player.m_currentStation = Scene.Station(new Vector3(3f, 0f, 0f), 20f);
            Scene.Chest("Wood chest", new Vector3(2f, 0f, 0f), Container.PrivacySetting.Public, 0,
                Scene.Item("Wood", 45, 50));
            Scene.Chest("Stone chest", new Vector3(4f, 0f, 0f), Container.PrivacySetting.Public, 0,
                Scene.Item("Wood", 10, 50), Scene.Item("Stone", 20, 50));
            // This chest is private and made by player 2, while the local player's ID is 1. At
            // about 1.41 from the origin, it is the nearest chest.
            Scene.Chest("Neighbour's chest", new Vector3(1f, 0f, 1f), Container.PrivacySetting.Private, 2,
                Scene.Item("Stone", 5, 50));
            Scene.Chest("Far chest", new Vector3(100f, 0f, 0f), Container.PrivacySetting.Public, 0,
                Scene.Item("Flint", 3, 50));
            Button craft = Scene.CraftingPanel(() => Console.WriteLine("(craft)"));

            // The short frames let InventoryGui.Update, and with it the postfix on UpdateRecipe,
            // run before the button is looked up.
            for (int i = 0; i < 3; i++) Engine.RunFrame(0.02f);
            // Find only searches the panel's direct children by exact name and gives null when
            // none matches, so this line throws if the Deposit button was never made.
            craft.transform.parent.Find("DepositAllButton").GetComponent<Button>().onClick.Invoke();
            Engine.RunFrame(0.02f);

            Print("Player", inv);
            // Only containers on active objects are listed, in the order their GameObjects were
            // made: Wood, Stone, Neighbour's, Far.
            foreach (Container c in Object.FindObjectsOfType<Container>()) Print(c.name, c.GetInventory());

            // The stub destroys at once and calls OnDestroy on each component, so the plug-in's
            // unload runs here.
            Object.Destroy(host);
        }

        private static void Print(string owner, Inventory inv)
        {
            // Each stack is printed in inventory order, so two stacks of one kind appear as two
            // entries.
            Console.WriteLine(owner + ": " + string.Join(", ", inv.GetAllItems()
                .Select(it => it.m_shared.m_name + " x" + it.m_stack)));
        }
    }

    // The game's part: the world the plug-in meets.
    public static class Scene
    {
        public static ItemDrop.ItemData Item(string name, int stack, int maxStack, int quality = 1,
                                             bool equipped = false)
        {
            // Each item gets its own SharedData. The stub inventory matches stacks by m_name,
            // quality and world level, not by the shared object.
            return new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack },
                m_stack = stack,
                m_quality = quality,
                m_equipped = equipped
            };
        }

        public static Player LocalPlayer(long id)
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            player.m_playerID = id;
            Player.m_localPlayer = player;
            return player;
        }

        public static CraftingStation Station(Vector3 position, float buildRange)
        {
            var go = new GameObject("Workbench");
            go.transform.position = position;
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_rangeBuild = buildRange;
            return station;
        }

        public static Container Chest(string name, Vector3 position, Container.PrivacySetting privacy,
                                      long creator, params ItemDrop.ItemData[] items)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<Piece>().m_creator = creator;
            // The tests read this ZNetView's IsOwner to see whether a deposit claimed the chest.
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            chest.m_privacy = privacy;
            // AddItem without a cell first tops up matching stacks, then fills free cells row by
            // row from (0, 0) in the default 5 by 2 grid.
            foreach (ItemDrop.ItemData item in items) chest.GetInventory().AddItem(item);
            return chest;
        }

        // The crafting panel: a craft button (160 x 40 at y = -100) with its text and tooltip.
        public static Button CraftingPanel(Action onCraft)
        {
            var panel = new GameObject("Crafting", typeof(RectTransform));
            var craftGo = new GameObject("Craft", typeof(RectTransform));
            // Putting the craft button under the panel gives it a parent, and the Deposit button
            // is looked up among that parent's children.
            craftGo.transform.SetParent(panel.transform, false);
            var rect = (RectTransform)craftGo.transform;
            rect.sizeDelta = new Vector2(160f, 40f);
            rect.anchoredPosition = new Vector2(0f, -100f);
            Button craft = craftGo.AddComponent<Button>();
            // The tests count calls to this listener to show that a Deposit click does not craft.
            craft.onClick.AddListener(onCraft.Invoke);
            craftGo.AddComponent<UITooltip>();
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(craftGo.transform, false);
            text.AddComponent<TextMeshProUGUI>().text = "Craft";
            // InventoryGui is the class whose UpdateRecipe gets the plug-in's postfix. Its
            // m_craftButton is how the tests reach the craft button and its panel.
            new GameObject("InventoryGui").AddComponent<InventoryGui>().m_craftButton = craft;
            return craft;
        }
    }
}
