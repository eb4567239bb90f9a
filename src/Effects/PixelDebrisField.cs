using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Effects;

/// <summary>
/// Debris pixels spawned when something pops, which can home toward the player to be
/// collected, plus ballistic loss-explosion pixels that only scatter.
/// </summary>
/// <remarks>
/// <para>
/// <b>Spawn shape</b> (<see cref="SpawnBurst"/>): a short shower of 5 pieces (scaled
/// by the caller's <c>countMultiplier</c>) thrown on uniformly random headings, each
/// with its own randomly chosen size, colour, rotation, angular velocity, and speed.
/// Once a piece's <c>HomingDelay</c> has passed, <see cref="Update"/> blends its
/// velocity toward the collect target over its <c>HomingBlendDuration</c>.
/// </para>
/// <para>
/// <b>Despawn</b>: with no collect target, a pixel that ages past 4&nbsp;s or drifts
/// outside the off-screen rectangle (<c>LOSS_DESPAWN_MARGIN</c>) is removed. With a
/// target, pixels that come within <c>COLLECT_RADIUS</c> are removed and counted;
/// <see cref="Update"/> returns that count so the caller can tally collected pixels.
/// </para>
/// </remarks>
public sealed class PixelDebrisField
{
    #region Burst constants

    /// <summary>
    /// Debris pieces spawned per burst — a tight shower rather than a full cloud.
    /// </summary>
    private const int PARTICLES_PER_BURST_MIN = 5;
    /// <summary>
    /// MIN equals MAX, so random.Next(5, 6) always returns 5 and a burst is exactly 5 × multiplier
    /// pieces. For example, a multiplier of 3 gives 15.
    /// </summary>
    private const int PARTICLES_PER_BURST_MAX = 5;

    /// <summary>Initial burst speed in game pixels per second.</summary>
    private const float BURST_SPEED_MIN = 80f;
    private const float BURST_SPEED_MAX = 260f;

    /// <summary>Per-particle pixel size [minimum, maximum]</summary>
    private const float SIZE_MIN = 6f;
    private const float SIZE_MAX = 10f;

    /// <summary>Opacity applied to every palette colour.</summary>
    private const float PIXEL_ALPHA = 0.7f;

    /// <summary>Rotation speed in radians/second</summary>
    private const float SPIN_SPEED_MIN = 0.6f;
    private const float SPIN_SPEED_MAX = 2.2f;

    /// <summary>
    /// Burst particles stay unclaimed for a randomised 0.12–0.4&nbsp;s window after
    /// spawn before their velocity begins blending toward the player.
    /// </summary>
    private const float HOMING_DELAY_MIN = 0.12f;
    private const float HOMING_DELAY_MAX = 0.4f;

    /// <summary>
    /// Velocity fully reaches the approach at HomingDelay + HomingBlendDuration after spawn, which
    /// is 0.47–1.15 s.
    /// </summary>
    private const float HOMING_BLEND_DURATION_MIN = 0.35f;
    private const float HOMING_BLEND_DURATION_MAX = 0.75f;

    private const float HOMING_SPEED_MIN = 160f;
    private const float HOMING_SPEED_MAX = 420f;

    /// <summary>
    /// Update squares this once and compares it with squared distances, so the collect test needs
    /// no square root.
    /// </summary>
    private const float COLLECT_RADIUS = 36f;
    /// <summary>
    /// Per-second decay rate used as exp(-BURST_DRAG × dt). After one second of targeted ticks the
    /// burst velocity keeps e^-1.4 ≈ 25%, whatever the tick length.
    /// </summary>
    private const float BURST_DRAG = 1.4f;

    #endregion

    #region Loss-burst and despawn constants

    // Safety cap on the number of pixels one loss explosion may emit.
    private const int LOSS_EXPLOSION_MAX_PARTICLES = 500;
    /// <summary>
    /// Faster than normal bursts so loss pixels clear the screen. They leave only through the
    /// despawn rectangle.
    /// </summary>
    private const float LOSS_EXPLODE_SPEED_MIN = 140f;
    private const float LOSS_EXPLODE_SPEED_MAX = 780f;

