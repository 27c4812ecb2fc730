/*
 * Gives each market network operation a fixed byte code from 1 to 17; no member is 0, so a zero
 * byte or default(MarketNetOp) matches no named operation.
 */
namespace RepoMarketHub.Networking;

public enum MarketNetOp : byte
{
    SyncSnapshot = 1,
    RequestSnapshot = 2,
    RequestSellItem = 3,
    RequestSellAll = 4,
    RequestHackItem = 5,
    RequestUnlockBlackMarket = 6,
    RequestBuyBlackMarketItem = 7,
    ShowHudNotice = 8,
    RequestUpgradeExpeditionNode = 9,
    RequestBuyEscalationStep = 10,
    SyncSnapshotChunk = 11,
    ShieldDroneHit = 12,
    ShieldDroneState = 13,
    CryptoCaseExtractedHud = 14,
    TerminalUiSync = 15,
    RequestSellProfitable = 16,
    RequestHackAll = 17
}
