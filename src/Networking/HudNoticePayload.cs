namespace RepoMarketHub.Networking;

/// <summary>
/// Bilingual HUD-notice wire payload.
/// </summary>
[System.Serializable]
internal sealed class HudNoticePayload
{
    public string En { get; set; } = string.Empty;

    public string Ru { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to white. Both text fields default to empty rather than null.
    /// </summary>
    public string ColorHex { get; set; } = "#FFFFFF";
}
