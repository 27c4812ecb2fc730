using System;

namespace RepoMarketHub.Data;

/// <summary>
/// Scaling rules for expedition maps and monster escalation.
///
/// Thresholds mirror the vanilla REPO modules-per-level formula:
///   module_count = min(levels_completed + 5, 10) + min(levels_completed - 9, 5) once levels_completed ≥ 10
///
/// Extra module growth (on top of vanilla):
///   - Expedition maps: +4 modules per extraction-map tier level (tier 1 → +4, tier 2 → +8).
///
/// Dead-end extraction thresholds:
///   module_count ≥  6  → 1 dead-end extraction  [vanilla]
///   module_count ≥  8  → 2 dead-end extractions  [vanilla]
///   module_count ≥ 10  → 3 dead-end extractions  [vanilla]
///   module_count ≥ 15  → 4 dead-end extractions  [vanilla]
///
/// Extraction map maximum total: 5 extraction points.
/// We cap NextRunExtractionTier so vanillaTotal + extraTotal ≤ 5.
/// Mapping: tier0 = +0 extra, tier1 = +1 extra, tier2 = +2 extra.
/// A vanilla run that already has 3+ dead-end extractions can only use tier 0 or 1.
/// A vanilla run with 4 dead-end extractions can only use tier 0 (base map only).
/// </summary>
public static class ExpeditionRules
{
    // -----------------------------------------------------------------------
    // Extraction map tier caps and costs (in thousands of $)
    // extraction_tier: 0 (base) | 1 (+1 dead-end extraction) | 2 (+2 dead-end extractions)
    // -----------------------------------------------------------------------

    /// <summary>Max next-run tier for the Extractions and Monsters nodes.</summary>
    public const int MaxNextRunTier           = 2;

    /// <summary>Max escalation step for the enemy escalation node.</summary>
    public const int MaxEscalationLevel       = 6;

    /// <summary>Absolute maximum total extraction points a map can have.</summary>
    public const int MaxTotalExtractions      = 5;

    /// <summary>Maximum dead-end extractions a map can have (total minus the start extraction).</summary>
    public const int MaxDeadEndExtractions    = MaxTotalExtractions - 1; // 4 at most

    // Cost for extraction tier upgrade: index = current tier (0→1, 1→2)
    // A vanilla run may not even offer tier 2 when the base run already hits the save cap.
    private static readonly int[] ExtractionNodeCostsK = { 7, 16 };
    /// <summary>
    /// Index is the current Monsters tier, as for the extraction costs: 5k for 0→1 and 13k for 1→2.
    /// </summary>
    private static readonly int[] MonsterNodeCostsK    = { 5, 13 };

    // Cost for each escalation step target: step 1..6
    private static readonly int[] EscalationStepCostsK = { 8, 16, 28, 44, 64, 90 };

    // -----------------------------------------------------------------------
    // Tier accessors
    // -----------------------------------------------------------------------

    public static int GetNextRunTier(ExpeditionState state, ExpeditionNodeType node) => node switch
    {
        ExpeditionNodeType.Extractions => Math.Clamp(state?.NextRunExtractionTier ?? 0, 0, MaxNextRunTier),
        ExpeditionNodeType.Monsters    => Math.Clamp(state?.NextRunMonsterTier ?? 0, 0, MaxNextRunTier),
        _                              => 0,
    };

    /// <summary>
    /// Unlike the getters, this needs a non-null state. Node types other than Extractions and
    /// Monsters are ignored.
    /// </summary>
    public static void SetNextRunTier(ExpeditionState state, ExpeditionNodeType node, int tier)
    {
        // Out-of-range values are clamped rather than rejected. This does not apply the per-level
        // limit from GetMaxAllowedExtractionTier, so callers must check that themselves.
        tier = Math.Clamp(tier, 0, MaxNextRunTier);
        switch (node)
        {
            case ExpeditionNodeType.Extractions: state.NextRunExtractionTier = tier; break;
            case ExpeditionNodeType.Monsters:    state.NextRunMonsterTier = tier; break;
        }
    }

