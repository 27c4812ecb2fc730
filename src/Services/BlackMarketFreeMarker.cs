/*
 * Defines an empty Unity component whose only member is a public string constant.
 */
using UnityEngine;

namespace RepoMarketHub.Services
{
    public sealed class BlackMarketFreeMarker : MonoBehaviour
    {
        public const string InstantiationToken = "RMH_BLACK_MARKET_FREE";
    }
}
