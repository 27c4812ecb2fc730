/*
 * Lists six hack story groups, numbered 0 to 5 in declared order.
 */
namespace RepoMarketHub.Data;

public enum HackStoryGroup
{
    DigitalElectronics,
    CamerasAndVhs,
    TechHardware,
    AntiquesAndJewelry,
    MysticRelics,
    MysteryContainers
}