    /// <summary>
    /// Pixels that drift beyond this many virtual pixels past any edge despawn instead of being
    /// collected — keeps off-screen pixels from accumulating invisible state.
    /// </summary>
    private const float LOSS_DESPAWN_MARGIN = 48f;

    #endregion

    /// <summary>
    /// Pixel palette — blue tints, premultiplied to <see cref="PIXEL_ALPHA"/> opacity.
    /// </summary>
    private static readonly Color[] PixelColours =
    {
        WithAlpha(new Color(70, 130, 255)),
        WithAlpha(new Color(90, 160, 255)),
        WithAlpha(new Color(50, 100, 220)),
        WithAlpha(new Color(120, 180, 255)),
        WithAlpha(new Color(40, 90, 200)),
    };

    /// <summary>
    /// Centre anchor (not a corner one) so rotation around each pixel's own midpoint
    /// looks intentional rather than wheeling around a fixed corner.
    /// </summary>
    private static readonly Vector2 PixelOrigin = new(0.5f, 0.5f);

    /// <summary>
    /// Holds both collectible and loss-explosion pixels; IsLossExplosion tells them apart.
    /// </summary>
    private readonly List<Particle> _particles = [];

    /// <summary>
    /// Scales RGB by 0.7, and 178 is about 0.7 × 255, which gives the premultiplied colour that
    /// SpriteBatch's default alpha blending expects. The byte cast truncates, so (70, 130, 255)
    /// becomes (49, 91, 178, 178).
    /// </summary>
    private static Color WithAlpha(Color colour)
        => new(
            (byte)(colour.R * PIXEL_ALPHA),
            (byte)(colour.G * PIXEL_ALPHA),
            (byte)(colour.B * PIXEL_ALPHA),
            (byte)178);

    /// <summary>
    /// Number of live collectible pixels (loss-explosion pixels are not counted).
    /// </summary>
    public int CollectableCount
    {
        get
        {
            var count = 0;
            foreach (var p in _particles)
            {
                if (!p.IsLossExplosion) count++;
            }

            return count;
        }
    }

    /// <summary>
    /// Removes every collectible pixel at once; loss-explosion pixels are left in place.
    /// </summary>
    /// <returns>How many pixels were removed.</returns>
    public int CollectAll()
    {
        var count = 0;
        // Iterates backwards so RemoveAt never shifts an element that has not been visited yet.
        for (var i = _particles.Count - 1; i >= 0; i--)
        {
            if (!_particles[i].IsLossExplosion)
            {
                _particles.RemoveAt(i);
                count++;
            }
        }

        return count;
    }

    #region Spawning

    /// <summary>
    /// Emits a tight burst of debris pieces at <paramref name="centre"/> on
    /// uniformly random headings with per-piece size, rotation, angular velocity,
    /// and speed. Each piece carries a randomised <c>HomingDelay</c>,
    /// <c>HomingBlendDuration</c> and <c>HomingSpeed</c> used by <see cref="Update"/>.
    /// </summary>
    /// <param name="centre">World-space midpoint of the impact.</param>
    /// <param name="random">
    /// Caller-supplied RNG (rejected when <see langword="null"/>), reused for this
    /// burst's heading/size/spin/speed picks.
    /// </param>
    /// <param name="countMultiplier">
    /// Optional multiplier applied to the base burst count (minimum effective multiplier is 1).
    /// </param>
    public void SpawnBurst(Vector2 centre, Random random, int countMultiplier = 1)
    {
        // Throws before any pixel is added, so a failed call leaves the field unchanged.
        ArgumentNullException.ThrowIfNull(random);

        // A zero or negative multiplier counts as 1, so a burst always emits at least 5 pieces.
        var multiplier = Math.Max(1, countMultiplier);
        var count = random.Next(PARTICLES_PER_BURST_MIN, PARTICLES_PER_BURST_MAX + 1) * multiplier;
        for (var i = 0; i < count; i++)
        {
            var heading = (float)(random.NextDouble() * Math.PI * 2);
            var speed = MathHelper.Lerp(BURST_SPEED_MIN, BURST_SPEED_MAX, (float)random.NextDouble());

            var sizeRaw = MathHelper.Lerp(SIZE_MIN, SIZE_MAX, (float)random.NextDouble());
            // Rounding gives whole sizes from 6 to 10. Max(1) keeps the drawn square from
            // collapsing to zero.
            var size = Math.Max(1, (int)MathF.Round(sizeRaw));

            var spin = MathHelper.Lerp(SPIN_SPEED_MIN, SPIN_SPEED_MAX, (float)random.NextDouble());
            if (random.Next(2) == 0) spin = -spin;

            _particles.Add(new Particle
            {
                X = centre.X,
                Y = centre.Y,
                VelX = MathF.Cos(heading) * speed,
                VelY = MathF.Sin(heading) * speed,
                Rotation = (float)(random.NextDouble() * Math.PI * 2),
                AngularVelocity = spin,
                Age = 0f,
                HomingDelay = MathHelper.Lerp(HOMING_DELAY_MIN, HOMING_DELAY_MAX, (float)random.NextDouble()),
                HomingBlendDuration = MathHelper.Lerp(HOMING_BLEND_DURATION_MIN, HOMING_BLEND_DURATION_MAX, (float)random.NextDouble()),
                HomingSpeed = MathHelper.Lerp(HOMING_SPEED_MIN, HOMING_SPEED_MAX, (float)random.NextDouble()),
                Size = size,
                Colour = PixelColours[random.Next(PixelColours.Length)],
                IsLossExplosion = false,
            });
        }
    }

