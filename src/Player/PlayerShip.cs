/*
 * Models the player's ship: it keeps the hull inside a horizontal band and the lower part of the
 * virtual screen, moves it from input or a scripted eased move, fires beam volleys into a
 * caller-owned list, and absorbs hits with a tier-based shield before switching to an explosion.
 * Update drives each frame by clearing JustFired and ticking the shield and guns-boost timers. It
 * then either advances a running explosion and returns, or handles movement and firing. Hit starts
 * the explosion, and Respawn clears it and recharges the shield. Width covers the hull plus its
 * widest equipped part; only RefreshShipWidth remeasures it, and it drives bounds, clamping and
 * explosion size. Static helpers let other code place volleys and draw the ship with the same
 * layout rules without an instance.
 */
using System;
using System.Collections.Generic;
using Blitterzone.Effects;
using Blitterzone.Projectiles;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Player;

public class PlayerShip
{
    private readonly float _scale;
    /// <summary>
    /// The vertical range runs from half the virtual height down to the start row, so the ship
    /// moves only between the screen's midline and where it began.
    /// </summary>
    private readonly float _minY;
    private readonly float _maxY;
    /// <summary>
    /// Horizontal clamp range for Position, the hull's top-left. RecalculateHorizontalLimits insets
    /// both sides by the overhang so that wide parts stay on screen.
    /// </summary>
    private float _minX;
    private float _maxX;
    private readonly int _hullWidth;
    private readonly int _hullHeight;
    /// <summary>
    /// Widest of the hull and equipped parts, in unscaled pixels; it is never less than _hullWidth.
    /// </summary>
    private int _shipWidth;
    private readonly int _virtualWidth;
    private readonly int _beamTextureWidth;
    private readonly int _beamTextureHeight;
    private readonly int _explosionFrameWidth;
    private readonly int _explosionFrameHeight;
    private ExplosionAnimation _explosion;
    /// <summary>
    /// Counts down in Update, and a volley is allowed once it is zero or below; each volley resets
    /// it to the fire interval.
    /// </summary>
    private float _fireCooldown;
    /// <summary>
    /// Shield charges left. The flash timer is set on each absorbed hit. The fade timer starts when
    /// a flash ends with no charges left. While either timer runs, every hit is absorbed for free.
    /// </summary>
    private int _shieldHitsRemaining;
    private float _shieldFlashRemaining;
    private float _shieldFadeRemaining;
    private Vector2 _smoothMoveFrom;
    private Vector2 _smoothMoveTo;
    private float _smoothMoveDuration;
    private float _smoothMoveElapsed;
    private bool _isSmoothMoving;
    private bool _useSineEase;

    // Guns power-up: temporary autofire + triple weapon override.
    private float _gunsBoostRemaining;

    /// <summary>
    /// The actual speed is this times the tier scale: tiers 0–1 give 300 px/s, tier 2 gives 450 and
    /// tier 3 or more gives 600.
    /// </summary>
    private const float MOVE_SPEED = 600f; // virtual px/s at Engines-equivalent tier
    private const float MOVE_SPEED_SCALE_BASE = 0.5f; // half speed without player_engines
    private const float MOVE_SPEED_SCALE_ENGINES1 = 0.75f; // small step up at tier 2
    private const float MOVE_SPEED_SCALE_FULL = 1f; // full speed at tier 3
    private const float EXPLOSION_SIZE_MULTIPLIER = 3.0f;
    private const float MIN_FIRE_INTERVAL_SECONDS = 0.25f;
    private const int FULL_WEAPON_TIER = 3;
    private const float SIDE_SHOT_OFFSET_PIXELS = 23f;
    private const float BEAM_SPAWN_Y_OFFSET_PIXELS = 5f;
    public const float EFFECT_DRAW_SCALE = 0.375f;
    /// <summary>
    /// Part textures are drawn at twice the hull scale, and their widths are doubled when the ship
    /// width is measured.
    /// </summary>
    private const float PART_SCALE_FACTOR = 2f;
    private const int DUAL_SHOT_WEAPON_TIER = 1;
    private const int TRIPLE_SHOT_WEAPON_TIER = 3;
    /// <summary>
    /// Cap on live player-owned beams. With 4 on screen, a triple volley (4+3=7) is refused but a
    /// dual volley (4+2=6) is allowed.
    /// </summary>
    private const int MAX_ACTIVE_BEAMS = 6;
    private const int AUTOFIRE_WEAPON_TIER = 2;
    private const int REFLECTIVE_SHIELD_TIER = 3;
    private const float SHIELD_DRAW_ALPHA = 0.5f;
    private const float SHIELD_FLASH_SECONDS = 1.0f;
    private const float SHIELD_FADE_SECONDS = 0.2f;

