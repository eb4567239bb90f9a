/*
 * Draws an inner panel frame through the context's shared SpriteBatch and reports the content
 * rectangle inside it. The frame is built from separately loaded corner, edge and background
 * textures. DrawFrameInnerPanel calls neither Begin nor End, so the batch must already be begun.
 * Brightness and an optional tint fold into one color for the fill and one for the border, and
 * OverlayAlpha multiplies every alpha. GetInnerPanelContentRectangle uses the same edge-thickness
 * rule as the drawing, so content placed there sits just inside the side edges.
 */
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Blitterzone.UI;

public sealed class Ui
{
    private readonly GameContext _gameContext;

    public const float INNER_PANEL_SCALE = 1f;
    /// <summary>
    /// Edge thickness in source pixels before scaling. The edge source slices are hardcoded as 5
    /// px, so changing this constant does not change which strip of the art is sampled.
    /// </summary>
    public const int INNER_PANEL_BORDER_PX = 5;

    public Ui(GameContext gameContext)
    {
        _gameContext = gameContext;
        // Starts fully opaque so callers' alpha passes through unchanged.
        OverlayAlpha = 1f;
    }

    /// <summary>Global alpha multiplier (0–1) applied in draw paths via <see cref="CombinedAlpha"/>.</summary>
    public float OverlayAlpha { get; set; }

    private float CombinedAlpha(float alpha) => alpha * OverlayAlpha;

    /// <summary>
    /// Draws the inner panel frame from its corner and edge tiles, with an optional background fill and bottom edge.
    /// </summary>
    public void DrawFrameInnerPanel(
        Rectangle frameRectangle,
        float alpha = 1f,
        float brightness = 1f,
        float scale = INNER_PANEL_SCALE,
        bool drawBottom = true,
        float? borderBrightness = null,
        Color? tint = null,
        bool drawFill = true)
    {
        var resourceManager = _gameContext.ResourceManager;
        var spriteBatch = _gameContext.SpriteBatch;
        // Draws nothing when the context is not ready or the scale is not positive.
        if (resourceManager == null || spriteBatch == null || scale <= 0f)
            return;

        Texture2D topLeft = resourceManager.GetTexture(ResourceKey.FrameInnerPanelTopLeft);
        Texture2D top = resourceManager.GetTexture(ResourceKey.FrameInnerPanelTop);
        Texture2D topRight = resourceManager.GetTexture(ResourceKey.FrameInnerPanelTopRight);
        Texture2D left = resourceManager.GetTexture(ResourceKey.FrameInnerPanelLeft);
        Texture2D right = resourceManager.GetTexture(ResourceKey.FrameInnerPanelRight);
        Texture2D bottomLeft = resourceManager.GetTexture(ResourceKey.FrameInnerPanelBottomLeft);
        Texture2D bottom = resourceManager.GetTexture(ResourceKey.FrameInnerPanelBottom);
        Texture2D bottomRight = resourceManager.GetTexture(ResourceKey.FrameInnerPanelBottomRight);
        Texture2D background = resourceManager.GetTexture(ResourceKey.FrameInnerPanelBackground);

        // A missing top or side texture aborts the whole frame. Bottom pieces are required only
        // when drawBottom is set, and the background is optional.
        if (topLeft == null || top == null || topRight == null || left == null || right == null)
            return;
        if (drawBottom && (bottomLeft == null || bottom == null || bottomRight == null))
            return;

        // All four corners take their size from the top-left texture, while edge thickness comes
        // from the constant, so the two can differ. For example, at scale 2 an 8x8 corner becomes
        // 16x16 while edges are 10 px.
        int borderWidthPx = Math.Max(1, (int)MathF.Round(topLeft.Width * scale));
        int borderHeightPx = Math.Max(1, (int)MathF.Round(topLeft.Height * scale));
        int sidePx = Math.Max(1, (int)MathF.Round(INNER_PANEL_BORDER_PX * scale));
        float panelBrightness = Math.Clamp(brightness, 0f, 1f);
        // borderBrightness falls back to brightness, and both are clamped to 0–1.
        float borderBrightnessResolved = Math.Clamp(borderBrightness ?? brightness, 0f, 1f);
        Color panelTint = Modulate(tint, panelBrightness, CombinedAlpha(alpha));
        Color borderTint = Modulate(tint, borderBrightnessResolved, CombinedAlpha(alpha));

        if (drawFill && background != null)
        {
            // The fill is inset one pixel less than the edge thickness so it tucks under the
            // edges' inner pixel. With sidePx 5, a 100x60 frame gets a 92x52 fill at offset (4,4).
            // Without the bottom edge, the fill runs to the frame's bottom.
            int fillInset = Math.Max(0, sidePx - 1);
            int bottomInset = drawBottom ? fillInset : 0;
            var fillRectangle = new Rectangle(
                frameRectangle.X + fillInset,
                frameRectangle.Y + fillInset,
                Math.Max(0, frameRectangle.Width - fillInset * 2),
                Math.Max(0, frameRectangle.Height - fillInset - bottomInset));
            if (fillRectangle.Width > 0 && fillRectangle.Height > 0)
                spriteBatch.Draw(background, fillRectangle, panelTint);
        }

        // The fill is drawn first so the border tiles overlap it.
        spriteBatch.Draw(topLeft, new Rectangle(
            frameRectangle.X,
            frameRectangle.Y,
            borderWidthPx,
            borderHeightPx), borderTint);
        spriteBatch.Draw(topRight, new Rectangle(
            frameRectangle.Right - borderWidthPx,
            frameRectangle.Y,
            borderWidthPx,
            borderHeightPx), borderTint);
        if (drawBottom)
        {
            spriteBatch.Draw(bottomLeft, new Rectangle(
                frameRectangle.X,
                frameRectangle.Bottom - borderHeightPx,
                borderWidthPx,
                borderHeightPx), borderTint);
            spriteBatch.Draw(bottomRight, new Rectangle(
                frameRectangle.Right - borderWidthPx,
                frameRectangle.Bottom - borderHeightPx,
                borderWidthPx,
                borderHeightPx), borderTint);
        }

        int horizontalWidth = Math.Max(0, frameRectangle.Width - borderWidthPx * 2);
        // Edges span the gaps between corners. When the bottom is omitted, the side edges run to
        // the frame's bottom.
        int verticalHeight = drawBottom
            ? Math.Max(0, frameRectangle.Height - borderHeightPx * 2)
            : Math.Max(0, frameRectangle.Height - borderHeightPx);

        // A 5 px strip of the edge art is stretched along the whole gap and scaled to sidePx
        // thick.
        if (horizontalWidth > 0)
        {
            // Only the top 5 px of the top tile and the bottom 5 px of the bottom tile are used.
            spriteBatch.Draw(
                top,
                new Rectangle(
                    frameRectangle.X + borderWidthPx,
                    frameRectangle.Y,
                    horizontalWidth,
                    sidePx),
                new Rectangle(0, 0, top.Width, 5),
                borderTint);

            if (drawBottom)
            {
                spriteBatch.Draw(
                    bottom,
                    new Rectangle(
                        frameRectangle.X + borderWidthPx,
                        frameRectangle.Bottom - sidePx,
                        horizontalWidth,
                        sidePx),
                    new Rectangle(0, bottom.Height - 5, bottom.Width, 5),
                    borderTint);
            }
        }

        if (verticalHeight > 0)
        {
            // Source art uses the left/right 5 px of the middle tiles.
            spriteBatch.Draw(
                left,
                new Rectangle(
                    frameRectangle.X,
                    frameRectangle.Y + borderHeightPx,
                    sidePx,
                    verticalHeight),
                new Rectangle(0, 0, 5, left.Height),
                borderTint);

            spriteBatch.Draw(
                right,
                new Rectangle(
                    frameRectangle.Right - sidePx,
                    frameRectangle.Y + borderHeightPx,
                    sidePx,
                    verticalHeight),
                new Rectangle(right.Width - 5, 0, 5, right.Height),
                borderTint);
        }
    }