    /// <summary>
    /// Emits a loss-explosion burst at <paramref name="origin"/>. Unlike
    /// <see cref="SpawnBurst"/> these pixels never home to the player and are never
    /// collected (<c>IsLossExplosion = true</c>); they fly outward until they leave
    /// the despawn rectangle.
    /// </summary>
    /// <param name="origin">World-space centre of the burst.</param>
    /// <param name="pixelCount">
    /// Number of pixels to emit, clamped to <c>[0, LOSS_EXPLOSION_MAX_PARTICLES]</c>.
    /// </param>
    /// <param name="random">
    /// Caller-supplied RNG, reused for each pixel's heading/size/spin/speed picks.
    /// </param>
    public void SpawnLossExplosion(Vector2 origin, int pixelCount, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);

        // A negative count emits nothing, and anything above 500 is cut to 500.
        var count = Math.Min(Math.Max(0, pixelCount), LOSS_EXPLOSION_MAX_PARTICLES);
        for (var i = 0; i < count; i++)
        {
            var heading = (float)(random.NextDouble() * Math.PI * 2);
            var speed = MathHelper.Lerp(LOSS_EXPLODE_SPEED_MIN, LOSS_EXPLODE_SPEED_MAX, (float)random.NextDouble());

            var sizeRaw = MathHelper.Lerp(SIZE_MIN, SIZE_MAX, (float)random.NextDouble());
            var size = Math.Max(1, (int)MathF.Round(sizeRaw));

            var spin = MathHelper.Lerp(SPIN_SPEED_MIN, SPIN_SPEED_MAX, (float)random.NextDouble());
            if (random.Next(2) == 0) spin = -spin;

            _particles.Add(new Particle
            {
                X = origin.X,
                Y = origin.Y,
                VelX = MathF.Cos(heading) * speed,
                VelY = MathF.Sin(heading) * speed,
                Rotation = (float)(random.NextDouble() * Math.PI * 2),
                AngularVelocity = spin,
                Age = 0f,
                HomingDelay = 0f,
                HomingBlendDuration = 0f,
                HomingSpeed = 0f,
                Size = size,
                Colour = PixelColours[random.Next(PixelColours.Length)],
                IsLossExplosion = true,
            });
        }
    }

    #endregion

    #region Update

    /// <summary>
    /// Advances every pixel by <paramref name="elapsedSeconds"/>, optionally blending
    /// each one toward <paramref name="collectTarget"/> once its
    /// <see cref="Particle.HomingDelay"/> has elapsed, and returns the count of
    /// pixels that reached the target this tick — already removed from
    /// the field by the time this method returns.
    /// </summary>
    /// <param name="elapsedSeconds">Seconds since the previous tick.</param>
    /// <param name="collectTarget">
    /// World-space point pixels home toward. <see langword="null"/> disables homing and
    /// lets each pixel drift until it ages past 4&nbsp;s or exits the
    /// LOSS_DESPAWN_MARGIN despawn rectangle, without scoring.
    /// </param>
    /// <param name="virtualWidth">Logical width — pixels drifting past
    /// <c>0 - LOSS_DESPAWN_MARGIN</c> or <c>virtualWidth + LOSS_DESPAWN_MARGIN</c> despawn.</param>
    /// <param name="virtualHeight">Logical height — same despawn rule on the y axis.</param>
    /// <returns>How many pixels were collected (reached the target) this tick.</returns>
    public int Update(float elapsedSeconds, Vector2? collectTarget, float virtualWidth, float virtualHeight)
    {
        // A zero or negative dt returns before anything ages or moves, so pixels stay frozen for
        // that tick.
        if (elapsedSeconds <= 0f || _particles.Count == 0)
        {
            return 0;
        }

        var collected = 0;
        var hasTarget = collectTarget.HasValue;
        var targetX = hasTarget ? collectTarget!.Value.X : 0f;
        var targetY = hasTarget ? collectTarget!.Value.Y : 0f;
        var collectRadiusSq = COLLECT_RADIUS * COLLECT_RADIUS;
        // The despawn rectangle extends 48 px beyond each edge. For a 320×180 view, x must stay
        // within [-48, 368] and y within [-48, 228].
        var leftEdge = 0f - LOSS_DESPAWN_MARGIN;
        var rightEdge = virtualWidth + LOSS_DESPAWN_MARGIN;
        var topEdge = 0f - LOSS_DESPAWN_MARGIN;
        var bottomEdge = virtualHeight + LOSS_DESPAWN_MARGIN;

        // Iterates backwards so RemoveAt inside the loop does not skip pixels.
        for (var i = _particles.Count - 1; i >= 0; i--)
        {
            // p is a copy of the struct. Its changes persist only through the _particles[i] = p
            // write-back on each surviving path.
            var p = _particles[i];
            // Age grows on every path, including loss pixels, where nothing reads it.
            p.Age += elapsedSeconds;

            // Loss-explosion pixels: pure ballistic drift, no homing, no age limit.
            if (p.IsLossExplosion)
            {
                p.X += p.VelX * elapsedSeconds;
                p.Y += p.VelY * elapsedSeconds;
                p.Rotation += p.AngularVelocity * elapsedSeconds;

                if (p.X < leftEdge || p.X > rightEdge || p.Y < topEdge || p.Y > bottomEdge)
                {
                    _particles.RemoveAt(i);
                    continue;
                }

                _particles[i] = p;
                continue;
            }

            // With no target, collectible pixels keep their velocity with no drag. They leave only
            // by age or by the rectangle, and are never counted.
            if (!hasTarget)
            {
                p.X += p.VelX * elapsedSeconds;
                p.Y += p.VelY * elapsedSeconds;
                p.Rotation += p.AngularVelocity * elapsedSeconds;

                if (p.X < leftEdge || p.X > rightEdge || p.Y < topEdge || p.Y > bottomEdge || p.Age > 4f)
                {
                    _particles.RemoveAt(i);
                    continue;
                }

                _particles[i] = p;
                continue;
            }

            // The distance is checked before moving, so a pixel already inside the radius (for
            // example, when the target moved onto it) is collected without a step.
            var dx = targetX - p.X;
            var dy = targetY - p.Y;
            var distSq = (dx * dx) + (dy * dy);
            if (distSq <= collectRadiusSq)
            {
                _particles.RemoveAt(i);
                collected++;
                continue;
            }

            // Fade the original heading away before blending toward the player so pixels
            // visibly ease from drifting on the burst line instead of kinking immediately
            // at release.
            p.VelX *= MathF.Exp(-BURST_DRAG * elapsedSeconds);
            p.VelY *= MathF.Exp(-BURST_DRAG * elapsedSeconds);

            // Until HomingDelay passes, a pixel only slows under drag and keeps its burst heading.
            if (p.Age > p.HomingDelay && distSq > 0.01f)
            {
                var dist = MathF.Sqrt(distSq);
                var dirX = dx / dist;
                var dirY = dy / dist;
                var targetVelX = dirX * p.HomingSpeed;
                var targetVelY = dirY * p.HomingSpeed;

                // This is progress through the blend window. For example, with delay 0.2, duration
                // 0.5 and age 0.45, progress is 0.5. Max(0.01) prevents division by a zero
                // duration. After smoothstep, 0.25 becomes about 0.156 and 0.5 stays 0.5.
                var lerpT = MathHelper.Clamp(
                    (p.Age - p.HomingDelay) / Math.Max(0.01f, p.HomingBlendDuration),
                    0f,
                    1f);
                // Smoothstep the blend factor so the handoff starts and ends soft
                // instead of linearly clamping.
                lerpT = lerpT * lerpT * (3f - (2f * lerpT));

                // The blend starts from the already-blended velocity of the previous tick. From
                // lerpT = 1 the velocity equals the approach velocity exactly, and the drag above
                // is overwritten.
                p.VelX = MathHelper.Lerp(p.VelX, targetVelX, lerpT);
                p.VelY = MathHelper.Lerp(p.VelY, targetVelY, lerpT);
            }

            // Moving after the blend means this tick already travels on the new velocity.
            p.X += p.VelX * elapsedSeconds;
            p.Y += p.VelY * elapsedSeconds;
            p.Rotation += p.AngularVelocity * elapsedSeconds;

            // The second check collects pixels that enter the radius during this tick's move, so
            // they count now rather than on the next tick.
            var dxAfter = targetX - p.X;
            var dyAfter = targetY - p.Y;
            if ((dxAfter * dxAfter) + (dyAfter * dyAfter) <= collectRadiusSq)
            {
                _particles.RemoveAt(i);
                collected++;
                continue;
            }

            _particles[i] = p;
        }

        return collected;
    }

    #endregion

    #region Drawing

    /// <summary>
    /// Draws each pixel with the shared white pixel texture as a square at its
    /// <see cref="Particle.Size"/> pixel size with the assigned colour and rotation.
    /// Must be called inside a sprite-batch <c>Begin</c> ... <c>End</c> block.
    /// </summary>
    /// <param name="spriteBatch">The renderer already inside a sprite-batch block.</param>
    /// <param name="whitePixel">Shared single-pixel white texture.</param>
    public void Draw(SpriteBatch spriteBatch, Texture2D whitePixel)
    {
        if (spriteBatch is null || whitePixel is null || _particles.Count == 0)
        {
            return;
        }

        foreach (var p in _particles)
        {
            // Scale equals Size because the texture is a single pixel. PixelOrigin is in texture
            // pixels, so (0.5, 0.5) puts the pixel's middle at (X, Y) and rotation turns about it.
            spriteBatch.Draw(
                whitePixel,
                new Vector2(p.X, p.Y),
                null,
                p.Colour,
                p.Rotation,
                PixelOrigin,
                p.Size,
                SpriteEffects.None,
                0f);
        }
    }

    #endregion

    /// <summary>Drops every live pixel. Safe to call multiple times.</summary>
    public void Clear()
    {
        // Unlike CollectAll, this also removes loss-explosion pixels, and it reports no count.
        _particles.Clear();
    }

    /// <summary>
    /// Per-pixel state. All fields are value-typed and written back through the
    /// list indexer (see <see cref="Update"/>), with no heap traffic per pixel per tick.
    /// </summary>
    private struct Particle
    {
        public float X;
        public float Y;
        public float VelX;                // Unit direction × burst speed
        public float VelY;
        public float Rotation;            // Radians, integrated from AngularVelocity
        public float AngularVelocity;     // Radians/second — sign gives spin direction
        public float Age;                 // Seconds lived, drives the delayed-homing gate
        public float HomingDelay;         // Randomised 0.12–0.4s before the homing blend
        public float HomingBlendDuration; // Randomised window over which the velocity blends into the approach
        public float HomingSpeed;         // Randomised 160–420 px/s target approach speed
        public int Size;                  // 6 to 10 pixels
        public Color Colour;              // Assigned at spawn, never changes
        public bool IsLossExplosion;      // Ballistic burst pixel; skips homing and collection
    }
}
