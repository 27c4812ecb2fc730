/*
 * Component that logs each absorbed valuable's classification and its original and current dollar
 * values, in insertion order, with duplicates kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoMarketHub.Services
{
    public sealed class ValuableBoxManifest : MonoBehaviour
    {
        public readonly List<(RepoMarketHub.Data.ValuableClassification Classification, float OriginalValue, float CurrentValue)> Absorbed = new();

        public void Record(ValuableObject valuable)
        {
            var cls = RepoMarketHub.Data.ValuableCatalog.Classify(valuable);
            Absorbed.Add((cls, valuable.dollarValueOriginal, valuable.dollarValueCurrent));
        }
    }
}
