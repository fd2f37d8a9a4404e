/*
 * Finds and spends revive-potion items in a player's inventory. An item counts as a potion when
 * its drop-prefab name or its shared name matches one of the entries in
 * BRSConfig.ResurrectionItemPrefabs, ignoring case. Options are tried in list order, and a payment
 * is never mixed across options. FindOption and ConsumeSpecificItem each gather matching stacks
 * for a single option until their counts reach the amount, and Deduct then removes items from
 * those stacks in list order. The consume methods act only for the player who owns the object; the
 * lookup and can-pay checks have no such gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleNo
{
    /// <summary>
    /// Item / inventory helpers for revive potions.
    /// </summary>
    internal static class BRSItemUtils
    {
        /// <summary>
        /// Either name may match. A missing prefab or missing shared data leaves that name null, so
        /// only the other name is compared. A null item or an empty option never matches.
        /// </summary>
        private static bool MatchesOption(ItemDrop.ItemData item, string allowed)
        {
            if (item == null || string.IsNullOrEmpty(allowed))
            {
                return false;
            }

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            string itemName = item.m_shared != null ? item.m_shared.m_name : null;

            return (!string.IsNullOrEmpty(prefabName) && string.Equals(prefabName, allowed, StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrEmpty(itemName) && string.Equals(itemName, allowed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true as soon as any configured option matches. With an empty option list, no
        /// item counts as a potion.
        /// </summary>
        internal static bool IsResurrectionPotion(ItemDrop.ItemData item)
        {
            foreach (string option in BRSConfig.ResurrectionItemPrefabs)
            {
                if (MatchesOption(item, option))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For each option, collects matching stacks that have a positive count, in inventory
        /// order, and stops once their sum reaches amount, so the list holds just enough stacks.
        /// Example: amount 3 with stacks of 2 and 5 for the first option collects both stacks (sum
        /// 7). If an option only sums to 2, the next option is tried from scratch. The first
        /// collected stack becomes the representative. Returns false for a null inventory or an
        /// amount below 1.
        /// </summary>
        private static bool FindOption(Inventory inventory, int amount, out ItemDrop.ItemData representative, out List<ItemDrop.ItemData> stacks)
        {
            representative = null;
            stacks = null;
            if (inventory == null || amount < 1)
                return false;

            foreach (string option in BRSConfig.ResurrectionItemPrefabs)
            {
                List<ItemDrop.ItemData> candidates = new List<ItemDrop.ItemData>();
                int found = 0;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!MatchesOption(item, option) || item.m_stack <= 0)
                        continue;
                    candidates.Add(item);
                    found += item.m_stack;
                    if (found >= amount)
                        break;
                }

                if (found < amount)
                    continue;
                representative = candidates[0];
                stacks = candidates;
                return true;
            }
            return false;
        }

        internal static bool TryFindResurrectionPotion(Player player, out ItemDrop.ItemData foundItem)
        {
            foundItem = null;

            if (player == null)
            {
                return false;
            }

            // A configured amount of 0 or less is raised to 1, so at least one potion is always
            // asked for. Only the representative stack is handed back to the caller.
            int amount = Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value);
            return FindOption(player.GetInventory(), amount, out foundItem, out _);
        }

        internal static bool ConsumeResurrectionPotion(Player player)
        {
            return ConsumeResurrectionPotion(player, Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value));
        }

        internal static bool ConsumeResurrectionPotion(Player player, int amount)
        {
            // Only the owning client changes the inventory here. Other callers get false before
            // anything is looked up.
            if (player == null || !player.IsOwner())
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            amount = Mathf.Max(1, amount);
            List<ItemDrop.ItemData> stacks;
            // The stack search and the deduction use the same clamped amount, so Deduct receives a
            // list whose counts already cover it.
            if (!FindOption(inventory, amount, out _, out stacks))
                return false;
            return Deduct(inventory, player, stacks, amount);
        }

        /// <summary>
        /// Checks, without removing anything, two things. First, the given item must still be one
        /// of the inventory's items, compared by reference, so a different object with the same
        /// name does not count. Second, for some option the item matches, the matching positive
        /// stacks must add up to amount. If the first matching option falls short, later options
        /// the item also matches are still tried.
        /// </summary>
        internal static bool CanPayWithSpecificItem(Player player, ItemDrop.ItemData item, int amount)
        {
            if (player == null || item == null || player.GetInventory() == null)
                return false;

            List<ItemDrop.ItemData> invItems = player.GetInventory().GetAllItems();
            bool itemStillOwned = false;
            foreach (ItemDrop.ItemData invItem in invItems)
                if (invItem == item)
                { itemStillOwned = true; break; }
            if (!itemStillOwned)
                return false;

            foreach (string option in BRSConfig.ResurrectionItemPrefabs)
            {
                if (!MatchesOption(item, option))
                    continue;

                int total = 0;
                foreach (ItemDrop.ItemData i in invItems)
                {
                    if (!MatchesOption(i, option) || i.m_stack <= 0)
                        continue;
                    total += i.m_stack;
                    if (total >= amount)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pays with the chosen item first: it heads the stack list, then other stacks matching the
        /// same option are added in inventory order until the sum reaches amount. Only the first
        /// option the item matches is used; if that option cannot cover the amount, the method
        /// returns false without trying later options. Example: the item holds 1, amount is 3, and
        /// another stack holds 4. The list becomes [item, other] with sum 5, and Deduct removes 1
        /// and then 2.
        /// </summary>
        internal static bool ConsumeSpecificItem(Player player, ItemDrop.ItemData item, int amount)
        {
            if (player == null || !player.IsOwner() || item == null)
                return false;

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return false;

            amount = Mathf.Max(1, amount);

            List<ItemDrop.ItemData> invItems = inventory.GetAllItems();

            bool itemStillOwned = false;
            foreach (ItemDrop.ItemData invItem in invItems)
                if (invItem == item)
                {
                    itemStillOwned = true;
                    break;
                }
            if (!itemStillOwned)
                return false;

            foreach (string option in BRSConfig.ResurrectionItemPrefabs)
            {
                if (!MatchesOption(item, option))
                    continue;

                List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
                int found = 0;

                if (item.m_stack > 0)
                {
                    stacks.Add(item);
                    found += item.m_stack;
                }

                foreach (ItemDrop.ItemData i in invItems)
                {
                    if (found >= amount)
                        break;
                    if (i == item || !MatchesOption(i, option) || i.m_stack <= 0)
                        continue;
                    stacks.Add(i);
                    found += i.m_stack;
                }

                if (found < amount)
                    return false;
                return Deduct(inventory, player, stacks, amount);
            }
            return false;
        }

        /// <summary>
        /// Re-totals the stacks, skipping null or empty ones, and removes nothing when the sum
        /// falls short, so a partial payment is never taken. Otherwise it takes the smaller of the
        /// remaining need and each stack's count, walking the list in order.
        /// </summary>
        private static bool Deduct(Inventory inventory, Player player, List<ItemDrop.ItemData> stacks, int amount)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in stacks)
                if (item != null && item.m_stack > 0)
                    total += item.m_stack;
            if (total < amount)
                return false;

            int remainingToRemove = amount;
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (remainingToRemove <= 0)
                    break;

                int toRemove = Mathf.Min(remainingToRemove, item.m_stack);
                // A stack whose count is zero gives toRemove 0 and is skipped.
                if (toRemove <= 0)
                    continue;

                inventory.RemoveItem(item, toRemove);
                remainingToRemove -= toRemove;
            }

            // A failure in the inventory-changed callback is only logged. The removals already
            // made stand, and the result still reflects the amount removed.
            try
            {
                player.OnInventoryChanged();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RalmeRa] Inventory changed callback failed after deduction: " + ex);
            }
            // Returns true only when the whole amount was removed.
            return remainingToRemove == 0;
        }

    }
}
