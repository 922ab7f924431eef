/*
 * Builds ItemPool assets at runtime by creating a ScriptableObject, writing its private
 * spawnChances array by reflection and recomputing its total weight. The mobility pool is built
 * once, on first use, and then reused. The solo pool's weights come from SoloPoolWeights.Compute,
 * fed with the spawner's existing pool weights, the item type names and the slot's
 * SoloItemWeights. The built solo pool is cached and rebuilt only when its formatted weight list
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using SbgArchipelago.Core;

namespace SbgArchipelago.Ap;

/// <summary>
/// Replacement item pools built at runtime.
///
/// <b>Mobility pool</b> - a fixed set of mobility items, each at the same weight.
///
/// <b>Solo-play pool</b> - every item type at the player's configured weights.
/// </summary>
internal static class CustomItemPools
{
    /// <summary>
    /// All four mobility items share this weight, so each is drawn with chance 25/100.
    /// </summary>
    private const float MOBILITY_WEIGHT = 25f;

    internal static ItemPool MobilityPool
    {
        get
        {
            if (mobilityPool == null)
            {
                mobilityPool = Build(MobilityItems.Select(
                    item => new KeyValuePair<ItemType, float>(item, MOBILITY_WEIGHT)));
            }

            return mobilityPool;
        }
    }

    /// <summary>The weight of an item in <see cref="MobilityPool"/>; 0 for anything not in it.</summary>
    internal static float MobilityWeight(ItemType item) =>
        MobilityItems.Contains(item) ? MOBILITY_WEIGHT : 0f;

    /// <summary>The solo-play pool's per-item weights: every item type, at the player's
    /// configured weights - 0 leaves an item out of the pool.</summary>
    internal static IReadOnlyList<float> SoloWeights(ItemSpawnerSettings spawner)
    {
        // Index i of every list built here refers to type i in AllItemTypes order, and GetSoloPool
        // relies on that same order to pair weights with types.
        List<ItemType> types = ItemBoxGate.AllItemTypes();

        return SoloPoolWeights.Compute(
            spawner.ItemPools.Select(data => types.Select(data.pool.GetSpawnChanceWeight).ToList()).ToList(),
            types.Select(type => type.ToString()).ToList(),
            Plugin.Client.Settings.SoloItemWeights);
    }

    /// <summary>The pool built from <see cref="SoloWeights"/>; null while every type is
    /// switched off.</summary>
    internal static ItemPool GetSoloPool(ItemSpawnerSettings spawner)
    {
        IReadOnlyList<float> weights = SoloWeights(spawner);

        // Rebuilt only when the weights change.
        string key = string.Join(",", weights.Select(weight => weight.ToString("0.###")));
        if (soloPool != null && key == soloKey) return soloPool;

        IEnumerable<KeyValuePair<ItemType, float>> entries = ItemBoxGate.AllItemTypes()
            .Select((type, index) => new KeyValuePair<ItemType, float>(type, weights[index]))
            .Where(pair => pair.Value > 0f);
        // When nothing is left the result is null, and the key is still stored, so that null is
        // cached until the weights change.
        soloPool = entries.Any() ? Build(entries) : null;
        soloKey = key;

        return soloPool;
    }

    /// <summary>A pool of exactly the given items at the given weights.</summary>
    private static ItemPool Build(IEnumerable<KeyValuePair<ItemType, float>> weights)
    {
        ItemPool pool = ScriptableObject.CreateInstance<ItemPool>();
        pool.name = "SBG-Archipelago pool";

        ItemPool.ItemSpawnChance[] chances = weights.Select(pair =>
            new ItemPool.ItemSpawnChance { item = pair.Key, spawnChanceWeight = pair.Value }).ToArray();

        // UpdateTotalWeight must follow the reflected write so the pool's total matches the new
        // entries.
        AccessTools.Field(typeof(ItemPool), "spawnChances").SetValue(pool, chances);
        pool.UpdateTotalWeight();

        return pool;
    }

    private static readonly ItemType[] MobilityItems = { ItemType.IncreasedPowerCap, ItemType.UseGravity, ItemType.JumpPad, ItemType.TripleShot };

    private static ItemPool mobilityPool;
    private static ItemPool soloPool;
    private static string soloKey;
}
