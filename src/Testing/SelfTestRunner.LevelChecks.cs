/*
 * Runs three in-level self-checks as coroutines, each reporting pass/fail plus a diagnostic string
 * through AssertCheck. The first loads, registers, spawns and extracts a sealed crypto case and
 * checks the HUD badge and warehouse entry. The second emulates a co-op client: it instantiates
 * from a cleared multiplayer pool, feeds fake market events through MarketSync, and checks that
 * client-sent commands leave shared state alone. The third checks extraction-cap and escalation
 * formulas, a live tier purchase, and legacy save loading. The last two change global state (game
 * mode, ViewIDs, run currency, levels completed, hub state) and put it back in finally blocks.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using Photon.Pun;
using RepoMarketHub.Crypto;
using RepoMarketHub.Data;
using RepoMarketHub.Drones;
using RepoMarketHub.Networking;
using RepoMarketHub.Patches;
using RepoMarketHub.Services;
using RepoMarketHub.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoMarketHub.Testing;

public sealed partial class SelfTestRunner : MonoBehaviour
{
    /// <summary>
    /// Runs four staged checks in order. If the spawned object has no SealedCryptoCaseObject, the
    /// coroutine stops after the spawn check, so the extraction check is never reported. The model
    /// check needs more than 300 triangle indices, which is more than 100 triangles.
    /// </summary>
    private IEnumerator VerifyCryptoCaseLevelCoroutine()
    {
        // --- 1) Embedded model + material present, mesh non-trivial
        bool modelLoaded = EmbeddedModelLoader.TryGetCryptoCaseVisuals(out var caseMesh, out var caseMat)
                   && caseMesh != null && caseMat != null && caseMesh.triangles.Length > 300;
        // The index array holds three entries per triangle, so dividing by 3 gives the triangle
        // count. The null-forgiving operators rely on modelLoaded being true only when both the
        // mesh and the material are non-null.
        AssertCheck("CryptoCaseModelLoaded", modelLoaded,
            modelLoaded ? $"tris={caseMesh!.triangles.Length / 3}, tex={caseMat!.mainTexture != null}"
                : "Missing embedded Blender crypto case mesh/material");

        // --- 2) Crypto Case registered as a valuable (both pools + template)
        CryptoCaseRegistry.EnsureRegistered(ValuableDirector.instance);
        // This key string must match the one removed from the multiplayer cache in the co-op
        // check.
        var spPool   = RunManager.instance.singleplayerPool.ContainsKey("Valuables/RepoMarket Crypto Case");
        var mpCache  = RunManager.instance.multiplayerPool.ResourceCache.ContainsKey("Valuables/RepoMarket Crypto Case");
        // Registration passes only when a template prefab exists and the key is in both the
        // singleplayer pool and the multiplayer resource cache.
        bool caseRegistered = CryptoCaseRegistry.TemplatePrefab != null && spPool && mpCache;
        AssertCheck("CryptoCaseRegistered", caseRegistered,
            $"template={(CryptoCaseRegistry.TemplatePrefab != null)}, spPool={spPool}, mpPool={mpCache}");

        // --- 3) Native-valuable spawner path works, reports sane properties
        var spawnVols = CryptoCasePatches.CollectAvailableVolumes(ValuableDirector.instance,
            ValuableVolume.Type.Medium);
        // When no Medium volume is collected, any ValuableVolume in the scene is used instead.
        // Only the first volume is used for the spawn.
        if (spawnVols.Count == 0) spawnVols = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None).ToList();
        GameObject? spawnedGo = spawnVols.Count > 0 ? CryptoCasePatches.SpawnAtVolume(spawnVols[0]) : null;
        // Two frames pass before the spawned object's components are read, giving it time to
        // initialise.
        yield return null;
        yield return null;
        var cryptoObj = spawnedGo != null ? spawnedGo!.GetComponent<SealedCryptoCaseObject>() : null;
        var notVal = spawnedGo != null ? spawnedGo!.GetComponent<NotValuableObject>() : null;
        var valObj = spawnedGo != null ? spawnedGo!.GetComponent<ValuableObject>() : null;
        // The case must carry no ValuableObject, so it adds nothing to haul value. It must instead
        // be a NotValuableObject with health and a maximum health of at least 180.
        bool spawnPropertiesOk = cryptoObj != null && valObj == null   // NOT worth anything
                   && notVal != null && notVal.hasHealth && notVal.healthMax >= 180;
        AssertCheck("CryptoCaseSpawnProperties", spawnPropertiesOk,
            $"spawned={spawnedGo != null}, hasValuableComp={valObj != null}, healthMax={(notVal != null ? notVal.healthMax : -1)}");
        // Without the crypto component nothing can be extracted, so the remaining checks are
        // skipped.
        if (cryptoObj == null) yield break;

        // --- 4) Extraction: position the case inside the real extraction point's room volume
        // and await the real room detection.
        ExtractionPoint? extPoint = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
            .FirstOrDefault(e => e != null && e.roomVolume != null)
            ?? UnityEngine.Object.FindFirstObjectByType<ExtractionPoint>();
        // This stays null when no room volume exists, and the diagnostic log then prints "none"
        // for layer and bounds.
        Collider? extCol = null;
        if (extPoint != null && extPoint.roomVolume != null)
        {
            // Place at the center of the room-volume collider after making sure it is active.
            extPoint.StateSet(ExtractionPoint.State.Active);
            // A frame passes after activating the extraction point, and only then is its room
            // volume and collider forced on.
            yield return null;
            extPoint.roomVolume.SetActive(true);
            extCol = extPoint.roomVolume.GetComponentInChildren<Collider>(true);
            if (extCol != null) { extCol.gameObject.SetActive(true); extCol.enabled = true; }
            // The transforms are synced so that the collider bounds read on the next line reflect
            // its now-active state.
            Physics.SyncTransforms();
            Vector3 target = extCol != null ? extCol.bounds.center : extPoint.roomVolume.transform.position;
            cryptoObj.transform.position = target;
            // The rigidbody position is set as well as the transform, and its velocity is cleared.
            // Without this, the next physics step could carry the case out of the volume.
            if (cryptoObj.TryGetComponent<Rigidbody>(out var rbT)) { rbT.position = target; rbT.linearVelocity = Vector3.zero; }
            Physics.SyncTransforms();
        }
        else if (extPoint != null)
        {
            // Without a room volume, the case is placed half a unit above the extraction point's
            // own transform.
            cryptoObj.transform.position = extPoint.transform.position + Vector3.up * 0.5f;
            Physics.SyncTransforms();
        }
        var rvCheck = cryptoObj.GetComponent<RoomVolumeCheck>();
        // Polls for up to 10 frames, calling CheckSet each frame to refresh room detection, and
        // stops early once InExtraction is true. If it never becomes true, TryExtract is still
        // attempted and its return value decides the result.
        for (int waitTicks = 0; waitTicks < 10; waitTicks++)
        {
            rvCheck?.CheckSet();
            yield return null;
            if (cryptoObj.InExtraction) break;
        }
        // The log line records every input to room detection, so a failed extraction can be traced
        // to a missing point, volume, collider, layer or room count.
        Plugin.Log.LogInfo($"[SelfTest] [CryptoExtDiag] extPoint={extPoint != null}, roomVol={extPoint?.roomVolume != null}, extCol={extCol != null} layer={(extCol != null ? LayerMask.LayerToName(extCol.gameObject.layer) : "none")} bounds={(extCol != null ? extCol.bounds.ToString() : "none")}, rvRooms={(rvCheck != null ? rvCheck.CurrentRooms.Count : -1)}, rvInExt={rvCheck != null && rvCheck.inExtractionPoint}, cryptoInExt={cryptoObj.InExtraction}");
        // Takes the HUD element count before extraction, or 0 when there is no UI instance, so
        // that one new badge can be detected.
        int prevElements = CosmeticWorldObjectUI.instance != null
            ? CosmeticWorldObjectUI.instance.elements.Count : 0;
        bool extracted = cryptoObj!.TryExtract();
        yield return null; // CosmeticWorldObjectUIElement.Start() instantiates the UI prefab
        int curElements = CosmeticWorldObjectUI.instance != null
            ? CosmeticWorldObjectUI.instance.elements.Count : 0;
        // The badge counts only if the element count grew and the newest element's RawImage shows
        // the crypto case badge texture.
        bool badgeChanged = curElements > prevElements && CosmeticWorldObjectUI.instance!.elements
            .Last().GetComponent<RawImage>()?.texture == CryptoCaseHudBadge.GetOrCreateTexture();
        // The last sealed case in the warehouse is taken as the one just extracted. It passes only
        // if it is sell-locked.
        var warehouseCase = MarketSync.Instance.CurrentState.Warehouse
            .LastOrDefault(x => x.IsSealedCryptoCase);
        bool extractedToWarehouse = extracted && badgeChanged && warehouseCase != null && warehouseCase.IsSellLocked;
        AssertCheck("CryptoCaseExtractAndHudBadge", extractedToWarehouse,
            $"extracted={extracted}, hudBadge={badgeChanged} ({prevElements}->{curElements}), warehouseId={warehouseCase?.Id ?? "null"}");
    }

    /// <summary>
    /// Works in two phases that share clientShieldGo and crypto. Phase one instantiates both from
    /// the multiplayer pool with their cache entries removed. Phase two drives fake remote events
    /// at them and then tests client-authority isolation. The spawned objects are destroyed only in
    /// phase two's finally block.
    /// </summary>
    private IEnumerator VerifyCoopEmulationLevelCoroutine()
    {
        // Holds the mode to restore after each phase, falling back to 0 when there is no
        // GameManager.
        int origGameMode = GameManager.instance != null ? GameManager.instance!.gameMode : 0;
        bool coldPoolOk = false;
        string poolDiag = string.Empty;
        GameObject? clientShieldGo = null;
        GameObject? crypto = null;
        // Track every spawned object so cleanup also runs when an exception is thrown.
        List<GameObject> tempSpawned = new List<GameObject>();

        try
        {
            // Removing the cached entries makes the next Instantiate resolve both prefabs from
            // scratch, which is the "cold" case this check names.
            RunManager.instance.multiplayerPool.ResourceCache.Remove("Items/Item Shield Drone");
            RunManager.instance.multiplayerPool.ResourceCache.Remove("Valuables/RepoMarket Crypto Case");
            // Switch to the multiplayer game mode so the pool behaves as on a client.
            GameManager.instance?.SetGameMode(1);
            // All three checks must agree that this session is multiplayer and not the master
            // client.
            bool nonMasterClient = SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient()
                && !SemiFunc.IsMasterClientOrSingleplayer();
            clientShieldGo = RunManager.instance.multiplayerPool.Instantiate(
                "Items/Item Shield Drone", Vector3.zero, Quaternion.identity);
            crypto = RunManager.instance.multiplayerPool.Instantiate(
                "Valuables/RepoMarket Crypto Case", Vector3.right * 1.5f, Quaternion.identity);
            // The pool must return both objects inactive. They are activated afterwards and
            // recorded in tempSpawned for cleanup.
            bool inactiveContract = clientShieldGo != null && !clientShieldGo.activeSelf
                                    && crypto != null && !crypto.activeSelf;
            if (clientShieldGo != null) { clientShieldGo.SetActive(true); tempSpawned.Add(clientShieldGo); }
            if (crypto != null) { crypto.SetActive(true); tempSpawned.Add(crypto); }
            bool cleanObserved = true;
            // A null entry in any PhotonView's observed-components list, on either object or its
            // children, fails the check.
            if (clientShieldGo != null)
                foreach (var view in clientShieldGo.GetComponentsInChildren<PhotonView>(true))
                    if (view.ObservedComponents != null && view.ObservedComponents.Any(c => c == null))
                        cleanObserved = false;
            if (crypto != null)
                foreach (var view in crypto.GetComponentsInChildren<PhotonView>(true))
                    if (view.ObservedComponents != null && view.ObservedComponents.Any(c => c == null))
                        cleanObserved = false;
            coldPoolOk = nonMasterClient && inactiveContract && cleanObserved
                && clientShieldGo?.GetComponent<ShieldBarrierDrone>() != null
                && crypto?.GetComponent<SealedCryptoCaseObject>() != null;
            poolDiag = $"mpFlags={nonMasterClient}, inactiveContract={inactiveContract}, cleanObserved={cleanObserved}, " +
                       $"shield={clientShieldGo?.GetComponent<ShieldBarrierDrone>() != null}, crypto={crypto?.GetComponent<SealedCryptoCaseObject>() != null}";
        }
        finally
        {
            // Runs even if phase one throws, so the game mode is back to its original value before
            // the frame wait and the assertion.
            GameManager.instance?.SetGameMode(origGameMode);
        }
        yield return null;
        AssertCheck("CoopMultiplayerPoolColdResolve", coldPoolOk, poolDiag);

        bool remoteSyncOk = false;
        string remoteDiag = string.Empty;
        bool isolationOk = false;
        string isoDiag = string.Empty;
        PhotonView? valPv = null;
        int valViewId = 0;
        try
        {
            // Remote messages route by ViewId pairs.
            var shield = clientShieldGo != null ? clientShieldGo.GetComponent<ShieldBarrierDrone>() : null;
            var droneView = clientShieldGo != null ? clientShieldGo.GetComponent<PhotonView>() : null;
            var anyValuable = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).FirstOrDefault();
            valPv = anyValuable != null ? anyValuable.GetComponent<PhotonView>() : null;
            valViewId = valPv != null ? valPv.ViewID : 0;
            // The fixed ViewIDs let the event payloads below name these views by number.
            const int SHIELD_VIEW = 9901;
            const int CRYPTO_VIEW = 9902;
            // Fixed ViewIDs let the event payloads below name these views by number. The first
            // ValuableObject found serves as the hit target; its own ViewID is put back below.
            if (droneView != null) droneView.ViewID = SHIELD_VIEW;
            // Overwrites the valuable's real ViewID. The saved valViewId is written back in the
            // finally block.
            if (valPv != null) valPv.ViewID = CRYPTO_VIEW;
            // SendMessage reaches every MonoBehaviour on the shield's GameObject.
            // DontRequireReceiver keeps it silent when none defines RegisterViewId.
            shield?.SendMessage("RegisterViewId", SendMessageOptions.DontRequireReceiver);
            // The game mode was restored after phase one, so it is switched to multiplayer again
            // for event handling.
            GameManager.instance?.SetGameMode(1);
            int itemsBefore = MarketSync.Instance.CurrentState.Warehouse.Count;
            int hudBefore = CosmeticWorldObjectUI.instance != null ? CosmeticWorldObjectUI.instance.elements.Count : 0;
            var crBefore = anyValuable != null ? anyValuable.transform.position : Vector3.up;
            // Event 12 is sent from sender 1 with charge 40 and flag false, and must leave the
            // shield at charge 40 and unbroken. The second event 12 sends 0 with flag true, and
            // must leave it at 0 and broken.
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)12, SHIELD_VIEW, CRYPTO_VIEW, crBefore.x, crBefore.y, crBefore.z, 40f, false }, 1);
            bool hit40 = shield != null && Mathf.Approximately(shield.ShieldCharge, 40f) && !shield.IsBroken;
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)12, SHIELD_VIEW, CRYPTO_VIEW, crBefore.x, crBefore.y, crBefore.z, 0f, true }, 1);
            bool shatter0 = shield != null && Mathf.Approximately(shield.ShieldCharge, 0f) && shield.IsBroken;
            // Event 13 carries only the shield view, charge 28 and flag false. It must restore the
            // shield to 28 and unbroken after the shatter.
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)13, SHIELD_VIEW, 28f, false }, 1);
            bool state28 = shield != null && Mathf.Approximately(shield.ShieldCharge, 28f) && !shield.IsBroken;
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)8, JsonConvert.SerializeObject(new HudNoticePayload { En = "COOP TEST", Ru = "ТЕСТ КООП", ColorHex = "#44E0FF" }) }, 1);
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)14, string.Empty }, 1);
            // Events 8 and 14 together must add exactly one HUD element.
            int hudAfter = CosmeticWorldObjectUI.instance != null ? CosmeticWorldObjectUI.instance.elements.Count : 0;
            bool hudOk = (hudAfter == hudBefore + 1);
            remoteSyncOk = hit40 && shatter0 && state28 && hudOk;
            remoteDiag = $"hit40={hit40}, shatter0={shatter0}, state28={state28}, hudBadge={hudBefore}->{hudAfter}";

            // Client authority isolation: state-changing messages from a client must not change the state.
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)4, string.Empty }, 2);
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)16, string.Empty }, 2);
            MarketSync.Instance.HandleMarketEventData(new object[] { (byte)17, string.Empty }, 2);
            MarketManager.Instance.UpgradeExpeditionNode("0:1", "RogueClient");
            bool nextUnchanged = MarketSync.Instance.CurrentState.Expeditions.NextRunExtractionTier == 0;
            bool itemsUnchanged = MarketSync.Instance.CurrentState.Warehouse.Count == itemsBefore;
            isolationOk = nextUnchanged && itemsUnchanged;
            isoDiag = $"clientSellIgnored={itemsUnchanged}, clientExpIgnored={nextUnchanged}";
        }
        finally
        {
            // Restores the game mode and the borrowed ViewID, then destroys every object recorded
            // in tempSpawned, even if phase two threw.
            GameManager.instance?.SetGameMode(origGameMode);
            if (valPv != null) valPv.ViewID = valViewId;
            foreach (var go in tempSpawned)
                if (go != null) UnityEngine.Object.Destroy(go);
        }
        yield return null;

        AssertCheck("CoopClientShieldSyncAndHudEvents", remoteSyncOk, remoteDiag);
        AssertCheck("CoopClientAuthorityIsolation", isolationOk, isoDiag);
    }

    /// <summary>
    /// Checked at 1f, the vanilla total rises 1, 2, 3, 4, 5 for 0, 1, 3, 5 and 14 completed levels.
    /// The effective total adds the purchased tier: at level 1, tier 2 gives 2+2=4. At level 5 both
    /// tier 1 and tier 2 give 5. The allowed tier falls from 2 to 0 as the level count rises.
    /// </summary>
    private IEnumerator VerifyExtractionCapEscalationAndSaveCompatCoroutine()
    {
        // --- 1) Vanilla cap formula, effective cap with purchased tiers, and max allowed tier
        bool formulaOk =
               ExpeditionRules.GetVanillaTotalExtractions(0, 1f) == 1
            && ExpeditionRules.GetVanillaTotalExtractions(1, 1f) == 2
            && ExpeditionRules.GetVanillaTotalExtractions(3, 1f) == 3
            && ExpeditionRules.GetVanillaTotalExtractions(5, 1f) == 4
            && ExpeditionRules.GetVanillaTotalExtractions(14, 1f) == 5
            && ExpeditionRules.GetEffectiveTotalExtractions(new ExpeditionState { NextRunExtractionTier = 1 }, 0, 1f) == 2
            && ExpeditionRules.GetEffectiveTotalExtractions(new ExpeditionState { NextRunExtractionTier = 1 }, 1, 1f) == 3
            && ExpeditionRules.GetEffectiveTotalExtractions(new ExpeditionState { NextRunExtractionTier = 2 }, 1, 1f) == 4
            && ExpeditionRules.GetEffectiveTotalExtractions(new ExpeditionState { NextRunExtractionTier = 1 }, 5, 1f) == 5
            && ExpeditionRules.GetEffectiveTotalExtractions(new ExpeditionState { NextRunExtractionTier = 2 }, 5, 1f) == 5
            && ExpeditionRules.GetMaxAllowedExtractionTier(0, 1f) == 2
            && ExpeditionRules.GetMaxAllowedExtractionTier(1, 1f) == 2
            && ExpeditionRules.GetMaxAllowedExtractionTier(5, 1f) == 1
            && ExpeditionRules.GetMaxAllowedExtractionTier(14, 1f) == 0;

        // --- 2) Live run path: UpgradeExpeditionNode buys a tier once and refuses it at a late level
        bool liveOk = false;
        // Stays "skipped" when either manager is missing. liveOk then remains false, so the
        // combined assertion fails.
        string liveDiag = "skipped";
        if (MarketManager.Instance != null && RunManager.instance != null)
        {
            int prevLevels = RunManager.instance.levelsCompleted;
            int prevCash = SemiFunc.StatGetRunCurrency();
            // The whole hub state is serialized first and restored through ReplaceState in the
            // finally block. A null deserialization falls back to an empty snapshot.
            string preJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            try
            {
                MarketSync.Instance.CurrentState.Expeditions = new ExpeditionState();
                SemiFunc.StatSetRunCurrency(200);

                // With 5 levels completed, the max allowed tier is 1. So node "0:1" should raise
                // the tier to 1, and "0:2" should be refused without changing cash.
                RunManager.instance.levelsCompleted = 5;
                MarketManager.Instance.UpgradeExpeditionNode("0:1", "CapTest");
                int t1 = MarketSync.Instance.CurrentState.Expeditions.NextRunExtractionTier; int cash1 = SemiFunc.StatGetRunCurrency();
                MarketManager.Instance.UpgradeExpeditionNode("0:2", "CapTest");
                int t2 = MarketSync.Instance.CurrentState.Expeditions.NextRunExtractionTier; int cash2 = SemiFunc.StatGetRunCurrency();

                // late level: purchase refused, no cost charged
                MarketSync.Instance.CurrentState.Expeditions = new ExpeditionState();
                // With 14 levels completed, the max allowed tier is 0, so even the first node is
                // refused.
                RunManager.instance.levelsCompleted = 14;
                MarketManager.Instance.UpgradeExpeditionNode("0:1", "CapTest");
                int t3 = MarketSync.Instance.CurrentState.Expeditions.NextRunExtractionTier; int cash3 = SemiFunc.StatGetRunCurrency();

                // Only cash equality after refusals is checked. The cost of the first purchase is
                // not compared with the starting 200.
                liveOk = t1 == 1 && t2 == 1
                         && cash2 == cash1          // second buy is refused (no cost)
                         && t3 == 0 && cash3 == cash2;
                liveDiag = $"lv6Tier={t1}->{t2}, cash={cash1}->{cash2}, lv15Tier={t3}, lv15Cash={cash3}";
            }
            finally
            {
                // The finally block puts back levels completed, hub state and run currency whether
                // or not a purchase call threw.
                RunManager.instance.levelsCompleted = prevLevels;
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(preJson) ?? new HubSnapshot());
                SemiFunc.StatSetRunCurrency(prevCash);
            }
        }
        AssertCheck("ExtractionCapAndLevelFormula", formulaOk && liveOk, $"formulaOk={formulaOk}, {liveDiag}");

        // --- 3) Escalation multipliers: speed grows faster than HP
        bool multOk =
               Mathf.Approximately(ExpeditionRules.GetEnemyHpMultiplier(new ExpeditionState { EscalationLevel = 0 }), 1f)
            && Mathf.Approximately(ExpeditionRules.GetEnemyHpMultiplier(new ExpeditionState { EscalationLevel = 1 }), 1.04f)
            && Mathf.Approximately(ExpeditionRules.GetEnemyHpMultiplier(new ExpeditionState { EscalationLevel = 2 }), 1.08f)
            && Mathf.Approximately(ExpeditionRules.GetEnemyHpMultiplier(new ExpeditionState { EscalationLevel = 6 }), 1.25f)
            && Mathf.Approximately(ExpeditionRules.GetEnemySpeedMultiplier(new ExpeditionState { EscalationLevel = 0 }), 1f)
            && Mathf.Approximately(ExpeditionRules.GetEnemySpeedMultiplier(new ExpeditionState { EscalationLevel = 1 }), 1.12f)
            && Mathf.Approximately(ExpeditionRules.GetEnemySpeedMultiplier(new ExpeditionState { EscalationLevel = 2 }), 1.25f)
            && Mathf.Approximately(ExpeditionRules.GetEnemySpeedMultiplier(new ExpeditionState { EscalationLevel = 6 }), 1.8f);
        // Both curves are checked at escalation levels 0, 1, 2 and 6. HP goes 1, 1.04, 1.08 and
        // 1.25, while speed goes 1, 1.12, 1.25 and 1.8. The diagnostic prints level 6 values to
        // two decimals.
        AssertCheck("EscalationSpeedOverHpFormula", multOk,
            $"hp[6]={ExpeditionRules.GetEnemyHpMultiplier(new ExpeditionState { EscalationLevel = 6 }):F2}, " +
            $"spd[6]={ExpeditionRules.GetEnemySpeedMultiplier(new ExpeditionState { EscalationLevel = 6 }):F2}");

        // --- 4) Old-schema forward compatibility: snapshot shaped like pre-expedition saves deserializes
        //        with defaults (no crash), and its re-serialization has no modded-net fields.
        var oldSnap = JsonConvert.DeserializeObject<HubSnapshot>(
            "{\"Revision\":7,\"Warehouse\":[{\"Id\":\"old1\",\"PrefabKey\":\"Valuable Goblet\",\"DisplayNameEn\":\"Goblet\"," +
            "\"OriginalValue\":22000,\"ExtractedValue\":22000}],\"Expeditions\":{\"NextRunExtractionTier\":1," +
            "\"NextRunMonsterTier\":2,\"EscalationLevel\":3}}");
        // The re-serialized JSON must not contain the substring "RemotePointers".
        string reserialized = JsonConvert.SerializeObject(oldSnap);
        // PendingDollars is absent from the old JSON, so it must come back as 0. Revision, the
        // single warehouse item and all three expedition values must survive unchanged.
        bool legacyOk = oldSnap != null && oldSnap.Revision == 7 && oldSnap.PendingDollars == 0
                        && oldSnap.Warehouse.Count == 1 && oldSnap.Warehouse[0].Id == "old1"
                        && oldSnap.Expeditions.NextRunExtractionTier == 1
                        && oldSnap.Expeditions.NextRunMonsterTier == 2
                        && oldSnap.Expeditions.EscalationLevel == 3
                        && !reserialized.Contains("RemotePointers");
        // The null-conditional operators keep the diagnostic string buildable when deserialization
        // returns null.
        AssertCheck("LegacySaveDeserializationPreservesState", legacyOk,
            $"rev={oldSnap?.Revision}, items={oldSnap?.Warehouse.Count}, esc={oldSnap?.Expeditions.EscalationLevel}");
        // This is the only yield in the method, so every check above runs within the first step of
        // the coroutine.
        yield return null;
    }
}
