/*
 * Byte-sized bit flags with one bit per member, so masks combine with bitwise or; All sets all
 * eight bits, giving 255.
 */
namespace RepoMarketHub.Networking;

[System.Flags]
public enum UiSyncMask : byte
{
    None = 0,
    Tab = 1,
    WarehouseScroll = 2,
    BlackMarketScroll = 4,
    DismissHack = 8,
    Inspect = 16,
    Pointer = 32,
    WarehouseSort = 64,
    HackAllArm = 128,
    All = Tab | WarehouseScroll | BlackMarketScroll | DismissHack | Inspect | Pointer | WarehouseSort | HackAllArm
}