    private Vector2 Position { get; set; }
    public bool IsAlive { get; private set; } = true;
    public ShipLoadout Loadout { get; }

    /// <summary>
    /// True on the frame in which the ship successfully fired at least one beam
    /// this update. Used by the world to sync HUD weapon bars and play the fire SFX.
    /// </summary>
    public bool JustFired { get; private set; }

    /// <summary>
    /// True while the hull explosion is running (i.e. hit/kill sequence is in progress).
    /// </summary>
    public bool IsDying => _explosion != null && !_explosion.IsComplete;

    /// <summary>True once the ship's hull explosion animation has fully finished.</summary>
    public bool IsExplosionComplete => _explosion != null && _explosion.IsComplete;

    /// <summary>Top-left of the ship's hull sprite (same as Position).</summary>
    public Vector2 HullPosition => Position;

    public bool MovementEnabled { get; set; } = true;
    public bool FiringEnabled { get; set; } = true;

    /// <summary>When true combat collisions do not kill the ship (debug invulnerability).</summary>
    public bool InvulnerabilityActive { get; set; }

    public int ShieldHitsRemaining => _shieldHitsRemaining;
    private bool GunsBoostActive => _gunsBoostRemaining > 0f;
    private bool IsShieldInvulnerable => _shieldFlashRemaining > 0f || _shieldFadeRemaining > 0f;
    /// <summary>
    /// Needs shield tier 3 or more, which also gives 2 charges. It stays true while charges remain
    /// or during the post-hit flash or fade.
    /// </summary>
    public bool HasReflectiveShield =>
        Loadout.ShieldTier >= REFLECTIVE_SHIELD_TIER && (_shieldHitsRemaining > 0 || IsShieldInvulnerable);

    /// <summary>Absorbs one hit if shields are active. Returns false when no shield blocks the hit.</summary>
    public bool TryAbsorbHit()
    {
        // Hits landing inside the flash or fade window cost no charge.
        if (IsShieldInvulnerable)
            return true;

        if (_shieldHitsRemaining <= 0)
            return false;

        _shieldHitsRemaining--;
        // Each absorbed hit restarts the full one-second flash.
        _shieldFlashRemaining = SHIELD_FLASH_SECONDS;
        _shieldFadeRemaining = 0f;
        return true;
    }

    /// <summary>
    /// The flash is ticked first; fade begins only when a flash ends with no charges left. With 2
    /// charges, the first hit leaves 1 and its flash ends with no fade; the second hit leaves 0,
    /// and the 0.2 s fade follows its flash.
    /// </summary>
    private void UpdateShieldVisual(float elapsedSeconds)
    {
        if (_shieldFlashRemaining > 0f)
        {
            _shieldFlashRemaining = Math.Max(0f, _shieldFlashRemaining - elapsedSeconds);

            if (_shieldFlashRemaining <= 0f && _shieldHitsRemaining <= 0)
                _shieldFadeRemaining = SHIELD_FADE_SECONDS;

            // Returning here keeps fade from being ticked in the frame it was set, so the full
            // fade begins on the next frame.
            return;
        }

        if (_shieldFadeRemaining > 0f)
            _shieldFadeRemaining = Math.Max(0f, _shieldFadeRemaining - elapsedSeconds);
    }

