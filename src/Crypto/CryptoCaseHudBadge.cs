/*
 * Paints a round 128×128 badge texture (glowing ring, two crossed chain bands, a padlock with
 * keyhole and red marker dot) once and caches it for later calls. It then copies the cosmetic HUD
 * popup's element prefab into the popup's list with that texture and shows the popup.
 * AddExtractedBadge calls GetOrCreateTexture for each badge, so every badge shares one texture.
 * All shapes are drawn in normalized coordinates u and v in [-1, 1], with the origin at the
 * texture centre and v growing with y.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RepoMarketHub.Crypto;

/// <summary>Adds a generated padlock badge to the CosmeticWorldObjectUI HUD popup.</summary>
public static class CryptoCaseHudBadge
{
    /// <summary>
    /// Null until the first build, then returned by every later call. Texture2D uses Unity's
    /// overloaded null check, so a destroyed texture reads as null and gets rebuilt.
    /// </summary>
    private static Texture2D? _chainsPadlockTexture;

    public static Texture2D GetOrCreateTexture()
    {
        if (_chainsPadlockTexture != null)
        {
            return _chainsPadlockTexture;
        }

        const int size = 128;
        // Clamp wrap keeps bilinear filtering from blending the transparent border with the
        // opposite edge.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
        {
            name = "CryptoCase_ChainsPadlock_HUD",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        var pixels = new Color32[size * size];

        // Round teal/dark HUD badge, white chain circle, golden padlock body, red marker dot.
        var teal = new Color(0.08f, 0.13f, 0.19f, 0.96f);
        var ringBright = new Color(0.16f, 0.88f, 0.96f, 1f);
        var ringDark = new Color(0.06f, 0.34f, 0.44f, 1f);
        var chainWhite = new Color(0.76f, 0.82f, 0.88f, 1f);
        var chainDark = new Color(0.28f, 0.33f, 0.38f, 1f);
        var padlockGold = new Color(0.96f, 0.72f, 0.18f, 1f);
        var padlockDark = new Color(0.56f, 0.36f, 0.06f, 1f);
        var markerRed = new Color(1f, 0.22f, 0.18f, 1f);

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Maps pixel centres into [-1, 1]: x = 0 gives 0.5/128·2−1 ≈ −0.992 and x = 127
                // gives ≈ 0.992. r is the distance from the centre, so r = 1 touches the midpoints
                // of the texture edges.
                var u = (x + 0.5f) / size * 2f - 1f;
                var v = (y + 0.5f) / size * 2f - 1f;
                var r = Mathf.Sqrt(u * u + v * v);

                // Pixels past r = 0.93 are fully transparent, which makes the square texture a
                // disc; the corners, at r ≈ 1.4, always land here.
                if (r > 0.93f)
                {
                    pixels[y * size + x] = new Color32(0, 0, 0, 0);
                    continue;
                }

                // Outer glow ring (cyan outline)
                Color c;
                if (r > 0.80f)
                {
                    // The ring peaks at r = 0.865. r = 0.80 gives 0 (ringDark) and r = 0.865 gives
                    // 1 (ringBright).
                    var ring = 1f - Mathf.Abs(r - 0.865f) / 0.065f;
                    c = Color.Lerp(ringDark, ringBright, Mathf.Clamp01(ring));
                }
                else
                {
                    // The inner fill darkens toward the rim: r = 0 gives shade 1 (plain teal), and
                    // r = 0.8 gives 0.64. Multiplying teal by 0.65 also scales its alpha.
                    var shade = Mathf.Clamp01(1f - r * 0.45f);
                    c = Color.Lerp(teal * 0.65f, teal, shade);
                }

                // White chain circle
                var inChainBand = Mathf.Abs(u - v * 0.92f) < 0.115f && r < 0.80f;
                var inChainBand2 = Mathf.Abs(u + v * 0.92f) < 0.115f && r < 0.80f;
                // The bands follow the diagonals u ≈ 0.92v and u ≈ −0.92v, with a half-width of
                // 0.115. Where they cross near the centre, the first band decides the stripe
                // direction.
                if (inChainBand || inChainBand2)
                {
                    var t = inChainBand ? (u + v) * 6.5f : (u - v) * 6.5f;
                    var stripes = Mathf.Abs(Mathf.Sin(t * Mathf.PI));
                    var bandDist = inChainBand
                        ? Mathf.Abs(u - v * 0.92f) / 0.115f
                        : Mathf.Abs(u + v * 0.92f) / 0.115f;
                    // Sin(t·π) repeats every 2 in t, so stripes repeat every 2/6.5 ≈ 0.31 along
                    // u+v. Pixels in the band core where the wave is high keep the background
                    // colour, which leaves link holes.
                    var inChainLoop = stripes > 0.38f && bandDist < 0.42f;
                    if (!inChainLoop)
                    {
                        // For example, bandDist 0.5 with stripes 1 gives edge = (1.1 − 0.45)·1 =
                        // 0.65, mostly chainWhite.
                        var edge = Mathf.Clamp01(1.1f - bandDist * 0.9f) * (0.45f + 0.55f * stripes);
                        c = Color.Lerp(chainDark, chainWhite, edge);
                    }
                }

                // Padlock shackle (top arc) + hasp
                var px = u;
                // The shackle centre sits 0.14 above the texture centre. The part below v = 0.05
                // is later painted over by the body.
                var py = v - 0.14f;
                if (v >= 0f && v <= 0.56f)
                {
                    // The top arc is a ring of radius 0.25 and half-thickness 0.075 around (0,
                    // 0.14). The side test adds straight legs at |u| ≈ 0.25 below that centre.
                    var inTopArc = py >= 0f && Mathf.Abs(Mathf.Sqrt(px * px + py * py) - 0.25f) < 0.075f;
                    var inSideArc = py < 0f && Mathf.Abs(Mathf.Abs(px) - 0.25f) < 0.075f && v >= -0.02f;
                    if (inTopArc || inSideArc)
                    {
                        var arcDist = py >= 0f
                            ? Mathf.Abs(Mathf.Sqrt(px * px + py * py) - 0.25f) / 0.075f
                            : Mathf.Abs(Mathf.Abs(px) - 0.25f) / 0.075f;
                        // The stroke goes from chainWhite at its centreline to 75% of the way
                        // toward chainDark at its edge.
                        c = Color.Lerp(chainWhite, chainDark, arcDist * 0.75f);
                    }
                }

                // Padlock body
                var padW = 0.38f;
                var padTop = 0.05f;
                var padBot = -0.54f;
                // The body is drawn after the chain and shackle, so it covers them inside u in
                // [−0.38, 0.38] and v in [−0.54, 0.05].
                if (Mathf.Abs(u) <= padW && v >= padBot && v <= padTop)
                {
                    var edgeMask = Mathf.Clamp01((0.38f - Mathf.Abs(u)) / 0.08f);
                    // Both masks ramp over 0.08 from each border, so the body fades to padlockDark
                    // near its edges; for example, u = 0.34 gives edgeMask 0.5.
                    var bottomMask = Mathf.Clamp01(Mathf.Min((0.05f - v), v + 0.54f) / 0.08f);
                    var bodyMask = Mathf.Min(edgeMask, bottomMask);
                    // Shade is 0 at the bottom edge and 1 at the top, since 0.59 is the body
                    // height, so the gold brightens upward.
                    var shade = Mathf.Clamp01((v + 0.54f) / 0.59f);
                    c = Color.Lerp(padlockDark, padlockGold, bodyMask * (0.45f + 0.55f * shade));

                    // Keyhole (round top + narrow slot) and red marker dot
                    var hasCircle = Mathf.Sqrt(u * u + (v + 0.20f) * (v + 0.20f)) < 0.075f;
                    var hasSlot = Mathf.Abs(u) < 0.042f && v >= -0.40f && v <= -0.20f;
                    var hasMarker = Mathf.Sqrt((u - 0.22f) * (u - 0.22f) + (v + 0.07f) * (v + 0.07f)) < 0.055f;
                    // The marker is tested before the keyhole, so it wins any overlap. The marker
                    // sits at (0.22, −0.07) and the keyhole circle at (0, −0.20), with the slot
                    // reaching down to −0.40.
                    if (hasMarker)
                    {
                        c = markerRed;
                    }
                    else if (hasCircle || hasSlot)
                    {
                        c = new Color(0.10f, 0.11f, 0.14f, 1f);
                    }
                }

                // Alpha fade at circle edge
                var alpha = r > 0.89f ? Mathf.Clamp01((0.93f - r) / 0.04f) : 1f;
                // Alpha falls linearly from 1 at r = 0.89 to 0 at r = 0.93 (r = 0.91 gives 0.5),
                // which smooths the disc edge whatever colour was chosen.
                c.a *= alpha;

                pixels[y * size + x] = (Color32)c;
            }
        }

        tex.SetPixels32(pixels);
        // The CPU-side pixel copy is released after upload, so the texture cannot be read back
        // afterwards.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        // The static field holds this texture for the whole session, so it is kept across scene
        // loads.
        UnityEngine.Object.DontDestroyOnLoad(tex);
        _chainsPadlockTexture = tex;
        return tex;
    }

    /// <summary>
    /// Clone the game's HUD popup row and show the padlock badge + sound.
    /// </summary>
    public static void AddExtractedBadge()
    {
        var cosmeticUi = CosmeticWorldObjectUI.instance;
        // Without the popup singleton or its element prefab, no badge is added and no sound plays.
        if (cosmeticUi == null || cosmeticUi.elementPrefab == null)
        {
            return;
        }

        var go = UnityEngine.Object.Instantiate(cosmeticUi.elementPrefab, cosmeticUi.transform);
        var element = go.GetComponent<CosmeticWorldObjectUIElement>();
        if (element == null)
        {
            // A clone without the element component is destroyed, so no stray row is left under
            // the popup.
            UnityEngine.Object.Destroy(go);
            return;
        }

        // The index passed is the element count before this row joins the list.
        element.Setup(SemiFunc.Rarity.Legendary, cosmeticUi.elements.Count);
        var rawImage = go.GetComponent<RawImage>();
        if (rawImage != null)
        {
            // Every badge uses the same cached texture. A white colour leaves it untinted.
            rawImage.texture = GetOrCreateTexture();
            rawImage.color = Color.white;
        }

        cosmeticUi.elements.Add(element);
        if (cosmeticUi.soundAdded != null)
        {
            cosmeticUi.soundAdded.Play(cosmeticUi.transform.position, 1f, 1f, 1f, 1f);
        }

        // Show runs whether or not the added-sound is set.
        cosmeticUi.Show();
    }
}
