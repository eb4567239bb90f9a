/*
 * Keeps a copy of the player ship mirrored across the screen's vertical centre line, with its own
 * pool of shield layers. Activate copies the player's loadout, sizes, beam texture size, shield
 * tier and remaining layers. SyncFromPlayer then refreshes those values and the mirrored hull
 * position from the player, and Fire and Draw both work from that position. Hits spend one layer
 * and start a flash window, followed by a fade once the last layer is gone. Both windows absorb
 * further hits for free.
 */
using System;
using System.Collections.Generic;
using Blitterzone.Projectiles;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Player;

/// <summary>
/// A mirrored duplicate of the player ship. It copies the player's loadout, shield layer count and firing pattern,
/// and absorbs hits with its shield layers.
/// </summary>
public sealed class DuplicateShip
{
    /// <summary>
    /// Shield opacity while layers remain and neither the flash nor the fade is running.
    /// </summary>
    private const float SHIELD_DRAW_ALPHA = 0.5f;
    /// <summary>
    /// How long the shield stays up after a layer is spent. If no layers are left when it ends, a
    /// fade of SHIELD_FADE_SECONDS follows, and hits are absorbed through both.
    /// </summary>
    private const float SHIELD_FLASH_SECONDS = 1f;
    private const float SHIELD_FADE_SECONDS = 0.2f;
    private const int REFLECTIVE_SHIELD_TIER = 3;
    private const float SHIELD_DRAW_SCALE = 0.375f;

    /// <summary>
    /// Only SyncFromPlayer writes this, so Activate alone leaves the previous or default position
    /// until the first sync.
    /// </summary>
    private Vector2 _hullPosition;
    private float _scaledHullWidth;
    private float _scaledHeight;
    private float _scaledShipWidth;
    private float _scale;
    private int _beamTextureWidth;
    private int _beamTextureHeight;
    private int _shieldHitsRemaining;
    private float _shieldFlashRemaining;
    private float _shieldFadeRemaining;
    private int _shieldTier;
    private ShipLoadout _loadout;

    public bool IsAlive { get; private set; }

    /// <summary>
    /// True during the post-hit flash and the final fade, even with zero layers left.
    /// </summary>
    private bool IsShieldInvulnerable => _shieldFlashRemaining > 0f || _shieldFadeRemaining > 0f;
    /// <summary>
    /// A tier-3 or higher shield counts as reflective while layers remain or while the flash or
    /// fade is running.
    /// </summary>
    public bool HasReflectiveShield => _shieldTier >= REFLECTIVE_SHIELD_TIER && (_shieldHitsRemaining > 0 || IsShieldInvulnerable);

    public Rectangle Bounds
    {
        get
        {
            // The full ship is wider than the hull, so the box extends left by half the
            // difference. For example, ship width 48 and hull width 32 shift the box 8 units left
            // of the hull.
            float shipOffsetX = (_scaledShipWidth - _scaledHullWidth) * 0.5f;
            // Width and height are floored at 1 so the rectangle is never empty before sizes are
            // copied.
            return new Rectangle((int)(_hullPosition.X - shipOffsetX), (int)_hullPosition.Y, (int)Math.Max(1f, _scaledShipWidth),
                (int)Math.Max(1f, _scaledHeight));
        }
    }

    public Vector2 Centre => new(_hullPosition.X + _scaledHullWidth * 0.5f, _hullPosition.Y + _scaledHeight * 0.5f);

    public void Activate(PlayerShip player)
    {
        _loadout = player.Loadout;
        _scale = player.DrawScale;
        _scaledHullWidth = player.ScaledHullWidth;
        _scaledHeight = player.Bounds.Height;
        _scaledShipWidth = player.Bounds.Width;
        _beamTextureWidth = player.BeamTextureWidth;
        _beamTextureHeight = player.BeamTextureHeight;

        _shieldTier = player.Loadout.ShieldTier;
        _shieldHitsRemaining = player.ShieldHitsRemaining;
        _shieldFlashRemaining = 0f;
        _shieldFadeRemaining = 0f;
        IsAlive = true;
    }

