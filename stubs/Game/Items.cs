// Stand-in for the game's items, item pools and item boxes, written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's item types. NONE and Empty both mean "no item".</summary>
public enum ItemType
{
    NONE = 0,
    Empty = 0,
    Coffee,
    Airhorn,
    Landmine,
    FreezeBomb,
    IceSolidifier,
    IncreasedPowerCap,
    UseGravity,
    JumpPad,
    TripleShot,
}

/// <summary>Identifies one use of an item; Invalid when the action came from no item.</summary>
public readonly struct ItemUseId
{
    public static readonly ItemUseId Invalid = default;
}

/// <summary>A text the game shows in the player's language (this stand-in has one language).</summary>
public sealed class LocalizedString
{
    private readonly string text;

    public LocalizedString(string text) => this.text = text;

    public string GetLocalizedString() => text;
}

public sealed class ItemData
{
    public ItemType Type;
    public LocalizedString LocalizedName;
    public int MaxUses;

    public ItemData(ItemType type, string name, int maxUses)
    {
        Type = type;
        LocalizedName = new LocalizedString(name);
        MaxUses = maxUses;
    }
}

/// <summary>Every item the game has, in the order its menus list them.</summary>
public sealed class ItemCollection
{
    private readonly List<ItemData> items;

    public ItemCollection(IEnumerable<ItemData> items) => this.items = items.ToList();

    public int Count => items.Count;

    public ItemData GetItemAtIndex(int index) => items[index];

    public bool TryGetItemData(ItemType type, out ItemData data)
    {
        data = items.FirstOrDefault(item => item.Type == type);
        return data != null;
    }
}

/// <summary>Weighted item chances an item box rolls from.</summary>
public class ItemPool : ScriptableObject
{
    [Serializable]
    public struct ItemSpawnChance
    {
        public ItemType item;
        public float spawnChanceWeight;
    }

    private ItemSpawnChance[] spawnChances = new ItemSpawnChance[0];
    private float totalWeight;

    public static ItemPool Create(string name, params ItemSpawnChance[] chances)
    {
        ItemPool pool = CreateInstance<ItemPool>();
        pool.name = name;
        pool.spawnChances = chances;
        pool.UpdateTotalWeight();
        return pool;
    }

    public float TotalWeight => totalWeight;

    public void UpdateTotalWeight() => totalWeight = spawnChances.Sum(chance => chance.spawnChanceWeight);

    public float GetSpawnChanceWeight(ItemType type) =>
        spawnChances.Where(chance => chance.item == type).Sum(chance => chance.spawnChanceWeight);

    /// <summary>A weighted pick with a 0-1 roll, each weight scaled by <paramref name="factor"/>; NONE when nothing can come.</summary>
    public ItemType Roll(float roll, Func<ItemType, float> factor)
    {
        var weights = spawnChances.Select(chance => (chance.item, weight: chance.spawnChanceWeight * factor(chance.item))).ToList();
        float total = weights.Sum(entry => entry.weight);
        if (total <= 0f) return ItemType.NONE;
        float point = Mathf.Clamp01(roll) * total;
        foreach (var (item, weight) in weights)
        {
            if (weight <= 0f) continue;
            if (point < weight) return item;
            point -= weight;
        }
        return weights.Last(entry => entry.weight > 0f).item;
    }
}

/// <summary>Which pools an item box draws from, by the player's standing.</summary>
public class ItemSpawnerSettings : ScriptableObject
{
    [Serializable]
    public class ItemPoolEntry
    {
        public string standing;
        public ItemPool pool;
    }

    public List<ItemPoolEntry> ItemPools = new List<ItemPoolEntry>();
    public ItemPool AheadOfBallItemPool;

    /// <summary>The leader draws from the first pool, the last player from the last one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemPool GetItemPoolFor(PlayerInfo player)
    {
        int players = Math.Max(1, CourseManager.PlayerStates.Count);
        int place = player != null ? player.Standing : 0;
        int index = players <= 1 ? 0 : Mathf.RoundToInt(place * (ItemPools.Count - 1) / (float)(players - 1));
        return ItemPools[Mathf.Clamp(index, 0, ItemPools.Count - 1)].pool;
    }

    /// <summary>The item a box gives the player, weighted by the match's spawn chance rules.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemType GetRandomItemFor(PlayerInfo player)
    {
        ItemPool pool = GetItemPoolFor(player);
        if (pool == null) return ItemType.NONE;
        MatchSetupRules rules = SingletonNetworkBehaviour<MatchSetupRules>.Instance;
        return pool.Roll(UnityEngine.Random.value, type => rules != null ? rules.GetSpawnChanceFactor(type) : 1f);
    }
}

/// <summary>An item box: touching it gives the player an item.</summary>
public class ItemSpawner : MonoBehaviour
{
    public ItemSpawnerSettings settings;

    /// <summary>The player's collider entered the box: roll an item and hand it over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        PlayerInfo player = other != null ? other.GetComponent<PlayerInfo>() : null;
        if (player == null || settings == null) return;

        ItemType type = settings.GetRandomItemFor(player);
        if (type == ItemType.NONE || !GameManager.AllItems.TryGetItemData(type, out ItemData data))
        {
            GameScreen.Print("The item box was empty.");
            return;
        }
        if (!player.Inventory.ServerTryAddItem(type, data.MaxUses))
            GameScreen.Print($"The item box offered {data.LocalizedName.GetLocalizedString()}, but your inventory is full.");
        else
            GameScreen.Print($"Item box: you got {data.LocalizedName.GetLocalizedString()}.");
    }
}

public struct InventorySlot
{
    public ItemType itemType;
    public int remainingUses;
}

/// <summary>The player's item slots.</summary>
public class PlayerInventory : MonoBehaviour
{
    public const int SLOT_COUNT = 3;

    public List<InventorySlot> slots = new List<InventorySlot>(new InventorySlot[SLOT_COUNT]);

    public bool HasSpaceForItem(out int freeSlot)
    {
        freeSlot = slots.FindIndex(slot => slot.itemType == ItemType.Empty);
        return freeSlot >= 0;
    }

    public bool ServerTryAddItem(ItemType type, int uses)
    {
        if (type == ItemType.NONE || !HasSpaceForItem(out int slot)) return false;
        slots[slot] = new InventorySlot { itemType = type, remainingUses = uses };
        return true;
    }

    public void RemoveItemAt(int slot, bool removedDueToUse, bool removedDueToThrownItem)
    {
        ItemType lost = slots[slot].itemType;
        slots[slot] = new InventorySlot { itemType = ItemType.Empty };
        if (!removedDueToUse && !removedDueToThrownItem)
            GameScreen.Print($"{NameOf(lost)} was taken from inventory slot {slot + 1}.");
    }

    public string Describe() =>
        "Inventory: " + string.Join(" ", slots.Select(slot => slot.itemType == ItemType.Empty
            ? "[empty]" : $"[{NameOf(slot.itemType)} x{slot.remainingUses}]"));

    private static string NameOf(ItemType type) =>
        GameManager.AllItems != null && GameManager.AllItems.TryGetItemData(type, out ItemData data)
            ? data.LocalizedName.GetLocalizedString() : type.ToString();
}