    /// <param name="tint">When set, its RGB is scaled by <paramref name="brightness"/> instead of white.</param>
    private static Color Modulate(
        Color? tint,
        float brightness,
        float alpha)
    {
        // Without a tint, brightness gives a gray level. Multiplying a Color by alpha scales all
        // four channels, so RGB fades along with alpha.
        if (tint is not { } baseColor)
            return new Color(Vector3.One * brightness) * alpha;

        return new Color(
            baseColor.R / 255f * brightness,
            baseColor.G / 255f * brightness,
            baseColor.B / 255f * brightness) * alpha;
    }

    /// <summary>
    /// Returns the content area that stays inside the frame's border.
    /// </summary>
    public Rectangle GetInnerPanelContentRectangle(
        Rectangle frameRectangle,
        float scale = INNER_PANEL_SCALE,
        bool drawBottom = true)
    {
        // Returns Empty for a non-positive scale, matching the early return in the draw method.
        if (scale <= 0f)
            return Rectangle.Empty;

        // Insets by the full sidePx, one pixel deeper than the fill. For example, a 100x60 frame
        // at scale 1 gives (5,5,90,50), or a height of 55 when drawBottom is false.
        int sidePx = Math.Max(1, (int)MathF.Round(INNER_PANEL_BORDER_PX * scale));
        int bottomPx = drawBottom ? sidePx : 0;
        return new Rectangle(
            frameRectangle.X + sidePx,
            frameRectangle.Y + sidePx,
            Math.Max(0, frameRectangle.Width - sidePx * 2),
            Math.Max(0, frameRectangle.Height - sidePx - bottomPx));
    }
}
