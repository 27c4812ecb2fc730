/*
 * Changes level generation, loot, the haul goal and enemies by the host's expedition investments,
 * read from the synced market state through ActiveExpeditionState. Only the master client or a
 * singleplayer game applies any change, and every hook first checks whether an expedition state
 * exists. The TileGeneration and SetupHost hooks wrap the game's coroutines: they change director
 * fields before the first step runs and put them back afterwards. The StartRoundRPC prefix and
 * finalizer keep a depth counter that the StartRoundLogic prefix reads. The enemy hooks raise HP
 * when an enemy wakes, and raise speed on each path that sets the agent's speed.
 */
using RepoMarketHub.Data;
using UnityEngine;

namespace RepoMarketHub.Patches;

/// <summary>
/// Grows the run (rooms, loot, enemies) by the expedition investments
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class ExpeditionPatches
{
    /// <summary>Nesting counter: skips the StartRoundLogic goal change when it is called from inside StartRoundRPC</summary>
    private static int _startRoundRpcDepth;

    /// <summary>
    /// Null in a tutorial, an arena, outside a level, or when no MarketSync instance exists, so all
    /// hooks do nothing in those runs.
    /// </summary>
    private static ExpeditionState? ActiveExpeditionState
    {
        get
        {
            if (!SemiFunc.RunIsLevel() || SemiFunc.RunIsTutorial() || SemiFunc.RunIsArena())
            {
                return null;
            }

            return Networking.MarketSync.Instance?.CurrentState.Expeditions;
        }
    }

    /// <summary>
    /// Enlarges the run's grid before the rooms are built, and adds extraction points at dead ends
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.TileGeneration))]
    [HarmonyLib.HarmonyPostfix]
    private static void TileGenerationPostfix(LevelGenerator __instance, ref System.Collections.IEnumerator __result)
    {
        // Only the host builds the level, so other clients keep the game's coroutine as it is.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var exp = ActiveExpeditionState;
        if (exp is null || !ExpeditionRules.HasAnyNextRunInvestment(exp))
        {
            return;
        }

        int extraModules = ExpeditionRules.GetExtraModuleCount(exp);
        int extraExtractions = ExpeditionRules.GetExtraDeadEndExtractions(exp);
        // The investment check above can pass while neither the extra module count nor the extra
        // extraction count is positive; in that case the coroutine is left unwrapped.
        if (extraModules <= 0 && extraExtractions <= 0)
        {
            return;
        }

        __result = WrapTileGeneration(__instance, __result, exp);
    }

    /// <summary>
    /// Runs the game's coroutine one step at a time. It changes the generator's size fields before
    /// the first step and sets the extraction count after that step. Every yielded value is passed
    /// on unchanged.
    /// </summary>
    private static System.Collections.IEnumerator WrapTileGeneration(
        LevelGenerator gen, System.Collections.IEnumerator inner, ExpeditionState exp)
    {
        float origDebugSize = gen.DebugLevelSize;
        int origWidth = gen.LevelWidth;
        int origHeight = gen.LevelHeight;

        float mapScale = ExpeditionRules.GetMapScaleMultiplier(exp);
        int extraModules = ExpeditionRules.GetExtraModuleCount(exp);
        int extraExtractions = ExpeditionRules.GetExtraDeadEndExtractions(exp);
        // With no RunManager the level count is taken as 0, so the vanilla module and dead-end
        // counts are based on the first level.
        int levelsDone = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        int vanillaDeadEnds = ExpeditionRules.GetVanillaDeadEndExtractions(levelsDone, origDebugSize);
        bool appliedPreStep0 = false;
        bool appliedPostStep0 = false;
        int step = 0;

        try
        {
            while (true)
            {
                if (!appliedPreStep0 && step == 0)
                {
                    appliedPreStep0 = true;

                    // Example: needM 10, origDebugSize 1, mapScale 1.5, extraModules 3 gives mapM
                    // ceil(15)=15 and targetModules max(15, 13)=15. size is max(1.5, 14.5/10)=1.5
                    // and cubeEdge max(6, ceil(sqrt(48)))=7. grid is ceil(7/1.5)=5, so width and
                    // height become at least 5.
                    int needM = ExpeditionRules.GetVanillaModuleCount(levelsDone, 1f);
                    int mapM = Mathf.CeilToInt(needM * origDebugSize * mapScale);
                    int targetModules = Mathf.Max(mapM, needM + extraModules);

                    // The second term makes size large enough that size times needM reaches about
                    // targetModules when extraModules outgrows the map scale; Max(1, needM) keeps
                    // a zero count from dividing by zero.
                    float size = Mathf.Max(origDebugSize * mapScale, (targetModules - 0.5f) / Mathf.Max(1, needM));
                    int cubeEdge = Mathf.Max(6, Mathf.CeilToInt(Mathf.Sqrt(targetModules * 3.2f)));
                    int grid = Mathf.CeilToInt(cubeEdge / Mathf.Max(1f, size));
                    gen.DebugLevelSize = size;
                    // Max with the original values means the grid can only grow, never shrink.
                    gen.LevelWidth = Mathf.Max(origWidth, grid);
                    gen.LevelHeight = Mathf.Max(origHeight, grid);
                }

                if (!inner.MoveNext())
                {
                    break;
                }

                // Set once, after the game's first step has run. The clamp keeps the count at
                // least the vanilla dead-end count and at most MaxDeadEndExtractions. Example:
                // vanilla 2 plus extra 3 with a maximum of 4 gives 4.
                if (!appliedPostStep0 && extraExtractions > 0)
                {
                    appliedPostStep0 = true;
                    gen.ExtractionAmount = Mathf.Clamp(vanillaDeadEnds + extraExtractions, vanillaDeadEnds, ExpeditionRules.MaxDeadEndExtractions);
                }

                yield return inner.Current;

                step++;
            }
        }
        finally
        {
            // Runs on normal end, on an exception, or when the coroutine is disposed early, so the
            // size multiplier does not carry over to later generations.
            gen.DebugLevelSize = origDebugSize;
        }
    }

    /// <summary>
    /// Scales the valuable count and value budget in ValuableDirector.SetupHost by the multipliers in ExpeditionRules
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SetupHost))]
    [HarmonyLib.HarmonyPostfix]
    private static void SetupHostPostfix(ValuableDirector __instance, ref System.Collections.IEnumerator __result)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var exp = ActiveExpeditionState;
        if (exp is null)
        {
            return;
        }

        float countMult = ExpeditionRules.GetLootCountMultiplier(exp);
        float budgetMult = ExpeditionRules.GetLootBudgetMultiplier(exp);
        float valueMult = ExpeditionRules.GetLootValueMultiplier(exp);
        float cosmeticBonus = ExpeditionRules.GetCosmeticChanceBonusPercent(exp);
        // The small tolerances treat multipliers within 0.001 of 1 and bonuses up to 0.1 percent
        // as no change, so SetupHost is left unwrapped.
        if (countMult <= 1.001f && budgetMult <= 1.001f && valueMult <= 1.001f && cosmeticBonus <= 0.1f)
        {
            return;
        }

        __result = WrapSetupHost(__instance, __result, countMult, budgetMult, valueMult, cosmeticBonus);
    }

    /// <summary>
    /// AnimationCurve.keys returns a copy, so the source curve is never changed. Scaling each key's
    /// value and both tangents by the same factor scales the whole curve shape, not only the key
    /// points. A null source gives an empty curve.
    /// </summary>
    private static AnimationCurve ScaleCurve(AnimationCurve src, float mult)
    {
        if (src == null)
        {
            return new AnimationCurve();
        }

        var keys = src.keys;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].value *= mult;
            keys[i].inTangent *= mult;
            keys[i].outTangent *= mult;
        }

        return new AnimationCurve(keys);
    }

    /// <summary>
    /// Swaps in scaled copies of the director's value and per-size amount curves for the first step
    /// of SetupHost only, then puts the original curve objects back. It may also raise the cosmetic
    /// bad-luck counter for this setup.
    /// </summary>
    private static System.Collections.IEnumerator WrapSetupHost(
        ValuableDirector director, System.Collections.IEnumerator inner,
        float countMult, float budgetMult, float valueMult, float cosmeticBonusPct)
    {
        int vanillaBadLuck = RunManager.instance != null ? RunManager.instance.cosmeticWorldObjectBadLuckCount : 0;
        bool badLuckIncremented = false;
        if (RunManager.instance != null && cosmeticBonusPct > 0.1f)
        {
            // The bonus percent becomes a chance of adding one to the bad-luck counter. Example:
            // 10 percent gives a 0.4 chance, and 25 percent or more makes it certain.
            float bump = Mathf.Clamp01(cosmeticBonusPct / 25f);
            if (UnityEngine.Random.value < bump)
            {
                RunManager.instance.cosmeticWorldObjectBadLuckCount++;
                badLuckIncremented = true;
            }
        }

        var origTotalVal1 = director.totalMaxValueCurve1;
        var origTotalVal2 = director.totalMaxValueCurve2;
        var origTiny1 = director.tinyMaxAmountCurve1;
        var origTiny2 = director.tinyMaxAmountCurve2;
        var origSmall1 = director.smallMaxAmountCurve1;
        var origSmall2 = director.smallMaxAmountCurve2;
        var origMed1 = director.mediumMaxAmountCurve1;
        var origMed2 = director.mediumMaxAmountCurve2;
        var origBig1 = director.bigMaxAmountCurve1;
        var origBig2 = director.bigMaxAmountCurve2;
        var origWide1 = director.wideMaxAmountCurve1;
        var origWide2 = director.wideMaxAmountCurve2;
        var origTall1 = director.tallMaxAmountCurve1;
        var origTall2 = director.tallMaxAmountCurve2;
        var origVeryTall1 = director.veryTallMaxAmountCurve1;
        var origVeryTall2 = director.veryTallMaxAmountCurve2;
        bool applied = false;

        int origTotalMaxAmount = director.totalMaxAmount;
        try
        {
            // Curves are scaled only in the normal debug mode, so debug loot setups keep their own
            // amounts.
            if (director.valuableDebug == ValuableDirector.ValuableDebug.Normal)
            {
                applied = true;
                // Budget and per-item value multiply together for the total value curves. Example:
                // budget 1.2 and value 1.5 give 1.8.
                float currencyMult = budgetMult * valueMult;
                director.totalMaxValueCurve1 = ScaleCurve(origTotalVal1, currencyMult);
                director.totalMaxValueCurve2 = ScaleCurve(origTotalVal2, currencyMult);
                director.tinyMaxAmountCurve1 = ScaleCurve(origTiny1, countMult);
                director.tinyMaxAmountCurve2 = ScaleCurve(origTiny2, countMult);
                director.smallMaxAmountCurve1 = ScaleCurve(origSmall1, countMult);
                director.smallMaxAmountCurve2 = ScaleCurve(origSmall2, countMult);
                director.mediumMaxAmountCurve1 = ScaleCurve(origMed1, countMult);
                director.mediumMaxAmountCurve2 = ScaleCurve(origMed2, countMult);
                director.bigMaxAmountCurve1 = ScaleCurve(origBig1, countMult);
                director.bigMaxAmountCurve2 = ScaleCurve(origBig2, countMult);
                director.wideMaxAmountCurve1 = ScaleCurve(origWide1, countMult);
                director.wideMaxAmountCurve2 = ScaleCurve(origWide2, countMult);
                director.tallMaxAmountCurve1 = ScaleCurve(origTall1, countMult);
                director.tallMaxAmountCurve2 = ScaleCurve(origTall2, countMult);
                director.veryTallMaxAmountCurve1 = ScaleCurve(origVeryTall1, countMult);
                director.veryTallMaxAmountCurve2 = ScaleCurve(origVeryTall2, countMult);
                // A non-positive total cap is left unchanged. Otherwise it is scaled and rounded
                // up, so 7 with a multiplier of 1.3 gives ceil(9.1)=10.
                if (origTotalMaxAmount > 0)
                {
                    director.totalMaxAmount = Mathf.CeilToInt(origTotalMaxAmount * countMult);
                }
            }

            while (inner.MoveNext())
            {
                // The curves are read during the first step, so they are restored right after it,
                // before the value is yielded to the caller.
                if (applied)
                {
                    Restore();
                    applied = false;
                }

                yield return inner.Current;
            }
        }
        finally
        {
            // Covers a coroutine that throws or ends before any step completes, so the scaled
            // curves never stay on the director.
            if (applied)
            {
                Restore();
            }

            // If setup chose no cosmetic objects, the counter goes back to its earlier value. An
            // increase therefore stays only when cosmetic objects were placed.
            if (badLuckIncremented && RunManager.instance != null
                                   && director.cosmeticWorldObjectTargetAmount == 0)
            {
                RunManager.instance.cosmeticWorldObjectBadLuckCount = vanillaBadLuck;
            }
        }

        // Restores the saved references. origTotalMaxAmount is saved but not restored here, so the
        // scaled cap stays in place.
        void Restore()
        {
            director.totalMaxValueCurve1 = origTotalVal1;
            director.totalMaxValueCurve2 = origTotalVal2;
            director.tinyMaxAmountCurve1 = origTiny1;
            director.tinyMaxAmountCurve2 = origTiny2;
            director.smallMaxAmountCurve1 = origSmall1;
            director.smallMaxAmountCurve2 = origSmall2;
            director.mediumMaxAmountCurve1 = origMed1;
            director.mediumMaxAmountCurve2 = origMed2;
            director.bigMaxAmountCurve1 = origBig1;
            director.bigMaxAmountCurve2 = origBig2;
            director.wideMaxAmountCurve1 = origWide1;
            director.wideMaxAmountCurve2 = origWide2;
            director.tallMaxAmountCurve1 = origTall1;
            director.tallMaxAmountCurve2 = origTall2;
            director.veryTallMaxAmountCurve1 = origVeryTall1;
            director.veryTallMaxAmountCurve2 = origVeryTall2;
        }
    }

    /// <summary>Remembers whether the valuable's value was already set before DollarValueSetLogic is called</summary>
    [HarmonyLib.HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetLogic))]
    [HarmonyLib.HarmonyPrefix]
    private static void DollarValueSetLogicPrefix(ValuableObject __instance, out bool __state)
    {
        // Harmony passes this value to the postfix, so the postfix knows whether this call was the
        // first one to set a value.
        __state = __instance.dollarValueSet;
    }

    [HarmonyLib.HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetLogic))]
    [HarmonyLib.HarmonyPostfix]
    private static void DollarValueSetLogicPostfix(ValuableObject __instance, bool __state)
    {
        // Acts only on the call that first sets the value, so a valuable is never scaled twice.
        if (__state || !__instance.dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var exp = ActiveExpeditionState;
        if (exp is null)
        {
            return;
        }

        float mult = ExpeditionRules.GetLootValueMultiplier(exp);
        if (mult <= 1.001f)
        {
            return;
        }

        // Rounds to the nearest 100 with a floor of 100. Example: 1234 times 1.5 is 1851, which
        // rounds to 1900.
        float scaled = Mathf.Max(100f, Mathf.Round(__instance.dollarValueOriginal * mult / 100f) * 100f);
        __instance.dollarValueOriginal = scaled;
        __instance.dollarValueCurrent = scaled;
    }

    /// <summary>
    /// Lowers the round's haul goal to match the loot value multiplier: the goal grows by only 35% of the value's growth
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.StartRoundRPC))]
    [HarmonyLib.HarmonyPrefix]
    private static void StartRoundRpcPrefix()
    {
        // Nested RPC calls each add one, and the finalizer removes one. The StartRoundLogic prefix
        // does nothing while the count is above zero.
        _startRoundRpcDepth++;
    }

    [HarmonyLib.HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.StartRoundRPC))]
    [HarmonyLib.HarmonyFinalizer]
    private static void StartRoundRpcFinalizer()
    {
        // A finalizer runs even if the RPC throws, so the counter stays balanced; the guard stops
        // it from going below zero.
        if (_startRoundRpcDepth > 0)
        {
            _startRoundRpcDepth--;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.StartRoundLogic))]
    [HarmonyLib.HarmonyPrefix]
    private static void StartRoundLogicPrefix(RoundDirector __instance, ref int value)
    {
        if (_startRoundRpcDepth > 0 || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var exp = ActiveExpeditionState;
        if (exp is null || __instance.debugLowHaul || SemiFunc.RunIsTutorial() || SemiFunc.RunIsRecording())
        {
            return;
        }

        float mult = ExpeditionRules.GetLootValueMultiplier(exp);
        if (mult <= 1.001f)
        {
            return;
        }

        // The goal rises by 35 percent of the value growth. Example: mult 2 gives 1.35/2=0.675,
        // and a goal of 5000 becomes round(33.75)*100=3400. With 3 extraction points, the clamp
        // range is 3000 to 5000, so 3400 is kept.
        float counter = (1f + 0.35f * (mult - 1f)) / mult;
        // The floor is 1000 per extraction point and never below 1000; 3 points give 3000. It never
        // lifts the goal above vanilla: a vanilla goal under the floor is kept as it is.
        int minGoal = Mathf.Max(1000, 1000 * Mathf.Max(1, __instance.extractionPoints));
        int rounded = Mathf.RoundToInt(value * counter / 100f) * 100;
        value = Mathf.Clamp(rounded, Mathf.Min(minGoal, value), value);
    }

    /// <summary>
    /// Adds enemy slots after EnemyDirector.AmountSetup by difficulty tier (falling back to a lower tier when a higher one has none)
    /// and shortens the enemies' respawn wait
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
    [HarmonyLib.HarmonyPostfix]
    private static void AmountSetupPostfix(EnemyDirector __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var exp = ActiveExpeditionState;
        if (exp is null)
        {
            return;
        }

        // Slots of each difficulty tier are filled from the hardest tier down. A failed pick falls
        // to the next tier below, and tier 1 has no fallback, so a slot can stay empty.
        var (d1, d2, d3) = ExpeditionRules.GetExtraEnemySlots(exp);
        for (int i = 0; i < d3; i++)
        {
            if (!TryPickEnemy(__instance, __instance.enemiesDifficulty3)
                && !TryPickEnemy(__instance, __instance.enemiesDifficulty2))
            {
                TryPickEnemy(__instance, __instance.enemiesDifficulty1);
            }
        }

        for (int i = 0; i < d2; i++)
        {
            if (!TryPickEnemy(__instance, __instance.enemiesDifficulty2))
            {
                TryPickEnemy(__instance, __instance.enemiesDifficulty1);
            }
        }

        for (int i = 0; i < d1; i++)
        {
            TryPickEnemy(__instance, __instance.enemiesDifficulty1);
        }

        // The total is set to the real list length after the extra picks, so it also counts any
        // pick that failed or was removed.
        __instance.totalAmount = __instance.enemyListCurrent.Count;

        float despawnMult = ExpeditionRules.GetEnemyDespawnWaitMultiplier(exp);
        if (despawnMult < 0.999f)
        {
            // Multiplies the existing value, so the game's own multiplier is kept and only scaled
            // further.
            __instance.despawnedTimeMultiplier *= despawnMult;
        }
    }

    /// <summary>
    /// Picks one enemy from the pool; a null pick is removed again and counts as a failure
    /// </summary>
    private static bool TryPickEnemy(EnemyDirector director, System.Collections.Generic.List<EnemySetup> pool)
    {
        // Success is judged by whether enemyListCurrent grew, because PickEnemies returns nothing.
        if (pool == null || pool.Count == 0)
        {
            return false;
        }

        int before = director.enemyListCurrent.Count;
        director.PickEnemies(pool);
        if (director.enemyListCurrent.Count > before)
        {
            // A null entry at the end is removed from enemyListCurrent. A null at the end of
            // enemyList is removed as well, so neither list keeps the empty pick.
            if (director.enemyListCurrent[director.enemyListCurrent.Count - 1] == null)
            {
                director.enemyListCurrent.RemoveAt(director.enemyListCurrent.Count - 1);
                if (director.enemyList.Count > 0 && director.enemyList[director.enemyList.Count - 1] == null)
                {
                    director.enemyList.RemoveAt(director.enemyList.Count - 1);
                }
                return false;
            }
        }

        return director.enemyListCurrent.Count > before;
    }

    /// <summary>Multiplies the enemy's HP before Awake</summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyHealth), "Awake")]
    [HarmonyLib.HarmonyPrefix]
    private static void EnemyHealthAwakePrefix(EnemyHealth __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var exp = ActiveExpeditionState;
        if (exp is null)
        {
            return;
        }

        float mult = ExpeditionRules.GetEnemyHpMultiplier(exp);
        // Example: 100 HP with mult 1.25 gives 125. Max(1, ...) keeps a scaled value from rounding
        // down to 0, and an enemy at 0 HP or less is left as it is.
        if (mult > 1.001f && __instance.health > 0)
        {
            __instance.health = Mathf.Max(1, Mathf.RoundToInt(__instance.health * mult));
        }
    }

    /// <summary>
    /// Multiplies the enemy's speed from DefaultSpeed after Awake
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyNavMeshAgent), "Awake")]
    [HarmonyLib.HarmonyPostfix]
    private static void NavAgentAwakePostfix(EnemyNavMeshAgent __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // This hook passes the expedition state without a null check; the other hooks return early
        // when it is null.
        float mult = ExpeditionRules.GetEnemySpeedMultiplier(ActiveExpeditionState);
        if (mult > 1.001f && __instance.Agent != null)
        {
            __instance.Agent.speed = __instance.DefaultSpeed * mult;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EnemyNavMeshAgent), "Update")]
    [HarmonyLib.HarmonyPostfix]
    private static void NavAgentUpdatePostfix(EnemyNavMeshAgent __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance.Agent == null)
        {
            return;
        }

        // Sets the speed again when the game puts it back to DefaultSpeed
        float mult = ExpeditionRules.GetEnemySpeedMultiplier(ActiveExpeditionState);
        // Applies only when no override is running and the speed equals DefaultSpeed to within
        // 0.001. A speed that was already scaled or set by an override is left alone.
        if (mult > 1.001f && __instance.OverrideTimer <= 0f
            && Mathf.Abs(__instance.Agent.speed - __instance.DefaultSpeed) < 0.001f)
        {
            __instance.Agent.speed = __instance.DefaultSpeed * mult;
        }
    }

    /// <summary>Multiplies the speed and acceleration passed to OverrideAgent</summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyNavMeshAgent), "OverrideAgent")]
    [HarmonyLib.HarmonyPrefix]
    private static void OverrideAgentPrefix(ref float speed, ref float acceleration)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        float mult = ExpeditionRules.GetEnemySpeedMultiplier(ActiveExpeditionState);
        if (mult > 1.001f)
        {
            speed = speed * mult;
            // Acceleration gets three quarters of the speed increase. Example: mult 1.4 scales
            // speed by 1.4 and acceleration by 1.3.
            acceleration = acceleration * (1f + (mult - 1f) * 0.75f);
        }
    }

    /// <summary>Multiplies the speed and acceleration passed to UpdateAgent</summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyNavMeshAgent), "UpdateAgent")]
    [HarmonyLib.HarmonyPrefix]
    private static void UpdateAgentPrefix(ref float speed, ref float acceleration)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        float mult = ExpeditionRules.GetEnemySpeedMultiplier(ActiveExpeditionState);
        if (mult > 1.001f)
        {
            // Uses the same scaling as OverrideAgentPrefix, so both paths give the same speed for
            // the same multiplier.
            speed = speed * mult;
            acceleration = acceleration * (1f + (mult - 1f) * 0.75f);
        }
    }
}
