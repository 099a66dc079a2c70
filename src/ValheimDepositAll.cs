/*
 * Adds a button beside the crafting button in the game's inventory screen. The button moves
 * carried items into nearby containers that already hold the same kind of item. DepositAllPlugin
 * binds the settings and patches InventoryGui.UpdateRecipe. The postfix in Patches creates the
 * button once and refreshes its state, and DepositButtonPlacement keeps it sized and placed under
 * the crafting button. A click runs Distributor.Run, which gets accessible in-range containers,
 * nearest first, from ContainerAccess.Find, moves each eligible stack into matching containers,
 * and returns counts that OnDepositClicked turns into a centre-screen message. Settings are static
 * ConfigEntry fields read each time they are used, so Awake binds them before the patch can fire.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimDepositAll
{
    // ------------------------------------------------------------------ //
    //  Entry point
    // ------------------------------------------------------------------ //

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class DepositAllPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is both the BepInEx plugin id and the Harmony instance id, so UnpatchSelf in
        /// OnDestroy removes only the patches made under this id.
        /// </summary>
        public const string PluginGuid    = "SelvaVia.ValheimDepositAll";
        public const string PluginName    = "ValheimDepositAll";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Assigned at the start of Awake; every static class here logs through it, so nothing may
        /// log before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        // ----- configuration ----- (must be static: Distributor/Patches are
        // static classes and reference these from static context)
        internal static ConfigEntry<bool>   Enabled;
        /// <summary>
        /// Radius in metres around the player; Find clamps it to at least 0.5 and also uses it as
        /// the floor for the station radius.
        /// </summary>
        internal static ConfigEntry<float>  Range;
        /// <summary>
        /// When true and a crafting station is open, Find adds a second search centre at the
        /// station.
        /// </summary>
        internal static ConfigEntry<bool>   UseStationBuildRange;
        /// <summary>
        /// When true, Find drops containers for which Accessible returns false.
        /// </summary>
        internal static ConfigEntry<bool>   RequireAccess;
        /// <summary>
        /// Equipped items are skipped in Run while this is true.
        /// </summary>
        internal static ConfigEntry<bool>   KeepEquipped;
        /// <summary>
        /// When true, Run skips every item whose grid row is 0.
        /// </summary>
        internal static ConfigEntry<bool>   SkipHotbar;
        /// <summary>
        /// Read on every UpdateRecipe postfix; false makes the postfix return before creating or
        /// touching the button.
        /// </summary>
        internal static ConfigEntry<bool>   AddButton;
        /// <summary>
        /// An empty value makes ApplyLabel fall back to the language-dependent default.
        /// </summary>
        internal static ConfigEntry<string> ButtonLabel;
        /// <summary>
        /// When false, OnDepositClicked still runs the deposit but shows no result message; a
        /// failure message is still shown.
        /// </summary>
        internal static ConfigEntry<bool>   ShowMessage;
        /// <summary>
        /// Gates only the per-click summary line written at the end of Run.
        /// </summary>
        internal static ConfigEntry<bool>   DebugLogging;

        // Exposed to Patches.
        internal static MethodInfo UpdateRecipeMethod;

        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches this instance applied.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Order matters: settings are bound before patching, because the UpdateRecipe postfix
        /// reads Enabled and AddButton and would hit null entries otherwise.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // Each Bind creates or reads an entry in the plugin's config file; the default applies
            // only when the key is absent.
            Enabled = Config.Bind("General", "Enabled", true,
                "总开关。关闭后按钮不再出现，行为完全恢复原版。");
            Range = Config.Bind("General", "Range", 10f,
                "以玩家为中心、搜索容器的半径（米）。打开制作台时，还会以制作台为中心再搜一遍，" +
                "所以把箱子放在工作台旁边即可被分发到。默认 10 米，与原版工作台建造半径一致。");
            UseStationBuildRange = Config.Bind("General", "UseStationBuildRange", true,
                "使用制作台自身的建造半径（会随台子升级/加装扩展而变大）作为搜索范围。" +
                "开启后，箱子只要在制作台的建造圈内就能被分发到。");
            RequireAccess = Config.Bind("General", "RequireAccess", true,
                "只分发到你有权访问的容器。私人箱子（Privacy=Private）仅其建造者可用；" +
                "多人游戏里可以防止把东西塞进别人的私人箱子。");
            KeepEquipped = Config.Bind("General", "KeepEquipped", true,
                "保留身上已装备的物品（武器、护甲、腰带、工具等），不把它们塞进箱子。" +
                "关闭后连装备也会被分发，可能把自己扒光，请谨慎。");
            SkipHotbar = Config.Bind("General", "SkipHotbar", true,
                "保留快捷栏里的物品（按键 1-8 切换的背包第一行），不把它们塞进箱子。" +
                "方便保留常用的食物、药水、工具。");
            AddButton = Config.Bind("General", "AddButton", true,
                "是否在制作台界面里添加「分发」按钮。关闭后本 mod 不做任何界面改动。改完需重启游戏。");
            ButtonLabel = Config.Bind("General", "ButtonLabel", "",
                "「分发」按钮上显示的文字。留空 = 自动：中文界面显示「分发」，其他语言显示「Deposit」。");
            ShowMessage = Config.Bind("General", "ShowMessage", true,
                "分发完成后在屏幕中央提示结果（分发了几件、有几件没能放进箱子）。");
            DebugLogging = Config.Bind("Diagnostics", "DebugLogging", false,
                "输出分发细节日志，用于排查问题。正常游玩建议关闭。");

            // A patch failure is caught and logged so the plugin still finishes loading; the game
            // then simply shows no button.
            _harmony = new Harmony(PluginGuid);
            try { Patches.Apply(_harmony); }
            catch (System.Exception ex) { Log.LogError("[DepositAll] 挂载补丁失败：" + ex); }
            // Runs after patching, so its postfix count includes this plugin's own postfix when
            // Apply succeeded.
            LogPatchStatus();
            Log.LogInfo("ValheimDepositAll loaded (v" + PluginVersion + ")");
            Log.LogInfo("[DepositAll] enabled=" + Enabled.Value +
                ", range=" + Range.Value +
                ", useStationBuildRange=" + UseStationBuildRange.Value +
                ", requireAccess=" + RequireAccess.Value +
                ", keepEquipped=" + KeepEquipped.Value +
                ", skipHotbar=" + SkipHotbar.Value +
                ", addButton=" + AddButton.Value);
        }

        /// <summary>
        /// Resolves UpdateRecipe(Player, float) again and logs how many prefixes and postfixes it
        /// carries. Postfixes from any plugin are counted, so postfix=0 means this one did not
        /// attach.
        /// </summary>
        private static void LogPatchStatus()
        {
            UpdateRecipeMethod = AccessTools.Method(typeof(InventoryGui), "UpdateRecipe",
                new[] { typeof(Player), typeof(float) });
            if (UpdateRecipeMethod == null)
            {
                Log.LogError("[DepositAll][diag] InventoryGui.UpdateRecipe(Player, float) 未找到！" +
                             "游戏版本可能不兼容，按钮将不会出现。");
                return;
            }
            // GetPatchInfo returns null for a method no plugin has patched; the null-conditionals
            // then log 0 for both counts.
            HarmonyLib.Patches patchInfo = Harmony.GetPatchInfo(UpdateRecipeMethod);
            Log.LogInfo("[DepositAll][diag] InventoryGui.UpdateRecipe: prefix=" +
                        (patchInfo?.Prefixes?.Count ?? 0) + ", postfix=" + (patchInfo?.Postfixes?.Count ?? 0));
        }

        /// <summary>
        /// Removes this Harmony id's patches and destroys the button, so no postfix or click
        /// handler outlives the plugin.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            Patches.Cleanup();
        }
    }

    // ------------------------------------------------------------------ //
    //  Container discovery
    // ------------------------------------------------------------------ //

    internal static class ContainerAccess
    {
        // 场景里的全部容器索引。比每帧/每次点击都 FindObjectsByType 扫一遍便宜得多，
        // 5 秒过期足够：箱子几乎不会在瞬间出现/消失，漏了下次点击就会扫到。
        private static readonly List<Container> All = new List<Container>();
        /// <summary>
        /// Time.time after which the index is stale; the initial -1 makes the first Find scan.
        /// </summary>
        private static float _nextScan = -1f;

        /// <summary>
        /// One search centre and its radius; a container counts as in range if it is within the
        /// radius of at least one centre.
        /// </summary>
        private struct Origin
        {
            public Vector3 Pos;
            public float Range;
        }

        // 复用容器，避免每帧分配；调用方拿到后必须立刻消费完。
        private static readonly List<Origin>    Origins = new List<Origin>();
        /// <summary>
        /// The list Find returns is this shared instance; the next Find call clears and refills it.
        /// </summary>
        private static readonly List<Container> Result  = new List<Container>();

        /// <summary>
        /// Builds the candidate list. It refreshes the scene index if stale, sets up one or two
        /// search centres, filters by inventory, access and range, and sorts by distance from the
        /// player. Example: Range 10 and a station build range of 20 give centres player/10 and
        /// station/20; a range set below its floor, such as 5, is raised to 10.
        /// </summary>
        public static List<Container> Find(Player player)
        {
            Result.Clear();
            // A null player yields the empty shared list, which Run treats as no candidates.
            if (player == null) return Result;

            ScanIfStale();

            float baseRange  = Mathf.Max(0.5f, DepositAllPlugin.Range.Value);
            bool  useStation = DepositAllPlugin.UseStationBuildRange.Value;

            Origins.Clear();
            Origins.Add(new Origin { Pos = player.transform.position, Range = baseRange });
            // Returns null when no crafting station is in use, leaving only the player-centred
            // search.
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null && useStation)
                Origins.Add(new Origin
                {
                    Pos   = station.transform.position,
                    Range = Mathf.Max(baseRange, station.GetStationBuildRange())
                });

            // Read once here, because Accessible compares it to each private container's creator.
            long playerId = player.GetPlayerID();

            for (int i = 0; i < All.Count; i++)
            {
                Container c = All[i];
                // The index can hold containers destroyed since the last scan; Unity's null check
                // catches them, and containers without an inventory cannot receive items.
                if (c == null || c.GetInventory() == null) continue;
                if (DepositAllPlugin.RequireAccess.Value && !Accessible(c, playerId)) continue;
                if (!InRange(c.transform.position)) continue;
                Result.Add(c);
            }

            Vector3 origin = player.transform.position;
            // Sorting by squared distance keeps the order the same as by true distance without a
            // square root. Run fills the nearest matching containers first.
            Result.Sort((a, b) => (a.transform.position - origin).sqrMagnitude
                                   .CompareTo((b.transform.position - origin).sqrMagnitude));
            return Result;
        }

        /// <summary>
        /// Returns true on the first centre that covers the position; Vector3.Distance is the true
        /// Euclidean distance, so the test is spherical and includes height.
        /// </summary>
        private static bool InRange(Vector3 pos)
        {
            for (int i = 0; i < Origins.Count; i++)
                if (Vector3.Distance(pos, Origins[i].Pos) <= Origins[i].Range) return true;
            return false;
        }

        /// <summary>
        /// Rescans at most every 5 seconds while the index is non-empty. An empty index is
        /// rescanned on every call instead of waiting out the interval.
        /// </summary>
        private static void ScanIfStale()
        {
            if (Time.time < _nextScan && All.Count > 0) return;
            // The next deadline is set before scanning, so a failed scan still waits 5 seconds
            // before trying again, unless the index stays empty.
            _nextScan = Time.time + 5f;
            All.Clear();
            try
            {
                // Unity 6 提供此重载（去掉了不排序的歧义重载）；2022.x 只有无参版本。
                foreach (Container c in
                    Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                    if (c != null) All.Add(c);
            }
            catch
            {
                // Fallback path taken when the sorted-mode overload throws.
                foreach (Container c in Object.FindObjectsOfType<Container>())
                    if (c != null) All.Add(c);
            }
        }

        /// <summary>
        /// Decides access only from the container's privacy setting and, for private ones, its
        /// Piece creator id. Ownership, locks and any other state of the container are not
        /// consulted.
        /// </summary>
        public static bool Accessible(Container c, long playerId)
        {
            switch (c.m_privacy)
            {
                case Container.PrivacySetting.Public:
                    return true;
                case Container.PrivacySetting.Private:
                    Piece p = c.GetComponent<Piece>();
                    // A private container without a Piece component is refused, because no creator
                    // can be read.
                    return p != null && p.GetCreator() == playerId;
                default:
                    // 其他（Group）：保守起见默认拒绝。
                    return false;
            }
        }

        /// <summary>
        /// 往箱子里放东西之前，先取得它的网络对象所有权。
        /// </summary>
        public static void Claim(Container c)
        {
            // Ownership is claimed only when the view is valid and another peer owns it. Any
            // exception is swallowed, and the caller goes on to add items either way.
            try
            {
                ZNetView view = c.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner())
                    view.ClaimOwnership();
            }
            catch { }
        }

        // 按 m_shared.m_name 判断箱子里是否已有同类物品。
        public static bool ContainsSameKind(Inventory inv, ItemDrop.ItemData item)
        {
            // Matching is by shared name only, so any quality or world level of the same item
            // makes a container a match for Run.
            if (inv == null || item == null) return false;
            string name = item.m_shared.m_name;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it != null && it.m_shared.m_name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts how many units of the item the inventory could still take: room left on partial
        /// stacks that SameStack accepts, plus a full stack for each empty slot. Example: max 50,
        /// one stack of 30 at the same quality and 2 empty slots gives 20 + 100 = 120.
        /// </summary>
        public static int FreeSpaceFor(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return 0;
            // Clamped to at least 1, so an item reporting a max stack of 0 still counts as one
            // unit per empty slot.
            int max  = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int free = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it != null && SameStack(it, item)) free += max - it.m_stack;
            }
            free += inv.GetEmptySlots() * max;
            return free;
        }

        // 必须质量/等级一致才算"叠在一起"，否则会被当成稀有度不同的东西。
        private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // The last condition leaves out full stacks, so they add no room rather than a zero or
            // negative amount.
            return a.m_shared.m_name == b.m_shared.m_name &&
                   a.m_quality == b.m_quality &&
                   a.m_worldLevel == b.m_worldLevel &&
                   a.m_stack < Mathf.Max(1, a.m_shared.m_maxStackSize);
        }
    }

    // ------------------------------------------------------------------ //
    //  Distribution
    // ------------------------------------------------------------------ //

    internal static class Distributor
    {
        /// <summary>
        /// All counts are in item units (stack sizes), not stacks. Each leftover unit is added to
        /// exactly one of LeftoverNoSpace or LeftoverNoChest, so their sum equals Leftover.
        /// </summary>
        internal struct Result
        {
            public int  Moved;             // 实际进了箱子
            public int  Leftover;          // 留在身上
            /// <summary>
            /// Number of distinct containers that accepted at least one unit.
            /// </summary>
            public int  Containers;
            /// <summary>
            /// True only when Find returned at least one container; OnDepositClicked uses it to
            /// report that no containers are nearby.
            /// </summary>
            public bool SawCandidates;

            /// The leftover failed because the matching containers are full.
            public int LeftoverNoSpace;

            /// The leftover failed because no container holds this kind of item.
            public int LeftoverNoChest;
        }

        /// <summary>
        /// For each eligible inventory stack, walks the containers nearest first. It skips
        /// containers without the same kind of item or without room, claims each container once,
        /// and moves what fits until the stack is exhausted. Example: 30 wood, chest A holds wood
        /// with 20 free, chest B holds wood but is full: 20 move, and the other 10 count as
        /// Leftover and LeftoverNoSpace.
        /// </summary>
        internal static Result Run(Player player)
        {
            Result r = new Result();
            if (player == null) return r;

            // Both early returns leave SawCandidates false, so the caller shows the no-containers
            // message here as well.
            Inventory inv = player.GetInventory();
            if (inv == null) return r;

            // The returned list is ContainerAccess's shared instance; it stays valid here because
            // nothing in the loop calls Find again.
            List<Container> targets = ContainerAccess.Find(player);
            if (targets.Count == 0) return r;
            r.SawCandidates = true;

            // Snapshot：分发过程中会动物品列表，直接遍历会跳项。
            List<ItemDrop.ItemData> source = new List<ItemDrop.ItemData>(inv.GetAllItems());

            // Both settings are read once, so a change during a click does not split the run
            // between two behaviours.
            bool keepEquipped = DepositAllPlugin.KeepEquipped.Value;
            bool skipHotbar   = DepositAllPlugin.SkipHotbar.Value;
            // Separate sets: touched records every container claimed, and used records only those
            // that accepted items, which feeds r.Containers.
            var touchedContainers = new HashSet<Container>();
            var usedContainers    = new HashSet<Container>();

            for (int idx = 0; idx < source.Count; idx++)
            {
                ItemDrop.ItemData item = source[idx];
                if (item == null || item.m_stack <= 0) continue;
                if (keepEquipped && player.IsItemEquiped(item)) continue;
                // Row 0 of the inventory grid is treated as the hotbar.
                if (skipHotbar && item.m_gridPos.y == 0) continue;

                int remaining = item.m_stack;
                bool hasMatch = false;
                // The loop condition stops as soon as the stack is fully placed, so farther
                // containers are never claimed for it.
                for (int t = 0; t < targets.Count && remaining > 0; t++)
                {
                    Container c = targets[t];
                    if (c == null) continue;
                    Inventory ci = c.GetInventory();
                    // Only containers already holding this item by name are candidates. An item no
                    // nearby container holds stays on the player and counts as LeftoverNoChest.
                    if (ci == null || !ContainerAccess.ContainsSameKind(ci, item)) continue;
                    // Set before the free-space test, so a match whose containers are all full
                    // counts as LeftoverNoSpace rather than NoChest.
                    hasMatch = true;

                    int free = ContainerAccess.FreeSpaceFor(ci, item);
                    if (free <= 0) continue;

                    // Claim ownership once per container before the first transfer into it.
                    if (!touchedContainers.Contains(c))
                    {
                        ContainerAccess.Claim(c);
                        touchedContainers.Add(c);
                    }

                    // Asks for no more than both the container's room and what is still left of
                    // this stack.
                    int moved = MoveInto(inv, item, ci, Mathf.Min(free, remaining));
                    if (moved > 0) { remaining -= moved; r.Moved += moved; usedContainers.Add(c); }
                }
                // Items left unmoved stay in the player's inventory; only the counters record
                // them.
                if (remaining > 0)
                {
                    r.Leftover += remaining;
                    if (hasMatch) r.LeftoverNoSpace += remaining;
                    else          r.LeftoverNoChest += remaining;
                }
            }

            // The player's inventory is refreshed once at the end; each receiving container is
            // refreshed inside MoveInto.
            if (r.Moved > 0) NotifyChanged(inv);
            r.Containers = usedContainers.Count;

            if (DepositAllPlugin.DebugLogging.Value)
                DepositAllPlugin.Log.LogInfo("[DepositAll] 分发完成：moved=" + r.Moved +
                    ", leftover=" + r.Leftover + ", usedContainers=" + r.Containers +
                    ", 范围内容器=" + targets.Count);
            return r;
        }

        // 克隆物品 → 改堆叠数、去掉装备标记 → 放进箱子 → 按箱子里同类物品数量的
        // 变化算出实际收下了多少，只从背包里移出这么多。箱子一件都没收时，背包不动。
        private static int MoveInto(Inventory from, ItemDrop.ItemData item,
                                    Inventory target, int amount)
        {
            // The live stack is read again instead of trusting the caller's remaining count; unit
            // is the smaller of the request and what is held.
            int available = item.m_stack;
            if (available <= 0) return 0;
            int unit = Mathf.Min(amount, available);
            if (unit <= 0) return 0;

            // 复核：分发期间背包可能已被别的逻辑改过，只搬真正还持有的物品。
            try { if (!from.GetAllItems().Contains(item)) return 0; }
            catch { return 0; }

            // Clone failures are logged and give 0, so Run goes on to the next container or item.
            ItemDrop.ItemData clone;
            try { clone = item.Clone(); }
            catch (System.Exception e)
            {
                DepositAllPlugin.Log.LogError("[DepositAll] 复制物品失败：" + e);
                return 0;
            }
            if (clone == null) return 0;

            clone.m_stack    = unit;
            // Cleared so the copy placed in the container is not marked as equipped.
            clone.m_equipped = false;

            string name = item.m_shared.m_name;
            int quality = item.m_quality;
            int world   = item.m_worldLevel;
            // Counts units of the exact same name, quality and world level before the add. The
            // difference after AddItem is how much the container really took, whatever AddItem
            // itself reports.
            int before  = CountExact(target, name, quality, world);

            target.AddItem(clone);

            // Example: 40 matching units before, a 20-unit clone added, 60 after: accepted is 20
            // and 20 units leave the player.
            int accepted = CountExact(target, name, quality, world) - before;
            if (accepted <= 0) return 0;          // 箱子没收，什么也不动
            // The count can rise by more than the clone only if something else changed the
            // container in between; capping keeps removal within the requested unit.
            if (accepted > unit) accepted = unit; // 保险：绝不移出超过请求的数量

            from.RemoveItem(item, accepted);
            NotifyChanged(target);

            return accepted;
        }

        /// <summary>
        /// Sums stack sizes of items matching all three keys; items differing in quality or world
        /// level are not counted.
        /// </summary>
        private static int CountExact(Inventory inv, string name, int quality, int worldLevel)
        {
            int n = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it != null && it.m_shared.m_name == name &&
                    it.m_quality == quality && it.m_worldLevel == worldLevel)
                    n += it.m_stack;
            }
            return n;
        }

        /// <summary>
        /// Resolved once when Distributor is first used; if the game has no Changed(bool, bool),
        /// this is null and NotifyChanged does nothing.
        /// </summary>
        private static readonly MethodInfo MChanged =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        private static void NotifyChanged(Inventory inv)
        {
            // Both arguments are passed as false; any exception from the call is swallowed.
            try { MChanged?.Invoke(inv, new object[] { false, false }); }
            catch { }
        }

        /// <summary>
        /// Builds Chinese and English texts side by side and lets L pick one. Example: Moved 25,
        /// Containers 2, Leftover 10 with NoChest 6 and NoSpace 4 gives "Deposited 25 item(s) into
        /// 2 container(s), 6 had no matching container, 4 did not fit (full), kept in inventory".
        /// </summary>
        internal static string FormatResult(Result r)
        {
            string zh = "已分发 " + r.Moved + " 件到 " + r.Containers + " 个箱子";
            string en = "Deposited " + r.Moved + " item(s) into " + r.Containers + " container(s)";
            if (r.Leftover > 0)
            {
                // 留下的东西大多是"没有对应分类的箱子"，而不只是"箱子满了"。
                var reasonsZh = new List<string>();
                var reasonsEn = new List<string>();
                // The no-container reason is listed before the full-container reason whenever both
                // are present.
                if (r.LeftoverNoChest > 0)
                {
                    reasonsZh.Add(r.LeftoverNoChest + " 件没有对应分类的箱子");
                    reasonsEn.Add(r.LeftoverNoChest + " had no matching container");
                }
                if (r.LeftoverNoSpace > 0)
                {
                    reasonsZh.Add(r.LeftoverNoSpace + " 件因箱子已满");
                    reasonsEn.Add(r.LeftoverNoSpace + " did not fit (full)");
                }
                // This branch can only run if the two reason counts are both zero while Leftover
                // is positive. Since every leftover unit is given a reason, it serves only as a
                // fallback wording.
                if (reasonsZh.Count == 0)
                {
                    zh += "，" + r.Leftover + " 件留在身上";
                    en += ", " + r.Leftover + " kept in inventory";
                }
                else
                {
                    zh += "，" + string.Join("，", reasonsZh) + "，留在身上";
                    en += ", " + string.Join(", ", reasonsEn) + ", kept in inventory";
                }
            }
            return Patches.L(zh, en);
        }
    }

    // ------------------------------------------------------------------ //
    //  UI: add a button next to 制作 and hook up the click.
    // ------------------------------------------------------------------ //

    internal static class Patches
    {
        // ===================== UI button =====================

        private const string ButtonName = "DepositAllButton";

        /// <summary>
        /// Unity's overloaded null makes this compare equal to null once the UI destroys the
        /// object, which is what lets EnsureButton rebuild it.
        /// </summary>
        private static GameObject _buttonGo;
        private static TMP_Text   _label;
        // 创建/复用按钮时作为参照的制作按钮。
        private static Transform  _anchor;

        // 由 DepositAllPlugin.Awake 调用（手动打补丁而非 PatchAll）。
        public static void Apply(Harmony harmony)
        {
            // In the Awake order the cached field is still null, so the AccessTools lookup
            // supplies the target.
            var target = DepositAllPlugin.UpdateRecipeMethod
                         ?? AccessTools.Method(typeof(InventoryGui), "UpdateRecipe",
                             new[] { typeof(Player), typeof(float) });
            if (target == null)
            {
                DepositAllPlugin.Log.LogError("[DepositAll] 找不到 InventoryGui.UpdateRecipe，无法挂载按钮补丁");
                return;
            }
            // Only a postfix is attached, so the game's own UpdateRecipe always runs in full
            // before the button logic.
            harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches),
                    nameof(UpdateRecipe_Postfix))));
            DepositAllPlugin.Log.LogInfo("[DepositAll] 已挂载补丁 InventoryGui.UpdateRecipe");
        }

        // UpdateRecipe 由游戏每帧调用（制作列表刷新）。在这里做按钮的创建/显隐最稳定。
        private static void UpdateRecipe_Postfix(InventoryGui __instance, Player player)
        {
            // Harmony fills __instance and player by parameter name. When either setting is off
            // the postfix returns before doing anything, so it neither creates nor hides the
            // button.
            if (!DepositAllPlugin.Enabled.Value || !DepositAllPlugin.AddButton.Value) return;
            if (__instance == null || player == null) return;

            EnsureButton(__instance);
            if (_buttonGo == null) return;

            // Guards both calls with a state check, so the postfix does not set state that is
            // already correct.
            if (!_buttonGo.activeSelf) _buttonGo.SetActive(true);

            var btn = _buttonGo.GetComponent<Button>();
            if (btn != null)
            {
                // Matches the checks in OnDepositClicked, so a click the handler would refuse is
                // shown as disabled.
                bool canUse = !player.IsTeleporting() && !player.IsDead();
                if (btn.interactable != canUse) btn.interactable = canUse;
            }
        }

        // 克隆「制作」按钮，排在它后面，字换成「分发」。
        // 克隆自带的文字会删掉，换成一个自建的独立标签子物体。
        private static void EnsureButton(InventoryGui gui)
        {
            // 按钮还在就不再创建；界面重建后旧按钮被销毁，这里会重新创建。
            if (_buttonGo != null) return;

            // Without the crafting button or its parent there is nothing to clone or attach to;
            // the next postfix tries again.
            if (gui.m_craftButton == null) return;
            Transform craftBtn = gui.m_craftButton.transform;
            Transform parent = craftBtn.parent;
            if (parent == null) return;

            // 复用上一次创建、仍在界面里的按钮。
            Transform existing = parent.Find(ButtonName);
            if (existing != null)
            {
                _buttonGo = existing.gameObject;
                _label = existing.GetComponentInChildren<TMP_Text>(true);
                _anchor = craftBtn;
                // Reapplied on reuse so a changed label setting or language shows up after the
                // cached reference was lost.
                ApplyLabel();
                return;
            }

            GameObject go;
            try { go = Object.Instantiate(craftBtn.gameObject, parent); }
            catch (System.Exception e)
            {
                DepositAllPlugin.Log.LogError("[DepositAll] 创建界面按钮失败：" + e);
                return;
            }
            go.name = ButtonName;
            // Puts the clone directly after the crafting button, which decides its place when the
            // parent has a layout group.
            go.transform.SetSiblingIndex(craftBtn.GetSiblingIndex() + 1);

            var tooltip = go.GetComponent<UITooltip>();
            // The cloned tooltip would show the crafting button's hint, so it is removed.
            if (tooltip != null) Object.Destroy(tooltip);

            // 删掉克隆按钮自带的文字，改用下面自建的独立 TMP_Text 显示。
            TMP_Text clonedText = go.GetComponentInChildren<TMP_Text>(true);
            // Object.Destroy is deferred to the end of the frame, so the cloned text still exists
            // during the rest of this method; the new label lives on its own child.
            if (clonedText != null) Object.Destroy(clonedText.gameObject);

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(go.transform, false);
            var lrt = labelGo.GetComponent<RectTransform>();
            // Anchors 0..1 with zero offsets stretch the label over the whole button rect.
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero; lrt.offsetMax = Vector2.zero;

            var txt = labelGo.AddComponent<TextMeshProUGUI>();
            txt.alignment = TextAlignmentOptions.Center;
            txt.fontSize = 18f;            // 保底大小，下面会换成制作按钮文字的字号。
            txt.color = Color.white;
            // Disabled so the label does not intercept clicks meant for the button.
            txt.raycastTarget = false;
            // Font, size and colour are taken from the original crafting button's text, not the
            // clone's, whose text is being removed.
            TMP_Text parentText = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
            if (parentText != null)
            {
                txt.font = parentText.font;
                txt.fontSize = parentText.fontSize;
                txt.color = parentText.color;
            }
            _label = txt;

            var btn = go.GetComponent<Button>();
            if (btn != null)
            {
                // Clears the listeners copied with the clone, so the new button does not also
                // trigger crafting.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(OnDepositClicked);
                btn.interactable = true;
            }
            else
            {
                DepositAllPlugin.Log.LogWarning("[DepositAll] 克隆出的按钮对象上没有 Button 组件");
            }

            // 尺寸/锚点与制作按钮对齐，并摆在它下方。
            go.AddComponent<DepositButtonPlacement>().Bind(craftBtn as RectTransform);

            var parentRect = parent as RectTransform;
            // Forces the layout group to place the new child now instead of waiting for the next
            // layout pass.
            if (parentRect != null && parent.GetComponent<LayoutGroup>() != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);

            _buttonGo = go;
            _anchor = craftBtn;
            ApplyLabel();

            // Diagnostics only; a failure here is logged as a warning and does not undo the
            // button.
            try
            {
                var layout = parent.GetComponent<LayoutGroup>();
                var gp = parent.parent != null ? parent.parent.GetComponent<LayoutGroup>() : null;
                DepositAllPlugin.Log.LogInfo("[DepositAll] 已添加界面按钮：父节点=" + parent.name +
                    "，布局组=" + (layout != null ? layout.GetType().Name : "无") +
                    "，父父节点布局组=" + (gp != null ? gp.GetType().Name : "无") +
                    "，兄弟数=" + parent.childCount +
                    "，制作按钮兄弟序号=" + craftBtn.GetSiblingIndex());
            }
            catch (System.Exception e)
            {
                DepositAllPlugin.Log.LogWarning("[DepositAll] 打印按钮布局信息失败：" + e.Message);
            }
        }

        /// <summary>
        /// Runs on the button's click. It rechecks the local player, runs the deposit, and picks
        /// one message from the result, checking the cases in order. A thrown exception is logged
        /// and reported with a failure message even when ShowMessage is off.
        /// </summary>
        private static void OnDepositClicked()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting() || p.IsDead()) return;
            Distributor.Result r;
            try { r = Distributor.Run(p); }
            catch (System.Exception e)
            {
                DepositAllPlugin.Log.LogError("[DepositAll] 分发失败：" + e);
                Message(L("分发失败，详见日志", "Deposit failed, see log"));
                return;
            }
            if (!DepositAllPlugin.ShowMessage.Value) return;
            if (!r.SawCandidates)
                Message(L("附近没有可用的箱子", "No accessible containers nearby"));
            else if (r.Moved <= 0 && r.Leftover > 0 && r.LeftoverNoChest == r.Leftover)
                Message(L("附近箱子中没有对应分类，未分发任何物品",
                          "No nearby container holds this kind of item"));
            else if (r.Moved <= 0 && r.Leftover > 0)
                Message(L("同类箱子已满，没有分发任何物品", "Matching containers are full, nothing was deposited"));
            else if (r.Moved <= 0 && r.Leftover <= 0)
                Message(L("身上没有可分发的物品", "Nothing to deposit"));
            else
                Message(Distributor.FormatResult(r));
        }

        /// <summary>
        /// The configured label wins; an empty or unbound setting falls back to the
        /// language-dependent word, which is evaluated only when the button is created or reused.
        /// </summary>
        internal static void ApplyLabel()
        {
            if (_label == null) return;
            string text = DepositAllPlugin.ButtonLabel != null ? DepositAllPlugin.ButtonLabel.Value : null;
            if (string.IsNullOrEmpty(text))
                text = L("分发", "Deposit");
            _label.text = text;
        }

        // 按钮文字自动随游戏语言走：中文界面显示「分发」，其余显示「Deposit」。
        internal static bool IsChinese()
        {
            try
            {
                // A missing Localization instance gives a null language and so English; any
                // exception also falls back to English.
                string lang = Localization.instance?.GetSelectedLanguage();
                return lang == "Chinese" || lang == "Chinese_Trad";
            }
            catch { return false; }
        }

        /// <summary>
        /// Evaluates the language on every call, so messages follow a language change at once.
        /// </summary>
        internal static string L(string zh, string en)
        {
            return IsChinese() ? zh : en;
        }

        // 在屏幕中央显示提示。
        internal static void Message(string msg)
        {
            // Shown only to the local player; a missing player or a throwing HUD is ignored.
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg); }
            catch { }
        }

        // =============================================================== //

        public static void Cleanup()
        {
            // Resetting all three references makes a later EnsureButton treat the UI as fresh.
            if (_buttonGo != null) Object.Destroy(_buttonGo);
            _buttonGo = null; _label = null; _anchor = null;
        }
    }

    /// <summary>
    /// Added to the cloned button. Each LateUpdate, after layout and the game's own updates, it
    /// keeps the button tied to the crafting button.
    /// </summary>
    internal class DepositButtonPlacement : MonoBehaviour
    {
        private RectTransform _self;
        private RectTransform _target;
        /// <summary>
        /// Size, anchors and pivot are copied only once, on the first LateUpdate, so later changes
        /// to the crafting button's size are not followed.
        /// </summary>
        private bool          _sized;

        private const float GapY = 4f;

        public void Bind(RectTransform target)
        {
            _self   = transform as RectTransform;
            _target = target;
        }

        private void LateUpdate()
        {
            // Both references are set by Bind; until then, or after the crafting button is
            // destroyed, the method does nothing.
            if (_self == null || _target == null) return;

            // 父节点带 LayoutGroup 时位置由布局系统决定，不覆写坐标。
            Transform pp = _self.parent;
            bool parentOwnsLayout = pp != null && pp.GetComponent<LayoutGroup>() != null;

            if (!_sized)
            {
                _self.sizeDelta  = _target.sizeDelta;
                _self.anchorMin  = _target.anchorMin;
                _self.anchorMax  = _target.anchorMax;
                _self.pivot      = _target.pivot;
                _sized = true;
            }

            if (parentOwnsLayout) return;

            // Falls back to sizeDelta when the rect has no height yet; if both are 1 or less,
            // positioning waits for a later frame.
            float h = _target.rect.height > 1f ? _target.rect.height : _target.sizeDelta.y;
            if (h <= 1f) return;

            Vector2 tp = _target.anchoredPosition;
            // Places the button one height plus a 4-unit gap below the target. Example: target at
            // (0, -100) with height 40 gives (0, -144), assuming the shared pivot and anchors.
            _self.anchoredPosition = new Vector2(tp.x, tp.y - h - GapY);
        }
    }
}
