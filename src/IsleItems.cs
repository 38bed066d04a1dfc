/*
 * Registers the isle's own items as Jotunn clones of game items, then finds items by prefab name
 * and counts, removes and hands them out in a player's inventory. When the base prefab isn't
 * found, Register only logs a warning and skips that item. Every lookup goes through Prefab, which
 * tries ObjectDB and then the prefab manager, and accepts only prefabs with an ItemDrop. Inventory
 * calls match by the item's shared name, which ItemName reads from that ItemDrop, so a name with
 * no prefab counts as zero and removes nothing.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RavenIsle
{
    // The mod's own items, and what the isle gives, takes and counts.
    public static class IsleItems
    {
        // Hrafn's Eye, Heart and Tear: heir1..3.
        public static readonly string[] Heirlooms = { "RI_HeirloomMist", "RI_HeirloomEmber", "RI_HeirloomFrost" };

        public static void Register()
        {
            Add("RI_RavenStone", "GreydwarfEye", "Raven stone", "A black stone that remembers the ravens' way. The Raven portal is built with it.");
            Add("RI_EmberKey", "CryptKey", "Ember key", "A key warm to the touch. The Ember gate answers to it.");
            Add("RI_FrostKey", "CryptKey", "Frost key", "A key cold as the north. The Frost gate answers to it.");
            // The three heirloom ids come from the shared array, so Loot's tables hand out exactly
            // the items registered here.
            Add(Heirlooms[0], "Ruby", "Hrafn's Eye", "Jarl Hrafn's first heirloom, out of the dvergr mine. It belongs on the barrow altar.");
            Add(Heirlooms[1], "SurtlingCore", "Hrafn's Heart", "Jarl Hrafn's second heirloom, out of the charred fortress. It belongs on the barrow altar.");
            Add(Heirlooms[2], "GreydwarfEye", "Hrafn's Tear", "Jarl Hrafn's last heirloom, out of the frozen hall. It belongs on the barrow altar.");
            CustomItem cloak = Add("RI_RavenCloak", "CapeFeather", "Raven cloak", "Hrafn's cloak, woven from Munin's brothers' feathers. It keeps the Ashfields' heat off you.");
            // Add returns null when the base prefab is missing, so the heat modifier is set only
            // on a cloak that was actually made.
            if (cloak != null) cloak.ItemDrop.m_itemData.m_shared.m_heatResistanceModifier = 0.5f;
            Add("RI_TrophyWarden", "TrophyDraugrElite", "The Warden's skull", "The Barrow Warden's skull. It belongs on the barrow altar.");
        }

        /// <summary>
        /// Logs and returns null when the base prefab can't be found; otherwise the CustomItem
        /// makes the clone and ItemManager registers it.
        /// </summary>
        static CustomItem Add(string name, string from, string title, string description)
        {
            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                RavenIslePlugin.Log.LogWarning("No " + from + " in the game to make " + name + " from");
                return null;
            }
            var item = new CustomItem(name, from, new ItemConfig { Name = title, Description = description });
            ItemManager.Instance.AddItem(item);
            return item;
        }

        public static GameObject Prefab(string name)
        {
            // ObjectDB only exists once a world is loaded; the prefab manager is the fallback and
            // also covers the mod's own clones.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (go == null) go = PrefabManager.Instance.GetPrefab(name);
            // A prefab without an ItemDrop is treated the same as an unknown name, so every caller
            // can take null to mean "no such item".
            return go != null && go.GetComponent<ItemDrop>() != null ? go : null;
        }

        static string ItemName(string name)
        {
            GameObject go = Prefab(name);
            // Returns the shared name that the inventory matches on, not the prefab name; it is
            // null for an unknown prefab.
            return go != null ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;
        }

        public static int Count(Player p, string name)
        {
            string item = ItemName(name);
            // A null player or an unknown item counts as 0.
            return p == null || item == null ? 0 : p.GetInventory().CountItems(item);
        }

        public static bool Has(Player p, string name) { return Count(p, name) > 0; }

        public static void Remove(Player p, string name, int amount)
        {
            string item = ItemName(name);
            // With a null player or an unknown item nothing is removed.
            if (p != null && item != null) p.GetInventory().RemoveItem(item, amount);
        }

        // What doesn't fit drops at the player's feet.
        public static void Give(Player p, string name, int amount = 1)
        {
            GameObject prefab = Prefab(name);
            // Nothing is given to a null player, for an unknown item, or for an amount of 0 or
            // less.
            if (p == null || prefab == null || amount <= 0) return;
            Inventory inv = p.GetInventory();
            // Clamped to at least 1 so the loop always shrinks amount and ends. With a max stack
            // of 50, giving 120 tries 50, 50 and then 20.
            int stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int n = Mathf.Min(amount, stack);
                amount -= n;
                // Each chunk tries the inventory first. A chunk that doesn't fit is spawned 1 m
                // above the player with its stack size set to that chunk, and the loop goes on
                // with the rest.
                if (inv.AddItem(prefab, n)) continue;
                GameObject drop = Object.Instantiate(prefab, p.transform.position + Vector3.up, Quaternion.identity);
                drop.GetComponent<ItemDrop>().m_itemData.m_stack = n;
            }
        }
    }
}