    /// <summary>
    /// The collision rectangle covers the full ship width, centred on the hull. For hull 32, ship
    /// 64 and scale 1, the overhang is 16, so X is Position.X−16 and the width is 64; each size is
    /// at least 1.
    /// </summary>
    public Rectangle Bounds
    {
        get
        {
            float horizontalOverhang = HorizontalOverhang;
            return new Rectangle(
                (int)(Position.X - horizontalOverhang),
                (int)Position.Y,
                (int)Math.Max(1f, ScaledShipWidth),
                (int)Math.Max(1f, ScaledHeight));
        }
    }

    /// <summary>Horizontal span of the hull artwork in screen pixels (wings/engines may extend wider).</summary>
    public float ScaledHullWidth => _hullWidth * _scale;
    private float ScaledShipWidth => _shipWidth * _scale;
    private float ScaledHeight => _hullHeight * _scale;
    private float HorizontalOverhang => (ScaledShipWidth - ScaledHullWidth) * 0.5f;

    public PlayerShip(
        Vector2 startPosition,
        int hullWidth,
        int hullHeight,
        int shipWidth,
        int beamTextureWidth,
        int beamTextureHeight,
        int explosionFrameWidth,
        int explosionFrameHeight,
        float scale,
        int virtualWidth,
        int virtualHeight,
        ShipLoadout loadout = null)
    {
        _scale = scale;
        _hullWidth = hullWidth;
        _hullHeight = hullHeight;
        // Because the ship is never narrower than the hull, the overhang is never negative.
        _shipWidth = Math.Max(hullWidth, shipWidth);
        _virtualWidth = virtualWidth;
        _beamTextureWidth = beamTextureWidth;
        _beamTextureHeight = beamTextureHeight;
        _explosionFrameWidth = explosionFrameWidth;
        _explosionFrameHeight = explosionFrameHeight;
        Loadout = loadout ?? new ShipLoadout();

        // Limits must exist before the start position is clamped below.
        RecalculateHorizontalLimits();
        _minY = virtualHeight * 0.5f;
        // The start row becomes the lowest row the ship may move to.
        _maxY = startPosition.Y;

        Position = new Vector2(
            Math.Clamp(startPosition.X, _minX, _maxX),
            Math.Clamp(startPosition.Y, _minY, _maxY));
        // Initial shield charges come from the loadout's shield tier.
        RechargeShield();
    }

    /// <summary>
    /// Remeasures width from the current textures and loadout, rebuilds the X limits and reclamps,
    /// so a wider ship is pushed back inside the new range.
    /// </summary>
    public void RefreshShipWidth(ResourceManager resources)
    {
        _shipWidth = Math.Max(_hullWidth, GetShipPixelWidth(resources, Loadout));
        RecalculateHorizontalLimits();
        Position = new Vector2(
            Math.Clamp(Position.X, _minX, _maxX),
            Math.Clamp(Position.Y, _minY, _maxY));
    }

    public void RechargeShield()
    {
        _shieldHitsRemaining = HitsForShieldTier(Loadout.ShieldTier);
        _shieldFlashRemaining = 0f;
        _shieldFadeRemaining = 0f;
    }

    /// <summary>
    /// Tier 2 and above gives 2 charges, tier 1 gives 1, and tier 0 or negative gives none.
    /// </summary>
    private static int HitsForShieldTier(int shieldTier) =>
        shieldTier switch
        {
            >= 2 => 2,
            1 => 1,
            _ => 0,
        };

    /// <summary>
    /// With hull 32, ship 64, scale 2 and virtual width 800, the overhang is 32 and the scaled hull
    /// is 64, so _minX is 32 and _maxX is 800−64−32=704. The Max pins _maxX to _minX when the ship
    /// is wider than the screen.
    /// </summary>
    private void RecalculateHorizontalLimits()
    {
        float horizontalOverhang = (_shipWidth - _hullWidth) * _scale * 0.5f;
        float scaledHullWidth = _hullWidth * _scale;

        _minX = horizontalOverhang;
        _maxX = Math.Max(_minX, _virtualWidth - scaledHullWidth - horizontalOverhang);
    }

