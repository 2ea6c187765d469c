// Stand-in for Valheim's items (plain game stand-in; the game cannot be had here): ItemDrop/ItemData, Inventory, Container, ObjectDB, Vector2i, PieceTable.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class PieceTable { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public float m_maxAdrenaline;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public Sprite GetIcon() { Sprite[] icons = m_shared.m_icons; return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)]; }
        public float GetWeight() { return m_shared.m_weight * m_stack; }
        public bool IsEquipable() { ItemType t = m_shared.m_itemType; return t != ItemType.Material && t != ItemType.Consumable && t != ItemType.Trophy && t != ItemType.Misc && t != ItemType.None; }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    /// <summary>
    /// This stub stores the name and size but drops the background sprite, while the game's
    /// Inventory keeps it for its screens.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public float GetTotalWeight() { return m_totalWeight; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public ItemDrop.ItemData GetItem(string name) { return m_inventory.Find(i => i.m_shared.m_name == name); }
    public int CountItems(string name) { int n = 0; foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack; return n; }

    private bool EmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_variant != b.m_variant || a.m_customData.Count != b.m_customData.Count) return false;
        foreach (KeyValuePair<string, string> pair in a.m_customData) if (!b.m_customData.TryGetValue(pair.Key, out string v) || v != pair.Value) return false;
        return true;
    }

    // Stacks onto matching stacks first, then takes empty slots; what does not fit stays in the item.
    private int Place(ItemDrop.ItemData item)
    {
        int placed = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (stack == item || !Same(stack, item)) continue;
            int n = Math.Min(item.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            if (n <= 0) continue;
            stack.m_stack += n; item.m_stack -= n; placed += n;
        }
        while (item.m_stack > 0 && EmptySlot(out Vector2i pos))
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(item.m_stack, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = pos;
            item.m_stack -= part.m_stack; placed += part.m_stack;
            m_inventory.Add(part);
        }
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int before = item.m_stack;
        Place(item);
        Changed();
        return item.m_stack == 0 || item.m_stack < before;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null && !Same(at, item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (at != null) amount = Math.Min(amount, item.m_shared.m_maxStackSize - at.m_stack);
        if (amount <= 0) return false;
        if (at != null) at.m_stack += amount;
        else { ItemDrop.ItemData part = item.Clone(); part.m_stack = amount; part.m_gridPos = new Vector2i(x, y); m_inventory.Add(part); }
        item.m_stack -= amount;
        Changed();
        return true;
    }

    // Makes the item from its prefab by name (as the game does through ObjectDB), as loading does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData)
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack; item.m_durability = durability; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_customData = new Dictionary<string, string>(customData);
        if (pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && GetItemAt(pos.x, pos.y) == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            ItemDrop.ItemData moving = item.Clone();
            moving.m_equipped = false;
            if (!AddItem(moving)) continue;
            if (moving.m_stack <= 0) fromInventory.m_inventory.Remove(item); else item.m_stack = moving.m_stack;
        }
        fromInventory.Changed();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData moving = item.Clone();
        moving.m_stack = amount; moving.m_equipped = false;
        int before = amount;
        if (!AddItem(moving, amount, x, y)) return false;
        item.m_stack -= before - moving.m_stack;
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? item.m_shared.m_name : item.m_dropPrefab.name);
            pkg.Write(item.m_stack); pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            Dictionary<string, string> custom = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) { string k = pkg.ReadString(); custom[k] = pkg.ReadString(); }
            AddItem(name, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, custom);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        m_totalWeight = weight;
        if (m_onChanged != null) m_onChanged();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    private Inventory m_inventory;
    public Inventory GetInventory() { if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height); return m_inventory; }
}

// The game's prefab registry. Items the stand-in has not seen before are made on demand from their name
// (icon, stack size, type by name: foods are consumables, build tools carry a piece table), so loading can remake them.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private Transform m_root;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items) if (go != null && go.name == name) return go;
        // When no registered prefab has the name, this stub builds one and adds it to m_items, so
        // the call never gives null; the game's GetItemPrefab gives null for a name it does not
        // hold.
        if (m_root == null)
        {
            GameObject root = new GameObject("_ItemPrefabs");
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            m_root = root.transform;
        }
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(m_root, false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        string lower = name.ToLowerInvariant();
        shared.m_name = name;
        shared.m_icons = new[] { StandInGame.Icon(name) };
        bool tool = lower.Contains("hammer") || lower.Contains("hoe") || lower.Contains("cultivator");
        if (tool) { shared.m_itemType = ItemDrop.ItemData.ItemType.Tool; shared.m_buildPieces = new PieceTable(); shared.m_weight = 2f; }
        else if (lower.Contains("sword") || lower.Contains("axe") || lower.Contains("club") || lower.Contains("knife") || lower.Contains("spear") || lower.Contains("mace"))
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; shared.m_weight = 1.5f;
            shared.m_skillType = lower.Contains("axe") ? Skills.SkillType.Axes : lower.Contains("club") || lower.Contains("mace") ? Skills.SkillType.Clubs : lower.Contains("knife") ? Skills.SkillType.Knives : lower.Contains("spear") ? Skills.SkillType.Spears : Skills.SkillType.Swords;
        }
        else if (lower.Contains("shield")) shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        else if (lower.Contains("trinket")) { shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket; shared.m_maxAdrenaline = 30f; }
        else { shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize = 50; shared.m_weight = 0.5f; }
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    // Status effect prefabs by name, made on demand: Resting is the cozy countdown to Rested, Poison hurts each second,
    // names with "health" heal over their time, GP_* are forsaken powers (5 min), the rest plain effects.
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    /// <summary>
    /// The game's lookup gives null for an effect it does not hold, but this stub builds and
    /// registers one for any name it has not seen, so the result is never null.
    /// </summary>
    public StatusEffect GetStatusEffect(string name)
    {
        StatusEffect found = m_StatusEffects.Find(se => se != null && se.name == name);
        if (found != null) return found;
        string lower = name.ToLowerInvariant();
        StatusEffect made;
        if (name == "Resting") made = ScriptableObject.CreateInstance<SE_Cozy>();
        else if (name == "Poison") { SE_Stats poison = ScriptableObject.CreateInstance<SE_Stats>(); poison.m_tickInterval = 1f; poison.m_healthPerTick = -1f; poison.m_ttl = 10f; made = poison; }
        else if (lower.Contains("health")) { SE_Stats potion = ScriptableObject.CreateInstance<SE_Stats>(); potion.m_ttl = 30f; potion.m_healthOverTime = 30f; potion.m_healthOverTimeInterval = 5f; made = potion; }
        else made = ScriptableObject.CreateInstance<StatusEffect>();
        if (name == "Rested") made.m_ttl = 480f;
        if (name.StartsWith("GP_")) { made.m_ttl = 300f; made.m_cooldown = 1200f; made.m_category = "GuardianPower"; }
        made.name = name;
        made.m_name = name;
        made.m_icon = StandInGame.Icon(name);
        m_StatusEffects.Add(made);
        return made;
    }

    // A fresh item of that prefab, as a drop in the world would carry.
    public ItemDrop.ItemData CreateItem(string name, int stack)
    {
        GameObject prefab = GetItemPrefab(name);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }
}
