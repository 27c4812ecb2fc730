/*
 * Keeps a charge pool on a drone and spends it to cancel break impacts on the object its magnet
 * holds. The static TryAbsorbImpact scans every registered drone and hands the impact to the
 * protecting one with the most charge. That drone deducts a cost chosen by break level, starts a
 * regen delay, spawns a ripple and broadcasts the hit. On the master client or in singleplayer,
 * Update regenerates charge and pushes state out, while other clients apply hits and states
 * through HandleRemoteImpact and HandleRemoteState, which find drones by Photon view ID.
 * LateUpdate turns power, equip state and charge into one color for the light, emitters and beam,
 * and skips writes that would change nothing.
 */
using System.Collections.Generic;
using Photon.Pun;
using RepoMarketHub.Networking;
using UnityEngine;

namespace RepoMarketHub.Drones
{
    /// <summary>
    /// Shield field around the object held by the drone. Absorbs impact break steps,
    /// drains charge, and shatters when empty.
    /// </summary>
    public sealed class ShieldBarrierDrone : MonoBehaviour
    {
        /// <summary>
        /// Charge runs from 0 to MaxCharge and each absorbed hit subtracts one of the costs below,
        /// so with no regen between hits a full shield shatters after four light hits (4 × 25 =
        /// 100), three medium hits (120) or two heavy hits (130).
        /// </summary>
        public const float MaxCharge = 100f;
        public const float LightImpactCost = 25f;
        public const float MediumImpactCost = 40f;
        public const float HeavyImpactCost = 65f;
        /// <summary>
        /// Seconds without regen after a hit that leaves charge; a shatter uses ShatterRebootDelay
        /// instead, so an emptied shield needs 3 s of delay plus 10 s at RegenPerSecond to refill.
        /// </summary>
        public const float PartialRegenDelay = 1f;
        public const float ShatterRebootDelay = 3.0f;
        public const float RegenPerSecond = 10f;

        /// <summary>
        /// Static and shared by all drones: Instances is scanned when an impact arrives, and
        /// ByViewId resolves network messages that carry a Photon view ID to a local drone.
        /// </summary>
        private static readonly List<ShieldBarrierDrone> Instances = new List<ShieldBarrierDrone>();
        private static readonly Dictionary<int, ShieldBarrierDrone> ByViewId = new Dictionary<int, ShieldBarrierDrone>();

        private ItemDrone _itemDrone;
        private ItemBattery _itemBattery;
        private ItemEquippable _itemEquippable;
        private PhysGrabObject _physGrabObject;
        private PhotonView _photonView;
        private ItemLight _itemLight;

        private readonly List<Renderer> _emitterRenderers = new List<Renderer>();

        private float _regenDelayTimer;
        /// <summary>
        /// Starting at -10 means the first impact is not swallowed by the 0.08 s debounce and the
        /// first sync is not held back by the 0.25 s throttle.
        /// </summary>
        private float _lastImpactAbsorbTime = -10f;
        private float _lastNetSyncTime = -10f;

        /// <summary>
        /// No real color has negative channels, so the first ApplyLiveEmitterColor call always
        /// counts as a change and writes.
        /// </summary>
        private Color _lastAppliedColor = new Color(-1f, -1f, -1f, -1f);
        private bool _lastLineInitialized;
        private bool _lastShowShieldState;
        /// <summary>
        /// -1 is never a real state cast, so the first comparison always differs, as with the color
        /// above.
        /// </summary>
        private int _lastDroneState = -1;
        private bool _visualsReady;

        public float ShieldCharge { get; private set; } = MaxCharge;
        public bool IsBroken { get; private set; }

        private void Awake()
        {
            _itemDrone = GetComponent<ItemDrone>();
            _itemBattery = GetComponent<ItemBattery>();
            _itemEquippable = GetComponent<ItemEquippable>();
            _physGrabObject = GetComponent<PhysGrabObject>();
            _photonView = GetComponent<PhotonView>();
            // Passing true lets the light be found even on an inactive child.
            _itemLight = GetComponentInChildren<ItemLight>(true);

            if (_itemDrone != null)
            {
                _itemDrone.beamColor = ShieldDroneRegistry.ShieldBlueColor;
            }

            ShieldCharge = MaxCharge;
            IsBroken = false;
        }

