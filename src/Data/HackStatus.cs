/*
 * Lists hack outcomes; Unhacked is value 0, so it is the default.
 */
namespace RepoMarketHub.Data;

public enum HackStatus
{
    Unhacked,
    Dud,
    Success,
    Jackpot,
    AccessKeyBurned,
    CryptoOpened
}
