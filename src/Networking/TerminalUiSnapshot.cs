/*
 * Holds the shared state of the hub terminal screen: active tab, scroll offsets, inspect
 * selection, sort mode, the hack-all arm flag, and remote players' pointers keyed by actor number.
 */
namespace RepoMarketHub.Networking;

using System.Collections.Generic;

public sealed class TerminalUiSnapshot
{
    public int Sequence { get; set; }

    public int ScreenEpoch { get; set; }

    public int ActiveTab { get; set; }

    public float WarehouseScrollY { get; set; }

    public float BlackMarketScrollY { get; set; }

    public int ExpInspectKind { get; set; }

    public int ExpInspectNode { get; set; }

    /// <summary>
    /// Defaults to 1, and ResetForNewScreen restores 1 rather than 0.
    /// </summary>
    public int ExpInspectStep { get; set; } = 1;

    public int WarehouseSortMode { get; set; }

    public bool HackAllArmed { get; set; }

    public string DismissedHackResultId { get; set; } = string.Empty;

    public int LastUpdatedByActor { get; set; }

    public Dictionary<int, RemotePointerState> RemotePointers { get; } = new Dictionary<int, RemotePointerState>();

    /// <summary>
    /// Sequence, ScreenEpoch and DismissedHackResultId keep their values here; every other field
    /// returns to its default.
    /// </summary>
    public void ResetForNewScreen()
    {
        ActiveTab = 0;
        WarehouseScrollY = 0f;
        BlackMarketScrollY = 0f;
        ExpInspectKind = 0;
        ExpInspectNode = 0;
        ExpInspectStep = 1;
        WarehouseSortMode = 0;
        HackAllArmed = false;
        LastUpdatedByActor = 0;
        RemotePointers.Clear();
    }
}