        private void OnEnable()
        {
            // OnEnable can run more than once, and the Contains check keeps the drone listed only
            // once.
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }

            // The view ID may still be 0 here, so Start and every Update retry the registration.
            RegisterViewId();
        }

        private void Start()
        {
            RegisterViewId();
            CacheEmitterRenderers();

            // The chassis color is only applied when the registered item has a color preset; the
            // beam color set in Awake is then applied again.
            if (_itemDrone != null && ShieldDroneRegistry.RegisteredItem?.colorPreset != null)
            {
                _itemDrone.droneColor = ShieldDroneRegistry.ChassisOrange;
                _itemDrone.beamColor = ShieldDroneRegistry.ShieldBlueColor;
            }
        }

        private void OnDisable()
        {
            Instances.Remove(this);
            UnregisterViewId();
        }

        private void OnDestroy()
        {
            // Repeats the OnDisable cleanup; removing an absent entry does nothing.
            Instances.Remove(this);
            UnregisterViewId();
        }

        private void RegisterViewId()
        {
            if (_photonView == null)
            {
                _photonView = GetComponent<PhotonView>();
            }

            // IDs of 0 or below are not assigned yet, so they are never used as keys.
            if (_photonView != null && _photonView.ViewID > 0)
            {
                ByViewId[_photonView.ViewID] = this;
            }
        }

        private void UnregisterViewId()
        {
            // The entry is removed only while it still points at this drone, so another drone that
            // took over the same ID keeps its entry.
            if (_photonView != null && _photonView.ViewID > 0 &&
                ByViewId.TryGetValue(_photonView.ViewID, out ShieldBarrierDrone registered) && registered == this)
            {
                ByViewId.Remove(_photonView.ViewID);
            }
        }

        private void CacheEmitterRenderers()
        {
            // Exits without setting _visualsReady while the drone's switch or pyramid transforms
            // are missing, so LateUpdate tries again on the next frame until they exist.
            if (_visualsReady || _itemDrone == null)
            {
                return;
            }

            if (_itemDrone.onSwitchTransform == null || _itemDrone.dronePyramidTransforms == null || _itemDrone.dronePyramidTransforms.Count == 0)
            {
                return;
            }

            _visualsReady = true;
            _emitterRenderers.Clear();

            // The switch renderer goes first, then one renderer per pyramid; null transforms and
            // transforms without a Renderer are skipped.
            Renderer onSwitchRenderer = _itemDrone.onSwitchTransform.GetComponent<Renderer>();
            if (onSwitchRenderer != null)
            {
                _emitterRenderers.Add(onSwitchRenderer);
            }

            foreach (Transform emitter in _itemDrone.dronePyramidTransforms)
            {
                if (emitter == null)
                {
                    continue;
                }

                Renderer emitterRenderer = emitter.GetComponent<Renderer>();
                if (emitterRenderer != null)
                {
                    _emitterRenderers.Add(emitterRenderer);
                }
            }
        }

        public bool HasBatteryPower()
        {
            // A drone with no battery, or with no battery component, counts as always powered.
            if (_itemDrone == null || !_itemDrone.hasBattery || _itemBattery == null)
            {
                return true;
            }

            return _itemBattery.batteryLife > 0f;
        }

        /// <summary>
        /// True only when every check passes: enabled and active, not broken with charge left,
        /// activated with the magnet on, the magnet locked onto exactly this target, not equipped,
        /// and powered.
        /// </summary>
        public bool IsActivelyProtecting(PhysGrabObject target)
        {
            if (target == null || !enabled || !gameObject.activeInHierarchy)
            {
                return false;
            }

            if (IsBroken || ShieldCharge <= 0f)
            {
                return false;
            }

            if (_itemDrone == null || !_itemDrone.itemActivated || !_itemDrone.magnetActive)
            {
                return false;
            }

            if (_itemDrone.magnetTargetPhysGrabObject != target)
            {
                return false;
            }

            if (_itemEquippable != null && _itemEquippable.isEquipped)
            {
                return false;
            }

            return HasBatteryPower();
        }

