/*
 * Lists warehouse sort modes; Default is value 0, matching default(WarehouseSortMode).
 */
namespace RepoMarketHub.Data;

public enum WarehouseSortMode
{
    Default,
    CoeffDesc,
    PriceDesc,
    HackableFirst
}
