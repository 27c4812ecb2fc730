/*
 * The shop must size its stock from cash plus warehouse value without spending any cash. With
 * nothing extracted, both the shelf count and the upgrade count are zero. After an extract, both
 * fill up while cash stays at $0K.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace RepoMarketHub.Tests;

public class ShopBudgetTests
{
    /// <summary>
    /// Group 1 is the shelf item count, group 2 the upgrade count on the stand, and group 3 the
    /// remaining shop budget in thousands.
    /// </summary>
    private static readonly Regex Stocked = new(@"\[shop\] stocked (\d+) item\(s\) on the shelves, (\d+) upgrade\(s\) on the stand; shop budget now \$(\d+)K");

    [Fact]
    public void StockAndUpgradeStandRolls_CountWarehouseValue_CashUnchanged()
    {
        // No loot, no cash: nothing in the shop is affordable.
        var empty = Stocked.Match(new ExampleSession().Run("run\nshop\nquit\n"));
        Assert.True(empty.Success);
        Assert.Equal(("0", "0"), (empty.Groups[1].Value, empty.Groups[2].Value));

        // The level's loot sits in the warehouse (cash stays $0K); the shop rolls against its value.
        string output = new ExampleSession().Run("run\nextract\nshop\nscreen\nquit\n");
        var budget = Regex.Match(output, @"\[ShopBudget\] Evaluating shop assortment with cash=\$0K \+ warehouse=\$(\d+)K => \$(\d+)K\.");
        Assert.True(budget.Success, output);
        Assert.True(int.Parse(budget.Groups[1].Value) > 0);
        // Cash is $0K, so the total after "=>" must equal the warehouse value exactly; for
        // example, warehouse $40K gives $40K.
        Assert.Equal(budget.Groups[1].Value, budget.Groups[2].Value);

        var stocked = Stocked.Match(output);
        Assert.True(stocked.Success, output);
        Assert.True(int.Parse(stocked.Groups[1].Value) > 0, "shelves empty");
        Assert.True(int.Parse(stocked.Groups[2].Value) > 0, "upgrade stand empty");
        // The budget left after stocking must read $0K, and no currency line may show an amount
        // starting with a nonzero digit, which proves that stocking never touched cash.
        Assert.Equal("0", stocked.Groups[3].Value);
        Assert.Contains("[screen] CASH: $0K", output);
        Assert.DoesNotMatch(@"\[ui\] currency \$[1-9]", output);
    }
}
