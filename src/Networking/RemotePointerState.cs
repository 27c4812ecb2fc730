/*
 * Holds one remote player's pointer: its position, whether it is active, the hovered button id (-1
 * when none) and the last-seen unscaled time.
 */
namespace RepoMarketHub.Networking;

public sealed class RemotePointerState
{
    public int ActorNumber { get; set; }

    public string ActorName { get; set; } = string.Empty;

    public float CursorX { get; set; }

    public float CursorY { get; set; }

    public bool CursorActive { get; set; }

    public int HoveredButtonSyncId { get; set; } = -1;

    public float LastSeenUnscaledTime { get; set; }
}
