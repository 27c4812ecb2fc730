/*
 * Lists the four terminal tabs; Warehouse is value 0 and the default.
 */
namespace RepoMarketHub.UI;

public enum TerminalTab
{
    Warehouse,
    LiveMarket,
    BlackMarket,
    Expeditions
}