    public static int GetNextRunUpgradeCostK(ExpeditionNodeType node, int currentTier)
    {
        // A result of 0 means no further upgrade: the tier is already at MaxNextRunTier or is
        // negative.
        if (currentTier < 0 || currentTier >= MaxNextRunTier) return 0;
        return node switch
        {
            ExpeditionNodeType.Extractions => ExtractionNodeCostsK[currentTier],
            ExpeditionNodeType.Monsters    => MonsterNodeCostsK[currentTier],
            _                              => 0,
        };
    }

    /// <summary>Cost to move escalation to the given next level (1-6).</summary>
    public static int GetEscalationStepCostK(int targetStep)
    {
        // Steps outside 1..6 cost 0. Step 3, for example, reads index 2 and costs 28k.
        if (targetStep < 1 || targetStep > MaxEscalationLevel) return 0;
        return EscalationStepCostsK[targetStep - 1];
    }

    /// <summary>
    /// EscalationLevel is left untouched, so escalation carries over while the per-run tiers go
    /// back to base.
    /// </summary>
    public static void ResetNextRunInvestments(ExpeditionState state)
    {
        if (state == null) return;
        state.NextRunExtractionTier = 0;
        state.NextRunRoomTier = 0;
        state.NextRunMonsterTier = 0;
    }

    public static bool HasAnyNextRunInvestment(ExpeditionState state) =>
        state != null && (state.NextRunExtractionTier > 0 || state.NextRunMonsterTier > 0);

    // -----------------------------------------------------------------------
    // Dead-end extraction logic
    // Module formula: min(levels + 5, 10) + min(levels - 9, 5) from level 10, * ceil(max(0.1, size))
    // -----------------------------------------------------------------------

    public static int GetVanillaModuleCount(int levelsCompleted, float debugLevelSize = 1f)
    {
        // Negative level counts count as 0. The base reaches its cap of 10 at five completed
        // levels, so 3 levels gives 8.
        int baseCount = Math.Min(5 + Math.Max(0, levelsCompleted), 10);
        // From level 10 up to five more modules are added. Level 12 gives 10 + 3 = 13, and level
        // 14 or more gives 15.
        if (levelsCompleted >= 10)
            baseCount += Math.Min(levelsCompleted - 9, 5);
        // The size factor is floored at 0.1 and the result is rounded up, so there is always at
        // least 1 module. At size 1.5, 13 modules becomes ceil(19.5) = 20.
        return (int)Math.Ceiling(baseCount * Math.Max(0.1f, debugLevelSize));
    }

    public static int GetVanillaDeadEndExtractions(int levelsCompleted, float debugLevelSize = 1f)
    {
        int total = GetVanillaModuleCount(levelsCompleted, debugLevelSize);
        // Thresholds are checked from highest down, so the first match wins. 6 modules (level 1)
        // gives 1 dead-end, 10 modules (level 5) gives 3, and 15 modules gives 4.
        if (total >= 15) return 4;
        if (total >= 10) return 3;
        if (total >= 8)  return 2;
        if (total >= 6)  return 1;
        return 0;
    }

    /// <summary>Total extraction points for the map = 1 start + dead-ends (vanilla, no mod).</summary>
    public static int GetVanillaTotalExtractions(int levelsCompleted, float debugLevelSize = 1f)
        => 1 + GetVanillaDeadEndExtractions(levelsCompleted, debugLevelSize);

    /// <summary>
    /// Maximum NextRunExtractionTier (0-2) allowed for a given number of vanilla levels completed.
    /// A run where vanilla already gives 5 total extractions (4 dead-ends) can use tier 0 only.
    /// A run with 4 total (3 dead-ends) can use tier 0-1.
    /// </summary>
    public static int GetMaxAllowedExtractionTier(int levelsCompleted, float debugLevelSize = 1f)
    {
        // Level 0 has 5 modules and no dead-ends, so the total is 1.
        int vanillaTotal = GetVanillaTotalExtractions(levelsCompleted, debugLevelSize);
        // The headroom under 5 total sets the cap. A total of 1 leaves 4, clamped to tier 2. A
        // total of 4 (level 5) allows tier 1, and a total of 5 allows only tier 0.
        return Math.Clamp(MaxTotalExtractions - vanillaTotal, 0, MaxNextRunTier);
    }