        private void Update()
        {
            // Registration is retried every frame because the view ID can be assigned after
            // OnEnable.
            RegisterViewId();

            // Only the master client or a singleplayer game runs the charge simulation; other
            // clients receive values through HandleRemoteState and HandleRemoteImpact.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            bool isEquipped = _itemEquippable != null && _itemEquippable.isEquipped;

            // The float overrides are renewed every frame while the drone is active and
            // unequipped, and this runs before the battery check, so a drained drone still floats.
            if (!isEquipped && _itemDrone != null && _itemDrone.itemActivated && _physGrabObject != null)
            {
                _physGrabObject.OverrideZeroGravity(0.1f);
                _physGrabObject.OverrideDrag(1f, 0.1f);
                _physGrabObject.OverrideAngularDrag(10f, 0.1f);
            }

            // Without power both the regen delay and the regen stop, keeping charge where it was.
            if (!HasBatteryPower())
            {
                return;
            }

            if (_regenDelayTimer > 0f)
            {
                // A frame that counts down the delay never also regenerates; regen starts on the
                // first frame after the timer reaches 0.
                _regenDelayTimer = Mathf.Max(0f, _regenDelayTimer - Time.deltaTime);
                return;
            }

            if (ShieldCharge < MaxCharge)
            {
                bool wasBroken = IsBroken;
                // At 60 fps each frame adds 10 × 1/60 ≈ 0.17, so a refill from 0 takes 10 s.
                ShieldCharge = Mathf.Min(MaxCharge, ShieldCharge + (RegenPerSecond * Time.deltaTime));
                // The broken flag clears once charge passes 0.05, which the first regen frame
                // after a shatter usually reaches.
                if (ShieldCharge > 0.05f)
                {
                    IsBroken = false;
                }

                bool recovered = wasBroken && !IsBroken;
                bool reachedFull = ShieldCharge >= MaxCharge;
                // Recovery and a full shield are sent reliably so clients don't miss them; other
                // regen steps go unreliably, at most once every 0.25 s of unscaled time.
                if (recovered || reachedFull)
                {
                    SyncStateToClients(reliable: true);
                }
                else if (Time.unscaledTime - _lastNetSyncTime >= 0.25f)
                {
                    SyncStateToClients(reliable: false);
                }
            }
        }

        private void LateUpdate()
        {
            if (_itemDrone == null)
            {
                return;
            }

            if (!_visualsReady)
            {
                CacheEmitterRenderers();
            }

            bool hasPower = HasBatteryPower();
            bool isEquipped = _itemEquippable != null && _itemEquippable.isEquipped;
            // Charge colors appear only while the drone is activated, powered and unequipped;
            // otherwise the chassis orange is shown dimmed to 0.20 without power or at 1.05 when
            // idle.
            bool showShieldState = _itemDrone.itemActivated && hasPower && !isEquipped;
            Color liveColor;

            if (!hasPower)
            {
                liveColor = ShieldDroneRegistry.ChassisOrange * 0.20f;
            }
            else if (!showShieldState)
            {
                liveColor = ShieldDroneRegistry.ChassisOrange * 1.05f;
            }
            else
            {
                // For example, a charge of 40 gives 0.4 to EvaluateShieldColor.
                float chargeFraction = ShieldCharge / MaxCharge;
                liveColor = ShieldDroneRegistry.EvaluateShieldColor(chargeFraction, IsBroken);
            }

            ApplyLiveEmitterColor(liveColor, showShieldState);
        }

