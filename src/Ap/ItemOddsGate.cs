namespace SbgArchipelago.Ap {
    using System.Collections.Generic;
    using System.Linq;
    using SbgArchipelago.Core;
    using SbgArchipelago.Ui;
    using UnityEngine;

    // Shows what the item box really gives once the seed restrictions are applied: the
    // match settings' item rows and the pause menu's item tiles are dimmed for locked
    // items, and the pause menu's tooltips show the odds this seed actually produces.
    internal static class ItemOddsGate {
        private const float LOCKED_ALPHA = 0.35f;
        private const int MODIFIED_MARKER_CHILD = 2;
        private const string ITEM_NAME_COLOR = "#b05d39";
        private const string RAISED_COLOR = "#4E9444";
        private const string LOWERED_COLOR = "#DB4654";
        private const string SAME_COLOR = "#312F2F";
        private const string LOCKED_COLOR = "#96928F";
        private const float PERCENT_SCALE = 100f;

        // A percentage that differs from the stock one by no more than this is shown as
        // unchanged.
        private const float DIFFERENCE_TOLERANCE = 0.5f;

        // The pools shown in each tooltip, in order; pool 5 holds the mobility items,
        // the others are the ordinary pools.
        private static readonly int[] PoolIndices = { 1, 2, 3, 4, 5, 0 };
        /// <summary>
        /// Pools 0 to 4; pool 0 is listed last in PoolIndices.
        /// </summary>
        private static readonly int[] OrdinaryPools = { 0, 1, 2, 3, 4 };
        private const int MOBILITY_POOL = 5;

        /// <summary>
        /// The CanvasGroups this gate added itself. Only these are ever changed, so groups the game
        /// owns keep their own state.
        /// </summary>
        private static readonly HashSet<CanvasGroup> CreatedByGate = new HashSet<CanvasGroup>();

        private readonly struct TileItem {
            internal TileItem(int index, ItemData data) {
                this.Index = index;
                this.Data = data;
            }

            internal int Index { get; }

            internal ItemData Data { get; }
        }

        // Re-applies the restrictions to the match settings and, while the pause menu is
        // open, refreshes its item odds.
        internal static void RefreshAll() {
            if (SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) {
                Apply(SingletonNetworkBehaviour<MatchSetupRules>.Instance);
            }

            // Also needs MatchSetupRules, because ApplyToPauseMenu reads its Instance directly.
            if (SingletonBehaviour<PauseMenu>.HasInstance && PauseMenu.IsPaused && SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) {
                SingletonBehaviour<PauseMenu>.Instance.UpdateItemProbabilites();
            }
        }

        // Sets the pause menu's item tiles: locked items' tiles are dimmed, and in
        // restricted mode every tile explains the odds it really has, counting only the
        // items this seed has unlocked.
        internal static void ApplyToPauseMenu(PauseMenu menu) {
            // Once everything is unlocked, the menu is treated as unrestricted: tiles go back to
            // full alpha, and no tooltips or markers are set.
            var restricted = ItemBoxGate.IsRestricted && !ItemBoxGate.AreAllUnlocked;
            // Destroyed Unity objects compare equal to null; pruning them keeps the set from
            // holding dead entries.
            CreatedByGate.RemoveWhere(group => group == null);

            var rules = SingletonNetworkBehaviour<MatchSetupRules>.Instance;
            Dictionary<int, IReadOnlyList<float>> effective = restricted ? EffectiveWeightsPerPool(rules) : null;

            // Tile i is read as item i of AllItems.
            for (var itemIndex = 0; itemIndex < menu.allItemProbabilities.Length; itemIndex++) {
                var tile = menu.allItemProbabilities[itemIndex];
                var itemData = GameManager.AllItems.GetItemAtIndex(itemIndex);
                SetTileState(tile, restricted, ItemBoxGate.IsAllowed(itemData.Type));
                if (restricted) {
                    // The marker is only touched in restricted mode; otherwise it stays as the
                    // game set it.
                    var modified = RegisterTooltip(menu, rules, tile, new TileItem(itemIndex, itemData), effective);

                    // Child 2 of each tile is its "modified" marker.
                    tile.transform.GetChild(MODIFIED_MARKER_CHILD).gameObject.SetActive(modified);
                }
            }
        }

        // Each pool's weights narrowed to the unlocked items, as ItemBoxOdds computes
        // them: the mobility pool stands alone, the others share the ordinary pools'
        // combined weights.
        private static Dictionary<int, IReadOnlyList<float>> EffectiveWeightsPerPool(MatchSetupRules rules) {
            // Types in AllItems order, so effective[pool][i] lines up with tile i.
            var types = Enumerable.Range(0, GameManager.AllItems.Count).Select(index => GameManager.AllItems.GetItemAtIndex(index).Type).ToList();
            var allowed = types.Select(ItemBoxGate.IsAllowed).ToList();
            // Each type's weight summed over the ordinary pools 0 to 4.
            var ordinaryWeights = types.Select(type => OrdinaryPools.Sum(pool => rules.GetWeight(pool, type))).ToList();
            var result = new Dictionary<int, IReadOnlyList<float>>();
            foreach (var pool in PoolIndices) {
                var poolWeights = types.Select(type => rules.GetWeight(pool, type)).ToList();
                // The mobility pool gets no shared weights, the same as PickAllowed does for the
                // mobility spawner.
                result[pool] = ItemBoxOdds.EffectiveWeights(poolWeights, allowed, pool == MOBILITY_POOL ? null : ordinaryWeights);
            }

            return result;
        }

        // Builds one item's tooltip: a line per pool with the odds this seed gives it
        // (green where raised, red where lowered, grey where locked). Returns whether
        // this seed really changed the odds for the item.
        private static bool RegisterTooltip(PauseMenu menu, MatchSetupRules rules, GameObject tile, TileItem tileItem, Dictionary<int, IReadOnlyList<float>> effective) {
            var itemData = tileItem.Data;
            var text = $"<color={ITEM_NAME_COLOR}>{itemData.LocalizedName.GetLocalizedString()}</color>\n";
            var modified = false;
            foreach (var pool in PoolIndices) {
                var percent = ItemBoxOdds.PercentOf(effective[pool], tileItem.Index);
                // A default factor of 0.25 shows as 25%.
                var stock = rules.GetDefaultItemFactor(pool, itemData.Type) * PERCENT_SCALE;
                var changed = Mathf.Abs(percent - stock) > DIFFERENCE_TOLERANCE;
                modified |= changed;
                // Order matters: 0% is always grey, even when unchanged. Otherwise unchanged is
                // dark, and only a real change is green or red.
                var color = percent <= 0f ? LOCKED_COLOR : !changed ? SAME_COLOR : percent > stock ? RAISED_COLOR : LOWERED_COLOR;
                // Rounded to a whole percent.
                text += $"<color={color}>{percent:0}% {menu.itemPoolLocStrings[pool]}</color>\n";
            }

            if (PlayState.IsHoleUnderWay && PlayState.IsOnlyPlayerInMatch && Plugin.Client.Settings.SoloItemPool > 1) {
                // Clamped to 1 through 4, the six-entry list less two. For example, 7 becomes 4.
                // It is used as an index into the pool names.
                var soloPool = Mathf.Clamp(Plugin.Client.Settings.SoloItemPool, 1, PoolIndices.Length - 2);
                text += $"<color={LOCKED_COLOR}>Playing alone: boxes use the {menu.itemPoolLocStrings[soloPool]} odds</color>\n";
            }

            menu.itemProbabilityTooltip.RegisterTooltip(tile.GetComponent<RectTransform>(), text, null);
            return modified;
        }

        /// <summary>
        /// A group is only created in restricted mode. A group the game already had is never
        /// changed.
        /// </summary>
        private static void SetTileState(GameObject tile, bool restricted, bool unlocked) {
            var group = tile.GetComponent<CanvasGroup>();
            if (group == null && restricted) {
                group = tile.AddComponent<CanvasGroup>();
                CreatedByGate.Add(group);
            }

            if (group != null && CreatedByGate.Contains(group)) {
                group.alpha = restricted && !unlocked ? LOCKED_ALPHA : 1f;
            }
        }

        // Applies the current restrictions to the match settings' item rows: in
        // restricted mode the rows cannot be edited and locked items are dimmed. Returns
        // without doing anything if the rules are not loaded yet.
        internal static void Apply(MatchSetupRules rules) {
            if (rules == null || rules.itemOrder == null) {
                return;
            }

            CreatedByGate.RemoveWhere(group => group == null);
            // Only rows present in both lists are visited.
            var count = Mathf.Min(rules.spawnChanceSliders.Count, rules.itemOrder.Length);
            for (var itemIndex = 0; itemIndex < count; itemIndex++) {
                var slider = rules.spawnChanceSliders[itemIndex];
                if (slider == null) {
                    continue;
                }

                var restricted = ItemBoxGate.IsRestricted;
                var locked = restricted && !ItemBoxGate.IsAllowed(rules.itemOrder[itemIndex]);
                SetRowState(FindRow(slider, rules.itemsParent), restricted, locked);
            }
        }

        // Walks up from a slider to its row, the ancestor directly under the items list.
        private static Transform FindRow(SliderOption slider, Transform itemsParent) {
            var row = slider.transform;
            // If itemsParent is never met, the walk stops at the root.
            while (row.parent != null && row.parent != itemsParent) {
                row = row.parent;
            }

            return row;
        }

        // Rows that already carry a CanvasGroup of the game's own are left alone.
        private static void SetRowState(Transform row, bool uneditable, bool dimmed) {
            var group = row.GetComponent<CanvasGroup>();
            if (group != null && !CreatedByGate.Contains(group)) {
                return;
            }

            // A group is only added when rows must be locked. A group from an earlier restricted
            // pass is reset to full alpha and made editable again.
            if (uneditable && group == null) {
                group = row.gameObject.AddComponent<CanvasGroup>();
                CreatedByGate.Add(group);
            }

            // Not restricted and nothing of ours on the row, so there is nothing to undo.
            if (group == null) {
                return;
            }

            group.alpha = dimmed ? LOCKED_ALPHA : 1f;
            group.interactable = !uneditable;
        }
    }
}
