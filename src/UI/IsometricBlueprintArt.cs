/*
 * Paints an isometric base diagram into an RGBA pixel buffer and wraps it in a Unity sprite, one
 * per pair of extraction tier and monster tier. GetOrCreateSprite clamps both tiers, returns a
 * cached sprite if one exists, and otherwise runs RenderBlueprint and uploads the buffer to a new
 * texture. RenderBlueprint maps grid coordinates (u, v, height z) to pixels through Iso and draws
 * back to front, so later shapes cover earlier ones. Every shape ends up in BlendPixel, which
 * alpha-composites one pixel and flips rows from top-down drawing space into texture row order.
 */
using System;
using UnityEngine;

namespace RepoMarketHub.UI;

public static class IsometricBlueprintArt
{
    /// <summary>
    /// Size of every generated texture and sprite in pixels. The drawing helpers clip to these
    /// bounds, so shapes that extend past them are cut off.
    /// </summary>
    public const int TexWidth = 648;
    public const int TexHeight = 274;

    /// <summary>
    /// Screen x of grid origin u = v = 0, and the screen y (counted from the top) of that origin at
    /// ground level.
    /// </summary>
    private const float CenterX = 332f;
    private const float OriginY = 44f;
    /// <summary>
    /// Pixel offsets for one grid unit. Moving +1 in u shifts 28 px right and 14 px down; moving +1
    /// in v shifts 28 px left and 14 px down.
    /// </summary>
    private const float TileW = 28f;
    private const float TileH = 14f;

    /// <summary>
    /// Sprite cache indexed [extraction tier, monster tier], each 0..2. Slots stay null until first
    /// requested and are never cleared.
    /// </summary>
    private static readonly Sprite?[,] CachedSprites = new Sprite?[3, 3];

