// Stand-in for Randy Knapp's Epic Loot mod (small working replacement; the mod cannot be had here): item rarities, magic items, rarity names and colours.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public string DisplayName;
    }

    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        private static readonly string[] colors = { "00ABFF", "FFFF75", "D078FF", "18E7A9", "FF5B2E" };

        public static string GetRarityDisplayName(ItemRarity rarity) { return rarity.ToString(); }

        public static Color GetRarityColorARGB(ItemRarity rarity)
        {
            string hex = colors[(int)rarity];
            return new Color(Convert.ToInt32(hex.Substring(0, 2), 16) / 255f, Convert.ToInt32(hex.Substring(2, 2), 16) / 255f, Convert.ToInt32(hex.Substring(4, 2), 16) / 255f, 1f);
        }

        // Host side (not the mod's API): what the mod's loot roll does to a dropped item: it becomes magic with a rarity and a name.
        public static MagicItem MakeMagic(ItemDrop.ItemData item, ItemRarity rarity, string displayName = null)
        {
            var magic = new MagicItem { Rarity = rarity, DisplayName = displayName ?? GetRarityDisplayName(rarity) + " " + item.m_shared.m_name };
            ItemDataExtensions.Store(item, magic);
            return magic;
        }
    }

    public static class ItemDataExtensions
    {
        private const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        private static readonly FieldInfo customData = typeof(ItemDrop.ItemData).GetField("m_customData");
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, MagicItem> table = new ConditionalWeakTable<ItemDrop.ItemData, MagicItem>();

        // Kept in the item's m_customData when the item has one (so it travels with copies and saves), else beside the item.
        internal static void Store(ItemDrop.ItemData item, MagicItem magic)
        {
            var data = customData == null ? null : customData.GetValue(item) as Dictionary<string, string>;
            if (data != null) data[Key] = (int)magic.Rarity + "|" + magic.DisplayName;
            else table.AddOrUpdate(item, magic);
        }

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            if (item == null) return null;
            var data = customData == null ? null : customData.GetValue(item) as Dictionary<string, string>;
            string text;
            if (data != null && data.TryGetValue(Key, out text))
            {
                int bar = text.IndexOf('|');
                return new MagicItem { Rarity = (ItemRarity)int.Parse(text.Substring(0, bar)), DisplayName = text.Substring(bar + 1) };
            }
            MagicItem magic;
            return table.TryGetValue(item, out magic) ? magic : null;
        }

        public static bool IsMagic(this ItemDrop.ItemData item) { return item.GetMagicItem() != null; }

        // Crafting materials are named <Kind><Rarity>, e.g. "DustRare", "EssenceEpic", "RunestoneLegendary", "ChiselMagic".
        internal static bool Material(ItemDrop.ItemData item, string[] kinds, out ItemRarity rarity)
        {
            rarity = ItemRarity.Magic;
            string name = item == null || item.m_shared == null || item.m_shared.m_name == null ? "" : item.m_shared.m_name.Replace("$", "").Replace("_", "").ToLowerInvariant();
            string kind = null;
            foreach (string k in new[] { "runestone", "chisel", "dust", "essence", "reagent", "shard" }) if (name.Contains(k)) { kind = k; break; }
            if (kind == null || Array.IndexOf(kinds, kind) < 0) return false;
            foreach (ItemRarity r in Enum.GetValues(typeof(ItemRarity)))
                if (name.EndsWith(r.ToString().ToLowerInvariant())) { rarity = r; return true; }
            return false;
        }

        private static readonly string[] materials = { "dust", "essence", "reagent", "shard" };
        public static bool IsMagicCraftingMaterial(this ItemDrop.ItemData item) { return Material(item, materials, out _); }
        public static ItemRarity GetCraftingMaterialRarity(this ItemDrop.ItemData item) { Material(item, materials, out ItemRarity r); return r; }
    }
}

namespace EpicLoot.Crafting
{
    public static class CraftingItemExtensions
    {
        private static readonly string[] runestone = { "runestone" }, chisel = { "chisel" };
        public static bool IsRunestone(this ItemDrop.ItemData item) { return ItemDataExtensions.Material(item, runestone, out _); }
        public static ItemRarity GetRunestoneRarity(this ItemDrop.ItemData item) { ItemDataExtensions.Material(item, runestone, out ItemRarity r); return r; }
        public static bool IsShardSlotChisel(this ItemDrop.ItemData item) { return ItemDataExtensions.Material(item, chisel, out _); }
        public static ItemRarity GetShardSlotChiselRarity(this ItemDrop.ItemData item) { ItemDataExtensions.Material(item, chisel, out ItemRarity r); return r; }
    }
}