    /// <summary>Starts a temporary guns boost: autofire minimum fire rate and triple-beam volleys.</summary>
    public void BeginGunsBoost(float durationSeconds)
    {
        // A negative duration becomes zero, meaning no boost.
        _gunsBoostRemaining = Math.Max(0f, durationSeconds);
    }

    /// <summary>Clears any active guns boost immediately.</summary>
    public void EndGunsBoost()
    {
        _gunsBoostRemaining = 0f;
    }

    public void Update(GameContext gameContext, float elapsedSeconds, List<Beam> beams)
    {
        // Cleared first so it is true only in the frame a volley is spawned.
        JustFired = false;
        UpdateShieldVisual(elapsedSeconds);

        // Shield and boost timers keep ticking even while dying or with input disabled.
        if (_gunsBoostRemaining > 0f)
            _gunsBoostRemaining = Math.Max(0f, _gunsBoostRemaining - elapsedSeconds);

        // While an explosion exists, the ship neither moves nor fires; the explosion is kept on
        // the ship's centre until Respawn clears it.
        if (_explosion != null)
        {
            _explosion.SetCentre(GetCentre());
            _explosion.Update(elapsedSeconds);

            return;
        }

        // The fire cooldown is not ticked when the ship is dead or fully disabled.
        if (!IsAlive || (!MovementEnabled && !FiringEnabled))
            return;

        if (MovementEnabled)
        {
            // Vertical input is allowed only at propulsion tier 1 or more.
            Vector2 movement = gameContext.GetMoveInput(allowVertical: Loadout.PropulsionTier >= 1);
            if (movement != Vector2.Zero)
            {
                // Normalising keeps diagonal moves from being faster than straight ones.
                movement.Normalize();
                // At tier 2 with a 1/60 s frame, the step is 600×0.75/60 = 7.5 px.
                Position += movement * MOVE_SPEED * MoveSpeedScaleForTier(Loadout.PropulsionTier) * elapsedSeconds;
                Position = new Vector2(
                    Math.Clamp(Position.X, _minX, _maxX),
                    Math.Clamp(Position.Y, _minY, _maxY));
            }
        }

        if (_fireCooldown > 0f)
            _fireCooldown -= elapsedSeconds;

        // CanFireVolley checks that the whole volley fits under the cap, so a volley is never
        // partly spawned.
        if (FiringEnabled
            && _fireCooldown <= 0f
            && WantsToFire(gameContext)
            && CanFireVolley(beams, EffectiveWeaponTier))
        {
            FireBeam(beams, gameContext.ResourceManager);
        }
    }

    private static float MoveSpeedScaleForTier(int propulsionTier) => propulsionTier switch
    {
        >= 3 => MOVE_SPEED_SCALE_FULL,
        2 => MOVE_SPEED_SCALE_ENGINES1,
        _ => MOVE_SPEED_SCALE_BASE,
    };

    /// <summary>
    /// True when the current fire-button state counts as "wants to fire" this frame.
    /// Autofire (weapon tier 2) and the guns boost trigger on held-down; otherwise
    /// a fresh press is required to launch a volley.
    /// </summary>
    private bool WantsToFire(GameContext gameContext)
    {
        return HasAutofire
            ? gameContext.IsFireDown()
            : gameContext.IsFirePressed();
    }

    /// <summary>
    /// Autofire needs exactly tier 2, so tier 3 needs fresh presses unless the guns boost is
    /// active.
    /// </summary>
    private bool HasAutofire => GunsBoostActive || Loadout.WeaponTier == AUTOFIRE_WEAPON_TIER;

