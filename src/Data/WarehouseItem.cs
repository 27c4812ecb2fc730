/*
 * Describes one stored warehouse item: its values, hack results and crypto display strings, plus
 * read-only flags and a condition ratio derived from those fields. HackResultSnapshot records the
 * old and new prices and the message of a single hack action.
 */
using System;

namespace RepoMarketHub.Data
{
    [Serializable]
    public sealed class WarehouseItem
    {
        public string Id { get; set; } = string.Empty;

        public string PrefabKey { get; set; } = string.Empty;

        public string DisplayNameEn { get; set; } = string.Empty;

        public string DisplayNameRu { get; set; } = string.Empty;

        public ItemCategory Category { get; set; } = ItemCategory.Misc;

        public float OriginalValue { get; set; }

        public float ExtractedValue { get; set; }

        public HackKind HackKind { get; set; } = HackKind.None;

        public float HackValueMultiplier { get; set; } = 1f;

        public string HackNoteEn { get; set; } = string.Empty;

        public string HackNoteRu { get; set; } = string.Empty;

        public string CryptoAmountLabel { get; set; } = string.Empty;

        public string CryptoColorHex { get; set; } = string.Empty;

        public HackStatus HackStatus { get; set; } = HackStatus.Unhacked;

        public bool IsHackable => HackKind != HackKind.None;

        public bool IsSealedCryptoCase => HackKind == HackKind.CryptoUnlock;

        /// <summary>
        /// For a CryptoUnlock item exactly one of IsCryptoCoin and IsSellLocked is true, and they
        /// swap once HackStatus leaves Unhacked. For any other HackKind both are false.
        /// </summary>
        public bool IsCryptoCoin => IsSealedCryptoCase && HackStatus != HackStatus.Unhacked;

        public bool IsSellLocked => IsSealedCryptoCase && HackStatus == HackStatus.Unhacked;

        /// <summary>
        /// Extracted value as a share of original value, clamped to the range 0 to 1: 150 of 200
        /// gives 0.75, and 250 of 200 gives 1. Sell-locked crypto cases report 1. An OriginalValue
        /// of 0.01 or less also gives 1, which avoids dividing by zero.
        /// </summary>
        public float ConditionRatio
        {
            get
            {
                if (IsSellLocked)
                {
                    return 1f;
                }

                return OriginalValue > 0.01f ? Math.Clamp(ExtractedValue / OriginalValue, 0f, 1f) : 1f;
            }
        }
    }

    /// <summary>
    /// Pure data; a new instance defaults to a Hack action with a Dud outcome.
    /// </summary>
    [Serializable]
    public sealed class HackResultSnapshot
    {
        public string ResultId { get; set; } = string.Empty;

        public string ItemNameEn { get; set; } = string.Empty;

        public string ItemNameRu { get; set; } = string.Empty;

        public HackKind ActionKind { get; set; } = HackKind.Hack;

        public HackStatus Outcome { get; set; } = HackStatus.Dud;

        public string MessageEn { get; set; } = string.Empty;

        public string MessageRu { get; set; } = string.Empty;

        public int OldPriceK { get; set; }

        public int NewPriceK { get; set; }

        public int OldPriceDollars { get; set; }

        public int NewPriceDollars { get; set; }

        public float Multiplier { get; set; }

        public string CryptoAmountLabel { get; set; } = string.Empty;

        public string CryptoColorHex { get; set; } = string.Empty;
    }
}
