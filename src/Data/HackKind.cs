/*
 * Lists hack action kinds; None comes first, so default(HackKind) is None.
 */
namespace RepoMarketHub.Data;

public enum HackKind
{
    None,
    Hack,
    Dismantle,
    Inspect,
    Decode,
    Appraise,
    Open,
    CryptoUnlock,
    BatchHack
}
