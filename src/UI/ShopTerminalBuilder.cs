/*
 * Builds the shop's exchange terminal at runtime. It first searches the shop floor near the
 * extraction point for a free, wall-backed spot, then assembles a cabinet, a world-space monitor
 * canvas with four tab panels and two hack overlays, and an overhead quote board, all under one
 * root object. Every text, button and card reference ends up on the HubTerminalController created
 * for that root, so other code only fills in content. The layout helpers take top-left pixel
 * coordinates with y growing downward, and each text and button registers itself with the
 * controller as it is made.
 */
using System.Collections.Generic;
using RepoMarketHub.Data;
using RepoMarketHub.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoMarketHub.UI
{
    /// <summary>
    /// Static builder with no per-terminal state: everything a spawned terminal needs is handed to
    /// its controller, and only the two generated sprites are cached here and shared by every
    /// terminal.
    /// </summary>
    public static class ShopTerminalBuilder
    {
        /// <summary>
        /// Canvas units for the monitor. With ScreenScale they give a physical screen of 1120 ×
        /// 0.00155 ≈ 1.74 m by 680 × 0.00155 ≈ 1.05 m. All monitor layout below is written against
        /// these pixel sizes.
        /// </summary>
        internal const float ScreenWidthPx = 1120f;
        internal const float ScreenHeightPx = 680f;
        /// <summary>
        /// Metres per canvas unit on the monitor canvas. Changing it resizes the screen without
        /// touching any pixel layout.
        /// </summary>
        private const float ScreenScale = 0.00155f;

        /// <summary>
        /// Overhead board canvas: 1160 × 0.00192 ≈ 2.23 m wide and 270 × 0.00192 ≈ 0.52 m tall,
        /// built from the same top-left pixel layout as the monitor.
        /// </summary>
        private const float BoardWidthPx = 1160f;
        private const float BoardHeightPx = 270f;
        private const float BoardScale = 0.00192f;

        /// <summary>
        /// Lazily built sprites, cached across calls so each later terminal reuses one texture
        /// instead of generating another.
        /// </summary>
        private static Sprite _reticleSprite;
        private static Sprite _fallbackIconSprite;

        /// <summary>
        /// Placement has to be computed before the root exists, so the physics probes in
        /// FindShopPlacement never hit the new terminal's own colliders.
        /// </summary>
        public static HubTerminalController SpawnInShop()
        {
            var (pos, rot) = FindShopPlacement();
            var root = new GameObject("RepoMarketHub_TerminalRoot");
            root.transform.SetPositionAndRotation(pos, rot);

            // The controller is added before any UI is built, because every builder below writes
            // its references and registered texts and buttons into it.
            var ctrl = root.AddComponent<HubTerminalController>();

            BuildPhysicalStand(root.transform);
            BuildMonitorScreen(root.transform, ctrl);
            BuildOverheadBoard(root.transform, ctrl);

            // Pad in root space, 0.9 m up and 1.02 m out along the root's forward axis, on the
            // same side the monitor faces. Storing it in a static field means a later spawn
            // replaces the anchor that earlier terminals set.
            var spawnAnchor = new GameObject("BlackMarketSpawnPad").transform;
            spawnAnchor.SetParent(root.transform, false);
            spawnAnchor.localPosition = new Vector3(0f, 0.9f, 1.02f);
            spawnAnchor.localRotation = Quaternion.identity;
            BlackMarketService.TerminalSpawnAnchor = spawnAnchor;

            // These run only after all three builders and the spawn pad exist, so every list and
            // reference on the controller is populated by the time fonts are applied and content
            // is refreshed.
            ctrl.IsUiInitialized = true;
            ctrl.ApplyFonts();
            ctrl.RefreshAll();

            Plugin.Log.LogInfo($"Spawned 3D Exchange Terminal & Overhead Board at {pos} (yaw {rot.eulerAngles.y:F0}°).");
            return ctrl;
        }

        /// <summary>
        /// Returns a floor point and facing for the terminal. Grid probes around the extraction
        /// point are filtered by distance and overlap rules, then up to nine facings per probe are
        /// scored, and the highest score wins. Without an extraction point it returns an emergency
        /// spot instead.
        /// </summary>
        private static (Vector3 Position, Quaternion Rotation) FindShopPlacement()
        {
            Transform extraction = ShopManager.instance != null ? ShopManager.instance.extractionPoint : null;
            Transform truckSpawn = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform : null;

            // No extraction point means no reference for the search. The terminal then goes 6.5 m
            // ahead of the truck spawn, or to the world origin if that is missing too, with no
            // rotation.
            if (extraction == null)
            {
                Vector3 emergencyPos = truckSpawn != null ? truckSpawn.position + truckSpawn.forward * 6.5f : Vector3.zero;
                return (emergencyPos, Quaternion.identity);
            }

            Vector3 origin = extraction.position;
            // Without a truck spawn, the truck is assumed to be 6 m behind the extraction point
            // along its own forward axis.
            Vector3 truckPos = truckSpawn != null ? truckSpawn.position : (origin - extraction.forward * 6f);

            // Colliders of every room volume are sorted into three sets: truck rooms, extraction
            // rooms (the market set), and all remaining rooms, treated as corridors. The three
            // sets drive the clearance and adjacency rules in the probe loop.
            RoomVolume[] volumes = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
            List<Collider> truckColliders = new List<Collider>();
            List<Collider> marketColliders = new List<Collider>();
            List<Collider> corridorColliders = new List<Collider>();

            foreach (var vol in volumes)
            {
                if (vol == null) continue;
                Collider[] cols = vol.GetComponentsInChildren<Collider>(true);
                foreach (Collider c in cols)
                {
                    if (c == null) continue;
                    if (vol.Truck) truckColliders.Add(c);
                    else if (vol.Extraction) marketColliders.Add(c);
                    else corridorColliders.Add(c);
                }
            }

            // Positions of the shopkeeper and of existing shop stands, machines and screens. Each
            // probe must keep a horizontal gap of at least 1.85 m from all of them.
            List<Vector3> existingAnchors = new List<Vector3>();
            if (ShopKeeper.instance != null) existingAnchors.Add(ShopKeeper.instance.transform.position);
            foreach (var stand in Object.FindObjectsByType<UpgradeStand>(FindObjectsSortMode.None))
            {
                if (stand != null) existingAnchors.Add(stand.transform.position);
            }
            foreach (var machine in Object.FindObjectsByType<CosmeticShopMachine>(FindObjectsSortMode.None))
            {
                if (machine != null) existingAnchors.Add(machine.transform.position);
            }
            foreach (var screen in Object.FindObjectsByType<MapShopScreen>(FindObjectsSortMode.None))
            {
                if (screen != null) existingAnchors.Add(screen.transform.position);
            }

            // Horizontal direction from the truck toward the extraction point. If the two are
            // closer than about 0.22 m (squared length below 0.05), normalizing would be unstable,
            // so world forward is used instead.
            Vector3 fwdDir = origin - truckPos;
            fwdDir.y = 0f;
            if (fwdDir.sqrMagnitude < 0.05f) fwdDir = Vector3.forward;
            fwdDir.Normalize();

            // The grid is centred 1.5 m past the extraction point, away from the truck. The market
            // room centre is estimated as the midpoint between the extraction point and a spot 4.5
            // m in front of the truck.
            Vector3 idealSlotCenter = origin + fwdDir * 1.5f;
            Vector3 marketRoomCenter = Vector3.Lerp(origin, truckPos + fwdDir * 4.5f, 0.5f);

            // Default result used when no probe passes: 2.5 m past the extraction point, facing
            // back toward the truck.
            Vector3 bestFloorPos = origin + fwdDir * 2.5f;
            Quaternion bestRot = Quaternion.LookRotation(-fwdDir, Vector3.up);
            float bestScore = float.NegativeInfinity;

            // Offsets run from -7.2 in 0.75 m steps up to 7.05, 20 values per axis, so up to 400
            // probes. Each probe starts at the extraction point's height.
            for (float ox = -7.2f; ox <= 7.2f; ox += 0.75f)
            {
                for (float oz = -7.2f; oz <= 7.2f; oz += 0.75f)
                {
                    Vector3 probe = new Vector3(idealSlotCenter.x + ox, origin.y, idealSlotCenter.z + oz);

                    if (!TrySnapToFloor(probe, origin.y, out Vector3 floorPos)) continue;

                    // Collider clearances are measured from a point 1 m above the floor, roughly
                    // at cabinet height, not at the floor itself.
                    Vector3 anchorPoint = floorPos + Vector3.up * 1.0f;

                    // Rejects spots within 4.8 m of the truck, within 2.8 m of truck room
                    // colliders, within 2.55 m of extraction room colliders, or within 2.85 m of
                    // the extraction point.
                    if (Vector3.Distance(floorPos, truckPos) < 4.8f) continue;
                    if (DistanceToClosestCollider(anchorPoint, truckColliders) < 2.8f) continue;
                    if (DistanceToClosestCollider(anchorPoint, marketColliders) < 2.55f) continue;
                    if (Vector3.Distance(floorPos, origin) < 2.85f) continue;

                    // A probe must lie inside or within 0.35 m of a corridor collider;
                    // ClosestPoint returns the point itself when it is inside, giving distance 0.
                    // The Count check matters: an empty list yields float.MaxValue and would
                    // reject every probe.
                    if (corridorColliders.Count > 0 && DistanceToClosestCollider(anchorPoint, corridorColliders) > 0.35f)
                        continue;

                    bool tooClose = false;
                    foreach (Vector3 a in existingAnchors)
                    {
                        // Measured in the horizontal plane only, so an anchor on a different level
                        // or mounted high still blocks a spot directly below it.
                        float d2 = Vector2.Distance(new Vector2(floorPos.x, floorPos.z), new Vector2(a.x, a.z));
                        if (d2 < 1.85f) { tooClose = true; break; }
                    }
                    if (tooClose) continue;

                    // Casts upward from 0.4 m above the floor. Any hit closer than 2.5 m (under
                    // 2.9 m above the floor) rejects the spot, keeping room for the 2.48 m
                    // overhead board.
                    if (Physics.Raycast(floorPos + Vector3.up * 0.4f, Vector3.up, out RaycastHit ceilHit, 2.9f, ~0, QueryTriggerInteraction.Ignore) && ceilHit.distance < 2.5f)
                        continue;

                    Vector3 toMarketCenter = marketRoomCenter - floorPos;
                    toMarketCenter.y = 0f;

                    // Candidate facings: first toward the estimated market centre, when it is not
                    // too close to measure, then the eight 45° compass directions. Because a later
                    // facing must beat the score strictly, a tie keeps the market-facing one.
                    List<Vector3> candidateForwards = new List<Vector3>();
                    if (toMarketCenter.sqrMagnitude > 0.05f) candidateForwards.Add(toMarketCenter.normalized);
                    for (int yaw = 0; yaw < 360; yaw += 45)
                        candidateForwards.Add(Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);

                    foreach (Vector3 tryForward in candidateForwards)
                    {
                        Quaternion tryRot = Quaternion.LookRotation(tryForward, Vector3.up);

                        // The cabinet's volume is checked as a rotated box spanning 0.26–2.70 m
                        // above the floor, 1.9 m wide and 0.96 m deep. It starts above the floor
                        // so the floor itself never counts as an overlap.
                        Vector3 footprintCenter = floorPos + Vector3.up * 1.48f;
                        Vector3 footprintHalf = new Vector3(0.95f, 1.22f, 0.48f);
                        if (Physics.CheckBox(footprintCenter, footprintHalf, tryRot, ~0, QueryTriggerInteraction.Ignore))
                            continue;

                        // A second box, 1.15 m in front, 1.5 m wide and 0.15–2.05 m high, keeps
                        // the standing area for the player clear.
                        Vector3 probeForward = floorPos + tryForward * 1.15f + Vector3.up * 1.1f;
                        Vector3 probeHalf = new Vector3(0.75f, 0.95f, 0.65f);
                        if (Physics.CheckBox(probeForward, probeHalf, tryRot, ~0, QueryTriggerInteraction.Ignore))
                            continue;

                        // A ray at about chest height (1.35 m) must also travel 1.95 m forward
                        // without a hit, so thin obstacles the boxes miss still rule out the
                        // facing.
                        if (Physics.Raycast(floorPos + Vector3.up * 1.35f, tryForward, 1.95f, ~0, QueryTriggerInteraction.Ignore))
                            continue;

                        float score = 0f;
                        // Wall-backing bonus: a hit behind the cabinet at 0.55–2.4 m scores 18
                        // minus 4 per metre away from 1.10 m. A wall at 1.10 m gives 18, at 0.55 m
                        // gives 15.8, at 2.4 m gives 12.8. No hit, or a hit closer than 0.55 m,
                        // gives nothing.
                        if (Physics.Raycast(floorPos + Vector3.up * 1.35f, -tryForward, out RaycastHit wallHit, 2.4f, ~0, QueryTriggerInteraction.Ignore) && wallHit.distance >= 0.55f)
                        {
                            score += 18f - Mathf.Abs(wallHit.distance - 1.10f) * 4f;
                        }

                        Vector3 awayFromTruck = floorPos - truckPos;
                        awayFromTruck.y = 0f;
                        if (awayFromTruck.sqrMagnitude > 0.1f)
                        {
                            // Dot product with the direction back toward the truck: facing the
                            // truck adds 12, sideways adds 0, facing away subtracts 12.
                            float alignment = Vector3.Dot(tryForward, -awayFromTruck.normalized);
                            score += alignment * 12f;
                        }

                        float distToExtract = Vector3.Distance(floorPos, origin);
                        // Distance penalty of 1.6 per metre from an ideal 3.6 m from the
                        // extraction point. For example, 5.6 m costs 3.2 points and 3.6 m costs
                        // nothing.
                        score -= Mathf.Abs(distToExtract - 3.6f) * 1.6f;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestFloorPos = floorPos;
                            bestRot = tryRot;
                        }
                    }
                }
            }

            // Every accepted facing has a finite score, so bestScore is still negative infinity
            // only when no probe passed. Then the default point is snapped to the floor if
            // possible, else kept at the extraction height, and the rotation stays facing the
            // truck.
            if (bestScore <= float.NegativeInfinity)
            {
                if (TrySnapToFloor(origin + fwdDir * 2.5f, origin.y, out Vector3 fallbackSafe))
                {
                    bestFloorPos = fallbackSafe;
                }
                Plugin.Log.LogWarning("Could not find ideal wall-backed shop slot; using fallback shop floor placement.");
            }

            return (bestFloorPos, bestRot);
        }

        /// <summary>
        /// Smallest distance from the point to any collider in the list; 0 when the point is inside
        /// one. An empty list, or one holding only destroyed colliders, returns float.MaxValue,
        /// which passes every "too close" check.
        /// </summary>
        private static float DistanceToClosestCollider(Vector3 point, List<Collider> colliders)
        {
            float minDist = float.MaxValue;
            foreach (Collider c in colliders)
            {
                if (c == null) continue;
                Vector3 closest = c.ClosestPoint(point);
                float d = Vector3.Distance(point, closest);
                if (d < minDist) minDist = d;
            }
            return minDist;
        }

        /// <summary>
        /// Casts down from 1.15 m above the reference height, reaching 2.35 m below it. A hit
        /// counts as floor only within 0.65 m of the reference: with reference 0, a hit at 0.3
        /// snaps, but a tabletop at 0.9 fails because the first hit is the table.
        /// </summary>
        private static bool TrySnapToFloor(Vector3 probe, float referenceFloorY, out Vector3 floorPos)
        {
            Vector3 rayOrigin = new Vector3(probe.x, referenceFloorY + 1.15f, probe.z);
            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, 3.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Mathf.Abs(hit.point.y - referenceFloorY) < 0.65f)
                {
                    floorPos = hit.point;
                    return true;
                }
            }
            // On failure the out value is the probe at reference height, so callers always get a
            // usable point alongside false.
            floorPos = new Vector3(probe.x, referenceFloorY, probe.z);
            return false;
        }

        private static void BuildPhysicalStand(Transform root)
        {
            // Uses the embedded cabinet mesh only when both mesh and material came back; otherwise
            // it builds a plain cube.
            if (EmbeddedModelLoader.TryGetTerminalVisuals(out Mesh terminalMesh, out Material terminalMat) &&
                terminalMesh != null && terminalMat != null)
            {
                GameObject modelRoot = new GameObject("TerminalCabinetModel");
                modelRoot.transform.SetParent(root, false);
                MeshFilter filter = modelRoot.AddComponent<MeshFilter>();
                filter.sharedMesh = terminalMesh;
                MeshRenderer renderer = modelRoot.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = terminalMat;

                // The mesh gets no mesh collider. Two boxes approximate it instead: one for the
                // lower body, 0–0.96 m high, and one thin slab around the screen centred at 1.49
                // m, just behind the monitor canvas at 1.498 m.
                BoxCollider standCol = modelRoot.AddComponent<BoxCollider>();
                standCol.center = new Vector3(0f, 0.48f, -0.04f);
                standCol.size = new Vector3(1.56f, 0.96f, 0.88f);

                BoxCollider screenCol = modelRoot.AddComponent<BoxCollider>();
                screenCol.center = new Vector3(0f, 1.49f, -0.10f);
                screenCol.size = new Vector3(1.88f, 1.14f, 0.16f);
            }
            else
            {
                Material frameMat = CreateSolidMaterial(new Color(0.11f, 0.14f, 0.18f));
                // The fallback cube is 1.44 m tall and centred at 0.72 m, so its base sits on the
                // root's floor point. It keeps the cube's collider for physical blocking.
                CreateBox(root, "FallbackStand", new Vector3(0f, 0.72f, 0f), new Vector3(1.4f, 1.44f, 0.65f), frameMat);
            }

            // Cyan point light above and 0.85 m in front of the cabinet, lighting the screen side.
            GameObject terminalLightObj = new GameObject("TerminalLight");
            terminalLightObj.transform.SetParent(root, false);
            terminalLightObj.transform.localPosition = new Vector3(0f, 2.05f, 0.85f);
            Light l = terminalLightObj.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.45f, 0.88f, 1f);
            l.intensity = 1.35f;
            l.range = 4.2f;
        }

        /// <summary>
        /// Builds the monitor canvas and its whole hierarchy. Later siblings draw over earlier ones
        /// in uGUI, so the build order below matters: tabs, then overlays, then footer, then the
        /// pointer dots.
        /// </summary>
        private static void BuildMonitorScreen(Transform root, HubTerminalController ctrl)
        {
            GameObject monitorObj = new GameObject("MonitorScreen");
            monitorObj.transform.SetParent(root, false);
            monitorObj.transform.localPosition = new Vector3(0f, 1.498f, -0.013f);
            // The 180° yaw turns the canvas's readable face toward the root's forward axis, the
            // direction the placement search kept clear. The 7° pitch tilts the screen back
            // slightly.
            monitorObj.transform.localRotation = Quaternion.Euler(7f, 180f, 0f);

            Canvas canvas = monitorObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            RectTransform rect = monitorObj.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(ScreenWidthPx, ScreenHeightPx);
            rect.localScale = Vector3.one * ScreenScale;
            ctrl.ScreenCanvasRect = rect;

            // The trigger is sized in canvas units on the scaled object, so it matches the screen
            // plane in metres. Its 8-unit depth is about 1.2 cm. The default centre works because
            // the canvas pivot is centred.
            BoxCollider screenCol = monitorObj.AddComponent<BoxCollider>();
            screenCol.isTrigger = true;
            screenCol.size = new Vector3(ScreenWidthPx, ScreenHeightPx, 8f);
            ctrl.ScreenPlaneCollider = screenCol;

            // Vertical bands in canvas pixels: top border 0–4, header 4–62, tab row 66–116, tab
            // content 122–624, footer 628–680.
            CreatePanel(rect, "Bg", 0, 0, ScreenWidthPx, ScreenHeightPx, new Color(0.04f, 0.06f, 0.09f, 0.99f));
            CreatePanel(rect, "TopBorder", 0, 0, ScreenWidthPx, 4f, new Color(0.14f, 0.72f, 0.85f, 0.95f));
            CreatePanel(rect, "HeaderBg", 0, 4, ScreenWidthPx, 58f, new Color(0.06f, 0.11f, 0.15f, 1f));

            // Header columns: title at 16–428, cash at 432–756, stock at 760–1104, leaving a 16 px
            // right margin to match the left.
            ctrl.HeaderTitleText = CreateText(ctrl, rect, "HeaderTitle", 16, 6, 412, 54, 36, FontStyles.Bold, new Color(0.4f, 0.94f, 1f), TextAlignmentOptions.Left, 20f, true);
            ctrl.HeaderCashText = CreateText(ctrl, rect, "HeaderCash", 432, 6, 324, 54, 35, FontStyles.Bold, new Color(0.34f, 1f, 0.58f), TextAlignmentOptions.Left, 20f, true);
            ctrl.HeaderStockText = CreateText(ctrl, rect, "HeaderStock", 760, 6, 344, 54, 33, FontStyles.Bold, new Color(1f, 0.82f, 0.4f), TextAlignmentOptions.Right, 19f, true);

            (ctrl.TabWarehouseBtn, ctrl.TabWarehouseLabel) = CreateButton(ctrl, rect, "TabWarehouse", 16, 66, 260, 50, 29, new Color(0.1f, 0.36f, 0.45f, 1f), false, syncId: 0, minFontSize: 19f, noWrap: true);
            (ctrl.TabMarketBtn, ctrl.TabMarketLabel) = CreateButton(ctrl, rect, "TabMarket", 292, 66, 260, 50, 29, new Color(0.08f, 0.14f, 0.19f, 1f), false, syncId: 1, minFontSize: 19f, noWrap: true);
            (ctrl.TabBlackMarketBtn, ctrl.TabBlackMarketLabel) = CreateButton(ctrl, rect, "TabBlackMarket", 568, 66, 260, 50, 29, new Color(0.08f, 0.14f, 0.19f, 1f), false, syncId: 2, minFontSize: 19f, noWrap: true);
            (ctrl.TabExpeditionsBtn, ctrl.TabExpeditionsLabel) = CreateButton(ctrl, rect, "TabExpeditions", 844, 66, 260, 50, 29, new Color(0.08f, 0.14f, 0.19f, 1f), false, syncId: 3, minFontSize: 19f, noWrap: true);

            // All four tab panels share the rect (16, 122, 1088 × 502) and are built in this
            // order, so a later panel overlaps an earlier one wherever both are visible.
            BuildWarehouseTab(ctrl, rect);
            BuildMarketTab(ctrl, rect);
            BuildBlackMarketTab(ctrl, rect);
            BuildExpeditionsTab(ctrl, rect);

            // Built after the tabs so the overlays are later siblings and draw on top of any tab
            // panel.
            BuildHackOverlay(ctrl, rect);

            CreatePanel(rect, "FooterBg", 0, ScreenHeightPx - 52, ScreenWidthPx, 52, new Color(0.05f, 0.09f, 0.12f, 1f));
            ctrl.FooterTickerText = CreateText(ctrl, rect, "FooterTicker", 16, ScreenHeightPx - 48, 624, 44, 26, FontStyles.Normal, new Color(0.65f, 0.87f, 0.95f), TextAlignmentOptions.Left, 18f, true, TextOverflowModes.Ellipsis);
            ctrl.FooterHintText = CreateText(ctrl, rect, "FooterHint", 646, ScreenHeightPx - 48, 458, 44, 24, FontStyles.Normal, new Color(0.66f, 0.74f, 0.78f), TextAlignmentOptions.Right, 18f, true, TextOverflowModes.Ellipsis);

            // Local pointer dot. It is centre-anchored, so a canvas offset of (0, 0) is the screen
            // centre, unlike the top-left panels. It sits at z -14, well in front of the other
            // layers, and starts hidden.
            RectTransform aimDotRect = CreatePanel(rect, "AimLaserDot", 0, 0, 24f, 24f, new Color(0.30f, 0.98f, 1f, 0.95f));
            aimDotRect.anchorMin = new Vector2(0.5f, 0.5f);
            aimDotRect.anchorMax = new Vector2(0.5f, 0.5f);
            aimDotRect.pivot = new Vector2(0.5f, 0.5f);
            aimDotRect.anchoredPosition3D = new Vector3(0f, 0f, -14f);

            Image aimDotImage = aimDotRect.GetComponent<Image>();
            aimDotImage.sprite = GetOrCreateReticleSprite();
            aimDotImage.preserveAspect = true;
            // Pointer graphics turn raycastTarget off so they never capture UI pointer hits
            // themselves.
            aimDotImage.raycastTarget = false;
            
            aimDotRect.gameObject.SetActive(false);
            ctrl.AimDot = aimDotRect;
            ctrl.AimDotImage = aimDotImage;

            // Four pooled pointers for other players, each with a name tag. All start inactive and
            // are appended to RemotePointers in index order.
            for (int i = 0; i < 4; i++)
            {
                RectTransform remoteDot = CreatePanel(rect, $"RemoteAimDot_{i}", 0, 0, 22f, 22f, new Color(1f, 0.78f, 0.24f, 0.94f));
                remoteDot.anchorMin = new Vector2(0.5f, 0.5f);
                remoteDot.anchorMax = new Vector2(0.5f, 0.5f);
                remoteDot.pivot = new Vector2(0.5f, 0.5f);
                remoteDot.anchoredPosition3D = new Vector3(0f, 0f, -15f);
                
                Image remoteDotImage = remoteDot.GetComponent<Image>();
                remoteDotImage.sprite = GetOrCreateReticleSprite();
                remoteDotImage.preserveAspect = true;
                remoteDotImage.raycastTarget = false;

                // The tag's top-left corner is 15 px right of and 16 px above the dot's top-left
                // corner, so the name floats up and to the right of the dot.
                RectTransform tagRoot = CreatePanel(remoteDot, "TagBg", 15f, -16f, 110f, 32f, new Color(0.05f, 0.09f, 0.14f, 0.88f));
                tagRoot.GetComponent<Image>().raycastTarget = false;
                RectTransform tagAccent = CreatePanel(tagRoot, "TagAccent", 0, 0, 4f, 32f, new Color(1f, 0.78f, 0.24f, 0.95f));
                tagAccent.GetComponent<Image>().raycastTarget = false;
                // The text box is 220 px wide inside a 110 px background and uses Overflow, so
                // longer names spill past the backdrop instead of being cut.
                TextMeshProUGUI nameTag = CreateText(ctrl, tagRoot, "TagText", 8f, 0f, 220f, 32f, 21f, FontStyles.Bold, new Color(1f, 0.88f, 0.44f), TextAlignmentOptions.Left, 21f, true, TextOverflowModes.Overflow);
                // Rich text is off so any angle-bracket text in a player name shows as typed.
                // Autosizing and margins are reset to keep the tag at a fixed 21 px.
                nameTag.richText = false;
                nameTag.enableAutoSizing = false;
                nameTag.margin = Vector4.zero;
                nameTag.raycastTarget = false;

                tagRoot.gameObject.SetActive(false);
                remoteDot.gameObject.SetActive(false);

                ctrl.RemotePointers.Add(new RemotePointerRefs
                {
                    Root = remoteDot,
                    DotImage = remoteDotImage,
                    NameTagRoot = tagRoot,
                    NameText = nameTag
                });
            }
        }

        /// <summary>
        /// Warehouse tab. Row one, 44 px high, holds Sell All, Sell Profit, scroll info and the
        /// up/down buttons across 0–1084. Row two, 38 px at y 48, holds the three sort buttons, the
        /// hack sort button and Hack All. The clipped list area fills y 90–500.
        /// </summary>
        private static void BuildWarehouseTab(HubTerminalController ctrl, RectTransform screenRect)
        {
            RectTransform warehousePanel = CreatePanel(screenRect, "WarehousePanel", 16, 122, 1088, 502, Color.clear);
            ctrl.WarehousePanel = warehousePanel.gameObject;

            (ctrl.SellAllBtn, ctrl.SellAllLabel) = CreateButton(ctrl, warehousePanel, "SellAllBtn", 0, 0, 372, 44, 24, new Color(0.11f, 0.42f, 0.23f, 1f), false, syncId: 4, minFontSize: 18f, noWrap: true);
            (ctrl.SellProfitBtn, ctrl.SellProfitLabel) = CreateButton(ctrl, warehousePanel, "SellProfitBtn", 380, 0, 320, 44, 24, new Color(0.12f, 0.42f, 0.24f, 1f), false, syncId: 13, minFontSize: 18f, noWrap: true);
            // Scroll info sits between Sell Profit (ending at 700) and the up button (starting at
            // 934).
            ctrl.WarehouseScrollInfoText = CreateText(ctrl, warehousePanel, "WhScrollInfo", 706, 0, 222, 44, 23, FontStyles.Normal, new Color(0.72f, 0.84f, 0.9f), TextAlignmentOptions.Right, 18f, true);
            (ctrl.WarehouseScrollUpBtn, ctrl.WarehouseScrollUpLabel) = CreateButton(ctrl, warehousePanel, "WhUp", 934, 0, 72, 44, 26, new Color(0.11f, 0.21f, 0.29f, 1f), false, syncId: 5, minFontSize: 18f, noWrap: true);
            (ctrl.WarehouseScrollDownBtn, ctrl.WarehouseScrollDownLabel) = CreateButton(ctrl, warehousePanel, "WhDn", 1012, 0, 72, 44, 26, new Color(0.11f, 0.21f, 0.29f, 1f), false, syncId: 6, minFontSize: 18f, noWrap: true);

            (ctrl.SortDefaultBtn, ctrl.SortDefaultLabel) = CreateButton(ctrl, warehousePanel, "SortDefaultBtn", 0, 48, 156f, 38f, 22, new Color(0.1f, 0.36f, 0.45f, 1f), false, syncId: 14, minFontSize: 18f, noWrap: true);
            (ctrl.SortCoeffBtn, ctrl.SortCoeffLabel) = CreateButton(ctrl, warehousePanel, "SortCoeffBtn", 162, 48, 170f, 38f, 22, new Color(0.08f, 0.14f, 0.19f, 1f), false, syncId: 15, minFontSize: 18f, noWrap: true);
            (ctrl.SortPriceBtn, ctrl.SortPriceLabel) = CreateButton(ctrl, warehousePanel, "SortPriceBtn", 338, 48, 156f, 38f, 22, new Color(0.08f, 0.14f, 0.19f, 1f), false, syncId: 16, minFontSize: 18f, noWrap: true);
            (ctrl.SortHackBtn, ctrl.SortHackLabel) = CreateButton(ctrl, warehousePanel, "SortHackBtn", 500, 48, 200f, 38f, 22, new Color(0.08f, 0.14f, 0.19f, 1f), false, syncId: 17, minFontSize: 18f, noWrap: true);
            (ctrl.HackAllBtn, ctrl.HackAllLabel) = CreateButton(ctrl, warehousePanel, "HackAllBtn", 708, 48, 380, 38f, 22, new Color(0.45f, 0.3f, 0.08f, 1f), false, syncId: 18, minFontSize: 18f, noWrap: true);

            // Viewport 1054 px wide, leaving 10 px before the 20 px scroll track at 1064.
            // RectMask2D clips the cards in the content child to this area.
            RectTransform viewport = CreatePanel(warehousePanel, "WhViewport", 0, 90f, 1054, 410f, new Color(0.03f, 0.05f, 0.07f, 0.65f));
            viewport.gameObject.AddComponent<RectMask2D>();
            ctrl.WarehouseViewport = viewport;

            // The content starts the same size as the viewport; cards created by
            // CreateWarehouseCard are parented here.
            RectTransform content = CreatePanel(viewport, "WhContent", 0, 0, 1054, 410f, Color.clear);
            ctrl.WarehouseContent = content;

            RectTransform track = CreatePanel(warehousePanel, "WhScrollTrack", 1064, 90f, 20f, 410f, new Color(0.08f, 0.12f, 0.16f, 0.95f));
            // The thumb starts 100 px tall, inset 2 px inside the track.
            RectTransform thumb = CreatePanel(track, "WhScrollThumb", 2, 2, 16f, 100f, new Color(0.22f, 0.78f, 0.88f, 0.9f));
            ctrl.WarehouseScrollTrack = track;
            ctrl.WarehouseScrollThumb = thumb;

            // Empty-state text is parented to the viewport, not the content, so moving the content
            // does not move it.
            ctrl.WarehouseEmptyText = CreateText(ctrl, viewport, "WhEmpty", 40, 85, 974, 240, 36, FontStyles.Bold, new Color(0.68f, 0.8f, 0.88f), TextAlignmentOptions.Center, 24f, false, TextOverflowModes.Truncate);
        }

        /// <summary>
        /// Builds one 514 × 168 warehouse card at (0, 0) in the content panel and returns its
        /// references. Positioning is left to the caller. The index names the card and sets its
        /// button sync IDs.
        /// </summary>
        internal static WarehouseCardRefs CreateWarehouseCard(HubTerminalController ctrl, RectTransform contentParent, int index)
        {
            RectTransform cardRoot = CreatePanel(contentParent, $"WhCard_{index}", 0, 0, 514f, 168f, new Color(0.08f, 0.12f, 0.16f, 0.98f));
            RectTransform accent = CreatePanel(cardRoot, "Accent", 0, 0, 514f, 4f, new Color(0.18f, 0.62f, 0.76f, 0.85f));
            RectTransform iconBox = CreatePanel(cardRoot, "IconBox", 10, 10, 110, 110, new Color(0.04f, 0.07f, 0.10f, 1f));

            // The icon is a stretched child of the 110 px box with 6 px insets on every side, so
            // it fills 98 × 98 and keeps its aspect ratio.
            GameObject iconObj = new GameObject("IconImage");
            RectTransform iconRect = iconObj.AddComponent<RectTransform>();
            iconRect.SetParent(iconBox, false);
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(6, 6);
            iconRect.offsetMax = new Vector2(-6, -6);
            Image iconImage = iconObj.AddComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.color = Color.white;

            // Condition bar: the fill starts at full track width, 110 px.
            RectTransform condTrack = CreatePanel(cardRoot, "CondTrack", 10, 130, 110, 16f, new Color(0.04f, 0.06f, 0.08f, 1f));
            RectTransform condFill = CreatePanel(condTrack, "CondFill", 0, 0, 110, 16f, new Color(0.32f, 0.92f, 0.56f, 1f));

            // Text columns to the right of the icon: title across 128–504, meta at 128–366, price
            // right-aligned at 368–504 beneath it.
            TextMeshProUGUI titleText = CreateText(ctrl, cardRoot, "Title", 128, 4, 376f, 42, 30, FontStyles.Bold, Color.white, TextAlignmentOptions.Left, 21f, true, TextOverflowModes.Ellipsis);
            TextMeshProUGUI metaText = CreateText(ctrl, cardRoot, "Meta", 128, 45, 238f, 64, 24, FontStyles.Normal, new Color(0.78f, 0.88f, 0.92f), TextAlignmentOptions.Left, 17f, true, TextOverflowModes.Ellipsis);
            TextMeshProUGUI priceText = CreateText(ctrl, cardRoot, "Price", 368, 45, 136f, 64, 35, FontStyles.Bold, new Color(0.34f, 1f, 0.58f), TextAlignmentOptions.Right, 22f, true);

            (HubScreenButton btnSell, TextMeshProUGUI lblSell) = CreateButton(ctrl, cardRoot, "SellBtn", 128, 112, 184f, 50, 27, new Color(0.12f, 0.42f, 0.24f, 1f), true, syncId: 1000 + index * 2, minFontSize: 18f, noWrap: true);
            (HubScreenButton btnHack, TextMeshProUGUI lblHack) = CreateButton(ctrl, cardRoot, "HackBtn", 320, 112, 184f, 50, 25, new Color(0.45f, 0.3f, 0.08f, 1f), true, syncId: 1000 + index * 2 + 1, minFontSize: 18f, noWrap: true);

            return new WarehouseCardRefs
            {
                Root = cardRoot,
                AccentBar = accent.GetComponent<Image>(),
                IconImage = iconImage,
                ConditionFill = condFill,
                ConditionFillImage = condFill.GetComponent<Image>(),
                TitleText = titleText,
                MetaText = metaText,
                PriceText = priceText,
                SellButton = btnSell,
                SellLabel = lblSell,
                HackButton = btnHack,
                HackLabel = lblHack
            };
        }

        /// <summary>
        /// Builds two full-panel overlays over the tab area, both hidden at start. The progress
        /// overlay shows a title, an item line and a fill bar. The result overlay adds a trigger
        /// collider, story text and an OK button.
        /// </summary>
        private static void BuildHackOverlay(HubTerminalController ctrl, RectTransform screenRect)
        {
            RectTransform hackOverlay = CreatePanel(screenRect, "HackOverlay", 16, 122, 1088, 502, new Color(0.02f, 0.05f, 0.08f, 0.94f));
            // Overrides CreatePanel's z of -1 with -4 (and -5 for the result overlay), lifting the
            // overlays in front of the tab panels. Positions are restated with y negated as
            // CreatePanel does.
            hackOverlay.anchoredPosition3D = new Vector3(16f, -122f, -4f);
            ctrl.HackOverlay = hackOverlay.gameObject;

            RectTransform hackBox = CreatePanel(hackOverlay, "HackBox", 204, 126, 680, 240, new Color(0.06f, 0.13f, 0.19f, 1f));
            CreatePanel(hackBox, "HackBorderTop", 0, 0, 680, 4f, new Color(0.25f, 0.95f, 1f, 1f));
            ctrl.HackOverlayTitle = CreateText(ctrl, hackBox, "Title", 20, 22, 640, 52, 36, FontStyles.Bold, new Color(0.35f, 0.95f, 1f), TextAlignmentOptions.Center, 22f, true);
            ctrl.HackOverlayItemText = CreateText(ctrl, hackBox, "Item", 20, 80, 640, 48, 34, FontStyles.Bold, Color.white, TextAlignmentOptions.Center, 21f, true, TextOverflowModes.Ellipsis);
            CreatePanel(hackBox, "ProgressBg", 60, 152, 560, 24f, new Color(0.03f, 0.06f, 0.09f, 1f));
            // The progress fill starts with width 0 over a 560 px background, so a full bar
            // corresponds to width 560.
            RectTransform fill = CreatePanel(hackBox, "ProgressFill", 60, 152, 0, 24f, new Color(0.25f, 0.95f, 0.72f, 1f));
            ctrl.HackProgressFill = fill;
            hackOverlay.gameObject.SetActive(false);

            RectTransform resultOverlay = CreatePanel(screenRect, "HackResultOverlay", 16, 122, 1088, 502, new Color(0.02f, 0.04f, 0.06f, 0.95f));
            resultOverlay.anchoredPosition3D = new Vector3(16f, -122f, -5f);

            // Trigger covering the whole overlay. Its centre is offset by half its size, (544,
            // -251), because the panel's pivot is its top-left corner and y grows downward.
            BoxCollider resultCol = resultOverlay.gameObject.AddComponent<BoxCollider>();
            resultCol.isTrigger = true;
            resultCol.size = new Vector3(1088f, 502f, 6f);
            resultCol.center = new Vector3(544f, -251f, 0f);
            ctrl.OverlayShieldCollider = resultCol;

            ctrl.HackResultOverlay = resultOverlay.gameObject;

            // Result box 860 × 404, centred inside the 1088 × 502 overlay: 114 px margins left and
            // right, 49/48 px top and bottom.
            RectTransform resBox = CreatePanel(resultOverlay, "ResultBox", 114, 48, 860, 404, new Color(0.06f, 0.1f, 0.14f, 1f));
            RectTransform resAccent = CreatePanel(resBox, "ResultAccent", 0, 0, 860, 6f, new Color(0.35f, 0.95f, 1f, 1f));
            ctrl.HackResultAccentBar = resAccent.GetComponent<Image>();

            ctrl.HackResultTitleText = CreateText(ctrl, resBox, "ResultTitle", 24, 16, 812, 52, 36, FontStyles.Bold, Color.white, TextAlignmentOptions.Center, 22f, true);
            ctrl.HackResultItemPriceText = CreateText(ctrl, resBox, "ResultPrice", 24, 72, 812, 48, 32, FontStyles.Bold, new Color(0.85f, 0.92f, 0.96f), TextAlignmentOptions.Center, 20f, true, TextOverflowModes.Ellipsis);

            RectTransform storyBg = CreatePanel(resBox, "StoryBg", 32, 128, 796, 178, new Color(0.03f, 0.06f, 0.09f, 0.98f));
            ctrl.HackResultStoryText = CreateText(ctrl, storyBg, "StoryText", 20, 12, 756, 154, 30, FontStyles.Normal, new Color(0.92f, 0.96f, 0.98f), TextAlignmentOptions.Center, 21f);

            (ctrl.HackResultOkBtn, ctrl.HackResultOkLabel) = CreateButton(ctrl, resBox, "ResultOkBtn", 260, 322, 340, 58, 31, new Color(0.12f, 0.38f, 0.48f, 1f), false, syncId: 7, minFontSize: 22f, noWrap: true);
            resultOverlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// Market tab: six category cards in a 3 × 2 grid, then a feed header and a feed text box
        /// filling the lower area.
        /// </summary>
        private static void BuildMarketTab(HubTerminalController ctrl, RectTransform screenRect)
        {
            RectTransform marketPanel = CreatePanel(screenRect, "MarketPanel", 16, 122, 1088, 502, Color.clear);
            ctrl.MarketPanel = marketPanel.gameObject;

            ctrl.MarketCategoriesHeader = CreateText(ctrl, marketPanel, "CatHdr", 0, 0, 620, 36, 28, FontStyles.Bold, new Color(0.45f, 0.88f, 1f), TextAlignmentOptions.Left, 20f, true);

            // The card order here matches the board tiles, and each card records its category so
            // refresh code does not have to rely on list position.
            ItemCategory[] cats = new[]
            {
                ItemCategory.Electronics, ItemCategory.Antiques, ItemCategory.Appliances,
                ItemCategory.Mystic, ItemCategory.Jewelry, ItemCategory.Misc
            };

            for (int i = 0; i < cats.Length; i++)
            {
                // Three columns, 368 px pitch; two rows, 108 px pitch below a 38 px header. For i
                // = 4: col 1, row 1, giving x 368, y 146. The third column ends at 736 + 352 =
                // 1088, the panel width.
                int col = i % 3;
                int row = i / 3;
                float x = col * (352f + 16f);
                float y = 38f + row * 108f;

                RectTransform cardRoot = CreatePanel(marketPanel, $"CatCard_{i}", x, y, 352f, 104f, new Color(0.09f, 0.14f, 0.2f, 0.96f));
                Image bgImg = cardRoot.GetComponent<Image>();

                TextMeshProUGUI nameText = CreateText(ctrl, cardRoot, "Name", 14, 6, 324, 40, 30, FontStyles.Bold, Color.white, TextAlignmentOptions.Left, 21f, true);
                TextMeshProUGUI multText = CreateText(ctrl, cardRoot, "Mult", 14, 50, 170, 48, 32, FontStyles.Bold, Color.white, TextAlignmentOptions.Left, 22f, true);
                TextMeshProUGUI statusText = CreateText(ctrl, cardRoot, "Status", 186, 50, 154, 48, 24, FontStyles.Bold, Color.white, TextAlignmentOptions.Right, 18f, true);

                ctrl.CategoryCards.Add(new CategoryCardRefs
                {
                    Category = cats[i],
                    Background = bgImg,
                    NameText = nameText,
                    MultiplierText = multText,
                    StatusText = statusText
                });
            }

            ctrl.MarketFeedHeader = CreateText(ctrl, marketPanel, "FeedHdr", 0, 256, 620, 36, 28, FontStyles.Bold, new Color(0.45f, 0.88f, 1f), TextAlignmentOptions.Left, 20f, true);
            // The feed box fills y 294–500. Its text wraps and truncates rather than scrolling.
            RectTransform feedBg = CreatePanel(marketPanel, "FeedBg", 0, 294, 1088, 206, new Color(0.06f, 0.1f, 0.14f, 0.96f));
            ctrl.MarketFeedText = CreateText(ctrl, feedBg, "FeedText", 14, 10, 1060, 186, 26, FontStyles.Normal, new Color(0.86f, 0.93f, 0.96f), TextAlignmentOptions.TopLeft, 19f, false, TextOverflowModes.Truncate);
        }

        /// <summary>
        /// Black market tab with two alternative roots in the same panel: a locked view with an
        /// unlock button and a catalog view with its own clipped scroll area. Both are created
        /// active.
        /// </summary>
        private static void BuildBlackMarketTab(HubTerminalController ctrl, RectTransform screenRect)
        {
            RectTransform blackMarketPanel = CreatePanel(screenRect, "BlackMarketPanel", 16, 122, 1088, 502, Color.clear);
            ctrl.BlackMarketPanel = blackMarketPanel.gameObject;

            // Locked view is 908 px wide at x 90, centred with 90 px on each side.
            RectTransform lockedView = CreatePanel(blackMarketPanel, "LockedView", 90, 34, 908, 434, new Color(0.11f, 0.08f, 0.06f, 0.96f));
            CreatePanel(lockedView, "LockedAccent", 0, 0, 908, 4f, new Color(1f, 0.74f, 0.22f, 1f));
            ctrl.BlackMarketLockedRoot = lockedView.gameObject;

            ctrl.BlackMarketLockedTitle = CreateText(ctrl, lockedView, "Title", 28, 20, 852, 54, 36, FontStyles.Bold, new Color(1f, 0.78f, 0.28f), TextAlignmentOptions.Center, 24f, true);
            ctrl.BlackMarketLockedHint = CreateText(ctrl, lockedView, "Hint", 40, 86, 828, 214, 30, FontStyles.Normal, new Color(0.92f, 0.89f, 0.84f), TextAlignmentOptions.TopLeft, 22f);
            (ctrl.BlackMarketUnlockBtn, ctrl.BlackMarketUnlockLabel) = CreateButton(ctrl, lockedView, "UnlockBtn", 214, 322, 480, 78, 31, new Color(0.45f, 0.27f, 0.07f, 1f), false, syncId: 8, minFontSize: 22f, noWrap: true);

            RectTransform catalogView = CreatePanel(blackMarketPanel, "CatalogView", 0, 0, 1088, 502, Color.clear);
            ctrl.BlackMarketCatalogRoot = catalogView.gameObject;

            ctrl.BlackMarketHintText = CreateText(ctrl, catalogView, "Hint", 0, 0, 916, 46, 25, FontStyles.Normal, new Color(1f, 0.84f, 0.48f), TextAlignmentOptions.Left, 18f);
            (ctrl.BlackMarketScrollUpBtn, ctrl.BlackMarketScrollUpLabel) = CreateButton(ctrl, catalogView, "BmUp", 928, 0, 74, 46, 26, new Color(0.24f, 0.16f, 0.09f, 1f), false, syncId: 9, minFontSize: 18f, noWrap: true);
            (ctrl.BlackMarketScrollDownBtn, ctrl.BlackMarketScrollDownLabel) = CreateButton(ctrl, catalogView, "BmDn", 1010, 0, 74, 46, 26, new Color(0.24f, 0.16f, 0.09f, 1f), false, syncId: 10, minFontSize: 18f, noWrap: true);

            // Same scroll layout as the warehouse: 1054 px clipped viewport, content child, and a
            // 20 px track at 1064 with a 100 px thumb.
            RectTransform viewport = CreatePanel(catalogView, "BmViewport", 0, 50, 1054, 450, new Color(0.05f, 0.04f, 0.03f, 0.65f));
            viewport.gameObject.AddComponent<RectMask2D>();
            ctrl.BlackMarketViewport = viewport;

            RectTransform content = CreatePanel(viewport, "BmContent", 0, 0, 1054, 450, Color.clear);
            ctrl.BlackMarketContent = content;

            RectTransform track = CreatePanel(catalogView, "BmScrollTrack", 1064, 50, 20f, 450f, new Color(0.11f, 0.09f, 0.07f, 0.95f));
            RectTransform thumb = CreatePanel(track, "BmScrollThumb", 2, 2, 16f, 100f, new Color(1f, 0.72f, 0.25f, 0.9f));
            ctrl.BlackMarketScrollTrack = track;
            ctrl.BlackMarketScrollThumb = thumb;
        }

        /// <summary>
        /// Builds one 514 × 166 catalog card at (0, 0) inside the content panel and returns its
        /// references. The Buy button's sync ID is 2000 + index, so card 0 is 2000 and card 5 is
        /// 2005.
        /// </summary>
        internal static BlackMarketCardRefs CreateBlackMarketCard(HubTerminalController ctrl, RectTransform contentParent, int index)
        {
            RectTransform cardRoot = CreatePanel(contentParent, $"BmCard_{index}", 0, 0, 514f, 166f, new Color(0.11f, 0.09f, 0.07f, 0.98f));
            CreatePanel(cardRoot, "Accent", 0, 0, 514f, 4f, new Color(1f, 0.68f, 0.22f, 0.85f));

            // Icon setup mirrors the warehouse card: a stretched child with 6 px insets and
            // preserved aspect. The box sits 4 px lower here.
            RectTransform iconBox = CreatePanel(cardRoot, "IconBox", 10, 14, 110, 110, new Color(0.06f, 0.04f, 0.03f, 1f));

            GameObject iconObj = new GameObject("IconImage");
            RectTransform iconRect = iconObj.AddComponent<RectTransform>();
            iconRect.SetParent(iconBox, false);
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(6, 6);
            iconRect.offsetMax = new Vector2(-6, -6);
            Image iconImage = iconObj.AddComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.color = Color.white;

            // The title uses a 64 px tall box with a smaller 24 px size. The Owned line sits below
            // on the left and the price on the right.
            TextMeshProUGUI titleText = CreateText(ctrl, cardRoot, "Title", 128, 6, 376f, 64, 24, FontStyles.Bold, Color.white, TextAlignmentOptions.Left, 18f, true, TextOverflowModes.Ellipsis);
            TextMeshProUGUI ownedText = CreateText(ctrl, cardRoot, "Owned", 128, 70, 232, 40, 26, FontStyles.Normal, new Color(0.86f, 0.8f, 0.72f), TextAlignmentOptions.Left, 18f, true, TextOverflowModes.Truncate);
            TextMeshProUGUI priceText = CreateText(ctrl, cardRoot, "Price", 364, 68, 140, 44, 34, FontStyles.Bold, new Color(1f, 0.7f, 0.25f), TextAlignmentOptions.Right, 22f, true);

            (HubScreenButton buyBtn, TextMeshProUGUI buyLabel) = CreateButton(ctrl, cardRoot, "BuyBtn", 128, 112, 376, 48, 27, new Color(0.4f, 0.23f, 0.07f, 1f), true, syncId: 2000 + index, minFontSize: 19f, noWrap: true);

            return new BlackMarketCardRefs
            {
                Root = cardRoot,
                IconImage = iconImage,
                TitleText = titleText,
                OwnedText = ownedText,
                PriceText = priceText,
                BuyButton = buyBtn,
                BuyLabel = buyLabel
            };
        }

        /// <summary>
        /// Overhead board: a second world-space canvas 2.48 m up, just in front of the monitor
        /// plane, rotated 180° so it faces the same way. It holds a title, six category tiles and a
        /// ticker bar.
        /// </summary>
        private static void BuildOverheadBoard(Transform root, HubTerminalController ctrl)
        {
            GameObject boardObj = new GameObject("OverheadQuoteBoard");
            boardObj.transform.SetParent(root, false);
            boardObj.transform.localPosition = new Vector3(0f, 2.48f, 0.017f);
            boardObj.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            Canvas canvas = boardObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            RectTransform rect = boardObj.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(BoardWidthPx, BoardHeightPx);
            rect.localScale = Vector3.one * BoardScale;

            CreatePanel(rect, "BoardBg", 0, 0, BoardWidthPx, BoardHeightPx, new Color(0.03f, 0.06f, 0.08f, 0.99f));
            CreatePanel(rect, "BoardAccent", 0, 0, BoardWidthPx, 4f, new Color(0.16f, 0.8f, 0.92f, 1f));

            ctrl.BoardTitleText = CreateText(ctrl, rect, "BoardTitle", 16, 4, 1128, 46, 34, FontStyles.Bold, new Color(0.45f, 0.94f, 1f), TextAlignmentOptions.Center, 22f, true);

            ItemCategory[] boardCats = new[]
            {
                ItemCategory.Electronics, ItemCategory.Antiques, ItemCategory.Appliances,
                ItemCategory.Mystic, ItemCategory.Jewelry, ItemCategory.Misc
            };

            for (int i = 0; i < boardCats.Length; i++)
            {
                // Tiles are 180 px wide on a 190 px pitch from x 16. Tile 5 starts at 966 and ends
                // at 1146, inside the 1160 px board.
                float x = 16f + i * (180f + 10f);
                RectTransform tileRoot = CreatePanel(rect, $"BoardTile_{i}", x, 52f, 180f, 134f, new Color(0.08f, 0.12f, 0.17f, 0.96f));

                TextMeshProUGUI nameText = CreateText(ctrl, tileRoot, "Name", 6, 4, 168f, 40f, 27, FontStyles.Bold, Color.white, TextAlignmentOptions.Center, 19f, true);
                TextMeshProUGUI pctText = CreateText(ctrl, tileRoot, "Pct", 6, 42f, 168f, 56f, 36, FontStyles.Bold, Color.white, TextAlignmentOptions.Center, 24f, true);
                TextMeshProUGUI multText = CreateText(ctrl, tileRoot, "Mult", 6, 96, 168f, 36f, 28, FontStyles.Normal, new Color(0.75f, 0.85f, 0.9f), TextAlignmentOptions.Center, 20f, true);

                ctrl.BoardTiles.Add(new BoardTileRefs
                {
                    Category = boardCats[i],
                    Background = tileRoot.GetComponent<Image>(),
                    NameText = nameText,
                    PercentText = pctText,
                    MultText = multText
                });
            }

            // Ticker bar spans y 196–258. The text is inset 10 px on the left and 2 px from the
            // bar's top.
            CreatePanel(rect, "TickerBarBg", 16f, 196f, 1128f, 62f, new Color(0.06f, 0.1f, 0.13f, 1f));
            ctrl.BoardTickerText = CreateText(ctrl, rect, "BoardTicker", 26f, 198f, 1108f, 58f, 31, FontStyles.Bold, new Color(0.86f, 0.96f, 1f), TextAlignmentOptions.Left, 20f, true, TextOverflowModes.Ellipsis);
        }

        /// <summary>
        /// Builds a 64 × 64 white reticle once and caches it: a solid core, a faint glow fading
        /// outward, and a soft ring. Because it is white, each Image's colour tints it.
        /// </summary>
        private static Sprite GetOrCreateReticleSprite()
        {
            if (_reticleSprite != null) return _reticleSprite;

            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            
            // A centre of 31.5 puts pixels 31 and 32 symmetrically around the middle. Dividing by
            // it normalises the distance so the midpoint of each edge is about 1.
            float center = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    float alpha = 0.0f;
                    float innerRadius = 0.22f;
                    float outerRadius = 0.56f;
                    float ringOuterRadius = 0.82f;

                    // Core: full alpha within 0.22 of the centre.
                    if (dist < innerRadius)
                    {
                        alpha = 1.0f;
                    }
                    else if (dist >= outerRadius && dist <= ringOuterRadius)
                    {
                        // The ring spans 0.56–0.82 with its peak at 0.69 and a half-width of 0.13.
                        // Alpha falls off as 1 minus the square of the offset, scaled by 0.92: at
                        // 0.625 the offset is 0.5, giving 0.75 × 0.92 = 0.69, and both edges reach
                        // 0.
                        float bandCenter = (outerRadius + ringOuterRadius) * 0.5f;
                        float bandHalfWidth = (ringOuterRadius - outerRadius) * 0.5f;
                        float normalized = Mathf.Abs(dist - bandCenter) / bandHalfWidth;
                        alpha = Mathf.Clamp01(1f - normalized * normalized) * 0.92f;
                    }
                    else if (dist < outerRadius)
                    {
                        // Glow between core and ring: 0.14 × (1 − dist/0.56). At dist 0.28 that is
                        // 0.07. Anything beyond 0.82 stays fully transparent.
                        alpha = 0.14f * (1.0f - (dist / outerRadius));
                    }

                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            // Apply uploads the pixels to the GPU. Without it the SetPixel writes never show on
            // screen.
            tex.Apply();
            _reticleSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            Object.DontDestroyOnLoad(tex);
            Object.DontDestroyOnLoad(_reticleSprite);
            return _reticleSprite;
        }

        /// <summary>
        /// Builds and caches a 32 × 32 translucent placeholder icon: a 2 px teal border around a
        /// darker, more transparent fill.
        /// </summary>
        internal static Sprite GetFallbackIconSprite()
        {
            if (_fallbackIconSprite != null) return _fallbackIconSprite;

            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    bool border = x < 2 || y < 2 || x >= 30 || y >= 30;
                    tex.SetPixel(x, y, border ? new Color(0.30f, 0.60f, 0.70f, 0.5f) : new Color(0.10f, 0.16f, 0.20f, 0.35f));
                }
            }
            tex.Apply();
            _fallbackIconSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            Object.DontDestroyOnLoad(tex);
            Object.DontDestroyOnLoad(_fallbackIconSprite);
            return _fallbackIconSprite;
        }

        /// <summary>
        /// Creates a child rect anchored and pivoted at the parent's top-left corner. Callers pass
        /// y downward in pixels; it is negated here. Each panel sits 1 unit in front of its parent
        /// on z.
        /// </summary>
        private static RectTransform CreatePanel(RectTransform parent, string name, float x, float y, float width, float height, Color color)
        {
            GameObject obj = new GameObject(name);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition3D = new Vector3(x, -y, -1f);
            rect.sizeDelta = new Vector2(width, height);

            // Only panels with visible colour get an Image. Color.clear panels are pure
            // containers, so GetComponent<Image>() on them returns null; callers read it only from
            // coloured panels such as the white art frame.
            if (color.a > 0.001f)
            {
                Image img = obj.AddComponent<Image>();
                img.color = color;
            }
            return rect;
        }

        /// <summary>
        /// Creates a top-left anchored TextMeshPro label at z -2 and registers it in
        /// AllTextElements. Autosizing runs from min(minFontSize, fontSize) up to fontSize: size 24
        /// with minimum 18 shrinks to 18 at most, while a minimum above the size is clamped down to
        /// it.
        /// </summary>
        private static TextMeshProUGUI CreateText(
            HubTerminalController ctrl,
            RectTransform parent,
            string name,
            float x, float y, float width, float height,
            float fontSize, FontStyles style, Color color,
            TextAlignmentOptions alignment,
            float minFontSize = 17f,
            bool noWrap = false,
            TextOverflowModes overflowMode = TextOverflowModes.Truncate)
        {
            GameObject obj = new GameObject(name);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition3D = new Vector3(x, -y, -2f);
            rect.sizeDelta = new Vector2(width, height);

            TextMeshProUGUI txt = obj.AddComponent<TextMeshProUGUI>();
            txt.fontSize = fontSize;
            txt.fontStyle = style;
            txt.color = color;
            txt.alignment = alignment;
            txt.textWrappingMode = noWrap ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
            txt.overflowMode = overflowMode;
            txt.enableAutoSizing = true;
            txt.fontSizeMin = Mathf.Min(minFontSize, fontSize);
            txt.fontSizeMax = fontSize;
            txt.richText = true;

            ctrl.AllTextElements.Add(txt);
            return txt;
        }

        /// <summary>
        /// Creates a coloured panel with a trigger collider, a HubScreenButton and a centred bold
        /// label, then registers the button with the controller. syncId -1 is the default when none
        /// is given.
        /// </summary>
        private static (HubScreenButton Button, TextMeshProUGUI Label) CreateButton(
            HubTerminalController ctrl,
            RectTransform parent,
            string name,
            float x, float y, float width, float height,
            float fontSize,
            Color normalColor,
            bool isScrollableCardButton = false,
            int syncId = -1,
            float minFontSize = 17f,
            bool noWrap = false)
        {
            RectTransform btnRect = CreatePanel(parent, name, x, y, width, height, normalColor);
            // Puts the button at z -2, level with text elements, not the panel default of -1.
            btnRect.anchoredPosition3D = new Vector3(x, -y, -2f);
            Image btnImage = btnRect.GetComponent<Image>();

            // The trigger is sized in canvas units with 10 units of depth. It is centred at (w/2,
            // -h/2) because the pivot is the top-left corner and y runs downward.
            BoxCollider btnCol = btnRect.gameObject.AddComponent<BoxCollider>();
            btnCol.isTrigger = true;
            btnCol.size = new Vector3(width, height, 10f);
            btnCol.center = new Vector3(width * 0.5f, -height * 0.5f, 0f);

            HubScreenButton hubBtn = btnRect.gameObject.AddComponent<HubScreenButton>();
            hubBtn.SyncId = syncId;
            hubBtn.Initialize(
                btnImage,
                btnCol,
                normalColor,
                Color.Lerp(normalColor, Color.white, 0.28f),
                new Color(0.15f, 0.16f, 0.18f, 0.65f),
                isScrollableCardButton
            );
            ctrl.RegisterButton(hubBtn);

            // Single-line labels end with an ellipsis when too long; wrapping labels are truncated
            // instead.
            TextOverflowModes overflowMode = noWrap ? TextOverflowModes.Ellipsis : TextOverflowModes.Truncate;
            // The label is inset 6 px horizontally and 4 px vertically, so a 260 × 50 button gets
            // a 248 × 42 text area.
            TextMeshProUGUI label = CreateText(ctrl, btnRect, "Label", 6, 4, width - 12f, height - 8f, fontSize, FontStyles.Bold, Color.white, TextAlignmentOptions.Center, minFontSize, noWrap, overflowMode);
            return (hubBtn, label);
        }

        /// <summary>
        /// Unit cube primitive, so the scale sets its size in metres. The primitive's collider is
        /// removed when not wanted; Object.Destroy takes effect at the end of the frame.
        /// </summary>
        private static GameObject CreateBox(Transform parent, string name, Vector3 localPos, Vector3 scale, Material mat, bool withCollider = true)
        {
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.name = name;
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = localPos;
            obj.transform.localScale = scale;
            if (!withCollider && obj.TryGetComponent<Collider>(out var col)) Object.Destroy(col);
            if (obj.TryGetComponent<Renderer>(out var rend)) rend.sharedMaterial = mat;
            return obj;
        }

        private static Material CreateSolidMaterial(Color color)
        {
            // Tries shaders in order, Standard first, then URP Lit, then unlit colour, then sprite
            // default, so the fallback cabinet gets a tinted material under either render
            // pipeline.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            return new Material(shader)
            {
                color = color
            };
        }

        /// <summary>
        /// Expeditions tab. A blueprint box on the left holds a grid, room art and two clickable
        /// schematic nodes. An inspector on the right holds summary, title, cost and body text. An
        /// escalation strip below holds a progress track and six step buttons.
        /// </summary>
        private static void BuildExpeditionsTab(HubTerminalController ctrl, RectTransform screenRect)
        {
            RectTransform root = CreatePanel(screenRect, "ExpeditionsPanel", 16f, 122f, 1088, 502, Color.clear);
            ctrl.ExpeditionsPanel = root.gameObject;

            RectTransform bp = CreatePanel(root, "BlueprintBox", 0f, 0f, 656f, 312f, new Color(0.03f, 0.07f, 0.12f, 0.98f));
            CreatePanel(bp, "BpBorderTop", 0f, 0f, 656f, 3f, new Color(0.2f, 0.78f, 0.94f, 0.90f));
            CreatePanel(bp, "BpBorderBot", 0f, 309f, 656f, 2f, new Color(0.14f, 0.48f, 0.62f, 0.65f));
            CreatePanel(bp, "BpBorderLeft", 0f, 0f, 2f, 312f, new Color(0.14f, 0.48f, 0.62f, 0.65f));
            CreatePanel(bp, "BpBorderRight", 654f, 0f, 2f, 312f, new Color(0.14f, 0.48f, 0.62f, 0.65f));

            // Faint grid lines: vertical at x = 82, 164 … 574 (seven lines) and horizontal at y =
            // 68, 124, 180, 236, 292 (five lines), all inside the border.
            for (float gx = 82f; gx < 640f; gx += 82f)
            {
                CreatePanel(bp, $"GridV_{gx}", gx, 34f, 1f, 272f, new Color(0.18f, 0.68f, 0.88f, 0.12f));
            }
            for (float gy = 68f; gy < 305f; gy += 56f)
            {
                CreatePanel(bp, $"GridH_{gy}", 4f, gy, 648f, 1f, new Color(0.18f, 0.68f, 0.88f, 0.12f));
            }

            ctrl.ExpBlueprintTitleText = CreateText(ctrl, bp, "BpTitle", 12f, 4f, 424f, 30f, 25, FontStyles.Bold, new Color(0.42f, 0.94f, 1f), TextAlignmentOptions.Left, 18f, true);
            ctrl.ExpBlueprintTagText = CreateText(ctrl, bp, "BpTag", 438f, 4f, 208f, 30f, 23, FontStyles.Bold, new Color(0.75f, 0.90f, 0.96f), TextAlignmentOptions.Right, 17f, true);

            // The art frame uses Color.white so CreatePanel adds an Image to host the sprite. It
            // starts with the sprite built for arguments (0, 0). Aspect is not preserved, so the
            // art stretches to 648 × 274.
            RectTransform artFrame = CreatePanel(bp, "IsometricRoomArt", 4f, 34f, 648f, 274f, Color.white);
            Image artImage = artFrame.GetComponent<Image>();
            artImage.raycastTarget = false;
            artImage.preserveAspect = false;
            artImage.sprite = IsometricBlueprintArt.GetOrCreateSprite(0, 0);
            ctrl.ExpIsometricRoomImage = artImage;

            // Two node buttons drawn over the art, sync IDs 11 and 12. The monsters node spans y
            // 76–300 on the left; the extractions node spans y 40–246 on the right.
            ctrl.ExpMonstersNode = CreateSchematicNode(ctrl, bp,
                "NodeMonsters", 14f, 76f, 296f, 224f,
                new Color(0.36f, 0.11f, 0.08f, 0.14f), new Color(1f, 0.48f, 0.26f), syncId: 11);
            ctrl.ExpExtractionsNode = CreateSchematicNode(ctrl, bp,
                "NodeExtractions", 342f, 40f, 300f, 206f,
                new Color(0.06f, 0.30f, 0.22f, 0.14f), new Color(0.32f, 0.96f, 0.58f), syncId: 12);

            RectTransform insp = CreatePanel(root, "InspectorBox", 668f, 0f, 420f, 312f, new Color(0.05f, 0.09f, 0.14f, 0.98f));
            ctrl.ExpInspectorAccent = CreatePanel(insp, "InspAccent", 0, 0, 420f, 4f, new Color(0.26f, 0.86f, 1f, 1f)).GetComponent<Image>();

            RectTransform summaryBand = CreatePanel(insp, "SummaryStrip", 8f, 6f, 404f, 76f, new Color(0.08f, 0.13f, 0.19f, 0.96f));
            ctrl.ExpSummaryText = CreateText(ctrl, summaryBand, "SummaryLbl", 8f, 4f, 388f, 68f, 22, FontStyles.Bold, new Color(0.84f, 0.95f, 1f), TextAlignmentOptions.Left, 17f);

            CreatePanel(insp, "InspDiv", 8f, 84f, 404f, 2f, new Color(0.18f, 0.44f, 0.56f, 0.6f));

            ctrl.ExpInspectTitleText = CreateText(ctrl, insp, "InspTitle", 10f, 88f, 400f, 34f, 26, FontStyles.Bold, new Color(0.45f, 0.95f, 1f), TextAlignmentOptions.Left, 19f, true, TextOverflowModes.Ellipsis);
            ctrl.ExpInspectCostText = CreateText(ctrl, insp, "InspCost", 10f, 122f, 400f, 32f, 23, FontStyles.Bold, new Color(1f, 0.82f, 0.34f), TextAlignmentOptions.Left, 17f, true, TextOverflowModes.Ellipsis);
            ctrl.ExpInspectBodyText = CreateText(ctrl, insp, "InspBody", 10f, 156f, 400f, 152f, 22, FontStyles.Normal, new Color(0.88f, 0.93f, 0.96f), TextAlignmentOptions.TopLeft, 17f);

            RectTransform esc = CreatePanel(root, "EscalationBox", 0f, 320f, 1088f, 182f, new Color(0.05f, 0.08f, 0.12f, 0.98f));
            CreatePanel(esc, "EscAccent", 0, 0, 1088f, 4f, new Color(1f, 0.56f, 0.18f, 1f));
            ctrl.ExpEscalationHeaderText = CreateText(ctrl, esc, "EscHdr", 14f, 4f, 624f, 32f, 25, FontStyles.Bold, new Color(1f, 0.72f, 0.36f), TextAlignmentOptions.Left, 18f, true);
            ctrl.ExpEscalationStatsText = CreateText(ctrl, esc, "EscStats", 640f, 4f, 434f, 32f, 23, FontStyles.Bold, new Color(0.75f, 0.95f, 0.80f), TextAlignmentOptions.Right, 18f, true);

            // Track from x 96 to 992 at y 103. The fill starts with width 0 at the same origin, so
            // full progress corresponds to width 896.
            CreatePanel(esc, "EscTrackBg", 96f, 103f, 896f, 10f, new Color(0.14f, 0.19f, 0.25f, 1f));
            ctrl.ExpEscalationFill = CreatePanel(esc, "EscTrackFill", 96f, 103f, 0, 10f, new Color(1f, 0.62f, 0.2f, 0.95f));

            // Six step buttons on a 179 px pitch, 161 px wide, sync IDs 21–26. Step 6 starts at
            // 911 and ends at 1072. Created after the track, they draw over it, leaving the track
            // visible in the 18 px gaps.
            for (int s = 1; s <= 6; s++)
            {
                float colX = 16f + (s - 1) * 179f;
                // The default label is discarded; three custom lines (title, bonus, cost) are
                // stacked inside each button instead.
                var (btn, _) = CreateButton(ctrl, esc, $"EscStep_{s}", colX, 40f, 161f, 134f, 18, new Color(0.11f, 0.16f, 0.22f, 1f), false, 20 + s, 17f);
                btn.AllowHoverWhenDisabled = true;
                var btnRect = btn.GetComponent<RectTransform>();
                Image accent = CreatePanel(btnRect, "Accent", 0, 0, 161f, 4f, new Color(0.45f, 0.60f, 0.72f, 1f)).GetComponent<Image>();
                var topText = CreateText(ctrl, btnRect, "Top", 4f, 5f, 153f, 32f, 24, FontStyles.Bold, Color.white, TextAlignmentOptions.Center, 19f, true);
                var bonusText = CreateText(ctrl, btnRect, "Mid", 4f, 36f, 153f, 64f, 22, FontStyles.Bold, new Color(0.55f, 1f, 0.68f), TextAlignmentOptions.Center, 18f, true);
                var priceText = CreateText(ctrl, btnRect, "Bot", 4f, 100f, 153f, 30f, 24, FontStyles.Bold, new Color(1f, 0.8f, 0.35f), TextAlignmentOptions.Center, 18f, true);
                ctrl.EscalationSteps.Add(new EscalationStepRefs { Step = s, Button = btn, AccentBar = accent, TitleText = topText, BonusText = bonusText, CostText = priceText });
            }
        }

        /// <summary>
        /// Builds a blueprint node as a button with a hidden label, a 3 px accent top, faint side
        /// lines at 42% accent alpha, and a 100 px footer at the bottom holding title, tier,
        /// summary and cost lines.
        /// </summary>
        private static ExpeditionNodeRefs CreateSchematicNode(
            HubTerminalController ctrl, RectTransform parent, string name,
            float x, float y, float width, float height,
            Color baseColor, Color accentColor, int syncId = -1)
        {
            // The base colours passed in have 0.14 alpha, still above CreatePanel's 0.001
            // threshold, so the button keeps an Image for hover tinting while the art shows
            // through.
            var (btn, lbl) = CreateButton(ctrl, parent, name, x, y, width, height, 18, baseColor, false, syncId, 17f);
            lbl.gameObject.SetActive(false);
            btn.AllowHoverWhenDisabled = true;
            var btnRect = btn.GetComponent<RectTransform>();

            Image accentBar = CreatePanel(btnRect, "Accent", 0, 0, width, 3f, accentColor).GetComponent<Image>();
            Color sideColor = new Color(accentColor.r, accentColor.g, accentColor.b, 0.42f);
            CreatePanel(btnRect, "SideL", 0f, 3f, 2f, height - 3f, sideColor);
            CreatePanel(btnRect, "SideR", width - 2f, 3f, 2f, height - 3f, sideColor);

            RectTransform footer = CreatePanel(btnRect, "Footer", 2f, height - 100f, width - 4f, 100f, new Color(0.03f, 0.06f, 0.10f, 0.92f));
            CreatePanel(footer, "FooterLine", 0, 0, width - 4f, 2f, new Color(accentColor.r, accentColor.g, accentColor.b, 0.70f));

            // The title leaves room for the tier on the right: for the 296 px monsters node the
            // title spans 8–186 and the tier 188–284.
            TextMeshProUGUI titleText = CreateText(ctrl, footer, "Title", 8f, 4f, width - 118f, 30f, 24, FontStyles.Bold, Color.white, TextAlignmentOptions.Left, 18f, true, TextOverflowModes.Ellipsis);
            TextMeshProUGUI tierText = CreateText(ctrl, footer, "Tier", width - 108f, 4f, 96f, 30f, 22, FontStyles.Bold, accentColor, TextAlignmentOptions.Right, 17f, true);
            TextMeshProUGUI summaryText = CreateText(ctrl, footer, "Summary", 8f, 35f, width - 20f, 32f, 22, FontStyles.Normal, new Color(0.86f, 0.93f, 0.97f), TextAlignmentOptions.Left, 18f, true, TextOverflowModes.Ellipsis);
            TextMeshProUGUI costText = CreateText(ctrl, footer, "Cost", 8f, 67f, width - 20f, 30f, 24, FontStyles.Bold, new Color(1f, 0.84f, 0.36f), TextAlignmentOptions.Left, 18f, true, TextOverflowModes.Ellipsis);

            return new ExpeditionNodeRefs
            {
                Button = btn,
                AccentBar = accentBar,
                TitleText = titleText,
                TierText = tierText,
                SummaryText = summaryText,
                CostText = costText
            };
        }
    }
}
