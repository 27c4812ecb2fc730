// Stand-in for the host game's grabbable-object classes (global namespace): PhysGrabObject,
// PhysGrabObjectImpactDetector and PhysGrabber. No physics is simulated: overrides are timers,
// impacts are explicit Break calls that take value off a valuable.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    /// <summary>World-space centre of the object.</summary>
    public Vector3 centerPoint;

    /// <summary>World-space middle of the object (same as centerPoint: no mesh bounds are kept).</summary>
    public Vector3 midPoint;

    /// <summary>Torque given once when the object spawns.</summary>
    public Vector3 spawnTorque;

    /// <summary>Seconds left of the zero-gravity override.</summary>
    public float timerZeroGravity;

    private float _dragOverride;
    private float _timerDrag;
    private float _angularDragOverride;
    private float _timerAngularDrag;

    private void Awake()
    {
        centerPoint = transform.position;
        midPoint = centerPoint;
    }

    private void Update()
    {
        centerPoint = transform.position;
        midPoint = centerPoint;
        float dt = Time.deltaTime;
        timerZeroGravity = Mathf.Max(0f, timerZeroGravity - dt);
        _timerDrag = Mathf.Max(0f, _timerDrag - dt);
        _timerAngularDrag = Mathf.Max(0f, _timerAngularDrag - dt);
    }

    public void OverrideZeroGravity(float time = 0.1f)
    {
        timerZeroGravity = Mathf.Max(timerZeroGravity, time);
    }

    public void OverrideDrag(float value, float time = 0.1f)
    {
        _dragOverride = value;
        _timerDrag = Mathf.Max(_timerDrag, time);
    }

    public void OverrideAngularDrag(float value, float time = 0.1f)
    {
        _angularDragOverride = value;
        _timerAngularDrag = Mathf.Max(_timerAngularDrag, time);
    }

    /// <summary>Ends any indestructibility (spawn protection included) of this object.</summary>
    public void ResetIndestructible()
    {
        var detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null)
        {
            detector.isIndestructible = false;
            detector.indestructibleSpawnTimer = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject()
    {
        Destroy(gameObject);
    }
}

/// <summary>
/// Turns impacts into breaks. A break takes a share of a valuable's original value (light 10%,
/// medium 30%, heavy 50%) and destroys it when nothing is left.
/// </summary>
public class PhysGrabObjectImpactDetector : MonoBehaviourPun
{
    public PhysGrabObject physGrabObject;
    public bool isValuable;
    public bool isIndestructible;
    public bool destroyDisable;

    /// <summary>Spawn protection (seconds): no breaks while above zero.</summary>
    public float indestructibleSpawnTimer = 1f;

    public int breakLevelHeavy = 0;
    public int breakLevelMedium = 1;
    public int breakLevelLight = 2;

    private ValuableObject _valuable;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        _valuable = GetComponent<ValuableObject>();
        isValuable = _valuable != null;
    }

    private void Update()
    {
        if (indestructibleSpawnTimer > 0f)
        {
            indestructibleSpawnTimer = Mathf.Max(0f, indestructibleSpawnTimer - Time.deltaTime);
        }
    }

    private float ValueShare(float share)
    {
        return _valuable != null ? _valuable.dollarValueOriginal * share : 0f;
    }

    public void BreakLight(Vector3 _contactPoint, bool _forceBreak = false)
    {
        Break(ValueShare(0.1f), _contactPoint, breakLevelLight, _forceBreak);
    }

    public void BreakMedium(Vector3 _contactPoint, bool _forceBreak = false)
    {
        Break(ValueShare(0.3f), _contactPoint, breakLevelMedium, _forceBreak);
    }

    /// <summary>A heavy break; the value never drops below _minimumValue from this hit.</summary>
    public void BreakHeavy(Vector3 _contactPoint, bool _forceBreak = false, float _minimumValue = 0f)
    {
        float lost = ValueShare(0.5f);
        if (_valuable != null)
        {
            lost = Mathf.Min(lost, Mathf.Max(0f, _valuable.dollarValueCurrent - _minimumValue));
        }

        Break(lost, _contactPoint, breakLevelHeavy, _forceBreak);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak)
    {
        if (!_forceBreak && (isIndestructible || destroyDisable || indestructibleSpawnTimer > 0f))
        {
            return;
        }

        if (_valuable == null)
        {
            return;
        }

        _valuable.dollarValueCurrent = Mathf.Max(0f, _valuable.dollarValueCurrent - valueLost);
        if (_valuable.dollarValueCurrent <= 0f && physGrabObject != null)
        {
            physGrabObject.DestroyPhysGrabObject();
        }
    }
}

/// <summary>The local player's grabber beam.</summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    /// <summary>True while holding an object.</summary>
    public bool grabbed;

    private void Awake()
    {
        instance = this;
    }
}
