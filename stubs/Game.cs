// Stand-in for the game's own classes that the plug-in calls: player, items, inventories, chests, crafting panel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // Puts the item at a given cell, as the game does when it loads an inventory.
    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
    }

    // Tops up stacks of the same name, quality and world level, then fills empty cells.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality ||
                it.m_worldLevel != item.m_worldLevel) continue;
            int add = Math.Min(left, max - it.m_stack);
            if (add <= 0) continue;
            it.m_stack += add;
            left -= add;
        }
        for (int y = 0; y < m_height && left > 0; y++)
            for (int x = 0; x < m_width && left > 0; x++)
            {
                if (m_inventory.Any(it => it.m_gridPos.x == x && it.m_gridPos.y == y)) continue;
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = Math.Min(left, max);
                left -= part.m_stack;
                AddItem(part, x, y);
            }
        return left == 0;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long m_playerID;
    public CraftingStation m_currentStation;
    public bool m_teleporting;
    public bool m_dead;
    // The last centre message shown, for whoever reads the screen.
    public string m_lastMessage;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;
    public long GetPlayerID() => m_playerID;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;
    public bool IsTeleporting() => m_teleporting;
    public bool IsDead() => m_dead;

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        Console.WriteLine("[HUD " + type + "] " + msg);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_width, m_height);
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public long GetCreator() => m_creator;
}

public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    /// <summary>
    /// IsValid is fixed at true here, whereas the game's IsValid is false when the view has no ZDO
    /// behind it.
    /// </summary>
    public bool IsValid() => true;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
}

public class CraftingStation : MonoBehaviour
{
    public float m_rangeBuild = 10f;

    public float GetStationBuildRange() => m_rangeBuild;
}

public class InventoryGui : MonoBehaviour
{
    public Button m_craftButton;

    private void Update()
    {
        UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    // Kept out of line so that a patch on it is reached from Update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class UITooltip : MonoBehaviour
{
}