    /// <summary>
    /// Extra dead-ends match the extraction tier one to one.
    /// </summary>
    public static int GetExtraDeadEndExtractions(ExpeditionState state)
        => GetNextRunTier(state, ExpeditionNodeType.Extractions);

    /// <summary>Total extraction points for the current map, including the extra dead-ends, capped at the maximum.</summary>
    public static int GetEffectiveTotalExtractions(ExpeditionState state, int levelsCompleted, float debugLevelSize = 1f)
    {
        int vanilla = GetVanillaTotalExtractions(levelsCompleted, debugLevelSize);
        // The cap holds even when the stored tier is above the allowed maximum: 4 vanilla + tier 2
        // gives 5, not 6.
        return Math.Min(MaxTotalExtractions, vanilla + GetExtraDeadEndExtractions(state));
    }

    // -----------------------------------------------------------------------
    // Expedition map node: +4 modules per tier level
    // Extraction tiers: 0 = base, 1 = +1 dead-end extraction, 2 = +2 dead-end extractions
    // -----------------------------------------------------------------------

    public static float GetMapScaleMultiplier(ExpeditionState state) =>
        1f + GetNextRunTier(state, ExpeditionNodeType.Extractions) * 0.34f;

    /// <summary>
    /// Tier 2 adds 8 modules. The map scale, loot count and loot budget all derive from this same
    /// tier.
    /// </summary>
    public static int GetExtraModuleCount(ExpeditionState state) =>
        GetNextRunTier(state, ExpeditionNodeType.Extractions) * 4;

    // -----------------------------------------------------------------------
    // Loot scaling: expedition tier
    // -----------------------------------------------------------------------

    public static float GetLootCountMultiplier(ExpeditionState state) =>
        1f + GetNextRunTier(state, ExpeditionNodeType.Extractions) * 0.35f;

    /// <summary>
    /// Tier 1 gives 1.40 and tier 2 gives 1.80.
    /// </summary>
    public static float GetLootBudgetMultiplier(ExpeditionState state) =>
        1f + GetNextRunTier(state, ExpeditionNodeType.Extractions) * 0.40f;

    // -----------------------------------------------------------------------
    // Loot value scaling: monster node + escalation steps
    // -----------------------------------------------------------------------

    /// <summary>+8% per Monsters node tier (0/8/16).</summary>
    public static int GetMonsterLootValueBonusPercent(int tier) => Math.Clamp(tier, 0, MaxNextRunTier) * 8;

    /// <summary>+4% per escalation step (0..24).</summary>
    public static int GetEscalationLootValueBonusPercent(int step) => Math.Clamp(step, 0, MaxEscalationLevel) * 4;

    public static float GetLootValueMultiplier(ExpeditionState state)
    {
        // The Monsters tier and the escalation step add their percentages together rather than
        // multiplying.
        int monsterBonus  = GetMonsterLootValueBonusPercent(GetNextRunTier(state, ExpeditionNodeType.Monsters));
        int escalationBonus = GetEscalationLootValueBonusPercent(state?.EscalationLevel ?? 0);
        // The maximum is 16% + 24%, giving 1.40. A null state gives 1.0.
        return 1f + (monsterBonus + escalationBonus) / 100f;
    }

    // -----------------------------------------------------------------------
    // Cosmetic chance boost: +8% per Monsters node tier
    // -----------------------------------------------------------------------

    public static float GetCosmeticChanceBonusPercent(ExpeditionState state) =>
        GetNextRunTier(state, ExpeditionNodeType.Monsters) * 8f;

    // -----------------------------------------------------------------------
    // Escalation: enemy stat multipliers (current level only)
    // -----------------------------------------------------------------------

