/*
 * Swaps the live market state, run currency and locale for a fixed English demo snapshot, drives
 * the hub terminal through its warehouse and expeditions tabs, and saves PNG shots from temporary
 * cameras placed relative to the terminal canvas. The original state, currency and locale are
 * recorded before any change and put back in the finally block. CaptureRenderTextureToPng reads
 * the captureDir field, so the coroutine sets it before any capture.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using RepoMarketHub.Crypto;
using RepoMarketHub.Data;
using RepoMarketHub.Localization;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoMarketHub.Testing
{
    /// <summary>Runtime smoke checks in-game.</summary>
    public sealed partial class SelfTestRunner : MonoBehaviour
    {
        // Folder the showcase PNGs go to, set by CaptureShowcaseScreenshotsCoroutine.
        private string captureDir;

        private IEnumerator CaptureShowcaseScreenshotsCoroutine(string captureDir)
        {
            // Set first because every capture combines its file name with this field.
            this.captureDir = captureDir;

            HubTerminalController ui = FindFirstObjectByType<HubTerminalController>();
            // With no terminal, an uninitialised one, or no MarketSync, the coroutine stops before
            // creating the folder or touching any state, so there is nothing to restore.
            if (ui == null || !ui.IsUiInitialized || MarketSync.Instance == null)
            {
                yield break;
            }

            Directory.CreateDirectory(captureDir);
            // Stored as JSON and deserialized in finally, so the restore builds a fresh object
            // from the text taken here, whatever the demo run does to the live state.
            string originalState = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            int originalRunCurrency = SemiFunc.StatGetRunCurrency();
            UnityEngine.Localization.Locale originalLocale = LocalizationSettings.SelectedLocale;
            // Picks the first locale whose code starts with "en" in any case, such as "en" or
            // "en-US"; missing settings or locales give null, and the language switch is skipped.
            UnityEngine.Localization.Locale enLocale = LocalizationSettings.AvailableLocales?.Locales
                ?.FirstOrDefault(l => l != null && l.Identifier.Code.StartsWith("en", StringComparison.OrdinalIgnoreCase));

            try
            {
                if (enLocale != null)
                {
                    ModLocalization.RefreshLanguage(enLocale);
                    // Fonts are reapplied after each language refresh, here and in the finally
                    // block.
                    ui.ApplyFonts();
                }

                var demoState = new HubSnapshot
                {
                    PendingDollars = 640,
                    BlackMarketUnlocked = true,
                    Expeditions = new ExpeditionState
                    {
                        NextRunExtractionTier = 1,
                        NextRunMonsterTier = 1,
                        EscalationLevel = 2
                    }
                };
                // Multipliers above 1 rise and below 1 fall; the ticker text matches them, since
                // 1.48 is +48% for Electronics and 0.64 is -36% for Misc.
                demoState.CategoryDemands[ItemCategory.Electronics] = new CategoryDemandState { Category = ItemCategory.Electronics, BaseMultiplier = 1.48f };
                demoState.CategoryDemands[ItemCategory.Jewelry] = new CategoryDemandState { Category = ItemCategory.Jewelry, BaseMultiplier = 1.32f };
                demoState.CategoryDemands[ItemCategory.Antiques] = new CategoryDemandState { Category = ItemCategory.Antiques, BaseMultiplier = 1.16f };
                demoState.CategoryDemands[ItemCategory.Appliances] = new CategoryDemandState { Category = ItemCategory.Appliances, BaseMultiplier = 0.94f };
                demoState.CategoryDemands[ItemCategory.Mystic] = new CategoryDemandState { Category = ItemCategory.Mystic, BaseMultiplier = 0.72f };
                demoState.CategoryDemands[ItemCategory.Misc] = new CategoryDemandState { Category = ItemCategory.Misc, BaseMultiplier = 0.64f };
                demoState.Ticker.Add(new TickerEntry
                {
                    MessageEn = "[BULL] Top: Electronics (+48%) | Low: Misc Goods (-36%)",
                    MessageRu = "[ПАМП] Пик: Электроника (+48%) | Спад: Разное (-36%)",
                    DeltaPercent = 48
                });

                // Tuple fields are prefab key, display name, category, value, hack kind, hack
                // status, hack multiplier and item demand multiplier.
                var showcaseRows = new[]
                {
                    ("Arctic Laptop", "Arctic Laptop", ItemCategory.Electronics, 14500f, HackKind.Hack, HackStatus.Jackpot, 3.2f, 1.05f),
                    ("Museum Duck Man", "Museum Duck Man", ItemCategory.Jewelry, 8200f, HackKind.None, HackStatus.Unhacked, 1f, 1.04f),
                    ("SealedCryptoCase", "Sealed Crypto Case", ItemCategory.Misc, 0f, HackKind.CryptoUnlock, HackStatus.Unhacked, 1f, 1f),
                    ("Museum Teeth Bot", "Museum Teeth Bot", ItemCategory.Electronics, 11400f, HackKind.None, HackStatus.Unhacked, 1f, 1.02f),
                    ("Museum Cocktail", "Museum Cocktail", ItemCategory.Misc, 5400f, HackKind.None, HackStatus.Unhacked, 1f, 0.92f),
                    ("Museum Banana Bow", "Museum Banana Bow", ItemCategory.Antiques, 6800f, HackKind.None, HackStatus.Unhacked, 1f, 1.01f)
                };
                for (int i = 0; i < showcaseRows.Length; i++)
                {
                    // An eight-element value tuple nests its eighth value in Rest, so the demand
                    // multiplier is read as row.Rest.Item1.
                    var row = showcaseRows[i];
                    // Keyed by prefab key, so a repeated key would overwrite the earlier entry;
                    // the six keys here are distinct.
                    demoState.ItemDemands[row.Item1] = new ItemDemandState
                    {
                        PrefabKey = row.Item1,
                        DisplayNameEn = row.Item2,
                        DisplayNameRu = row.Item2,
                        Category = row.Item3,
                        BaseMultiplier = row.Rest.Item1
                    };
                    // The loop index gives ids showcase_0 to showcase_5, and original and
                    // extracted values are set equal, so the crypto case shows 0.
                    demoState.Warehouse.Add(new WarehouseItem
                    {
                        Id = $"showcase_{i}",
                        PrefabKey = row.Item1,
                        DisplayNameEn = row.Item2,
                        DisplayNameRu = row.Item2,
                        Category = row.Item3,
                        OriginalValue = row.Item4,
                        ExtractedValue = row.Item4,
                        HackKind = row.Item5,
                        HackStatus = row.Item6,
                        HackValueMultiplier = row.Item7
                    });
                }

                // A fixed currency of 125 is shown during the shots; the original amount returns
                // in finally.
                SemiFunc.StatSetRunCurrency(125);
                MarketSync.Instance.ReplaceState(demoState);
                ui.SwitchWarehouseSort(WarehouseSortMode.Default);
                ui.SwitchTab(TerminalTab.Warehouse);
                ui.RefreshAll();

                // Calls the icon hydration hook once per frame for 16 frames, more calls than the
                // six warehouse rows, yielding between calls so each frame can finish.
                for (int i = 0; i < 16; i++)
                {
                    ui.InvokeHydrateOneIconForTest();
                    yield return null;
                }

                // After the pointer reset, a refresh and one more frame let the UI redraw before
                // the first render.
                ui.InvokeResetPointerForTest();
                ui.RefreshAll();
                yield return null;

                Transform canvasT = ui.ScreenCanvasRect.transform;
                // Cameras sit on this side of the canvas and look back at points on it.
                Vector3 normal = -canvasT.forward;
                Vector3 right = canvasT.right;
                Vector3 up = canvasT.up;

                // Close-up camera is 1.98 out from a point 0.28 left and 0.02 up of the canvas
                // centre, and the look point below is that same spot, so the view is straight on.
                Vector3 iconCloseupCamera = canvasT.position
                    - right * 0.28f
                    + up * 0.02f
                    + normal * 1.98f;
                Vector3 iconCloseupLook = canvasT.position
                    - right * 0.28f
                    + up * 0.02f;
                CaptureRenderTextureToPng("_raw_icon_closeup.png", 1024, 1024,
                    iconCloseupCamera, iconCloseupLook, up, 28f);

                // Full-monitor shot backs off to 3.1 with a 32° field of view, centred 0.04 below
                // the canvas middle.
                CaptureRenderTextureToPng("_raw_icon_fullmonitor.png", 1024, 1024,
                    canvasT.position + normal * 3.1f + up * -0.04f, canvasT.position + up * -0.04f, up,
                    32f);

                // Unlike the other shots, this one uses world up, sits 0.55 to the side and aims
                // 1.72 above the terminal's origin, giving an angled view.
                Vector3 terminalFocus = ui.transform.position + Vector3.up * 1.72f;
                Vector3 ingameCamera = canvasT.position + normal * 2.55f + right * 0.55f + Vector3.up * 0.1f;
                CaptureRenderTextureToPng("04_ingame_terminal_warehouse.png", 1920, 1080,
                    ingameCamera, terminalFocus, Vector3.up, 46f);

                ui.SwitchTab(TerminalTab.Expeditions);
                // Inspects escalation step 2, the same level set in the demo expeditions, then
                // waits a frame so the panel updates before the render.
                ui.InvokeSetInspectForTest(ExpeditionInspectKind.EscalationStep, ExpeditionNodeType.Monsters, 2);
                yield return null;
                CaptureRenderTextureToPng("05_ingame_terminal_expeditions.png", 1920, 1080,
                    canvasT.position + normal * 2.05f, canvasT.position,
                    up, 34f);

                Plugin.Log.LogInfo($"[SelfTest] Captured showcase PNGs to '{captureDir}'.");
            }
            finally
            {
                if (originalLocale != null)
                {
                    // Only restored when a locale was selected at the start.
                    ModLocalization.RefreshLanguage(originalLocale);
                    ui.ApplyFonts();
                }

                SemiFunc.StatSetRunCurrency(originalRunCurrency);
                // If the saved state was null, the JSON is "null" and deserializes to null, so an
                // empty snapshot is installed instead.
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(originalState) ?? new HubSnapshot());
                // The terminal always ends on the warehouse tab with default sort, whatever was
                // open before the run.
                ui.SwitchWarehouseSort(WarehouseSortMode.Default);
                ui.SwitchTab(TerminalTab.Warehouse);
                ui.RefreshAll();
            }
        }

        /// <summary>
        /// Renders one frame from a temporary camera at cameraPosition looking at lookAt and writes
        /// it as a PNG under captureDir. Returns false, with a warning, when the capture fails,
        /// so one bad shot does not end the coroutine.
        /// </summary>
        private bool CaptureRenderTextureToPng(string fileName, int width, int height,
            Vector3 cameraPosition, Vector3 lookAt, Vector3 up, float fieldOfView)
        {
            GameObject cameraGO = new GameObject("SelfTestCaptureCam");
            Camera cam = null;
            RenderTexture rt = null;
            Texture2D tex = null;
            // Saved so the finally block can put the previously active render texture back.
            RenderTexture prevActive = RenderTexture.active;
            try
            {
                cameraGO.transform.position = cameraPosition;
                cameraGO.transform.rotation = Quaternion.LookRotation(lookAt - cameraPosition, up);
                cam = cameraGO.AddComponent<Camera>();
                // Disabled so it renders only through the call below.
                cam.enabled = false;
                cam.fieldOfView = fieldOfView;
                // The cast avoids integer division; 1920 by 1080 gives about 1.778, where integer
                // division would give 1.
                cam.aspect = (float)width / height;
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = 200f;

                // 24-bit depth buffer so scene geometry is depth-sorted in the render.
                rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                rt.Create();
                cam.targetTexture = rt;
                cam.Render();

                // ReadPixels reads from the active render texture.
                RenderTexture.active = rt;
                tex = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
                // Copies the whole render texture into the texture starting at its origin.
                tex.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                tex.Apply();
                // WriteAllBytes replaces any file of the same name, so a rerun overwrites earlier
                // shots.
                File.WriteAllBytes(Path.Combine(captureDir, fileName), ImageConversion.EncodeToPNG(tex));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SelfTest] Capture '{fileName}' failed: {ex.Message}");
                return false;
            }
            finally
            {
                // The camera is null if the failure came before AddComponent, so its target is
                // cleared only when it exists.
                if (cam != null)
                    cam.targetTexture = null;
                RenderTexture.active = prevActive;
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.DestroyImmediate(rt);
                }
                if (tex != null)
                    UnityEngine.Object.DestroyImmediate(tex);
                // The camera object is destroyed on every path, including failed captures.
                UnityEngine.Object.DestroyImmediate(cameraGO);
            }
        }
    }
}
