/*
 * Simulates a boss projectile that orbits a moving centre, spiralling out from radius 0 to its
 * target radius while it spins, and that can be destroyed with an explosion which may release a
 * pixel burst. The owner calls SyncOrbit to set the orbit centre and the shared ring angle, Update
 * to advance the spin, the radius or the explosion, and TryConsumePixelBurst to collect the burst.
 * _position holds the top-left of the scaled sprite box, and SyncPosition and GetCentre convert
 * between that corner and the centre.
 */
using Blitterzone.Effects;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Projectiles;

public sealed class BossProjectile
{
    /// <summary>Scale applied to the texture when drawn.</summary>
    private const float DRAW_SCALE = 1.1f;

    /// <summary>How fast each projectile spins.</summary>
    private const float SPIN_RADIANS_PER_SECOND = 3.2f;

    /// <summary>Radius increase per second while launching.</summary>
    private const float LAUNCH_RADIUS_SPEED = 320f;

    /// <summary>Boss projectile explosions are drawn 50% larger than the projectile.</summary>
    private const float EXPLOSION_SIZE_MULTIPLIER = 1.5f;

    public BossProjectile(Vector2 orbitCentre, int orbitSlot, float targetRadius, int textureWidth, int textureHeight)
    {
        _orbitCentre = orbitCentre;
        OrbitSlot = orbitSlot;
        // The radius is at least 1. Starting _radius at 0 with _angle at 0 places the projectile
        // on the orbit centre.
        _targetRadius = System.Math.Max(1f, targetRadius);
        _textureWidth = textureWidth;
        _textureHeight = textureHeight;
        _radius = 0f;
        SyncPosition();
    }

    public bool IsAlive { get; private set; } = true;

    public int OrbitSlot { get; }

    public bool IsExploding => _explosion is not null;

    public Rectangle Bounds =>
        new(
            (int)_position.X,
            (int)_position.Y,
            (int)System.Math.Max(1f, _textureWidth * DRAW_SCALE),
            (int)System.Math.Max(1f, _textureHeight * DRAW_SCALE));

    public void BeginDestroy(int explosionFrameWidth, int explosionFrameHeight, bool dropPixels)
    {
        if (!IsAlive || _explosion is not null)
        {
            return;
        }

        _dropsPixels = dropPixels;
        var drawWidth = _textureWidth * DRAW_SCALE;
        // Sizes the explosion to the drawn width times 1.5; e.g. a 32-wide texture draws 35.2
        // wide, so with 64-wide frames the scale is 0.55 × 1.5 = 0.825.
        var explosionScale = drawWidth / explosionFrameWidth * EXPLOSION_SIZE_MULTIPLIER;
        _explosion = new ExplosionAnimation(
            GetCentre(),
            explosionFrameWidth,
            explosionFrameHeight,
            explosionScale);
        _pixelBurstPending = false;
        _pixelBurstSpawned = false;
    }

    public void SyncOrbit(Vector2 centre, float ringAngle, int slotCount)
    {
        if (!IsAlive || _explosion is not null)
        {
            return;
        }

        var slots = System.Math.Max(1, slotCount);
        _orbitCentre = centre;
        // Slots are spread evenly round the ring; e.g. slot 1 of 4 sits a quarter turn (π/2) past
        // ringAngle. A slotCount below 1 is treated as 1.
        _angle = ringAngle + MathF.Tau * OrbitSlot / slots;
        SyncPosition();
    }

    public void Update(float elapsedSeconds)
    {
        if (_explosion is not null)
        {
            // SyncOrbit and the orbit branch stop moving the projectile while it explodes, so this
            // keeps the explosion on the spot where the projectile was destroyed.
            _explosion.SetCentre(GetCentre());
            _explosion.Update(elapsedSeconds);
            // At explosion frame 4 the projectile stops counting as alive and, if it was set to
            // drop pixels, queues one burst. The explosion keeps playing until it is complete.
            if (!_pixelBurstSpawned && _explosion.FrameNumber >= 4)
            {
                _pixelBurstSpawned = true;
                if (_dropsPixels)
                {
                    _pixelBurstPending = true;
                }

                IsAlive = false;
            }

            if (_explosion.IsComplete)
            {
                _explosion = null;
            }

            return;
        }

        if (!IsAlive)
        {
            return;
        }

        _spin += SPIN_RADIANS_PER_SECOND * elapsedSeconds;
        if (_radius < _targetRadius)
        {
            // The radius grows by 320 units per second and is clamped at the target; e.g. a 160
            // radius is reached after 0.5 seconds.
            _radius = System.Math.Min(_targetRadius, _radius + LAUNCH_RADIUS_SPEED * elapsedSeconds);
        }

        SyncPosition();
    }

    public bool TryConsumePixelBurst(out Vector2 centre)
    {
        // Returns true at most once per burst and clears the flag, so the caller spawns the burst
        // a single time.
        if (!_pixelBurstPending)
        {
            centre = default;
            return false;
        }

        _pixelBurstPending = false;
        centre = GetCentre();
        return true;
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D? texture, ResourceManager resources)
    {
        // A null texture also skips drawing the explosion.
        if (texture is null)
        {
            return;
        }

        if (IsAlive && _explosion is null)
        {
            // Rotating about the texture centre while drawing at GetCentre spins the sprite in
            // place.
            var origin = new Vector2(texture.Width * 0.5f, texture.Height * 0.5f);
            spriteBatch.Draw(
                texture,
                GetCentre(),
                null,
                Color.White,
                _spin,
                origin,
                DRAW_SCALE,
                SpriteEffects.None,
                0f);
        }

        _explosion?.Draw(spriteBatch, resources);
    }

    private void SyncPosition()
    {
        var offset = new Vector2(MathF.Cos(_angle), MathF.Sin(_angle)) * _radius;
        var centre = _orbitCentre + offset;
        _position = new Vector2(
            centre.X - _textureWidth * DRAW_SCALE * 0.5f,
            centre.Y - _textureHeight * DRAW_SCALE * 0.5f);
    }

    private Vector2 GetCentre() => new(
        _position.X + _textureWidth * DRAW_SCALE * 0.5f,
        _position.Y + _textureHeight * DRAW_SCALE * 0.5f);

    private Vector2 _orbitCentre;
    private float _angle;
    private float _radius;
    private float _spin;
    private Vector2 _position;
    private ExplosionAnimation? _explosion;
    private bool _pixelBurstPending;
    private bool _pixelBurstSpawned;
    private bool _dropsPixels;
    private readonly int _textureWidth;
    private readonly int _textureHeight;
    private readonly float _targetRadius;
}