    /// <summary>Weapon tier used for beam placement: upgraded, or triple while guns boost is active.</summary>
    private int EffectiveWeaponTier =>
        GunsBoostActive ? Math.Max(Loadout.WeaponTier, TRIPLE_SHOT_WEAPON_TIER) : Loadout.WeaponTier;

    /// <summary>
    /// The same interval applies at every weapon tier.
    /// </summary>
    private float FireIntervalSeconds => MIN_FIRE_INTERVAL_SECONDS;

    /// <summary>
    /// How many player beams a single input/auto-fire volley emits at this weapon tier.
    /// Tier 0 → 1, tiers 1–2 → 2, tier ≥ 3 → 3.
    /// </summary>
    private static int BeamsPerVolley(int weaponTier)
    {
        // These counts agree with SpawnBeamsAt only while FULL_WEAPON_TIER and
        // TRIPLE_SHOT_WEAPON_TIER are both 3.
        if (weaponTier < DUAL_SHOT_WEAPON_TIER) return 1;
        if (weaponTier >= TRIPLE_SHOT_WEAPON_TIER) return 3;
        return 2;
    }

    /// <summary>
    /// Counts non-reflected (player-owned) beams still on screen.
    /// Reflected beams are fired by enemies and do not consume the player's volley budget.
    /// </summary>
    private static int CountActiveBeams(List<Beam> beams)
    {
        int count = 0;
        foreach (var beam in beams)
        {
            // Dead beams still in the list do not count toward the cap.
            if (beam.IsAlive && !beam.IsReflected)
                count++;
        }
        return count;
    }

    /// <summary>True when firing one more volley at the given tier would stay within the on-screen cap.</summary>
    private static bool CanFireVolley(List<Beam> beams, int weaponTier)
    {
        return CountActiveBeams(beams) + BeamsPerVolley(weaponTier) <= MAX_ACTIVE_BEAMS;
    }

    public void Hit()
    {
        // Further hits while dying, or after death, are ignored.
        if (!IsAlive || _explosion != null)
            return;

        IsAlive = false;
        MovementEnabled = false;
        FiringEnabled = false;
        ResourceManager.Play(ResourceKey.SfxPlayerDeath);

        // The explosion scales with the ship width so it fully surrounds damaged sections such as the wings.
        float explosionScale = (ScaledShipWidth / _explosionFrameWidth) * EXPLOSION_SIZE_MULTIPLIER;
        // The explosion starts at the hull centre. With ship width 64 at scale 2 (128 px) and
        // frame width 32, the scale is 4×3 = 12.
        _explosion = new ExplosionAnimation(
            GetCentre(),
            _explosionFrameWidth,
            _explosionFrameHeight,
            explosionScale);
    }

    /// <summary>
    /// Firing stays disabled after respawn, so the caller turns it back on. Clearing the explosion
    /// makes both IsDying and IsExplosionComplete false.
    /// </summary>
    public void Respawn(Vector2 position)
    {
        Position = new Vector2(
            Math.Clamp(position.X, _minX, _maxX),
            Math.Clamp(position.Y, _minY, _maxY));
        IsAlive = true;
        MovementEnabled = true;
        FiringEnabled = false;
        _explosion = null;
        _fireCooldown = 0f;
        RechargeShield();
    }

    /// <summary>
    /// The duration has a floor of 0.01 s, which keeps the divide in UpdateSmoothMove finite. The
    /// target is not clamped, so the ship can leave the screen. Update does not advance this move;
    /// the caller calls UpdateSmoothMove.
    /// </summary>
    public void BeginSmoothMove(Vector2 target, float durationSeconds, bool useSineEase = false)
    {
        _smoothMoveFrom = Position;
        _smoothMoveTo = target;
        _smoothMoveDuration = Math.Max(0.01f, durationSeconds);
        _smoothMoveElapsed = 0f;
        _isSmoothMoving = true;
        _useSineEase = useSineEase;
    }

    public bool IsSmoothMoving => _isSmoothMoving;

