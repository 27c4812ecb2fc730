/*
 * Two plain holders of UI references with no behaviour of their own: one for an item card's icon,
 * title, owned and price texts, buy button and bound item, and one for a remote player's pointer
 * dot and name tag, its bound actor number, display position and last measured font and name.
 */
using BepInEx;
using BepInEx.Configuration;
using Photon.Realtime;
using Photon.Pun;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using TMPro;
using UnityEngine.SceneManagement;

namespace RepoMarketHub.UI;

internal sealed class BlackMarketCardRefs
{
    public RectTransform Root;
    public Image IconImage;
    public TextMeshProUGUI TitleText;
    public TextMeshProUGUI OwnedText;
    public TextMeshProUGUI PriceText;
    public HubScreenButton BuyButton;
    public TextMeshProUGUI BuyLabel;
    public Item BoundItem;

}



internal sealed class RemotePointerRefs
{
    public RectTransform Root;
    public Image DotImage;
    public RectTransform NameTagRoot;
    public TextMeshProUGUI NameText;
    public int BoundActorNumber;
    public float DisplayX;
    public float DisplayY;
    public bool HasDisplayPos;
    public TMP_FontAsset LastMeasuredFont;
    public string LastMeasuredName = string.Empty;
}
