/*
 * Two immutable data holders: a class for one coin's ticker, English and Russian names and flavor
 * text, color string and per-unit USD price, and a struct for the result of one drop roll, which
 * pairs such a coin with a payout, an already formatted amount, an outcome and notes in both
 * languages. Both constructors only copy their arguments into get-only properties, with no
 * validation, so null or empty strings pass through as given.
 */
using UnityEngine;

namespace RepoMarketHub.Data;

/// <summary>
/// Static metadata for every tradable cryptocurrency.
/// </summary>
public sealed class CryptoCoinDefinition
{
    public string Ticker { get; }
    public string NameEn { get; }
    public string NameRu { get; }
    public string ColorHex { get; }
    public double UnitUsdPrice { get; }
    public string TierFlavorEn { get; }
    public string TierFlavorRu { get; }

    public CryptoCoinDefinition(
        string ticker,
        string nameEn,
        string nameRu,
        string colorHex,
        double unitUsdPrice,
        string tierFlavorEn,
        string tierFlavorRu)
    {
        Ticker = ticker;
        NameEn = nameEn;
        NameRu = nameRu;
        ColorHex = colorHex;
        UnitUsdPrice = unitUsdPrice;
        TierFlavorEn = tierFlavorEn;
        TierFlavorRu = tierFlavorRu;
    }
}

/// <summary>Outcome of a single crypto drop roll.</summary>
public readonly struct CryptoDropRoll
{
    /// <summary>
    /// A reference to the coin definition, so every roll for the same coin shares one definition
    /// object.
    /// </summary>
    public CryptoCoinDefinition Coin { get; }
    public int PayoutK { get; }
    public string AmountFormatted { get; }
    public HackStatus Outcome { get; }
    public string NoteEn { get; }
    public string NoteRu { get; }

    public CryptoDropRoll(
        CryptoCoinDefinition coin,
        int payoutK,
        string amountFormatted,
        HackStatus outcome,
        string noteEn,
        string noteRu)
    {
        Coin = coin;
        PayoutK = payoutK;
        AmountFormatted = amountFormatted;
        Outcome = outcome;
        NoteEn = noteEn;
        NoteRu = noteRu;
    }
}
