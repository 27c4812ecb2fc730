using System.Linq;
using RepoMarketHub.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace RepoMarketHub.Tests;

/// <summary>
/// The terminal's fonts, which the start program does not print, so this runs in the shared in-process game (see
/// CoopSyncTests): the game's HUD font has no Cyrillic, so Russian needs a Cyrillic-capable font behind it.
/// </summary>
[Collection("InProcess")]
public class TerminalFontTests
{
    [Fact]
    public void TerminalFont_IsTheGamesHudFont_AndRussianTextHasItsCharacters()
    {
        InProcessGame.BackToSinglePlayer();
        HostGame.SetLanguage("en");
        HostGame.NewRun();
        InProcessGame.WaitLevel();
        HostGame.FinishLevelTo(true);
        InProcessGame.WaitLevel();
        var terminal = Object.FindFirstObjectByType<HubTerminalController>();
        TMP_Text Title() => terminal.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "HeaderTitle");

        try
        {
            TMP_FontAsset native = Title().font;
            Assert.Equal("Teko", native.name);
            Assert.False(native.HasCharacters("СКЛАД", out _));

            HostGame.SetLanguage("ru");
            InProcessGame.Steps(5);

            var cyrillic = terminal.GetComponentsInChildren<TMP_Text>(false)
                .Where(t => t.gameObject.activeInHierarchy && t.text.Any(c => c >= 'Ѐ' && c <= 'ӿ'))
                .ToList();
            Assert.Contains(Title(), cyrillic);
            foreach (var text in cyrillic)
            {
                string letters = new string(text.text.Where(c => c >= 'Ѐ' && c <= 'ӿ').Distinct().ToArray());
                Assert.True(text.font.HasCharacters(letters, out var missing, true, true),
                    $"{text.name} \"{text.text}\" lacks {string.Concat(missing)}");
            }
            Assert.True(Title().font != native || Title().font.fallbackFontAssetTable.Count > 0);
        }
        finally
        {
            HostGame.SetLanguage("en");
            InProcessGame.Steps(5);
        }
    }
}