    public void Deactivate()
    {
        IsAlive = false;
        _shieldHitsRemaining = 0;
        _shieldFlashRemaining = 0f;
        _shieldFadeRemaining = 0f;
    }

    /// <summary>
    /// Does nothing until Activate has set IsAlive.
    /// </summary>
    public void SyncFromPlayer(PlayerShip player, int virtualWidth)
    {
        if (!IsAlive || player == null) return;

        _loadout = player.Loadout;
        _scale = player.DrawScale;
        _scaledHullWidth = player.ScaledHullWidth;
        _scaledHeight = player.Bounds.Height;
        _scaledShipWidth = player.Bounds.Width;
        _beamTextureWidth = player.BeamTextureWidth;
        _beamTextureHeight = player.BeamTextureHeight;

        Vector2 playerPos = player.HullPosition;
        // Mirrors the hull's left edge so the copy sits at the same distance from the right edge.
        // For example, width 320, player X 40 and hull width 32 give X 248.
        _hullPosition = new Vector2(virtualWidth - playerPos.X - _scaledHullWidth, playerPos.Y);
    }

    public void Update(float elapsedSeconds)
    {
        if (!IsAlive) return;

        if (_shieldFlashRemaining > 0f)
        {
            _shieldFlashRemaining = Math.Max(0f, _shieldFlashRemaining - elapsedSeconds);
            // The fade starts only when the flash ends with no layers left. Otherwise the shield
            // returns to its resting alpha.
            if (_shieldFlashRemaining <= 0f && _shieldHitsRemaining <= 0)
                _shieldFadeRemaining = SHIELD_FADE_SECONDS;
            // Returning here means a fade started on this frame is not shortened until the next
            // one.
            return;
        }
        if (_shieldFadeRemaining > 0f)
            _shieldFadeRemaining = Math.Max(0f, _shieldFadeRemaining - elapsedSeconds);
    }

    public bool TryAbsorbHit()
    {
        if (!IsAlive) return false;
        // Hits during the flash or fade are absorbed without spending a layer.
        if (IsShieldInvulnerable) return true;
        if (_shieldHitsRemaining <= 0) return false;

        _shieldHitsRemaining--;
        // Restarting the flash also cancels any fade in progress.
        _shieldFlashRemaining = SHIELD_FLASH_SECONDS;
        _shieldFadeRemaining = 0f;
        return true;
    }

    /// <summary>Spawns player beams from the duplicate's hull position.</summary>
    public void Fire(List<Beam> beams, int weaponTier)
    {
        if (!IsAlive) return;
        PlayerShip.SpawnBeamsAt(beams, _hullPosition, _scaledHullWidth, _beamTextureWidth, _beamTextureHeight, _scale, weaponTier);
    }

    /// <summary>Draws the duplicate as a horizontal mirror of the player layout.</summary>
    public void Draw(SpriteBatch spriteBatch, ResourceManager resources, Color? tint = null)
    {
        if (!IsAlive) return;

        PlayerShip.DrawShip(spriteBatch, resources, _hullPosition, _scale, _loadout, tint,
            SpriteEffects.FlipHorizontally);

        // Skips the shield when there are no layers and no flash or fade is running.
        if (_shieldHitsRemaining <= 0 && _shieldFlashRemaining <= 0f && _shieldFadeRemaining <= 0f) return;

        Texture2D shieldTexture = resources.GetTexture(ResourceKey.Shield);
        if (shieldTexture == null) return;

        // The fade ramps down linearly: 0.1 s left of 0.2 gives alpha 0.5. The flash is fully
        // opaque.
        float alpha = _shieldFadeRemaining > 0f
            ? _shieldFadeRemaining / SHIELD_FADE_SECONDS
            : _shieldFlashRemaining > 0f ? 1f : SHIELD_DRAW_ALPHA;

        PlayerShip.DrawAura(spriteBatch, shieldTexture, Centre, SHIELD_DRAW_SCALE,
            Color.White * alpha);
    }
}
