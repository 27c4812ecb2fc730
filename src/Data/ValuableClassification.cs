namespace RepoMarketHub.Data;

/// <summary>
/// Classification of a valuable: its prefab key, English and Russian display names,
/// item category and hack kind.
/// </summary>
public readonly struct ValuableClassification
{
    public string PrefabKey { get; }
    public string DisplayNameEn { get; }
    public string DisplayNameRu { get; }
    public ItemCategory Category { get; }
    public HackKind HackKind { get; }

    /// <summary>
    /// Values are stored as given with no checks. A default instance has null strings.
    /// </summary>
    public ValuableClassification(
        string prefabKey,
        string displayNameEn,
        string displayNameRu,
        ItemCategory category,
        HackKind hackKind)
    {
        PrefabKey = prefabKey;
        DisplayNameEn = displayNameEn;
        DisplayNameRu = displayNameRu;
        Category = category;
        HackKind = hackKind;
    }
}