    public static Sprite GetOrCreateSprite(int extractionTier, int monsterTier)
    {
        // Out-of-range tiers fold onto the nearest of 0..2. For example, (5, -1) uses and caches
        // the same sprite as (2, 0).
        var e = Math.Clamp(extractionTier, 0, 2);
        var m = Math.Clamp(monsterTier, 0, 2);

        var cached = CachedSprites[e, m];
        if (cached != null)
        {
            return cached;
        }

        // A new Color32 array is all zeros, so the picture starts fully transparent and the
        // background shows through wherever nothing is drawn.
        var buffer = new Color32[TexWidth * TexHeight];
        RenderBlueprint(buffer, e, m);

        var texture = new Texture2D(TexWidth, TexHeight, TextureFormat.RGBA32, mipChain: false);
        // HideAndDontSave keeps the texture out of the hierarchy and out of saved assets, and
        // stops it being unloaded with a scene; the cache keeps it alive.
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // The buffer is stored bottom row first, which is why BlendPixel flips y. Apply then
        // uploads the pixels to the GPU.
        texture.SetPixels32(buffer);
        texture.Apply();

        // The pivot sits at the middle of the full texture rectangle.
        var sprite = Sprite.Create(texture, new Rect(0, 0, TexWidth, TexHeight), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        CachedSprites[e, m] = sprite;
        return sprite;
    }

    // ------------------------------------------------------------------
    // Isometric projection
    // ------------------------------------------------------------------

    private static Vector2 Iso(float u, float v, float z = 0f)
    {
        // Projects grid coordinates to top-down pixel coordinates; a larger z moves the point up
        // the image. Worked example: Iso(5.5, 0) = (332 + 154, 44 + 77) = (486, 121), Iso(0, 5.5)
        // = (178, 121), Iso(5.5, 5.5) = (332, 198), and Iso(0, 0, 42) = (332, 2), the top of the
        // base's corner wall.
        return new Vector2(
            CenterX + (u - v) * TileW,
            OriginY + (u + v) * TileH - z);
    }

    /// <summary>
    /// Draw order sets the layering, because each call blends over what is already in the buffer.
    /// The order is glow, wings, base floor, walls, doorways, roof edges, pad, beacons, then
    /// monsters. Moving a call later makes it cover more.
    /// </summary>
    private static void RenderBlueprint(Color32[] buf, int extTier, int monTier)
    {
        // Map glow behind the layout
        FillRadialGlow(buf, CenterX, 134f, 250f, 128f, new Color(0.06f, 0.22f, 0.34f, 0.32f));

        // Extension wings on either side of the base.
        DrawSideWing(buf, -2.4f, 0f, 1f, 3.6f, extTier >= 1, rightSide: false);
        // The wings span u -2.4..0 and 5.5..7.9 with v 1..3.6, so each one touches a base edge.
        // Extraction tier 1 activates the left wing only; tier 2 activates both.
        DrawSideWing(buf, 5.5f, 7.9f, 1f, 3.6f, extTier >= 2, rightSide: true);

        // ------------------------------------------------------------------
        // BASE (5.5 x 5.5 footprint, wall height 42)
        // ------------------------------------------------------------------
        Vector2 f00 = Iso(0f, 0f, 0f);
        Vector2 f10 = Iso(5.5f, 0f, 0f);
        Vector2 f11 = Iso(5.5f, 5.5f, 0f);
        Vector2 f01 = Iso(0f, 5.5f, 0f);

        // The floor is filled before its grid lines and outline so those lines stay visible on top
        // of it.
        FillQuad(buf, f00, f10, f11, f01, new Color(0.05f, 0.13f, 0.2f, 0.96f));

        Color floorLine = new Color(0.16f, 0.56f, 0.74f, 0.28f);
        // Draws grid lines at k = 1, 2, 3, 4 and 5 in each direction; no line is drawn on the 0 or
        // 5.5 borders because the outline covers those.
        for (float k = 1f; k < 5.5f; k += 1f)
        {
            DrawLine(buf, Iso(k, 0f, 0f), Iso(k, 5.5f, 0f), floorLine, 1.1f);
            DrawLine(buf, Iso(0f, k, 0f), Iso(5.5f, k, 0f), floorLine, 1.1f);
        }

        Color outline = new Color(0.24f, 0.78f, 0.96f, 0.85f);
        DrawLine(buf, f00, f10, outline, 1.7f);
        DrawLine(buf, f10, f11, outline, 1.7f);
        DrawLine(buf, f11, f01, outline, 1.7f);
        DrawLine(buf, f01, f00, outline, 1.7f);

        // Side walls along u=0 and v=0
        Vector2 t00 = Iso(0f, 0f, 42f);
        Vector2 t10 = Iso(5.5f, 0f, 42f);
        Vector2 t01 = Iso(0f, 5.5f, 42f);

        // Only the two walls along u = 0 and v = 0 are filled. They have the smallest u + v, so
        // they sit highest in the image and do not hide the floor in front of them.
        FillQuad(buf, t01, t00, f00, f01, new Color(0.09f, 0.2f, 0.3f, 0.98f));
        FillQuad(buf, t00, t10, f10, f00, new Color(0.06f, 0.15f, 0.24f, 0.98f));

        Color panel = new Color(0.18f, 0.52f, 0.7f, 0.25f);
        // Adds panel seams at k = 1.375, 2.75 and 4.125. The fourth step reaches exactly 5.5,
        // which is representable in float, so the loop stops without drawing a seam on the corner
        // edge.
        for (float k = 1.375f; k < 5.5f; k += 1.375f)
        {
            DrawLine(buf, Iso(0f, k, 2f), Iso(0f, k, 40f), panel, 1f);
            DrawLine(buf, Iso(k, 0f, 2f), Iso(k, 0f, 40f), new Color(0.18f, 0.52f, 0.7f, 0.22f), 1f);
        }

        // Doorways into wings (lit if that extension is active)
        DrawIsoDoorway(buf, u: 0f, vStart: 1.7f, vEnd: 2.9f, alongV: true, lit: extTier >= 1);
        // The second doorway sits on the u = 5.5 floor edge, where no wall quad is filled, so it
        // shows only its own opening.
        DrawIsoDoorway(buf, u: 5.5f, vStart: 1.7f, vEnd: 2.9f, alongV: true, lit: extTier >= 2);

        // Top edges
        Color roofLine = new Color(0.32f, 0.86f, 1f, 0.92f);
        DrawLine(buf, t01, t00, roofLine, 1.8f);
        DrawLine(buf, t00, t10, roofLine, 1.8f);
        DrawLine(buf, t01, f01, roofLine, 1.6f);
        DrawLine(buf, t10, f10, roofLine, 1.6f);
        DrawLine(buf, t00, f00, new Color(0.24f, 0.7f, 0.88f, 0.65f), 1.3f);

        // Vent strip and central extraction pad
        Vector2 solarVentA = Iso(2f, 5.5f, 0f);
        Vector2 solarVentB = Iso(3.5f, 5.5f, 0f);
        DrawLine(buf, solarVentA, solarVentB, new Color(0.36f, 0.92f, 0.6f, 0.95f), 3f);
        // The pad centre (4.15, 1.55) lies inside the 0..5.5 base footprint.
        DrawExtractionPad(buf, cu: 4.15f, cv: 1.55f, extTier, isPrimary: true);

        // Mini extraction beacons in each active extension
        if (extTier >= 1) DrawMiniExtractionBeacon(buf, -1.3f, 2.3f);
        if (extTier >= 2) DrawMiniExtractionBeacon(buf, 6.7f, 2.3f);

        // Monsters on the isometric grid
        DrawIsometricMonster(buf, cu: 1.55f, cv: 3.85f, scale: 1.0f, monTier, isSecondary: false);
        // The second, smaller monster appears from monster tier 1 upward. The first monster is
        // always drawn.
        if (monTier >= 1) DrawIsometricMonster(buf, cu: 2.65f, cv: 2.35f, scale: 0.72f, monTier, isSecondary: true);
    }

    /// <summary>
    /// Draws one wing footprint from ground corners a..d. Inactive wings show a faint dashed
    /// outline. Active wings get a filled floor, a centre cross, and two 26 px walls whose sides
    /// depend on rightSide.
    /// </summary>
    private static void DrawSideWing(
        Color32[] buf,
        float u0,
        float u1,
        float v0,
        float v1,
        bool active,
        bool rightSide)
    {
        Vector2 a = Iso(u0, v0, 0f);
        Vector2 b = Iso(u1, v0, 0f);
        Vector2 c = Iso(u1, v1, 0f);
        Vector2 d = Iso(u0, v1, 0f);

        // The inactive branch returns early, so it never gets walls or the solid cap outline.
        if (!active)
        {
            Color dock = new Color(0.06f, 0.14f, 0.22f, 0.26f);
            Color dash = new Color(0.22f, 0.66f, 0.86f, 0.24f);
            FillQuad(buf, a, b, c, d, dock);
            DrawDashedLine(buf, a, b, dash, 1.1f);
            DrawDashedLine(buf, b, c, dash, 1.1f);
            DrawDashedLine(buf, c, d, dash, 1.1f);
            DrawDashedLine(buf, d, a, dash, 1.1f);
            return;
        }

        FillQuad(buf, a, b, c, d, new Color(0.06f, 0.2f, 0.28f, 0.88f));
        Color plate = new Color(0.26f, 0.8f, 0.94f, 0.3f);
        DrawLine(buf, Iso((u0 + u1) * 0.5f, v0, 0f), Iso((u0 + u1) * 0.5f, v1, 0f), plate, 1f);
        DrawLine(buf, Iso(u0, (v0 + v1) * 0.5f, 0f), Iso(u1, (v0 + v1) * 0.5f, 0f), plate, 1f);

        const float wallZ = 26f;
        Vector2 t00 = Iso(u0, v0, wallZ);
        Vector2 t10 = Iso(u1, v0, wallZ);
        Vector2 t11 = Iso(u1, v1, wallZ);
        Vector2 t01 = Iso(u0, v1, wallZ);

        // The left wing raises walls on its u0 and v0 edges. The right wing raises walls on its v0
        // and u1 edges, the outer side away from the base.
        if (!rightSide)
        {
            FillQuad(buf, t01, t00, a, d, new Color(0.09f, 0.25f, 0.34f, 0.92f));
            FillQuad(buf, t00, t10, b, a, new Color(0.07f, 0.18f, 0.28f, 0.92f));
            DrawLine(buf, t01, t00, new Color(0.32f, 0.92f, 0.86f, 0.9f), 1.4f);
            DrawLine(buf, t00, t10, new Color(0.32f, 0.92f, 0.86f, 0.9f), 1.4f);
        }
        else
        {
            FillQuad(buf, t00, t10, b, a, new Color(0.08f, 0.22f, 0.3f, 0.92f));
            FillQuad(buf, t10, t11, c, b, new Color(0.06f, 0.16f, 0.24f, 0.92f));
            DrawLine(buf, t00, t10, new Color(0.32f, 0.92f, 0.86f, 0.9f), 1.4f);
            DrawLine(buf, t10, t11, new Color(0.32f, 0.92f, 0.86f, 0.9f), 1.4f);
        }

        Color cap = new Color(0.32f, 0.92f, 0.78f, 0.85f);
        DrawLine(buf, a, b, cap, 1.4f);
        DrawLine(buf, b, c, cap, 1.4f);
        DrawLine(buf, c, d, cap, 1.4f);
        DrawLine(buf, d, a, cap, 1.4f);
    }

    /// <summary>
    /// Draws an opening 22 px high between vStart and vEnd on one grid line. With alongV false the
    /// arguments swap roles, so u becomes the v coordinate and the range runs along u.
    /// </summary>
    private static void DrawIsoDoorway(
        Color32[] buf,
        float u,
        float vStart,
        float vEnd,
        bool alongV,
        bool lit)
    {
        Vector2 p0 = alongV ? Iso(u, vStart, 0f) : Iso(vStart, u, 0f);
        Vector2 p1 = alongV ? Iso(u, vEnd, 0f) : Iso(vEnd, u, 0f);
        Vector2 p0Top = alongV ? Iso(u, vStart, 22f) : Iso(vStart, u, 22f);
        Vector2 p1Top = alongV ? Iso(u, vEnd, 22f) : Iso(vEnd, u, 22f);

        Color fill = lit ? new Color(0.14f, 0.45f, 0.56f, 0.75f) : new Color(0.03f, 0.06f, 0.1f, 0.92f);
        Color edge = lit ? new Color(0.38f, 0.96f, 0.78f, 0.95f) : new Color(0.22f, 0.58f, 0.74f, 0.55f);

        // Fills the opening, then outlines its two sides and lintel. The ground edge gets no
        // outline.
        FillQuad(buf, p0Top, p1Top, p1, p0, fill);
        DrawLine(buf, p0, p0Top, edge, 1.3f);
        DrawLine(buf, p0Top, p1Top, edge, 1.3f);
        DrawLine(buf, p1Top, p1, edge, 1.3f);
    }

    /// <summary>
    /// Draws a raised pad 9 px high and 1.76 units wide. isPrimary adds the beam, rings and poles,
    /// and extTier controls how many pips are drawn.
    /// </summary>
    private static void DrawExtractionPad(Color32[] buf, float cu, float cv, int extTier, bool isPrimary)
    {
        float padHalfW = 0.88f;
        float baseZ = 9f;

        Vector2 p00 = Iso(cu - padHalfW, cv - padHalfW, 0f);
        Vector2 p10 = Iso(cu + padHalfW, cv - padHalfW, 0f);
        Vector2 p11 = Iso(cu + padHalfW, cv + padHalfW, 0f);
        Vector2 p01 = Iso(cu - padHalfW, cv + padHalfW, 0f);

        Vector2 t00 = Iso(cu - padHalfW, cv - padHalfW, baseZ);
        Vector2 t10 = Iso(cu + padHalfW, cv - padHalfW, baseZ);
        Vector2 t11 = Iso(cu + padHalfW, cv + padHalfW, baseZ);
        Vector2 t01 = Iso(cu - padHalfW, cv + padHalfW, baseZ);
        Vector2 topC = Iso(cu, cv, baseZ);

        // The glow is centred 8 px below the pad top and drawn first, so the pad body covers its
        // middle.
        FillRadialGlow(buf, topC.x, topC.y + 8f, 64f, 36f, new Color(0.15f, 0.92f, 0.55f, 0.36f));

        // Only the +v and +u sides are filled. These face down the screen toward the viewer. The
        // top face is filled afterwards so it overlaps their upper edges.
        FillQuad(buf, t01, t11, p11, p01, new Color(0.14f, 0.28f, 0.24f, 0.98f));
        FillQuad(buf, t11, t10, p10, p11, new Color(0.1f, 0.22f, 0.2f, 0.98f));
        FillQuad(buf, t00, t10, t11, t01, new Color(0.08f, 0.34f, 0.26f, 0.98f));

        float inner = 0.54f;
        FillQuad(
            buf,
            Iso(cu - inner, cv - inner, baseZ),
            Iso(cu + inner, cv - inner, baseZ),
            Iso(cu + inner, cv + inner, baseZ),
            Iso(cu - inner, cv + inner, baseZ),
            new Color(0.24f, 0.94f, 0.62f, 0.92f));

        Color padLine = new Color(0.42f, 1f, 0.72f, 1f);
        DrawLine(buf, t00, t10, padLine, 1.6f);
        DrawLine(buf, t10, t11, padLine, 1.6f);
        DrawLine(buf, t11, t01, padLine, 1.6f);
        DrawLine(buf, t01, t00, padLine, 1.6f);

        // Yellow trim runs along the two lower front ground edges of the pad.
        DrawLine(buf, p01, p11, new Color(0.98f, 0.78f, 0.2f, 0.9f), 1.8f);
        DrawLine(buf, p11, p10, new Color(0.98f, 0.78f, 0.2f, 0.9f), 1.8f);

        // Extraction beam column
        if (isPrimary)
        {
            // Worked example: topC = Iso(4.15, 1.55, 9) = (404.8, 114.8), so the beam top sits at
            // y = 114.8 - 76 = 38.8.
            const float pillarH = 76f;
            Vector2 pillarUp = Iso(cu, cv, baseZ + pillarH);
            Vector2 pillarBase = topC;

            // The beam is a trapezoid in screen space rather than an isometric box: 20 px wide at
            // the top and 24 px at the base. A narrower, brighter core is drawn over it.
            FillQuad(buf,
                new Vector2(pillarUp.x - 10f, pillarUp.y),
                new Vector2(pillarUp.x + 10f, pillarUp.y),
                new Vector2(pillarBase.x + 12f, pillarBase.y),
                new Vector2(pillarBase.x - 12f, pillarBase.y),
                new Color(0.24f, 0.96f, 0.65f, 0.24f));
            FillQuad(buf,
                new Vector2(pillarUp.x - 4f, pillarUp.y),
                new Vector2(pillarUp.x + 4f, pillarUp.y),
                new Vector2(pillarBase.x + 4f, pillarBase.y),
                new Vector2(pillarBase.x - 4f, pillarBase.y),
                new Color(0.55f, 1f, 0.84f, 0.55f));

            // Rings sit at z = 29, 49 and 69. They shrink from 15.5×7.4 to 13×6.3 to 10.5×5.2 px,
            // and their alpha drops from 0.61 to 0.47 to 0.33 going up.
            for (int i = 1; i <= 3; i++)
            {
                float z = baseZ + i * 20f;
                Vector2 ring = Iso(cu, cv, z);
                DrawIsoEllipse(buf, ring.x, ring.y, 18f - i * 2.5f, 8.5f - i * 1.1f,
                    new Color(0.42f, 1f, 0.76f, 0.75f - i * 0.14f), 1.3f);
            }

            // Posts 16 px tall stand on three of the pad's four inner corners.
            const float pole = 0.76f;
            DrawLine(buf, Iso(cu - pole, cv + pole, baseZ), Iso(cu - pole, cv + pole, baseZ + 16f), padLine, 2f);
            DrawLine(buf, Iso(cu + pole, cv - pole, baseZ), Iso(cu + pole, cv - pole, baseZ + 16f), padLine, 2f);
            DrawLine(buf, Iso(cu + pole, cv + pole, baseZ), Iso(cu + pole, cv + pole, baseZ + 16f), padLine, 2f);
        }

        // Tier pips above the column
        for (int i = 0; i < extTier; i++)
        {
            // Pips sit 84 px above the pad top, at y = 30.8 in the example above, which is 8 px
            // above the beam top. Tier 1 places one pip at x - 8; tier 2 adds a second at x + 8.
            // Tier 0 draws none.
            float pipX = topC.x - 8f + i * 16f;
            FillCircle(buf, pipX, topC.y - 84f, 4.2f, new Color(0.4f, 1f, 0.72f, 1f));
        }
    }

    /// <summary>
    /// A small beacon pad raised 4 px with a vertical 36 px light line. The call sites place it at
    /// (-1.3, 2.3) and (6.7, 2.3), inside the left and right wings.
    /// </summary>
    private static void DrawMiniExtractionBeacon(Color32[] buf, float cu, float cv)
    {
        Vector2 pad = Iso(cu, cv, 4f);
        FillRadialGlow(buf, pad.x, pad.y, 26f, TileH, new Color(0.24f, 0.96f, 0.65f, 0.4f));
        FillQuad(buf,
            Iso(cu - 0.48f, cv - 0.48f, 4f),
            Iso(cu + 0.48f, cv - 0.48f, 4f),
            Iso(cu + 0.48f, cv + 0.48f, 4f),
            Iso(cu - 0.48f, cv + 0.48f, 4f),
            new Color(0.32f, 0.96f, 0.68f, 0.95f));
        // The light line is vertical in screen space and starts at the pad centre.
        DrawLine(buf, pad, new Vector2(pad.x, pad.y - 36f), new Color(0.45f, 1f, 0.76f, 0.85f), 2.5f);
    }

    /// <summary>
    /// Draws a figure standing on grid point (cu, cv). Its body parts are offsets in screen pixels
    /// from the projected foot point, multiplied by scale, so the figure itself is not isometric.
    /// </summary>
    private static void DrawIsometricMonster(
        Color32[] buf,
        float cu,
        float cv,
        float scale,
        int monTier,
        bool isSecondary)
    {
        Vector2 p = Iso(cu, cv, 0f);
        // Monster tier 2 switches the ring from orange to red. Secondary monsters use a lower ring
        // alpha.
        Color ringColor = monTier >= 2
            ? new Color(1f, 0.24f, 0.16f, isSecondary ? 0.55f : 0.85f)
            : new Color(1f, 0.48f, 0.2f, isSecondary ? 0.45f : 0.78f);

        FillRadialGlow(buf, p.x, p.y, 34f * scale, 18f * scale, new Color(ringColor.r, ringColor.g, ringColor.b, 0.28f));
        DrawIsoEllipse(buf, p.x, p.y, 24f * scale, 12f * scale, ringColor, 1.5f);

        // The extra outer ring is drawn only for the primary monster at monster tier 2.
        if (monTier >= 2 && !isSecondary)
        {
            DrawIsoEllipse(buf, p.x, p.y, 31f * scale, 15.5f * scale, new Color(1f, 0.22f, 0.15f, 0.55f), 1.2f);
        }

        // The dark ground shadow is drawn after the glow and rings, so it darkens their centre
        // under the figure.
        FillEllipse(buf, p.x, p.y, 13f * scale, 6.5f * scale, new Color(0.01f, 0.02f, 0.04f, 0.85f));

        Color body = isSecondary
            ? new Color(0.18f, 0.09f, 0.1f, 0.88f)
            : new Color(0.14f, 0.07f, 0.08f, 0.98f);
        Color glowEdge = monTier >= 2
            ? new Color(1f, 0.28f, 0.2f, 0.95f)
            : new Color(1f, 0.52f, 0.26f, 0.92f);

        float s = scale;
        float x = p.x;
        float y = p.y;

        // Painted bottom-up: legs, torso (centre 31·s above the feet, radii 14·s by 15·s), arms
        // with glowing tips, head at 49·s, horns, then eyes. Each part overlaps the one before it.
        DrawLine(buf, new Vector2(x - 6f * s, y), new Vector2(x - 4f * s, y - 22f * s), body, 5.5f * s);
        DrawLine(buf, new Vector2(x + 6f * s, y + 1f * s), new Vector2(x + 5f * s, y - 22f * s), body, 5.5f * s);

        FillEllipse(buf, x, y - 31f * s, TileH * s, 15f * s, body);

        DrawLine(buf, new Vector2(x - 11f * s, y - 36f * s), new Vector2(x - 21f * s, y - 19f * s), body, 4.5f * s);
        DrawLine(buf, new Vector2(x - 21f * s, y - 19f * s), new Vector2(x - 24f * s, y - 11f * s), glowEdge, 2f * s);
        DrawLine(buf, new Vector2(x + 11f * s, y - 35f * s), new Vector2(x + 21f * s, y - 17f * s), body, 4.5f * s);
        DrawLine(buf, new Vector2(x + 21f * s, y - 17f * s), new Vector2(x + 24f * s, y - 9f * s), glowEdge, 2f * s);

        FillEllipse(buf, x + 1f * s, y - 49f * s, 10.5f * s, 11.5f * s, body);
        DrawLine(buf, new Vector2(x - 6f * s, y - 55f * s), new Vector2(x - 10f * s, y - 66f * s), glowEdge, 2.5f * s);
        DrawLine(buf, new Vector2(x + 7f * s, y - 55f * s), new Vector2(x + 11f * s, y - 66f * s), glowEdge, 2.5f * s);

        DrawIsoEllipse(buf, x, y - 31f * s, TileH * s, 15f * s, new Color(glowEdge.r, glowEdge.g, glowEdge.b, 0.55f), 1.3f);

        Color eye = new Color(1f, 0.25f, 0.16f, 0.45f);
        Color eyeCore = new Color(1f, 0.85f, 0.45f, 1f);
        // Each eye is a soft circle of radius 4.2·s, with a bright core of half that radius drawn
        // over it.
        FillCircle(buf, x - 3.5f * s, y - 49f * s, 4.2f * s, eye);
        FillCircle(buf, x + 5.5f * s, y - 48.5f * s, 4.2f * s, eye);
        FillCircle(buf, x - 3.5f * s, y - 49f * s, 2.1f * s, eyeCore);
        FillCircle(buf, x + 5.5f * s, y - 48.5f * s, 2.1f * s, eyeCore);
    }

    // ------------------------------------------------------------------
    // Pixel helpers (y measured top-down, flipped into the texture rows)
    // ------------------------------------------------------------------

    private static void BlendPixel(Color32[] buf, int x, int yTopDown, Color c)
    {
        // Pixels outside the texture are ignored, which lets every shape helper spill past the
        // edges safely.
        if (x < 0 || x >= TexWidth || yTopDown < 0 || yTopDown >= TexHeight)
        {
            return;
        }

        // Callers use y = 0 at the top. The texture's row 0 is the bottom, so y = 0 maps to row
        // 273.
        int yBottomUp = TexHeight - 1 - yTopDown;
        int idx = (yBottomUp * TexWidth) + x;
        // Nearly invisible colours are skipped entirely, so faint antialiased fringes never touch
        // the buffer.
        if (c.a <= 0.002f)
        {
            return;
        }

        Color32 existing = buf[idx];
        float a = Mathf.Clamp01(c.a);
        float ea = existing.a / 255f;
        // This is the straight-alpha source-over operator. Over a transparent pixel with a = 0.5,
        // outA is 0.5 and the colour is copied as is. Over an opaque pixel, outA is 1 and each
        // channel becomes an even mix of old and new.
        float outA = a + (ea * (1f - a));
        if (outA <= 0.001f)
        {
            buf[idx] = new Color32(0, 0, 0, 0);
            return;
        }

        // Dividing by outA converts the premultiplied sum back to straight colour, since the
        // buffer stores unpremultiplied RGBA.
        float outR = ((c.r * a) + ((existing.r / 255f) * ea * (1f - a))) / outA;
        float outG = ((c.g * a) + ((existing.g / 255f) * ea * (1f - a))) / outA;
        float outB = ((c.b * a) + ((existing.b / 255f) * ea * (1f - a))) / outA;

        buf[idx] = new Color32(
            (byte)Mathf.Clamp(Mathf.RoundToInt(outR * 255f), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(outG * 255f), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(outB * 255f), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(outA * 255f), 0, 255));
    }

    /// <summary>
    /// Splits the quad along the a–c diagonal. The result is correct only when a, b, c, d run in
    /// order around a convex shape.
    /// </summary>
    private static void FillQuad(Color32[] buf, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color col)
    {
        FillTriangle(buf, a, b, c, col);
        FillTriangle(buf, a, c, d, col);
    }

    /// <summary>
    /// Scans the triangle's clipped bounding box and tests each pixel centre with edge functions.
    /// Dividing by the signed area makes the weights positive inside the triangle for either
    /// winding.
    /// </summary>
    private static void FillTriangle(Color32[] buf, Vector2 p0, Vector2 p1, Vector2 p2, Color col)
    {
        int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
        int maxX = Mathf.Min(TexWidth - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
        int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
        int maxY = Mathf.Min(TexHeight - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));

        // Triangles with almost no area are skipped, which also avoids dividing by a near-zero
        // area.
        float area = Edge(p0, p1, p2);
        if (Mathf.Abs(area) < 0.01f)
        {
            return;
        }

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float w0 = Edge(p1, p2, p) / area;
                float w1 = Edge(p2, p0, p) / area;
                float w2 = Edge(p0, p1, p) / area;
                if (w0 >= 0f && w1 >= 0f && w2 >= 0f)
                {
                    BlendPixel(buf, x, y, col);
                }
            }
        }
    }

    /// <summary>
    /// Twice the signed area of triangle a, b, c. The sign flips with winding, and it is zero when
    /// c lies on line ab.
    /// </summary>
    private static float Edge(Vector2 a, Vector2 b, Vector2 c)
    {
        return ((c.x - a.x) * (b.y - a.y)) - ((c.y - a.y) * (b.x - a.x));
    }

    /// <summary>
    /// Draws an antialiased segment by measuring each pixel centre's distance to the closest point
    /// on the segment. The bounding box is padded by thickness + 1 so the soft edge is included.
    /// </summary>
    private static void DrawLine(Color32[] buf, Vector2 a, Vector2 b, Color col, float thickness)
    {
        int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - thickness - 1f));
        int maxX = Mathf.Min(TexWidth - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + thickness + 1f));
        int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - thickness - 1f));
        int maxY = Mathf.Min(TexHeight - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + thickness + 1f));

        Vector2 ab = b - a;
        float abLen2 = ab.sqrMagnitude;
        // Segments of (near) zero length draw nothing.
        if (abLen2 < 0.0001f)
        {
            return;
        }

        float t = thickness * 0.5f;
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float dot = Mathf.Clamp01(Vector2.Dot(p - a, ab) / abLen2);
                float dist = Vector2.Distance(p, a + (ab * dot));
                if (dist < t + 0.8f)
                {
                    // Worked example for thickness 1.7: t = 0.85 and the cutoff is 1.65. At
                    // distance 0 the intensity is clamp(1.485) = 1; at distance 1 it is 0.585; at
                    // 1.65 or beyond nothing is drawn.
                    float intensity = Mathf.Clamp01(((t + 0.8f) - dist) * 0.9f);
                    BlendPixel(buf, x, y, new Color(col.r, col.g, col.b, col.a * intensity));
                }
            }
        }
    }

    /// <summary>
    /// Splits a–b into 7 px dashes with 5 px gaps, clipping the final dash at b. A 30 px line gives
    /// dashes 0–7, 12–19 and 24–30.
    /// </summary>
    private static void DrawDashedLine(Color32[] buf, Vector2 a, Vector2 b, Color col, float thickness)
    {
        float seg = Vector2.Distance(a, b);
        const float dash = 7f;
        const float gap = 5f;
        float t = 0f;
        Vector2 step = (b - a).normalized;
        // A zero-length line gives seg = 0, so the loop never runs.
        while (t < seg)
        {
            float end = Mathf.Min(seg, t + dash);
            DrawLine(buf, a + (step * t), a + (step * end), col, thickness);
            t += dash + gap;
        }
    }

    private static void FillCircle(Color32[] buf, float cx, float cy, float radius, Color col)
    {
        FillEllipse(buf, cx, cy, radius, radius, col);
    }

    /// <summary>
    /// Fills an ellipse with a soft rim. Radii below 0.5 are treated as 0.5 in the distance test to
    /// avoid dividing by zero.
    /// </summary>
    private static void FillEllipse(Color32[] buf, float cx, float cy, float rx, float ry, Color col)
    {
        int minX = Mathf.Max(0, Mathf.FloorToInt(cx - rx - 1f));
        int maxX = Mathf.Min(TexWidth - 1, Mathf.CeilToInt(cx + rx + 1f));
        int minY = Mathf.Max(0, Mathf.FloorToInt(cy - ry - 1f));
        int maxY = Mathf.Min(TexHeight - 1, Mathf.CeilToInt(cy + ry + 1f));

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float nx = (x + 0.5f - cx) / Mathf.Max(0.5f, rx);
                float ny = (y + 0.5f - cy) / Mathf.Max(0.5f, ry);
                float d = Mathf.Sqrt((nx * nx) + (ny * ny));
                if (d < 1.06f)
                {
                    // Alpha is full up to a normalized distance of about 0.893 and falls linearly
                    // to zero at 1.06, which is a little past the nominal radius.
                    float intensity = Mathf.Clamp01((1.06f - d) * 6f);
                    BlendPixel(buf, x, y, new Color(col.r, col.g, col.b, col.a * intensity));
                }
            }
        }
    }

    /// <summary>
    /// Paints an elliptical glow whose alpha follows (1 - d²)². It gives full alpha at the centre,
    /// a quarter at d² = 0.5, and zero at the rim. Radii below 1 are treated as 1.
    /// </summary>
    private static void FillRadialGlow(Color32[] buf, float cx, float cy, float rx, float ry, Color col)
    {
        int minX = Mathf.Max(0, Mathf.FloorToInt(cx - rx));
        int maxX = Mathf.Min(TexWidth - 1, Mathf.CeilToInt(cx + rx));
        int minY = Mathf.Max(0, Mathf.FloorToInt(cy - ry));
        int maxY = Mathf.Min(TexHeight - 1, Mathf.CeilToInt(cy + ry));

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float nx = (x + 0.5f - cx) / Mathf.Max(1f, rx);
                float ny = (y + 0.5f - cy) / Mathf.Max(1f, ry);
                float d2 = (nx * nx) + (ny * ny);
                if (d2 >= 1f)
                {
                    continue;
                }

                float falloff = (1f - d2) * (1f - d2);
                BlendPixel(buf, x, y, new Color(col.r, col.g, col.b, col.a * falloff));
            }
        }
    }

    // Axis-aligned ellipse outline built from 32 line segments
    private static void DrawIsoEllipse(Color32[] buf, float cx, float cy, float rx, float ry, Color col, float thickness)
    {
        // The outline starts and ends at angle 0, the point (cx + rx, cy), so the 32nd segment
        // closes the loop. Positive sine moves down, because y is top-down.
        int steps = 32;
        Vector2 prev = new Vector2(cx + rx, cy);
        for (int i = 1; i <= steps; i++)
        {
            float angle = (i / (float)steps) * Mathf.PI * 2f;
            Vector2 cur = new Vector2(cx + (Mathf.Cos(angle) * rx), cy + (Mathf.Sin(angle) * ry));
            DrawLine(buf, prev, cur, col, thickness);
            prev = cur;
        }
    }
}
