namespace SbgArchipelago.Ap {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SbgArchipelago.Core;
    using SbgArchipelago.Ui;

    // Item boxes only hand out what the seed has unlocked. The odds are the game's own
    // pool weights narrowed to the unlocked items; the arithmetic is the pure core's
    // (SbgArchipelago.Core.ItemBoxOdds), and this file supplies the game's weights.
    internal static class ItemBoxGate {
        internal const ItemType NOTHING = ItemType.NONE;

        internal static bool IsRestricted {
            get {
                // UnlockGate.IsActive is tested first, so Settings is only read while it is
                // active.
                return UnlockGate.IsActive && Plugin.Client.Settings.ItemBoxMode == ItemBoxMode.UnlockedOnly;
            }
        }

        internal static bool IsAllowed(ItemType itemType) {
            // Outside restricted mode every type is allowed.
            return !IsRestricted || Plugin.Client.Unlocks.IsBoxItemUnlocked(itemType.ToString());
        }

        internal static bool AreAllUnlocked {
            get {
                // NONE is skipped. This is always true when not restricted.
                return Enum.GetValues(typeof(ItemType)).Cast<ItemType>().All(itemType => itemType == NOTHING || IsAllowed(itemType));
            }
        }

        // One item-box roll over exactly the unlocked items; NONE when nothing unlocked
        // can be rolled.
        internal static ItemType PickAllowed(ItemSpawnerSettings spawner, ItemPool pool, float roll) {
            var types = AllItemTypes();
            var allowed = types.Select(IsAllowed).ToList();
            // The pool's own weights; the mobility spawner gets no shared ordinary weights.
            var poolWeights = types.Select(pool.GetSpawnChanceWeight).ToList();
            var ordinaryWeights = IsMobilitySpawner(spawner) ? null : OrdinaryPoolsWeights(spawner, types);
            var effective = ItemBoxOdds.EffectiveWeights(poolWeights, allowed, ordinaryWeights);

            // Every entry is offered because the allowed flags already went into the effective
            // weights. NONE comes back when nothing can be picked.
            return ItemBoxRoll.Pick(types.Select((type, index) => new KeyValuePair<ItemType, float>(type, effective[index])).ToList(), _ => true, roll, NOTHING);
        }

        // Every item type the game ranks, i.e. everything except NONE.
        internal static List<ItemType> AllItemTypes() {
            // Index i here matches index i of every weight list built from it.
            return Enum.GetValues(typeof(ItemType)).Cast<ItemType>().Where(itemType => itemType != NOTHING).ToList();
        }

        // Mobility maps use the match's mobility spawner; everywhere else the ordinary
        // pools and their shared weights apply.
        private static bool IsMobilitySpawner(ItemSpawnerSettings spawner) {
            return SingletonNetworkBehaviour<MatchSetupRules>.HasInstance && spawner == SingletonNetworkBehaviour<MatchSetupRules>.Instance.mobilityItemSpawnerSettings;
        }

        // Each item's weight summed over the spawner's ordinary pools and, if it has one,
        // its ahead-of-ball pool.
        private static IReadOnlyList<float> OrdinaryPoolsWeights(ItemSpawnerSettings spawner, List<ItemType> types) {
            var pools = spawner.ItemPools.Select(data => data.pool).ToList();
            if (spawner.AheadOfBallItemPool != null) {
                pools.Add(spawner.AheadOfBallItemPool);
            }

            // Per type, summed over all pools. For example, weight 2 in one pool and 3 in another
            // gives 5.
            return types.Select(type => pools.Sum(candidate => candidate.GetSpawnChanceWeight(type))).ToList();
        }
    }
}
