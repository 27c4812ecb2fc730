// Stand-in for the host game's enemy classes (global namespace): EnemyDirector, EnemySetup,
// EnemyHealth and EnemyNavMeshAgent (a wrapper around the navigation agent's speed).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>An enemy group definition: the enemy objects spawned together (prefabs loadable
/// from Resources as "Enemies/" + name for networked spawns).</summary>
public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

/// <summary>
/// Picks the level's enemies: per difficulty, the amount curve evaluated at the run progress
/// (levels completed / 10) gives the number of picks.
/// </summary>
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();

    public AnimationCurve amountCurve1 = new AnimationCurve();
    public AnimationCurve amountCurve2 = new AnimationCurve();
    public AnimationCurve amountCurve3 = new AnimationCurve();

    /// <summary>Every pick of this level.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();

    /// <summary>The picks still in play.</summary>
    public List<EnemySetup> enemyListCurrent = new List<EnemySetup>();

    public int totalAmount;

    /// <summary>Scales how long a despawned enemy waits before it returns.</summary>
    public float despawnedTimeMultiplier = 1f;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        enemyListCurrent.Clear();
        despawnedTimeMultiplier = 1f;
        int levels = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        float x = Mathf.Clamp01(levels / 10f);
        int amount3 = Mathf.RoundToInt(amountCurve3.Evaluate(x));
        int amount2 = Mathf.RoundToInt(amountCurve2.Evaluate(x));
        int amount1 = Mathf.RoundToInt(amountCurve1.Evaluate(x));
        for (int i = 0; i < amount3; i++)
        {
            PickEnemies(enemiesDifficulty3);
        }

        for (int i = 0; i < amount2; i++)
        {
            PickEnemies(enemiesDifficulty2);
        }

        for (int i = 0; i < amount1; i++)
        {
            PickEnemies(enemiesDifficulty1);
        }

        totalAmount = enemyListCurrent.Count;
    }

    /// <summary>Adds one random entry of the list to the level's enemies.</summary>
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        if (_enemiesList == null || _enemiesList.Count == 0)
        {
            return;
        }

        var pick = _enemiesList[Random.Range(0, _enemiesList.Count)];
        enemyList.Add(pick);
        enemyListCurrent.Add(pick);
    }
}

public class EnemyHealth : MonoBehaviour
{
    /// <summary>Maximum health; read in Awake.</summary>
    public int health = 100;

    public int healthCurrent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        healthCurrent = health;
    }
}

/// <summary>
/// Drives the enemy's navigation agent. OverrideAgent sets speed and acceleration for a time,
/// after which the speed returns to DefaultSpeed.
/// </summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed;
    public float OverrideTimer;

    private float _defaultAcceleration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
        if (Agent != null)
        {
            DefaultSpeed = Agent.speed;
            _defaultAcceleration = Agent.acceleration;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (OverrideTimer > 0f)
        {
            OverrideTimer -= Time.deltaTime;
            if (OverrideTimer <= 0f && Agent != null)
            {
                Agent.speed = DefaultSpeed;
                Agent.acceleration = _defaultAcceleration;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        if (Agent == null)
        {
            return;
        }

        Agent.speed = speed;
        Agent.acceleration = acceleration;
        OverrideTimer = time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAgent(float speed, float acceleration)
    {
        if (Agent == null)
        {
            return;
        }

        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }
}
