/*
 * Lists six item categories; Electronics is value 0 and the default.
 */
namespace RepoMarketHub.Data;

public enum ItemCategory
{
    Electronics,
    Antiques,
    Appliances,
    Mystic,
    Jewelry,
    Misc
}