    /// <summary>True when the ship is entirely above the viewport (top edge off-screen).</summary>
    public bool IsFullyOffscreenTop => Position.Y + ScaledHeight < 0f;

    /// <summary>Horizontally centred off-screen move target for the launch deploy-from-top step.</summary>
    public Vector2 CreateOffscreenTopCentreTarget(float virtualWidth, float marginAbove = 64f)
    {
        // X centres the hull across the width, and Y puts the hull's bottom marginAbove above the
        // top edge. Hull height 64 with a margin of 64 gives Y = −128.
        return new Vector2(
            (virtualWidth - ScaledHullWidth) * 0.5f,
            -ScaledHeight - marginAbove);
    }

    /// <summary>
    /// Advances a pre-set smooth move. Returns true when the move is complete.
    /// </summary>
    public bool UpdateSmoothMove(float elapsedSeconds)
    {
        if (!_isSmoothMoving)
            return true;

        _smoothMoveElapsed += elapsedSeconds;
        // Clamping t keeps both eases within 0..1, so the ship does not overshoot.
        float t = Math.Clamp(_smoothMoveElapsed / _smoothMoveDuration, 0f, 1f);
        float eased = _useSineEase ? EaseInOutSine(t) : EaseInOutCubic(t);
        Position = Vector2.Lerp(_smoothMoveFrom, _smoothMoveTo, eased);

        if (t >= 1f)
        {
            // Snapping to the target removes leftover floating-point error.
            Position = _smoothMoveTo;
            _isSmoothMoving = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps 0→0, 0.5→0.5 and 1→1; for t=0.25, 4×0.25³ = 0.0625.
    /// </summary>
    private static float EaseInOutCubic(float t)
    {
        return t < 0.5f
            ? 4f * t * t * t
            : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
    }

    private static float EaseInOutSine(float t)
    {
        // Also maps 0→0, 0.5→0.5 and 1→1, with gentler acceleration than the cubic.
        return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
    }

    private void FireBeam(List<Beam> beams, ResourceManager resources)
    {
        SpawnBeamsAt(
            beams,
            Position,
            ScaledHullWidth,
            _beamTextureWidth,
            _beamTextureHeight,
            _scale,
            EffectiveWeaponTier);
        // With no resource manager the volley still fires, silently.
        resources?.PlaySound(ResourceKey.SfxFire);
        JustFired = true;
        _fireCooldown = FireIntervalSeconds;
    }

    /// <summary>
    /// Shared beam-volley construction used by <see cref="PlayerShip"/> input firing and
    /// by scripted level animations.
    /// Placement is relative to the hull's top-left and scaled bounds:
    /// tier 0 = centre; tiers 1–2 = two side shots; ≥ 3 = centre + two side shots.
    /// </summary>
    public static void SpawnBeamsAt(
        List<Beam> beams,
        Vector2 hullTopLeft,
        float scaledHullWidth,
        int beamTextureWidth,
        int beamTextureHeight,
        float shipScale,
        int weaponTier)
    {
        // Beam size uses the fixed effect scale rather than the ship scale, while the side offset
        // below does scale with the ship.
        float beamWidth = beamTextureWidth * EFFECT_DRAW_SCALE;
        float beamHeight = beamTextureHeight * EFFECT_DRAW_SCALE;
        // With a scaled hull of 64 and a beam texture of 16, the beam width is 6, so centerX is
        // hull X + 29.
        float centerX = hullTopLeft.X + (scaledHullWidth - beamWidth) * 0.5f;
        // The beam's bottom sits 5 px below the hull's top edge.
        float spawnY = hullTopLeft.Y - beamHeight + BEAM_SPAWN_Y_OFFSET_PIXELS;

        void AddBeam(float xPos)
        {
            beams.Add(new Beam(
                new Vector2(xPos, spawnY),
                beamTextureWidth, beamTextureHeight,
                EFFECT_DRAW_SCALE, Beam.DEFAULT_SPEED, 1f));
        }

        // Tier 0 (and negative tiers) fires a centre beam only, tiers 1–2 fire two side beams, and
        // tier 3 or more fires all three.
        if (weaponTier < DUAL_SHOT_WEAPON_TIER || weaponTier >= FULL_WEAPON_TIER)
            AddBeam(centerX);
        if (weaponTier >= DUAL_SHOT_WEAPON_TIER)
        {
            // At ship scale 2, side beams sit ±46 px from the centre beam.
            float sideOffset = SIDE_SHOT_OFFSET_PIXELS * shipScale;
            AddBeam(centerX - sideOffset);
            AddBeam(centerX + sideOffset);
        }
    }

    public int GetEffectiveWeaponTier() => EffectiveWeaponTier;

    public void Draw(SpriteBatch spriteBatch, ResourceManager resources, Color? tint = null)
    {
        // During an explosion, the ship stays drawn for frames 0–3 and is hidden after that.
        bool shipVisible = _explosion != null ? _explosion.FrameNumber < 4 : IsAlive;

        if (shipVisible)
        {
            DrawShip(spriteBatch, resources, Position, _scale, Loadout, tint);
            DrawShieldEffect(spriteBatch, resources);
            if (InvulnerabilityActive)
                DrawInvulnerabilityEffect(spriteBatch, resources);
        }

        if (_explosion != null)
        {
            // Recentred here as well, so the explosion is drawn at the ship's current centre.
            _explosion.SetCentre(GetCentre());
            _explosion.Draw(spriteBatch, resources);
        }
    }

    private void DrawShieldEffect(SpriteBatch spriteBatch, ResourceManager resources)
    {
        // No aura is drawn without charges or a running flash or fade.
        if (_shieldHitsRemaining <= 0 && _shieldFlashRemaining <= 0f && _shieldFadeRemaining <= 0f)
            return;

        Texture2D shieldTexture = resources.GetTexture(ResourceKey.Shield);
        if (shieldTexture == null)
            return;

        float alpha;
        // Alpha falls linearly during fade (0.1 s left gives 0.5), is full during a flash and is
        // half at rest.
        if (_shieldFadeRemaining > 0f)
            alpha = _shieldFadeRemaining / SHIELD_FADE_SECONDS;
        else if (_shieldFlashRemaining > 0f)
            alpha = 1f;
        else
            alpha = SHIELD_DRAW_ALPHA;

        DrawAura(spriteBatch, shieldTexture, GetCentre(), EFFECT_DRAW_SCALE, Color.White * alpha);
    }

    private void DrawInvulnerabilityEffect(SpriteBatch spriteBatch, ResourceManager resources)
    {
        Texture2D auraTexture = resources.GetTexture(ResourceKey.Invulnerability);
        if (auraTexture == null)
            return;

        DrawAura(spriteBatch, auraTexture, GetCentre(), EFFECT_DRAW_SCALE, Color.White);
    }

    /// <summary>Draws an aura texture centred on the given point.</summary>
    public static void DrawAura(
        SpriteBatch spriteBatch,
        Texture2D texture,
        Vector2 centre,
        float scale,
        Color color)
    {
        // A centred origin makes the centre argument the texture's midpoint; the texture must be
        // non-null.
        var origin = new Vector2(texture.Width * 0.5f, texture.Height * 0.5f);
        spriteBatch.Draw(
            texture,
            centre,
            null,
            color,
            0f,
            origin,
            scale,
            SpriteEffects.None,
            0f);
    }

    /// <summary>
    /// Uses hull width, which is also the centre of Bounds because the overhang is equal on both
    /// sides.
    /// </summary>
    public Vector2 GetCentre()
    {
        return new Vector2(
            Position.X + ScaledHullWidth * 0.5f,
            Position.Y + ScaledHeight * 0.5f);
    }

    public int BeamTextureWidth => _beamTextureWidth;
    public int BeamTextureHeight => _beamTextureHeight;
    public float DrawScale => _scale;

    /// <summary>
    /// The result is in unscaled hull pixels, with parts counted at double width and rounded up.
    /// With hull 32 and wings 20, it returns 40. A missing hull starts the count at 0.
    /// </summary>
    public static int GetShipPixelWidth(ResourceManager resources, ShipLoadout loadout = null)
    {
        loadout ??= new ShipLoadout();
        int maxWidth = resources.GetTexture(ResourceKey.PlayerShipHull)?.Width ?? 0;

        foreach (ResourceKey partKey in EnumerateEquippedParts(loadout))
        {
            Texture2D part = resources.GetTexture(partKey);
            if (part != null)
                maxWidth = Math.Max(maxWidth, (int)Math.Ceiling(part.Width * PART_SCALE_FACTOR));
        }

        return maxWidth;
    }

    /// <summary>
    /// Layer order is guns under the hull, then hull, wings, engines and shields on top. Without a
    /// hull texture nothing is drawn.
    /// </summary>
    public static void DrawShip(
        SpriteBatch spriteBatch,
        ResourceManager resources,
        Vector2 hullPosition,
        float scale,
        ShipLoadout loadout = null,
        Color? tint = null,
        SpriteEffects effects = SpriteEffects.None)
    {
        loadout ??= new ShipLoadout();
        Color color = tint ?? Color.White;
        Texture2D hull = resources.GetTexture(ResourceKey.PlayerShipHull);
        if (hull == null)
            return;

        if (loadout.GunsKey is { } gunsKey)
            DrawShipPart(spriteBatch, resources.GetTexture(gunsKey), hull, hullPosition, scale, color, effects);

        DrawShipLayer(spriteBatch, hull, hullPosition, scale, color, effects);
        DrawShipPart(spriteBatch, resources.GetTexture(loadout.WingsKey), hull, hullPosition, scale, color, effects);

        if (loadout.EnginesKey is { } enginesKey)
            DrawShipPart(spriteBatch, resources.GetTexture(enginesKey), hull, hullPosition, scale, color, effects);

        if (loadout.ShieldsKey is { } shieldsKey)
            DrawShipPart(spriteBatch, resources.GetTexture(shieldsKey), hull, hullPosition, scale, color, effects);
    }

    /// <summary>
    /// Yields parts in the same order as DrawShip; wings are always included.
    /// </summary>
    private static IEnumerable<ResourceKey> EnumerateEquippedParts(ShipLoadout loadout)
    {
        if (loadout.GunsKey is { } gunsKey)
            yield return gunsKey;

        yield return loadout.WingsKey;

        if (loadout.EnginesKey is { } enginesKey)
            yield return enginesKey;

        if (loadout.ShieldsKey is { } shieldsKey)
            yield return shieldsKey;
    }

    private static void DrawShipPart(
        SpriteBatch spriteBatch,
        Texture2D part,
        Texture2D hull,
        Vector2 hullPosition,
        float hullScale,
        Color color,
        SpriteEffects effects)
    {
        if (part == null)
            return;

        float partScale = hullScale * PART_SCALE_FACTOR;
        // Centres the part on the hull and aligns its top. With hull 32 at scale 1 and part 20 at
        // scale 2, the part is 40 wide, so X is hull X − 4.
        float partX = hullPosition.X + (hull.Width * hullScale - part.Width * partScale) * 0.5f;
        DrawShipLayer(spriteBatch, part, new Vector2(partX, hullPosition.Y), partScale, color, effects);
    }

    private static void DrawShipLayer(
        SpriteBatch spriteBatch,
        Texture2D texture,
        Vector2 position,
        float scale,
        Color color,
        SpriteEffects effects)
    {
        // Missing textures are skipped rather than drawn.
        if (texture == null) return;
        spriteBatch.Draw(
            texture,
            position,
            null,
            color,
            0f,
            Vector2.Zero,
            scale,
            effects,
            0f);
    }
}
