/*
 * Changes what happens at non-shop extraction points while they pay out and destroy their haul.
 * While either payout state method runs, calls that set the run currency are skipped, so the
 * currency keeps its current value. While either haul-destroy method runs, each destroyed valuable
 * or valuable box is reported to MarketManager, and the pending capture broadcast is flushed when
 * the outermost destroy call finishes. Valuables that a box absorbs are written to a manifest on
 * that box. Cosmetic objects extracted at a point are reported as well. The capture hooks act only
 * on the master client or in singleplayer.
 */
using RepoMarketHub.Services;

namespace RepoMarketHub.Patches;

/// <summary>Hooks extraction at extraction points: records the extracted items and holds back setting the run currency during the tax-return/complete steps</summary>
[HarmonyLib.HarmonyPatch]
internal static class ExtractionPatches
{
    /// <summary>
    /// Holds back StatSetRunCurrency between StateTaxReturn and StateComplete of an extraction point that is not the shop's
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateTaxReturn))]
    [HarmonyLib.HarmonyPrefix]
    private static void StateTaxReturnPrefix(ExtractionPoint __instance)
    {
        // Shop extraction points never change the counter, so their payout sets the currency as
        // usual.
        if (!__instance.isShop)
        {
            _suppressCurrencyDepth++;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateTaxReturn))]
    [HarmonyLib.HarmonyFinalizer]
    private static void StateTaxReturnFinalizer(ExtractionPoint __instance)
    {
        // Finalizers run even if the state method throws, so the count always drops back; the
        // guard stops it from going below zero.
        if (!__instance.isShop && _suppressCurrencyDepth > 0)
        {
            _suppressCurrencyDepth--;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateComplete))]
    [HarmonyLib.HarmonyPrefix]
    private static void StateCompletePrefix(ExtractionPoint __instance)
    {
        if (!__instance.isShop)
        {
            _suppressCurrencyDepth++;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateComplete))]
    [HarmonyLib.HarmonyFinalizer]
    private static void StateCompleteFinalizer(ExtractionPoint __instance)
    {
        if (!__instance.isShop && _suppressCurrencyDepth > 0)
        {
            _suppressCurrencyDepth--;
        }
    }

    /// <summary>
    /// Count of open non-shop StateTaxReturn or StateComplete calls; above zero, currency setting
    /// is skipped.
    /// </summary>
    private static int _suppressCurrencyDepth;

    [HarmonyLib.HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.StatSetRunCurrency))]
    [HarmonyLib.HarmonyPrefix]
    private static bool StatSetRunCurrencyPrefix(ref int __result)
    {
        // Returning false skips the game's method, and the result is set to the current run
        // currency, so the currency stays unchanged while callers still get a valid value.
        if (_suppressCurrencyDepth <= 0)
        {
            return true;
        }

        __result = SemiFunc.StatGetRunCurrency();
        return false;
    }

    /// <summary>Extraction: catches the items destroyed during DestroyFirst/AllPhysObjectsInHaulList, then sends the list when done</summary>
    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyTheFirstPhysObjectsInHaulList))]
    [HarmonyLib.HarmonyPrefix]
    private static void DestroyFirstHaulPrefix(ExtractionPoint __instance)
    {
        if (!__instance.isShop)
        {
            _capturingHaulDepth++;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyTheFirstPhysObjectsInHaulList))]
    [HarmonyLib.HarmonyFinalizer]
    private static void DestroyFirstHaulFinalizer(ExtractionPoint __instance)
    {
        if (!__instance.isShop && _capturingHaulDepth > 0)
        {
            _capturingHaulDepth--;
            // Only the outermost call sends the broadcast, so nested destroy calls produce one
            // broadcast for all the items captured.
            if (_capturingHaulDepth == 0)
            {
                MarketManager.Instance.FlushPendingCaptureBroadcast();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
    [HarmonyLib.HarmonyPrefix]
    private static void DestroyAllHaulPrefix(ExtractionPoint __instance)
    {
        if (!__instance.isShop)
        {
            _capturingHaulDepth++;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
    [HarmonyLib.HarmonyFinalizer]
    private static void DestroyAllHaulFinalizer(ExtractionPoint __instance)
    {
        if (!__instance.isShop && _capturingHaulDepth > 0)
        {
            _capturingHaulDepth--;
            if (_capturingHaulDepth == 0)
            {
                MarketManager.Instance.FlushPendingCaptureBroadcast();
            }
        }
    }

    /// <summary>
    /// Count of open haul-destroy calls at non-shop points; above zero, destroyed objects are
    /// captured.
    /// </summary>
    private static int _capturingHaulDepth;

    /// <summary>Records a valuable or valuable box destroyed during extraction</summary>
    [HarmonyLib.HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.DestroyPhysGrabObject))]
    [HarmonyLib.HarmonyPrefix]
    private static void PhysGrabObjectDestroyPrefix(PhysGrabObject __instance)
    {
        if (_capturingHaulDepth <= 0 || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // A valuable is checked first, so an object that is a valuable is never also recorded as a
        // box.
        var valuable = __instance.GetComponent<ValuableObject>();
        if (valuable is not null)
        {
            MarketManager.Instance.CaptureValuable(valuable);
            return;
        }

        var box = __instance.GetComponent<ItemValuableBox>();
        if (box is not null)
        {
            MarketManager.Instance.CaptureValuableBox(box);
        }
    }

    /// <summary>Records a valuable that the box absorbs in the box's list</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.StartAbsorbLocal))]
    [HarmonyLib.HarmonyPrefix]
    private static void ValuableBoxStartAbsorbPrefix(ItemValuableBox __instance, PhysGrabObject target)
    {
        // The Unity bool conversion on target covers both a null target and one already destroyed.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !target)
        {
            return;
        }

        var valuable = target.GetComponent<ValuableObject>();
        if (valuable is null)
        {
            return;
        }

        // The manifest component is added the first time a box absorbs something and is reused
        // after that.
        var manifest = __instance.GetComponent<ValuableBoxManifest>()
                       ?? __instance.gameObject.AddComponent<ValuableBoxManifest>();
        manifest.Record(valuable);
    }

    /// <summary>
    /// Tells the market when a cosmetic object is extracted
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.Extract))]
    [HarmonyLib.HarmonyPrefix]
    private static void CosmeticExtractPrefix(CosmeticWorldObject __instance)
    {
        // Only objects flagged as in an extraction zone are reported, and the object's rarity is
        // passed on.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !__instance.inExtraction)
        {
            return;
        }

        MarketManager.Instance.HandleCosmeticExtracted(__instance.rarity);
    }
}
