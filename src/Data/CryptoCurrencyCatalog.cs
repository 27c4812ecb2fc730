/*
 * Rolls a random crypto "drop" and builds its reward text. A uniform roll picks one of seven tier
 * pools, and each pool sets a range for the dollar payout in thousands and a HackStatus. One coin
 * is then drawn from that pool. FormatCoinAmount converts the payout into a coin count at the
 * coin's reference price. That count, wrapped in a colour tag, is appended to the coin's English
 * and Russian flavour lines, and everything is returned as a CryptoDropRoll. The pools are
 * read-only after static initialisation, so rolls share no mutable state.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RepoMarketHub.Data
{
    /// <summary>
    /// Curated real-world crypto coins with approximate reference market prices (USD per coin).
    /// </summary>
    public static class CryptoCurrencyCatalog
    {
        /// <summary>
        /// Lowest pool, chosen for rolls below 0.14 (about 14%), paying 1–4K as CryptoOpened; its
        /// tiny unit prices yield counts in the millions, which FormatCoinAmount rounds to the
        /// nearest thousand.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier1MemeDust =
        {
            new CryptoCoinDefinition("HMSTR", "Hamster Coin", "Hamster Coin (Хомяк)", "#FF5C77", 0.0045,
                "You tapped the screen for 3 months... The exchange values this bag at",
                "Тапал хомяка три месяца... Биржа оценила этот пакет аж в"),
            new CryptoCoinDefinition("NOT", "Notcoin", "Notcoin", "#FF7A59", 0.0082,
                "Freshly claimed clicker airdrop tucked on a cheap USB stick worth",
                "Аирдроп из кликера на дешёвой флешке потянул всего на"),
            new CryptoCoinDefinition("PEPE", "Pepe Meme", "Pepe Meme", "#7BE04B", 0.000014,
                "A suspicious frog folder filled with meme tokens valued at",
                "Подозрительная папка с лягушачьими токенами на сумму"),
            new CryptoCoinDefinition("SHIB", "Shiba Inu", "Shiba Inu", "#FF8C42", 0.000022,
                "Millions of dog meme coins — sounds huge until you check the rate:",
                "Миллионы собачьих монет — звучит солидно, пока не увидишь курс:")
        };

        /// <summary>
        /// Chosen for rolls from 0.14 up to 0.25 (about 11%), paying 5–13K as CryptoOpened.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier2RugLow =
        {
            new CryptoCoinDefinition("RUG", "Rug-Pull Token", "Скам-токен ($RUG)", "#E05252", 0.012,
                "Developer drained liquidity last year. Leftover dust sells for",
                "Разраб давно вывел ликвидность. Остатки пыли можно слить за"),
            new CryptoCoinDefinition("FLOKI", "Floki Inu", "Floki Inu", "#FFA33A", 0.00018,
                "Viking dog meme wallet left unlocked — current liquidation value:",
                "Забытый мем-кошелёк викинга — текущая цена выкупа:"),
            new CryptoCoinDefinition("BONK", "Bonk", "Bonk", "#FFBE4F", 0.000031,
                "Battered meme drive from the last bull run; scrap rate is",
                "Потрёпанная мем-флешка с прошлого цикла — скупщик даёт"),
            new CryptoCoinDefinition("LUNC", "Terra Classic", "Terra Classic", "#D96B43", 0.00011,
                "Pre-crash cold backup... Still worth a tiny fraction today:",
                "Холодный бэкап до обвала... Сегодня стоит совсем скромно:")
        };

        /// <summary>
        /// Chosen for rolls from 0.25 up to 0.38 (about 13%), paying 16–27K, still reported as
        /// CryptoOpened rather than Success.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier3AltsBelow30 =
        {
            new CryptoCoinDefinition("DOGE", "Dogecoin", "Dogecoin", "#F2B830", 0.18,
                "Such wallet, very close — almost broke even on the $30K crack fee:",
                "Почти отбилось — до $30K за взлом не хватило совсем чуть-чуть:"),
            new CryptoCoinDefinition("TRX", "Tron", "Tron", "#FF4D5A", 0.22,
                "Old TRC-20 cold wallet; almost covered the lockpick cost at",
                "Старый TRC-20 кошелёк — почти окупил взлом, вышло на"),
            new CryptoCoinDefinition("ADA", "Cardano", "Cardano", "#52A8FF", 0.72,
                "Dusty staking backup holding a modest bag worth",
                "Запылившийся стейкинг-бэкап со скромной суммой на"),
            new CryptoCoinDefinition("POL", "Polygon", "Polygon", "#A270FF", 0.54,
                "Sidechain bridge wallet with moderate balance valued at",
                "Мостовой кошелёк сайдчейна с небольшим балансом на")
        };

        /// <summary>
        /// Most likely pool, chosen for rolls from 0.38 up to 0.75 (about 37%), paying 34–51K as
        /// Success.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier4SolidProfit =
        {
            new CryptoCoinDefinition("TON", "Toncoin", "Toncoin", "#36B9FF", 5.40,
                "Clean profit! Decrypted Telegram whale reserve worth",
                "Чистый плюс! Расшифрован крипто-резерв TON на сумму"),
            new CryptoCoinDefinition("XRP", "Ripple", "Ripple (XRP)", "#66D2FF", 1.45,
                "Cross-border settlement key unsealed — brokers pay",
                "Распечатан банковский ключ переводов — брокеры платят"),
            new CryptoCoinDefinition("LINK", "Chainlink", "Chainlink", "#4F8EFF", 18.50,
                "Oracle node operator backup recovered with solid payout:",
                "Восстановлен ключ узла-оракула — уверенная прибыль:"),
            new CryptoCoinDefinition("AVAX", "Avalanche", "Avalanche", "#FF5470", 36.00,
                "Subnet validator key cracked open cleanly for",
                "Ключ валидатора подсети успешно вскрыт на сумму"),
            new CryptoCoinDefinition("LTC", "Litecoin", "Litecoin", "#B0CCF8", 95.00,
                "Digital silver cold hardware wallet cashes out at",
                "Аппаратный кошелёк «цифрового серебра» оценивается в")
        };

        /// <summary>
        /// Chosen for rolls from 0.75 up to 0.91 (about 16%), paying 55–78K as Success.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier5BlueChip =
        {
            new CryptoCoinDefinition("SOL", "Solana", "Solana", "#14F195", 190.00,
                "High-speed DeFi vault unlocked! Syndicate clears it for",
                "Вскрыт жирный DeFi-сейф Solana! Синдикат выкупает за"),
            new CryptoCoinDefinition("BNB", "Binance Coin", "BNB", "#F3BA2F", 640.00,
                "Exchange treasury backup drive decrypted cleanly for",
                "Резервная флешка крупной биржи расшифрована на"),
            new CryptoCoinDefinition("XMR", "Monero", "Monero", "#FF7315", 185.00,
                "Untraceable privacy coin stash — black market brokers love it:",
                "Неотслеживаемый приватный кошелёк — брокеры в восторге:"),
            new CryptoCoinDefinition("ETH", "Ethereum", "Ethereum", "#7CE8FF", 3200.00,
                "Fat Ethereum smart-contract cold key cashed out at",
                "Жирный холодный ключ Ethereum потянул на")
        };

        /// <summary>
        /// Chosen for rolls from 0.91 up to 0.97 (about 6%), paying 90–130K as Jackpot; tickers
        /// such as ETH recur in later tiers with the same price, so only the flavour text and
        /// colour differ.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier6VintageBtc =
        {
            new CryptoCoinDefinition("BTC", "Bitcoin (2013)", "Биткоин (2013)", "#FFB81C", 92000.00,
                "CRYPTO JACKPOT! Dust-covered 2013 wallet holding whole Bitcoins worth",
                "КРИПТО-ДЖЕКПОТ! Старый ключ 2013 года с целыми биткоинами на"),
            new CryptoCoinDefinition("ETH", "ETH Genesis Stake", "ETH Genesis Стейк", "#55FFCC", 3200.00,
                "CRYPTO JACKPOT! Pre-merge Genesis validator key unlocked for",
                "КРИПТО-ДЖЕКПОТ! Раритетный ключ раннего валидатора ETH на"),
            new CryptoCoinDefinition("WBTC", "Wrapped Bitcoin", "Wrapped Bitcoin", "#FFA229", 91500.00,
                "CRYPTO JACKPOT! Institutional custody BTC token key worth",
                "КРИПТО-ДЖЕКПОТ! Институциональный ключ WBTC оценили в")
        };

        /// <summary>
        /// Rarest pool, chosen for rolls of 0.97 and above (about 3%), paying 160–220K as Jackpot.
        /// </summary>
        private static readonly CryptoCoinDefinition[] Tier7SatoshiWhale =
        {
            new CryptoCoinDefinition("BTC", "Satoshi Whale BTC", "Кит-резерв Bitcoin", "#FFE066", 92000.00,
                "MEGA JACKPOT! Ancient multi-sig Bitcoin whale reserve worth",
                "МЕГА-ДЖЕКПОТ! Древний мультисиг-резерв биткоин-кита на"),
            new CryptoCoinDefinition("ETH", "Vitalik Cold Vault", "Холодный сейф ETH", "#66F0FF", 3200.00,
                "MEGA JACKPOT! Massive founder-grade Ethereum vault worth",
                "МЕГА-ДЖЕКПОТ! Огромный сейф ранней эпохи Ethereum на"),
            new CryptoCoinDefinition("SOL", "Diamond Validator SOL", "Алмазный сейф SOL", "#44FFAA", 190.00,
                "MEGA JACKPOT! Genesis Solana validator treasury valued at",
                "МЕГА-ДЖЕКПОТ! Сверхкрупный стейк валидатора Solana на")
        };

        public static CryptoDropRoll RollCryptoDrop()
        {
            // Random.value can return 1.0 inclusive, and that falls through to the final else
            // branch, the rarest tier.
            float r = UnityEngine.Random.value;

            CryptoCoinDefinition[] pool;
            int payoutK;
            HackStatus status;

            // The thresholds are cumulative upper bounds checked in ascending order, so each
            // band's probability is the gap from the previous threshold; reordering the branches
            // would change the odds.
            if (r < 0.14f)
            {
                pool = Tier1MemeDust;
                // The integer overload of Random.Range excludes its maximum, so this yields 1–4;
                // every range below is likewise one short of its second argument.
                payoutK = UnityEngine.Random.Range(1, 5);
                status = HackStatus.CryptoOpened;
            }
            else if (r < 0.25f)
            {
                pool = Tier2RugLow;
                payoutK = UnityEngine.Random.Range(5, 14);
                status = HackStatus.CryptoOpened;
            }
            else if (r < 0.38f)
            {
                pool = Tier3AltsBelow30;
                payoutK = UnityEngine.Random.Range(16, 28);
                status = HackStatus.CryptoOpened;
            }
            else if (r < 0.75f)
            {
                pool = Tier4SolidProfit;
                payoutK = UnityEngine.Random.Range(34, 52);
                status = HackStatus.Success;
            }
            else if (r < 0.91f)
            {
                pool = Tier5BlueChip;
                payoutK = UnityEngine.Random.Range(55, 79);
                status = HackStatus.Success;
            }
            else if (r < 0.97f)
            {
                pool = Tier6VintageBtc;
                payoutK = UnityEngine.Random.Range(90, 131);
                status = HackStatus.Jackpot;
            }
            else
            {
                pool = Tier7SatoshiWhale;
                payoutK = UnityEngine.Random.Range(160, 221);
                status = HackStatus.Jackpot;
            }

            // The exclusive upper bound keeps the index within the pool, and each pool is
            // non-empty, so this cannot go out of range.
            var coin = pool[UnityEngine.Random.Range(0, pool.Length)];

            string coinAmount = FormatCoinAmount(coin, payoutK);
            // Unity rich-text colour tag; only the coin amount is coloured, not the flavour line.
            string coloredCoin = "<color=" + coin.ColorHex + ">" + coinAmount + "</color>";

            // The dollar sign before the brace is literal, so a payout of 100 renders as "$100K!
            // (31 ETH)" for a 3200 price.
            string resultEn = $"{coin.TierFlavorEn} ${payoutK}K! ({coloredCoin})";
            string resultRu = $"{coin.TierFlavorRu} ${payoutK}K! ({coloredCoin})";

            return new CryptoDropRoll(coin, payoutK, coinAmount, status, resultEn, resultRu);
        }

        /// <summary>
        /// Converts a payout in thousands of dollars into a coin count at the coin's reference
        /// price and formats it with precision scaled to magnitude. Large counts are rounded to
        /// coarse steps, and small counts keep one or two decimals.
        /// </summary>
        public static string FormatCoinAmount(CryptoCoinDefinition coin, int payoutK)
        {
            double dollarsTarget = payoutK * 1000.0;
            // Flooring the price at 1e-7 avoids division by zero or a negative count for a zero or
            // negative price.
            double rawCoins = dollarsTarget / Math.Max(1e-7, coin.UnitUsdPrice);
            string numStr;

            // Example: PEPE at 0.000014 with payoutK 2 gives 2000/0.000014 ≈ 142,857,142.86,
            // rounded to the nearest thousand as 142857000 and printed as "142 857 000 PEPE".
            if (rawCoins >= 1000000)
            {
                double q = Math.Round(rawCoins / 1000.0) * 1000.0;
                // Invariant culture fixes the group separator as a comma, which is then swapped
                // for a space, so the output is the same under any system locale.
                numStr = q.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
            }
            else if (rawCoins >= 1000)
            {
                // Example: ADA at 0.72 with payoutK 20 gives ≈27,777.78, rounded to the nearest
                // ten as "27 780 ADA".
                double q = Math.Round(rawCoins / 10.0) * 10.0;
                numStr = q.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
            }
            else if (rawCoins >= 30)
            {
                // Math.Round uses banker's rounding by default, so an exact .5 goes to the even
                // integer; for example, 100000/3200 = 31.25 prints "31".
                numStr = Math.Round(rawCoins).ToString("0", CultureInfo.InvariantCulture);
            }
            else if (rawCoins >= 5)
            {
                // Example: ETH at 3200 with payoutK 90 gives 28.125, printed as "28.1".
                numStr = rawCoins.ToString("0.0", CultureInfo.InvariantCulture);
            }
            else
            {
                // Example: BTC at 92000 with payoutK 90 gives ≈0.978, printed as "0.98".
                numStr = rawCoins.ToString("0.00", CultureInfo.InvariantCulture);
            }

            return numStr + " " + coin.Ticker;
        }
    }
}
