/*
 * Lists expedition inspect kinds; None is value 0 and the default.
 */
namespace RepoMarketHub.UI;

public enum ExpeditionInspectKind
{
    None,
    NextRunNode,
    EscalationStep
}
