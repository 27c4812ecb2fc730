/*
 * Empty component whose presence alone marks a GameObject.
 */
using UnityEngine;

namespace RepoMarketHub.Services
{
    public sealed class WarehouseCapturedMarker : MonoBehaviour
    {
    }
}