        private void ApplyLiveEmitterColor(Color c, bool showShieldState)
        {
            LineBetweenTwoPoints line = _itemDrone != null ? _itemDrone.lineBetweenTwoPoints : null;
            bool lineReady = line != null && line.initialized;
            int droneState = _itemDrone != null ? (int)_itemDrone.currentState : -1;

            // Sums the RGB differences and ignores alpha.
            float deltaSum = Mathf.Abs(c.r - _lastAppliedColor.r)
                + Mathf.Abs(c.g - _lastAppliedColor.g)
                + Mathf.Abs(c.b - _lastAppliedColor.b);

            // A color change under 0.012 is skipped only if the beam readiness, the shield display
            // and the drone state are also unchanged, so a beam that has just initialized or a
            // state switch forces a write with the same color.
            if (deltaSum < 0.012f
                && lineReady == _lastLineInitialized
                && showShieldState == _lastShowShieldState
                && droneState == _lastDroneState)
            {
                return;
            }

            _lastAppliedColor = c;
            _lastLineInitialized = lineReady;
            _lastShowShieldState = showShieldState;
            _lastDroneState = droneState;

            if (_itemLight != null && _itemLight.itemLight != null)
            {
                _itemLight.itemLight.color = c;
            }

            for (int i = 0; i < _emitterRenderers.Count; i++)
            {
                Renderer renderer = _emitterRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // In Unity, Renderer.material returns this renderer's own material instance, so
                // the emission change stays on this drone and is not made to a shared asset.
                Material material = renderer.material;
                if (material != null && material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", c);
                }
            }

            if (line != null)
            {
                line.SetColor(c);
            }
        }

        /// <summary>
        /// Returns false when no drone protects the detector's object. Scanning backwards allows
        /// destroyed entries to be removed in place, and because only a strictly higher charge
        /// replaces the best, a tie goes to the later-registered drone.
        /// </summary>
        public static bool TryAbsorbImpact(PhysGrabObjectImpactDetector detector, Vector3 contactPoint, int breakLevel)
        {
            if (detector == null || detector.physGrabObject == null)
            {
                return false;
            }

            PhysGrabObject target = detector.physGrabObject;
            ShieldBarrierDrone best = null;

            for (int i = Instances.Count - 1; i >= 0; i--)
            {
                ShieldBarrierDrone drone = Instances[i];
                if (drone == null)
                {
                    Instances.RemoveAt(i);
                    continue;
                }

                if (!drone.IsActivelyProtecting(target))
                {
                    continue;
                }

                if (best == null || drone.ShieldCharge > best.ShieldCharge)
                {
                    best = drone;
                }
            }

            if (best == null)
            {
                return false;
            }

            return best.AbsorbImpact(detector, contactPoint, breakLevel);
        }

        private bool AbsorbImpact(PhysGrabObjectImpactDetector detector, Vector3 contactPoint, int breakLevel)
        {
            // A second impact within 0.08 s of the last absorbed one is reported as absorbed at no
            // cost, so one collision that raises several break events is charged once.
            if (Time.time - _lastImpactAbsorbTime < 0.08f)
            {
                return true;
            }

            _lastImpactAbsorbTime = Time.time;
            float chargeBefore = ShieldCharge;
            float cost = ResolveImpactCost(detector, breakLevel);

            ShieldCharge = Mathf.Max(0f, ShieldCharge - cost);
            // The 0.01 tolerance treats float leftovers near zero as empty, and the charge is then
            // forced to exactly 0.
            bool shattered = ShieldCharge <= 0.01f;
            if (shattered)
            {
                ShieldCharge = 0f;
                IsBroken = true;
                _regenDelayTimer = ShatterRebootDelay;
            }
            else
            {
                // A hit that leaves charge also clears the broken flag and restarts the short
                // delay.
                IsBroken = false;
                _regenDelayTimer = PartialRegenDelay;
            }

            ShieldRippleEffect.SpawnImpact(detector.physGrabObject, contactPoint, ShieldCharge, shattered, chargeBefore);

            // 0 is sent for a missing view, which FindByViewId on the receiving side treats as no
            // drone.
            int droneViewId = _photonView != null ? _photonView.ViewID : 0;
            int targetViewId = detector.photonView != null ? detector.photonView.ViewID : 0;
            MarketSync.Instance?.BroadcastShieldHit(droneViewId, targetViewId, contactPoint, ShieldCharge, shattered);
            // The broadcast counts as a sync, so the throttled state updates in Update wait
            // another 0.25 s.
            _lastNetSyncTime = Time.unscaledTime;
            return true;
        }

