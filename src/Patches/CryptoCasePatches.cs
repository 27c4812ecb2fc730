/*
 * Spawns Sealed Crypto Case objects in levels and extracts them at extraction points. Registry
 * calls are hooked into level generation, director setup and pool instantiation so the template
 * and pool are registered on whichever path runs. On the host, SetupHost's coroutine is wrapped so
 * cases spawn once when the director finishes setup. The spawn count comes from the director's
 * cosmetic spawn curve and a sampled share for its uncommon setup, divided by a rarity factor.
 * Cases go to unoccupied volumes of the uncommon setup's volume type, falling back to Medium.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using RepoMarketHub.Crypto;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoMarketHub.Patches
{
    [HarmonyPatch]
    internal static class CryptoCasePatches
    {
        /// <summary>
        /// Divisor applied to each loop's eligible chance; 1.4 leaves a case at about 71% of that
        /// chance.
        /// </summary>
        public const float RarityRelativeToBlueCrate = 1.4f;

        [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.CosmeticWorldObjectTargetSetRPC))]
        [HarmonyPrefix]
        private static void CosmeticTargetRpcPrefix(ValuableDirector __instance)
        {
            CryptoCaseRegistry.EnsureRegistered(__instance);
        }

        [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SetupClient))]
        [HarmonyPrefix]
        private static void SetupClientPrefix(ValuableDirector __instance)
        {
            CryptoCaseRegistry.EnsureRegistered(__instance);
        }

        [HarmonyPatch(typeof(LevelGenerator), "Start")]
        [HarmonyPostfix]
        private static void LevelGeneratorStartPostfix()
        {
            CryptoCaseRegistry.EnsureRegistered(ValuableDirector.instance);
        }

        [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PrefabsPrepare))]
        [HarmonyPrefix]
        private static void PrefabsPreparePrefix()
        {
            // Pools are registered before prefab preparation and loading, including the RPC path.
            CryptoCaseRegistry.RegisterPools();
        }

        [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PrefabsLoad))]
        [HarmonyPrefix]
        private static void PrefabsLoadPrefix()
        {
            CryptoCaseRegistry.RegisterPools();
        }

        [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PrefabsLoadRPC))]
        [HarmonyPrefix]
        private static void PrefabsLoadRpcPrefix()
        {
            CryptoCaseRegistry.RegisterPools();
        }

        [HarmonyPatch(typeof(MultiplayerPool), nameof(MultiplayerPool.Instantiate))]
        [HarmonyPrefix]
        private static void MultiplayerPoolInstantiatePrefix(string prefabId)
        {
            // Other prefab ids pass through untouched.
            if (prefabId == CryptoCaseRegistry.ResourcePath)
            {
                CryptoCaseRegistry.EnsureRegistered(ValuableDirector.instance);
            }
        }

        [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SetupHost))]
        [HarmonyPostfix]
        private static void SetupHostCryptoPostfix(ValuableDirector __instance, ref IEnumerator __result)
        {
            // Only the host or a singleplayer game wraps the coroutine; clients keep the original
            // enumerator.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            __result = WrapSetupHostForCrypto(__instance, __result);
        }

        /// <summary>
        /// Steps the original coroutine by hand and yields each of its values, so its timing is
        /// preserved. After every step it checks setupComplete and spawns the first time that flag
        /// is true, before yielding the current value.
        /// </summary>
        private static IEnumerator WrapSetupHostForCrypto(ValuableDirector director, IEnumerator inner)
        {
            bool spawnedThisLevel = false;
            while (inner.MoveNext())
            {
                if (!spawnedThisLevel && director.setupComplete)
                {
                    spawnedThisLevel = true;
                    TrySpawnCryptoCasesForLevel(director);
                }

                yield return inner.Current;
            }

            // If setupComplete was never seen true during iteration, spawning still happens once
            // after the coroutine ends.
            if (!spawnedThisLevel)
            {
                TrySpawnCryptoCasesForLevel(director);
            }
        }

        private static void TrySpawnCryptoCasesForLevel(ValuableDirector director)
        {
            // Only normal levels get cases; tutorial and arena runs are excluded.
            if (!SemiFunc.RunIsLevel() ||
                SemiFunc.RunIsTutorial() ||
                SemiFunc.RunIsArena())
            {
                return;
            }

            CryptoCaseRegistry.EnsureRegistered(director);
            if (CryptoCaseRegistry.TemplatePrefab == null)
            {
                return;
            }

            int spawnCount = EvaluateCryptoCaseSpawnCount(director);
            if (spawnCount <= 0)
            {
                return;
            }

            var volumeType = GetUncommonCosmeticVolumeType(director);
            var available = CollectAvailableVolumes(director, volumeType);
            // Falls back to Medium only when the preferred type has no free volume and isn't
            // Medium already.
            if (available.Count == 0 && volumeType != ValuableVolume.Type.Medium)
            {
                available = CollectAvailableVolumes(director, ValuableVolume.Type.Medium);
            }

            int spawned = 0;
            // Stops at the smaller of the rolled count and the free volumes: 3 rolls with 2
            // volumes try 2 spawns. Only non-null results are counted.
            for (int i = 0; i < spawnCount && i < available.Count; i++)
            {
                var volume = available[i];
                if (SpawnAtVolume(volume) != null)
                {
                    spawned++;
                }
            }

            if (spawned > 0)
            {
                Plugin.Log.LogInfo($"[CryptoCase] Spawned {spawned} Sealed Crypto Case(s) in {volumeType} volume(s).");
            }
        }

        public static GameObject SpawnAtVolume(ValuableVolume vol)
        {
            if (vol == null)
            {
                return null;
            }

            CryptoCaseRegistry.EnsureRegistered(ValuableDirector.instance);
            GameObject template = CryptoCaseRegistry.TemplatePrefab;
            if (template == null)
            {
                return null;
            }

            // In a networked game mode the case is created as a room object from the resource
            // path. Otherwise the template is instantiated locally.
            GameObject go = (GameManager.instance != null && GameManager.instance.gameMode != 0)
                ? PhotonNetwork.InstantiateRoomObject(
                    CryptoCaseRegistry.ResourcePath,
                    vol.transform.position,
                    vol.transform.rotation)
                : UnityEngine.Object.Instantiate(template, vol.transform.position, vol.transform.rotation);

            // Adds the behaviour when the instantiated object lacks it.
            if (go != null && go.GetComponent<SealedCryptoCaseObject>() == null)
            {
                go.AddComponent<SealedCryptoCaseObject>();
            }

            return go;
        }

        private static int EvaluateCryptoCaseSpawnCount(ValuableDirector director)
        {
            // The director's debug setting overrides the roll: ForceZero gives 0 and ForceOne
            // gives exactly 1.
            if (director.cosmeticWorldObjectDebug == ValuableDirector.CosmeticWorldObjectDebug.ForceZero)
            {
                return 0;
            }

            if (director.cosmeticWorldObjectDebug == ValuableDirector.CosmeticWorldObjectDebug.ForceOne)
            {
                return 1;
            }

            var setups = director.cosmeticWorldObjectSetups;
            if (setups == null || setups.Count == 0)
            {
                return 0;
            }

            int loops = director.CosmeticWorldObjectLevelLoopsGet();
            int clampedLoops = director.CosmeticWorldObjectLevelLoopsClampedGet();
            // Clamped to at least 1 so the modulo and division below never use zero.
            int loopsPerLevel = Mathf.Max(1, director.cosmeticWorldObjectsLevelLoop);
            int levelsCompleted = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;

            int uncommonCount = 0;
            // Rolls clampedLoops + 1 times. Each success adds one case.
            for (int loop = 0; loop <= clampedLoops; loop++)
            {
                // Loops already completed evaluate the curve at 1. The others use progress within
                // the current loop: with 5 levels per loop and 7 levels completed, curveEval is
                // 2/5 = 0.4.
                float curveEval = loop < loops
                    ? 1f
                    : (levelsCompleted % loopsPerLevel) / (float)loopsPerLevel;

                float extraChance = Mathf.Clamp(director.cosmeticWorldObjectsSpawnCurve.Evaluate(curveEval) * 100f, 0f, 100f);
                float uncommonShare = EstimateUncommonCosmeticShare(setups, curveEval);
                float eligibleRoll = (extraChance / 100f) * uncommonShare;

                // Worked example: a curve value of 0.5 gives extraChance 50. With a share of 0.35,
                // eligibleRoll is 0.175, and dividing by 1.4 gives a 12.5% chance this loop adds a
                // case.
                float appearChance = Mathf.Clamp01(eligibleRoll / RarityRelativeToBlueCrate);
                if (UnityEngine.Random.value < appearChance)
                {
                    uncommonCount++;
                }
            }

            return uncommonCount;
        }

        /// <summary>
        /// Estimates by sampling how often the uncommon setup wins. Over 256 trials, each setup
        /// with a positive chance rolls an integer in [0, chance). The highest roll wins, and ties
        /// go to the earlier index because the comparison is strict. The result is clamped to
        /// 0.05–1.
        /// </summary>
        private static float EstimateUncommonCosmeticShare(List<ValuableDirector.CosmeticWorldObjectSetup> setups, float curveEval)
        {
            var chances = new int[setups.Count];
            int uncommonIndex = -1;
            for (int i = 0; i < setups.Count; i++)
            {
                var setup = setups[i];
                // Null setups keep a chance of 0 and never roll.
                if (setup == null)
                {
                    continue;
                }

                chances[i] = Mathf.Max(0, Mathf.RoundToInt(setup.chanceCurve.Evaluate(curveEval) * 100f));
                if (setup.rarity == SemiFunc.Rarity.Uncommon)
                {
                    // If several setups are Uncommon, the last one is the one measured.
                    uncommonIndex = i;
                }
            }

            if (uncommonIndex < 0 || chances[uncommonIndex] <= 0)
            {
                // Returns 0.25 when no uncommon setup exists or its chance rounds to zero or
                // below.
                return 0.25f;
            }

            const int trials = 256;
            int uncommonWins = 0;
            for (int t = 0; t < trials; t++)
            {
                int best = -1;
                int bestIndex = -1;
                for (int i = 0; i < chances.Length; i++)
                {
                    if (chances[i] <= 0)
                    {
                        continue;
                    }

                    int roll = UnityEngine.Random.Range(0, chances[i]);
                    if (roll > best)
                    {
                        best = roll;
                        bestIndex = i;
                    }
                }

                if (bestIndex == uncommonIndex)
                {
                    uncommonWins++;
                }
            }

            return Mathf.Clamp(uncommonWins / (float)trials, 0.05f, 1f);
        }

        /// <summary>
        /// Returns the volume type of the first Uncommon setup, or Medium if there is none.
        /// </summary>
        private static ValuableVolume.Type GetUncommonCosmeticVolumeType(ValuableDirector director)
        {
            if (director.cosmeticWorldObjectSetups != null)
            {
                foreach (var setup in director.cosmeticWorldObjectSetups)
                {
                    if (setup != null && setup.rarity == SemiFunc.Rarity.Uncommon)
                    {
                        return setup.volume;
                    }
                }
            }

            return ValuableVolume.Type.Medium;
        }

        public static List<ValuableVolume> CollectAvailableVolumes(ValuableDirector director, ValuableVolume.Type volumeType)
        {
            // Any type not listed uses the medium pool.
            var pool = volumeType switch
            {
                ValuableVolume.Type.Tiny => director.tinyVolumes,
                ValuableVolume.Type.Small => director.smallVolumes,
                ValuableVolume.Type.Medium => director.mediumVolumes,
                ValuableVolume.Type.Big => director.bigVolumes,
                ValuableVolume.Type.Wide => director.wideVolumes,
                ValuableVolume.Type.Tall => director.tallVolumes,
                ValuableVolume.Type.VeryTall => director.veryTallVolumes,
                _ => director.mediumVolumes
            };

            var list = new List<ValuableVolume>();
            // With no pool list, the whole scene is searched for volumes of the requested type.
            if (pool == null || pool.Count == 0)
            {
                var volumes = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);
                foreach (var vol in volumes)
                {
                    if (vol == null || vol.VolumeType != volumeType || IsVolumeOccupied(vol))
                    {
                        continue;
                    }

                    list.Add(vol);
                }

                return list;
            }

            // Walks the pool backwards, so later pool entries come first and the caller fills them
            // first. Null and occupied volumes are skipped.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                var vol = pool[i];
                if (vol == null || IsVolumeOccupied(vol))
                {
                    continue;
                }

                list.Add(vol);
            }

            return list;
        }

        /// <summary>
        /// A volume counts as occupied when any PhysGrabObject lies within 0.45 units. Comparing
        /// squared distances avoids a square root. Each call scans every PhysGrabObject in the
        /// scene.
        /// </summary>
        private static bool IsVolumeOccupied(ValuableVolume vol)
        {
            var pos = vol.transform.position;
            var physObjects = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None);
            foreach (var obj in physObjects)
            {
                if (obj == null)
                {
                    continue;
                }

                if ((obj.transform.position - pos).sqrMagnitude < 0.45f * 0.45f)
                {
                    return true;
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.ExtractCosmeticWorldObject))]
        [HarmonyPostfix]
        private static void ExtractCosmeticPostfix(ExtractionPoint __instance, bool _extractAll, ref bool __result)
        {
            // Only the host or a singleplayer game extracts cases.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // In single-item mode, a cosmetic already extracted by the original method ends the
            // call, so one item leaves per call.
            if (!_extractAll && __result)
            {
                return;
            }

            // Loops over a snapshot list, so changes to ActiveInstances during extraction don't
            // disturb enumeration.
            var cases = new List<SealedCryptoCaseObject>(SealedCryptoCaseObject.ActiveInstances);
            foreach (var caseObj in cases)
            {
                if (caseObj == null || !caseObj.InExtraction)
                {
                    continue;
                }

                // Visuals are spawned for each case in the extraction zone, even if TryExtract
                // then fails.
                if (caseObj.TryGetComponent(out PhysGrabObject physObj))
                {
                    __instance.SpawnExtractingVisuals(physObj);
                }

                // A successful extraction reports true. In single-item mode it returns after the
                // first case; in extract-all mode it continues through every case.
                if (caseObj.TryExtract())
                {
                    __result = true;
                    if (!_extractAll)
                    {
                        return;
                    }
                }
            }
        }
    }
}
