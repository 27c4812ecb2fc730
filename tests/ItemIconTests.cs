using System.IO;
using System.Linq;
using Photon.Pun;
using RepoMarketHub.Data;
using RepoMarketHub.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoMarketHub.Tests;

/// <summary>
/// Card icons are sprites, which the start program's `screen` does not print, so this runs in the shared in-process
/// game (see CoopSyncTests) and reads the terminal's card images.
/// </summary>
[Collection("InProcess")]
public class ItemIconTests
{
    private static Sprite Marker(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.SetPixels32(Enumerable.Repeat(new Color32(200, 40, 40, 255), size * size).ToArray());
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Visible cards of a terminal list ("WhCard_" or "BmCard_"): title and icon size.</summary>
    private static (string Title, int Size)[] Cards(string prefix) =>
        Object.FindFirstObjectByType<HubTerminalController>().GetComponentsInChildren<RectTransform>(false)
            .Where(t => t.name.StartsWith(prefix) && t.gameObject.activeInHierarchy)
            .Select(card => (card.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Title").text,
                card.GetComponentsInChildren<Image>().First(i => i.name == "IconImage").sprite.texture.width))
            .ToArray();

    [Fact]
    public void Cards_ShowIconsFromTheDiskCacheAndTheGamesIconCache_ElseTheFallback()
    {
        PhotonNetwork.OfflineMode = true;
        HostGame.NewRun();
        InProcessGame.WaitLevel();

        // Icons stored in the disk cache (as a render of an earlier session would have) for every valuable but the first.
        var keys = HostGame.Valuables.Select(v => ValuableCatalog.Classify(v)).ToList();
        var missing = keys[0];
        string cacheDir = Path.Combine(Application.persistentDataPath, "RepoMarketHub_Icons_v2");
        Directory.CreateDirectory(cacheDir);
        foreach (var key in keys.Where(k => k.PrefabKey != missing.PrefabKey).Select(k => k.PrefabKey).Distinct())
            File.WriteAllBytes(Path.Combine(cacheDir, Hash128.Compute(key) + ".png"), Marker(24).texture.EncodeToPNG());

        // The game's own icon cache holds a picture of every shop item.
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            ItemAttributes.iconCache[item.prefab.PrefabName] = Marker(40);

        InProcessGame.Extract();
        HostGame.FinishLevelTo(true);
        InProcessGame.WaitLevel();

        var warehouse = Cards("WhCard_");
        Assert.Contains(warehouse, c => c.Title == missing.DisplayNameEn && c.Size == 32);
        Assert.Contains(warehouse, c => c.Size == 24);
        // A level's sealed crypto case has no cached icon either.
        Assert.All(warehouse, c => Assert.Equal(c.Title == missing.DisplayNameEn || c.Title == "Sealed Crypto Case" ? 32 : 24, c.Size));

        InProcessGame.Press(2, 30); // Black Market tab
        InProcessGame.Press(8, 30); // paid unlock (free in the in-process config)
        InProcessGame.Steps(60);
        var blackMarket = Cards("BmCard_");
        Assert.NotEmpty(blackMarket);
        Assert.All(blackMarket, c => Assert.Equal(40, c.Size));
    }
}
