/*
 * Plain holders that group references to the widgets of one terminal UI card or tile, with one
 * class per card kind. All fields are public and nullable and are filled in by whatever code
 * builds the card. None of these classes has any logic of its own.
 */
using RepoMarketHub.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RepoMarketHub.UI;

internal sealed class ExpeditionNodeRefs
{
    public HubScreenButton? Button;
    public Image? AccentBar;
    public TMPro.TextMeshProUGUI? TitleText;
    public TMPro.TextMeshProUGUI? TierText;
    public TMPro.TextMeshProUGUI? SummaryText;
    public TMPro.TextMeshProUGUI? CostText;
}

internal sealed class EscalationStepRefs
{
    public int Step;
    public HubScreenButton? Button;
    public Image? AccentBar;
    public TMPro.TextMeshProUGUI? TitleText;
    public TMPro.TextMeshProUGUI? BonusText;
    public TMPro.TextMeshProUGUI? CostText;
}

internal sealed class WarehouseCardRefs
{
    public RectTransform? Root;
    public Image? AccentBar;
    public Image? IconImage;
    public RectTransform? ConditionFill;
    public Image? ConditionFillImage;
    public TMPro.TextMeshProUGUI? TitleText;
    public TMPro.TextMeshProUGUI? MetaText;
    public TMPro.TextMeshProUGUI? PriceText;
    public HubScreenButton? SellButton;
    public TMPro.TextMeshProUGUI? SellLabel;
    public HubScreenButton? HackButton;
    public TMPro.TextMeshProUGUI? HackLabel;
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string BoundPrefabKey = string.Empty;
}

internal sealed class CategoryCardRefs
{
    /// <summary>
    /// The ItemCategory value this card is tied to.
    /// </summary>
    public ItemCategory Category;
    public Image? Background;
    public TMPro.TextMeshProUGUI? NameText;
    public TMPro.TextMeshProUGUI? MultiplierText;
    public TMPro.TextMeshProUGUI? StatusText;
}

internal sealed class BoardTileRefs
{
    /// <summary>
    /// The ItemCategory value this tile is tied to.
    /// </summary>
    public ItemCategory Category;
    public Image? Background;
    public TMPro.TextMeshProUGUI? NameText;
    public TMPro.TextMeshProUGUI? PercentText;
    public TMPro.TextMeshProUGUI? MultText;
}
