// Stand-in for the host game's cosmetic crate classes (global namespace): CosmeticWorldObject,
// CosmeticWorldObjectUI, CosmeticWorldObjectUIElement, and the game's Sound wrapper they use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A cosmetic crate lying in the level; extracting it adds a HUD element of its rarity.</summary>
public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;

    /// <summary>True while the crate is inside an extraction room.</summary>
    public bool inExtraction;

    private RoomVolumeCheck _roomVolumeCheck;

    private void Awake()
    {
        _roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    private void Update()
    {
        if (_roomVolumeCheck != null)
        {
            inExtraction = _roomVolumeCheck.inExtractionPoint;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Extract()
    {
        var ui = CosmeticWorldObjectUI.instance;
        if (ui != null && ui.elementPrefab != null)
        {
            var go = Instantiate(ui.elementPrefab, ui.transform);
            var element = go.GetComponent<CosmeticWorldObjectUIElement>();
            if (element != null)
            {
                element.Setup(rarity, ui.elements.Count);
                ui.elements.Add(element);
            }

            ui.Show();
        }

        var physObject = GetComponent<PhysGrabObject>();
        if (physObject != null)
        {
            physObject.DestroyPhysGrabObject();
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>The HUD popup listing the cosmetics extracted this level.</summary>
public class CosmeticWorldObjectUI : MonoBehaviour
{
    public static CosmeticWorldObjectUI instance;

    public GameObject elementPrefab;
    public List<CosmeticWorldObjectUIElement> elements = new List<CosmeticWorldObjectUIElement>();
    public Sound soundAdded = new Sound();

    private float _showTimer;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Shows the popup for three seconds; the stand-in prints what it lists.</summary>
    public void Show()
    {
        _showTimer = 3f;
        var rarities = new List<string>();
        foreach (var element in elements)
        {
            if (element != null)
            {
                rarities.Add(element.rarity.ToString());
            }
        }

        Debug.Log($"[ui] cosmetics extracted: {elements.Count} ({string.Join(", ", rarities)})");
    }

    private void Update()
    {
        if (_showTimer > 0f)
        {
            _showTimer -= Time.deltaTime;
        }
    }
}

/// <summary>One row of the cosmetic HUD popup.</summary>
public class CosmeticWorldObjectUIElement : MonoBehaviour
{
    private SemiFunc.Rarity _rarity;
    private int _index;

    public SemiFunc.Rarity rarity => _rarity;

    public void Setup(SemiFunc.Rarity _rarity, int _index)
    {
        this._rarity = _rarity;
        this._index = _index;
    }
}

/// <summary>The game's sound wrapper. The engine is not rebuilt, so nothing is heard.</summary>
[Serializable]
public class Sound
{
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
    }
}