    public static float GetEnemyHpMultiplier(ExpeditionState state) =>
        Math.Clamp(state?.EscalationLevel ?? 0, 0, MaxEscalationLevel) switch
        {
            0 => 1.00f, 1 => 1.04f, 2 => 1.08f, 3 => 1.12f,
            4 => 1.16f, 5 => 1.20f, _ => 1.25f,
        };

    public static float GetEnemySpeedMultiplier(ExpeditionState state) =>
        Math.Clamp(state?.EscalationLevel ?? 0, 0, MaxEscalationLevel) switch
        {
            0 => 1.00f, 1 => 1.12f, 2 => 1.25f, 3 => 1.38f,
            4 => 1.52f, 5 => 1.66f, _ => 1.80f,
        };

    /// <summary>
    /// Monster Threat II reduces WaitBeforeDespawn (enemy leave timer).
    /// Tier 1 = −15%, tier 2 = −25%, escalation adds −7.5% per step (up to −45% at step 6).
    /// Final value is clamped between 0.40 and 1.00.
    /// </summary>
    public static float GetEnemyDespawnWaitMultiplier(ExpeditionState state)
    {
        // Both reductions subtract from the same base before the clamp.
        int monsterTier = GetNextRunTier(state, ExpeditionNodeType.Monsters);
        int escalation  = Math.Clamp(state?.EscalationLevel ?? 0, 0, MaxEscalationLevel);
        float monsterReduction = monsterTier switch { 1 => 0.15f, 2 => 0.25f, _ => 0f };
        // At step 6 this is 0.45 off, giving 0.55 on its own.
        float escalationReduction = escalation * 0.075f;
        // The 0.40 floor applies once the combined reduction passes 0.60. Tier 2 plus step 6 would
        // give 0.30 but returns 0.40.
        return Math.Clamp(1f - monsterReduction - escalationReduction, 0.40f, 1f);
    }

    // -----------------------------------------------------------------------
    // Escalation: extra enemy slots (current level only)
    // -----------------------------------------------------------------------

    /// <summary>Returns (smallEnemySlots, mediumEnemySlots, bigEnemySlots) to add.</summary>
    public static (int small, int medium, int big) GetExtraEnemySlots(ExpeditionState state)
    {
        int extraTier  = GetNextRunTier(state, ExpeditionNodeType.Extractions);
        int monsterTier = GetNextRunTier(state, ExpeditionNodeType.Monsters);
        // A null state leaves all three sources at 0, so nothing is added.
        int escalation = Math.Clamp(state?.EscalationLevel ?? 0, 0, MaxEscalationLevel);

        // All three sources add into the same counters.
        int small = 0, medium = 0, big = 0;

        // Every additional dead-end means the map is longer and more dangerous.
        // So an extraction-tier upgrade should not only add loot and modules, but
        // also push slightly more enemy pressure into the run.
        if (extraTier == 1)
        {
            small  += 1;
        }
        else if (extraTier >= 2)
        {
            // Tier 2 adds one small and one medium on top of the base.
            small  += 1;
            medium += 1;
        }

        // Monster node: tier 1 = +1 medium, tier 2 = +1 medium +1 big
        if (monsterTier == 1)       medium += 1;
        else if (monsterTier >= 2)  { medium += 1; big += 1; }

        // Escalation thresholds
        if (escalation >= 2) small  += 1;   // level 2: +1 small
        // The checks use >=, so each level also gets every lower level's slots.
        if (escalation >= 3) medium += 1;   // level 3: +1 medium
        if (escalation >= 4) medium += 1;   // level 4: +1 medium (total 2)
        if (escalation >= 5) small  += 1;   // level 5: +1 small (total 2)
        // At step 6, escalation alone gives 2 small, 3 medium and 1 big.
        if (escalation >= 6) { medium += 1; big += 1; } // level 6: +1 medium, +1 big

        // With every source at maximum the result is (3, 5, 2).
        return (small, medium, big);
    }
}
