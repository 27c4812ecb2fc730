/*
 * Plain serializable containers for the hub's stored state: demand figures per category and per
 * item, ticker messages, expedition tiers, and HubSnapshot, which aggregates them. None of these
 * classes holds logic.
 */
using System;
using System.Collections.Generic;

namespace RepoMarketHub.Data
{
    [Serializable]
    public sealed class CategoryDemandState
    {
        public ItemCategory Category { get; set; }

        /// <summary>
        /// Starts at 1, unlike HubDrift and RecentSalesCount, which start at 0.
        /// </summary>
        public float BaseMultiplier { get; set; } = 1f;

        public float HubDrift { get; set; }

        public int RecentSalesCount { get; set; }
    }

    [Serializable]
    public sealed class ItemDemandState
    {
        public string PrefabKey { get; set; } = string.Empty;

        public string DisplayNameEn { get; set; } = string.Empty;

        public string DisplayNameRu { get; set; } = string.Empty;

        public ItemCategory Category { get; set; } = ItemCategory.Misc;

        public float BaseMultiplier { get; set; } = 1f;

        public float HubDrift { get; set; }

        public int RecentSalesCount { get; set; }
    }

    [Serializable]
    public sealed class TickerEntry
    {
        public long TimestampUnixMs { get; set; }

        public string MessageEn { get; set; } = string.Empty;

        public string MessageRu { get; set; } = string.Empty;

        public int DeltaPercent { get; set; }
    }

    [Serializable]
    public sealed class HubSnapshot
    {
        public int Revision { get; set; }

        public int CompletedRunsTracked { get; set; }

        public int PendingDollars { get; set; }

        /// <summary>
        /// Each collection is created in its initializer, so a newly constructed snapshot exposes
        /// empty lists and dictionaries rather than null ones.
        /// </summary>
        public List<WarehouseItem> Warehouse { get; set; } = new();

        /// <summary>
        /// The dictionary key and each value's own Category are stored separately, so code that
        /// fills this map has to keep them equal; nothing here enforces it.
        /// </summary>
        public Dictionary<ItemCategory, CategoryDemandState> CategoryDemands { get; set; } = new();

        public Dictionary<string, ItemDemandState> ItemDemands { get; set; } = new();

        public List<TickerEntry> Ticker { get; set; } = new();

        public bool BlackMarketUnlocked { get; set; }

        public Dictionary<string, int> BlackMarketPurchases { get; set; } = new();

        public ExpeditionState Expeditions { get; set; } = new();

        /// <summary>
        /// Both this and LastHackResult are nullable and start as null on a new snapshot, so
        /// readers must check them before use.
        /// </summary>
        public string? ActiveHackItemId { get; set; }

        public HackResultSnapshot? LastHackResult { get; set; }
    }

    [Serializable]
    public sealed class ExpeditionState
    {
        public int NextRunExtractionTier { get; set; }

        public int NextRunRoomTier { get; set; }

        public int NextRunMonsterTier { get; set; }

        public int EscalationLevel { get; set; }
    }
}