        private static float ResolveImpactCost(PhysGrabObjectImpactDetector detector, int breakLevel)
        {
            // Only exact matches against the detector's heavy and medium levels are checked; any
            // other level costs the light amount.
            if (breakLevel == detector.breakLevelHeavy)
            {
                return HeavyImpactCost;
            }

            if (breakLevel == detector.breakLevelMedium)
            {
                return MediumImpactCost;
            }

            return LightImpactCost;
        }

        private void SyncStateToClients(bool reliable)
        {
            // Nothing is sent outside a multiplayer room or before the drone has a view ID.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || _photonView == null || _photonView.ViewID <= 0)
            {
                return;
            }

            _lastNetSyncTime = Time.unscaledTime;
            MarketSync.Instance?.BroadcastShieldState(_photonView.ViewID, ShieldCharge, IsBroken, reliable);
        }

        public static void HandleRemoteImpact(int droneViewId, int targetViewId, Vector3 contactPoint, float chargePercent, bool shattered)
        {
            ShieldBarrierDrone drone = FindByViewId(droneViewId);
            // When the drone is not found locally, the earlier charge is guessed as the new charge
            // plus a light cost, capped at MaxCharge; a reported 30 gives 55.
            float chargeBefore = drone != null ? drone.ShieldCharge : Mathf.Min(MaxCharge, chargePercent + LightImpactCost);
            if (drone != null)
            {
                // Incoming charge is clamped into 0 to MaxCharge before it is stored.
                drone.ShieldCharge = Mathf.Clamp(chargePercent, 0f, MaxCharge);
                drone.IsBroken = shattered;
            }

            PhysGrabObject target = null;
            // The target is looked up by its view ID first, then the drone's current magnet
            // target; with neither, no ripple is shown.
            if (targetViewId > 0)
            {
                PhotonView targetView = PhotonView.Find(targetViewId);
                if (targetView != null)
                {
                    target = targetView.GetComponent<PhysGrabObject>();
                }
            }

            if (target == null && drone != null && drone._itemDrone != null)
            {
                target = drone._itemDrone.magnetTargetPhysGrabObject;
            }

            if (target != null)
            {
                ShieldRippleEffect.SpawnImpact(target, contactPoint, chargePercent, shattered, chargeBefore);
            }
        }

        public static void HandleRemoteState(int droneViewId, float chargePercent, bool isBroken)
        {
            ShieldBarrierDrone drone = FindByViewId(droneViewId);
            // State for a drone this client can't find is dropped.
            if (drone == null)
            {
                return;
            }

            drone.ShieldCharge = Mathf.Clamp(chargePercent, 0f, MaxCharge);
            drone.IsBroken = isBroken;
        }

        private static ShieldBarrierDrone FindByViewId(int viewId)
        {
            if (viewId <= 0)
            {
                return null;
            }

            // A cached entry is used only if it is not null, which in Unity also screens out
            // destroyed objects; otherwise PhotonView.Find is tried and a hit is cached.
            if (ByViewId.TryGetValue(viewId, out ShieldBarrierDrone cached) && cached != null)
            {
                return cached;
            }

            PhotonView view = PhotonView.Find(viewId);
            if (view != null)
            {
                ShieldBarrierDrone component = view.GetComponent<ShieldBarrierDrone>();
                if (component != null)
                {
                    ByViewId[viewId] = component;
                    return component;
                }
            }

            return null;
        }
    }
}
