/*
 * Names three expedition node types with explicit integer values 0, 1 and 2.
 */
namespace RepoMarketHub.Data;

public enum ExpeditionNodeType
{
    Extractions = 0,
    Rooms = 1,
    Monsters = 2
}
