using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RepoMarketHub.Tests.ExampleSession;

namespace RepoMarketHub.Tests;

public class SellingAndHackingTests
{
    // Sync ids the terminal assigns: Sell All 4, Sell Profitable 13, sorts 14-17 (default, coeff, price, hackable
    // first), Hack All 18, hack result OK 7; card n's Sell is 1000 + 2n and its Hack 1001 + 2n.

    // A level's haul, sold down to some cash in the shop (the two priciest cards), and a second level's haul on top;
    // then the second shop with the hackable items sorted first.
    private const string TwoHaulsWithCash =
        "run\nextract\nshop\naim 16\npress\naim 1000\npress\naim 1000\npress\nlevel\nextract\nshop\naim 17\npress\nscreen\n";

    private static readonly string[] ResultTitles =
        { "RESULT: WORTHLESS ($0K)", "RESULT: VALUABLE FIND!", "RESULT: JACKPOT!!", "RESULT: BLACK MARKET KEY!" };

    /// <summary>The output printed after the n-th (1-based) typed command `command`, up to the next command.</summary>
    private static List<string> Lines(string screen) =>
        screen.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith("[screen] ")).Select(l => l.Substring(9)).ToList();

    private static int Money(string text) => int.Parse(text.Replace(",", ""), CultureInfo.InvariantCulture);

    private static string Dollars(int dollars) => "$" + dollars.ToString("N0", CultureInfo.InvariantCulture);

    private static int Number(string screen, string pattern) =>
        Money(Regex.Match(screen, pattern, RegexOptions.Multiline).Groups[1].Value);

    private static int Warehouse(string screen) => Number(screen, @"\[screen\] WAREHOUSE \((\d+)\)");

    private static int Cash(string screen) => Number(screen, @"\[screen\] CASH: \$(\d+)K");

    private static int Pending(string screen)
    {
        var m = Regex.Match(screen, @"\[screen\] CASH: \$\d+K <color=#FFD166>\(\+\$([\d,]+)\)</color>");
        return m.Success ? Money(m.Groups[1].Value) : 0;
    }

    /// <summary>Card Sell prices in card order (the screen prints rows top to bottom, left card first).</summary>
    private static List<int> SellPrices(string screen) =>
        Lines(screen).Select(l => Regex.Match(l, @"^SELL \$([\d,]+)$")).Where(m => m.Success).Select(m => Money(m.Groups[1].Value)).ToList();

    /// <summary>Card market multipliers (category x item) in card order.</summary>
    private static List<float> Multipliers(string screen) =>
        Lines(screen).Where(l => l.StartsWith("<color=#82A8BA>["))
            .Select(l => Regex.Match(l, @"x(\d+\.\d\d) ")).Where(m => m.Success)
            .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();

    /// <summary>Per card in card order: whether it carries a hack button (a label ending in its cost, "(-$NK)").</summary>
    private static List<bool> HackableCards(string screen)
    {
        var cards = new List<bool>();
        foreach (var line in Lines(screen))
        {
            if (Regex.IsMatch(line, @"^(SELL \$[\d,]+|SCRAP \$0|SEALED)$")) cards.Add(false);
            else if (cards.Count > 0 && Regex.IsMatch(line, @"^[A-Z][A-Z ]* \(-\$\d+K\)$")) cards[^1] = true;
        }

        return cards;
    }

    private static void AssertNonIncreasing<T>(List<T> values, string output) where T : IComparable<T>
    {
        Assert.True(values.Count >= 2, output);
        for (int i = 1; i < values.Count; i++)
            Assert.True(values[i].CompareTo(values[i - 1]) <= 0, $"{string.Join(", ", values)}\n{output}");
    }

    [Fact]
    public void SellOne_ThenSellAll_PayMarketPrices_BankTheChange_AndUpdateRunCurrency()
    {
        // Sorted by price, card 0 is the priciest sellable item (a sealed crypto case, worth $0 until cracked, sorts last).
        string output = new ExampleSession().Run("run\nextract\nshop\naim 16\npress\nscreen\naim 1000\npress\nscreen\naim 4\npress\nscreen\nquit\n");

        // Card 0's price is its extracted value times the card's market multiplier.
        string shop = After(output, "screen", 1);
        int count = Warehouse(shop);
        int sealedCases = Regex.Matches(output, @"\[Warehouse\+\] Sealed Crypto Case").Count;
        int price = SellPrices(shop)[0];
        float multiplier = Multipliers(shop)[0];
        Assert.Equal(0, Cash(shop));

        // Sell one: whole thousands go to run cash, the change under $1K stays banked on the terminal.
        string afterOne = After(output, "screen", 2);
        string sold = Regex.Match(afterOne, @" sold (.+?) for " + Regex.Escape(Dollars(price)) + " ").Groups[1].Value;
        Assert.Contains(Regex.Matches(output, @"\[Warehouse\+\] (.+?) \[\w+\] Cond=100 % Extracted=\$(\d+)"), m => m.Groups[1].Value == sold
            && Math.Abs(Money(m.Groups[2].Value) * multiplier - price) <= Money(m.Groups[2].Value) * 0.005f + 1);
        Assert.Equal(count - 1, Warehouse(afterOne));
        Assert.Equal(price / 1000, Cash(afterOne));
        Assert.Equal(price % 1000, Pending(afterOne));
        if (price >= 1000) Assert.Contains($"[ui] currency ${price / 1000}K", After(output, "press", 2));

        // Sell All pays the stock's market value x0.9 at once, on top of the banked change; a sealed case stays.
        int stock = Number(afterOne, @"\[screen\] STOCK: \$([\d,]+) \(");
        int bulk = Number(afterOne, @"\[screen\] SELL ALL -10% \(\+\$([\d,]+)\)");
        Assert.InRange(bulk, (int)Math.Round(stock * 0.9) - 1, (int)Math.Round(stock * 0.9) + 1);
        int total = price % 1000 + bulk;
        string afterAll = After(output, "screen", 3);
        Assert.Contains($" liquidated {count - 1 - sealedCases} items ({Dollars(bulk)} -> ", afterAll);
        Assert.Equal(sealedCases, Warehouse(afterAll));
        Assert.Equal(price / 1000 + total / 1000, Cash(afterAll));
        Assert.Equal(total % 1000, Pending(afterAll));
        Assert.Contains($"[ui] currency ${price / 1000 + total / 1000}K", After(output, "press", 3));
        Assert.Contains("[screen] SELL ALL -10% (+$0)", afterAll);
    }

    [Fact]
    public void SortButtons_OrderCardsByPrice_Coefficient_HackableFirst_AndBackToStorageOrder()
    {
        string output = new ExampleSession().Run(
            "run\nextract\nshop\nscreen\naim 16\npress\nscreen\naim 15\npress\nscreen\naim 17\npress\nscreen\naim 14\npress\nscreen\nquit\n");

        AssertNonIncreasing(SellPrices(After(output, "screen", 2)), output);
        AssertNonIncreasing(Multipliers(After(output, "screen", 3)), output);

        string hackSorted = After(output, "screen", 4);
        var hackable = HackableCards(hackSorted);
        int hackableCount = Number(hackSorted, @"\[screen\] HACK ↑ \((\d+)\)");
        // The cards in view: those with a hack button come first.
        Assert.True(hackable.Count >= 2, output);
        Assert.Equal(hackable.Select((_, i) => i < hackableCount), hackable);

        Assert.Equal(SellPrices(After(output, "screen", 1)), SellPrices(After(output, "screen", 5)));
    }

    [Fact]
    public void SellProfitable_SellsOnlyCardsAtOrAboveBaseValue()
    {
        string output = new ExampleSession().Run("run\nextract\nshop\nscreen\naim 13\npress\nscreen\nquit\n");

        string before = After(output, "screen", 1), after = After(output, "screen", 2);
        var offer = Regex.Match(before, @"\[screen\] PROFIT >=1\.0 \((\d+)\)(?: \+\$([\d,]+))?");
        Assert.True(offer.Success, output);
        int count = Money(offer.Groups[1].Value);
        int gross = count > 0 ? Money(offer.Groups[2].Value) : 0;

        // The market roll is random: with no card at x1.00 or more the button is off and nothing sells.
        Assert.Equal(Warehouse(before) - count, Warehouse(after));
        Assert.Equal(gross / 1000, Cash(after));
        Assert.Equal(gross % 1000, Pending(after));
        if (count > 0) Assert.Contains($" sold profitable {count} items ({Dollars(gross)} -> ", after);
        Assert.All(Multipliers(after), m => Assert.True(m <= 1.00f, output));
        Assert.Contains("[screen] PROFIT >=1.0 (0)", after);
    }

    [Fact]
    public void HackingAnItem_CostsAQuarterOfItsValue_ShowsProgressThenItsOutcome_UntilDismissed()
    {
        string output = new ExampleSession().Run(TwoHaulsWithCash +
            "aim 1001\npress\nscreen\nwait 1\nscreen\nwait 2\nscreen\naim 7\npress\nscreen\nquit\n");

        string before = After(output, "screen", 1);
        int hackable = Number(before, @"\[screen\] HACK ↑ \((\d+)\)");
        Assert.True(hackable > 0, output);
        var button = Lines(before).Select(l => Regex.Match(l, @"^[A-Z]+ \(-\$(\d+)K\)$")).First(m => m.Success && !m.Value.StartsWith("HACK ALL"));
        int cost = Money(button.Groups[1].Value);
        int cash = Cash(before);

        // Paid up front; a 2 s progress overlay steps through its three stages.
        Assert.Contains($"[ui] currency ${cash - cost}K", After(output, "press", 5));
        Assert.Contains(Lines(After(output, "screen", 2)), l => l.StartsWith("1/3 "));
        Assert.Contains(Lines(After(output, "screen", 3)), l => l.StartsWith("2/3 "));

        // The result overlay: outcome title, the item's price change and a story, with an OK button.
        var result = Lines(After(output, "screen", 4));
        var dismissed = Lines(After(output, "screen", 5));
        var overlay = result.Except(dismissed).ToList();
        string title = Regex.Replace(overlay.First(l => l.Contains("RESULT: ")), "<.*?>", "");
        Assert.Contains(title, ResultTitles);
        Assert.Contains("OK / CONTINUE", overlay);
        string priceLine = overlay.Single(l => l.Contains("   |   "));
        string item = priceLine.Substring(0, priceLine.IndexOf("   |   ", StringComparison.Ordinal));
        // Lines a live market drift or the board's ticker cycle may change meanwhile are not the overlay's.
        string story = overlay.Single(l => l != priceLine && l != "OK / CONTINUE" && !l.Contains('<')
                                          && !Regex.IsMatch(l, @"^(SELL|STOCK|PROFIT|x\d|\[|\* )"));
        Assert.False(string.IsNullOrWhiteSpace(story));
        Assert.Contains(title switch
        {
            "RESULT: WORTHLESS ($0K)" => "-> <color=#FF5555>$0</color>",
            "RESULT: BLACK MARKET KEY!" => "ITEM DISMANTLED -> BUYBACK OPEN",
            _ => "-> <color=#55FF99>$",
        }, priceLine);
        Assert.Contains($"[screen] HACK ↑ ({hackable - 1})", After(output, "screen", 4));

        // The cost is a quarter of the item's extracted value (in K, at least 1K).
        var values = Regex.Matches(output, @"\[Warehouse\+\] (.+?) \[\w+\] Cond=\d+ % Extracted=\$(\d+) Hack=(\w+)")
            .Where(m => m.Groups[3].Value != "None" && string.Equals(m.Groups[1].Value, item, StringComparison.OrdinalIgnoreCase))
            .Select(m => Math.Max(1, (int)Math.Round(Money(m.Groups[2].Value) * 0.25 / 1000, MidpointRounding.ToEven)));
        Assert.Contains(cost, values);

        Assert.DoesNotContain("OK / CONTINUE", dismissed);
        Assert.DoesNotContain(dismissed, l => l.Contains("RESULT: "));
    }

    [Fact]
    public void HackAll_ArmsOnFirstPress_LapsesAfterFourAndAHalfSeconds_AndRunsTheBatchOnConfirm()
    {
        string output = new ExampleSession().Run(TwoHaulsWithCash +
            "aim 18\npress\nscreen\nwait 5\nscreen\naim 18\npress\npress\nscreen\nquit\n");

        string before = After(output, "screen", 1);
        int hackable = Number(before, @"\[screen\] HACK ↑ \((\d+)\)");
        var offer = Regex.Match(before, @"\[screen\] HACK ALL \((\d+)\): -\$(\d+)K");
        Assert.True(offer.Success, output);
        int batch = Money(offer.Groups[1].Value), cost = Money(offer.Groups[2].Value), cash = Cash(before);

        // First press only arms (no charge); unconfirmed, the arm lapses back.
        Assert.DoesNotContain("[ui] currency", After(output, "press", 5));
        Assert.Contains($"[screen] CONFIRM HACK ({batch}): -${cost}K", After(output, "screen", 2));
        Assert.Contains($"[screen] HACK ALL ({batch}): -${cost}K", After(output, "screen", 3));

        // Arm and confirm: the whole batch is charged and rolled at once, with a batch result overlay.
        Assert.Contains($"[ui] currency ${cash - cost}K", After(output, "press", 7));
        string result = After(output, "screen", 4);
        Assert.Contains("RESULT: BATCH HACK COMPLETE", result);
        Assert.Contains($"[screen] Batch Hack ({batch} items, -${cost}K)   |   ", result);
        Assert.Matches($@"\[screen\] Processed {batch} items \(-\${cost}K\): \d+ success, \d+ jackpot, \d+ dud", result);
        Assert.Contains($"[screen] HACK ↑ ({hackable - batch})", result);
    }
}
