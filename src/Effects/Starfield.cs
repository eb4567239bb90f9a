using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Blitterzone.Effects;

public sealed class Starfield
{
    private const int STAR_COUNT = 120;
    private const int MIN_STAR_SIZE = 3;
    private const float STAR_ALPHA = 0.4f;
    private const float HYPERDRIVE_SPEED_MULTIPLIER = 12.0f;
    /// <summary>
    /// At full warp a 150 px/sec star gains 150 × 0.55 = 82.5 px of trail.
    /// </summary>
    private const float HYPERDRIVE_STREAK_PER_SPEED = 0.55f;
    private const float WARP_ENGAGE_SECONDS = 0.55f;
    private const float WARP_DISENGAGE_SECONDS = 1.1f;
    private readonly Star[] _stars;
    private readonly int _virtualWidth;
    private readonly int _virtualHeight;
    private readonly Random _random;
    private float _warpIntensity;
    private float _warpTarget;

    public float WarpIntensity => _warpIntensity;
    /// <summary>
    /// Both setters clamp to 0 or above, and the blend interpolates between clamped ends, so this
    /// stays non-negative.
    /// </summary>
    private float _cruiseSpeedScale = 1.0f;

    /// <summary>
    /// Multiplier applied to each star's normal cruise speed (before the
    /// warp-intensity multiplier stacks on top). 1.0 = resting behaviour;
    /// values less than 1 slow the star scroll and higher values speed it up.
    /// Negative values are clamped to 0 (the starfield freezes in place).
    /// </summary>
    public float CruiseSpeedScale => _cruiseSpeedScale;


    /// <summary>
    /// Sets the cruise speed scale instantly. The blend machinery is
    /// reset so a subsequent <see cref="Update"/> sits at the requested
    /// value rather than catching up to a stale blend target.
    /// </summary>
    public void SetCruiseSpeedScale(float scale)
    {
        _cruiseSpeedScale = Math.Max(0.0f, scale);
        _cruiseBlendTo = _cruiseSpeedScale;
        _cruiseBlending = false;
    }

    /// <summary>
    /// Begins a smooth ease transition from the current
    /// <see cref="CruiseSpeedScale"/> to <paramref name="targetScale"/>
    /// over <paramref name="durationSeconds"/>. Subsequent
    /// <see cref="Update"/> calls advance the blend. The
    /// effective scale at any moment is exposed via
    /// <see cref="CruiseSpeedScale"/>; <see cref="IsCruiseSettled"/>
    /// indicates when the blend has reached its target.
    /// </summary>
    public void BeginCruiseSpeedScale(float targetScale, float durationSeconds)
    {
        // The blend starts from the current value, even one partway through another blend, so
        // retargeting never jumps.
        _cruiseBlendFrom = _cruiseSpeedScale;
        _cruiseBlendTo = Math.Max(0.0f, targetScale);
        _cruiseBlendDuration = Math.Max(0.01f, durationSeconds);
        _cruiseBlendElapsed = 0.0f;
        _cruiseBlending = true;
    }

    /// <summary>
    /// True when no cruise-speed blend is in progress and the scale is
    /// sitting at its target value.
    /// </summary>
    public bool IsCruiseSettled => !_cruiseBlending;

    /// <summary>
    /// True when the hyperdrive intensity has reached its current target.
    /// </summary>
    public bool IsWarpSettled => Math.Abs(_warpIntensity - _warpTarget) < 0.01f;

    /// <summary>
    /// Elapsed time since the cruise-speed blend started.
    /// </summary>
    private float _cruiseBlendElapsed;

    /// <summary>
    /// Cruise-speed blend duration (seconds). Values less than <c>0.01</c>
    /// are clamped up at write time so a 0-duration blend does not
    /// divide-by-zero.
    /// </summary>
    private float _cruiseBlendDuration;

    /// <summary>
    /// True while a cruise-speed blend is in progress; <see cref="IsCruiseSettled"/>
    /// surfaces this.
    /// </summary>
    private bool _cruiseBlending;

    /// <summary>
    /// Start value of the in-progress cruise-speed blend (i.e. the
    /// scale we were at when <see cref="BeginCruiseSpeedScale"/> was
    /// called). The blend ramps from here to
    /// <see cref="_cruiseBlendTo"/> over <see cref="_cruiseBlendDuration"/>.
    /// </summary>
    private float _cruiseBlendFrom = 1.0f;

    /// <summary>
    /// End value of the in-progress cruise-speed blend. Set by
    /// either <see cref="SetCruiseSpeedScale"/> (instantly) or
    /// <see cref="BeginCruiseSpeedScale"/> (a new target).
    /// </summary>
    private float _cruiseBlendTo = 1.0f;

    public Starfield(int virtualWidth, int virtualHeight, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);

        _virtualWidth = virtualWidth;
        _virtualHeight = virtualHeight;
        _random = random;
        _stars = new Star[STAR_COUNT];

        for (int i = 0; i < _stars.Length; i++)
        {
            // Every initial star is seeded inside the visible field, so the backdrop is full from
            // the first frame.
            _stars[i] = CreateStar(randomizeY: true);
        }
    }

    public void EngageWarp()
    {
        // The cue plays only when the target was not already full, so repeated calls don't
        // retrigger it. It still plays if engage interrupts a disengage ramp.
        if (_warpTarget < 1.0f)
        {
            Resources.ResourceManager.Play(Resources.ResourceKey.SfxWarp);
        }
        _warpTarget = 1.0f;
    }

    /// <summary>
    /// Marks the hyperdrive as ending. The intensity does not snap — Update
    /// eases _warpIntensity toward the new target so streaks visibly draw back
    /// rather than flickering out.
    /// </summary>
    public void DisengageWarp() => _warpTarget = 0.0f;

    /// <summary>
    /// Snaps straight to rest with no ease and no sound. Stars already recycled keep their taller
    /// off-screen offsets.
    /// </summary>
    public void ResetWarp()
    {
        _warpIntensity = 0.0f;
        _warpTarget = 0.0f;
    }

    public void Update(float elapsedSeconds)
    {
        if (_cruiseBlending)
        {
            _cruiseBlendElapsed += elapsedSeconds;
            float t = Math.Clamp(_cruiseBlendElapsed / _cruiseBlendDuration, 0.0f, 1.0f);
            _cruiseSpeedScale = Lerp(_cruiseBlendFrom, _cruiseBlendTo, EaseInOutSine(t));
            if (t >= 1.0f)
            {
                // Assigning the exact target means the settled value carries no round-off from the
                // cosine ease.
                _cruiseSpeedScale = _cruiseBlendTo;
                _cruiseBlending = false;
            }
        }

        // The ramp is linear. A full 0→1 takes 0.55 s (about 0.03 per frame at 60 fps) and a full
        // 1→0 takes 1.1 s.
        if (Math.Abs(_warpIntensity - _warpTarget) > 0.001)
        {
            // Engaging is punchy; disengaging draws the streaks out a
            // bit more slowly.
            float seconds = _warpTarget > _warpIntensity ? WARP_ENGAGE_SECONDS : WARP_DISENGAGE_SECONDS;
            float delta = elapsedSeconds / Math.Max(0.01f, seconds);
            // Min and Max stop the step at the target so the intensity never overshoots.
            _warpIntensity = _warpIntensity < _warpTarget
                ? Math.Min(_warpTarget, _warpIntensity + delta)
                : Math.Max(_warpTarget, _warpIntensity - delta);
        }

        // During hyperdrive each star's normal per-star Speed (set when the
        // star was spawned, in a 28–150 px/sec band) gets multiplied so the
        // wave visibly accelerates downward — at full ramp every star is
        // moving 12× faster. The cruise-speed scale stacks on top.
        float speedMultiplier = _cruiseSpeedScale * (1.0f + _warpIntensity * (HYPERDRIVE_SPEED_MULTIPLIER - 1.0f));

        for (int i = 0; i < _stars.Length; i++)
        {
            // The ref makes the move and the respawn below write back into the array; Star is a
            // struct, so a local copy would lose them.
            ref Star star = ref _stars[i];
            // Cruise scale and warp multiply together: at warp 0.5 the factor is 1 + 0.5 × 11 =
            // 6.5, so a 100 px/sec star at cruise 1.0 moves 650 px/sec.
            star.Y += star.Speed * speedMultiplier * elapsedSeconds;

            // Cull a star once its *trailing* edge has passed the bottom of
            // the playfield (Y - streakLength).
            bool scrolledOffBottom = star.Y - StreakLength(in star) >= _virtualHeight;
            if (scrolledOffBottom)
            {
                star = CreateStar(randomizeY: false);
            }
        }
    }

    /// <summary>
    /// Linear interpolation helper used by the cruise-speed blend.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Smooth-in-smooth-out 0→1 ease curve used by the cruise-speed
    /// blend.
    /// </summary>
    private static float EaseInOutSine(float t) =>
        -(MathF.Cos(MathF.PI * t) - 1.0f) / 2.0f;

    /// <summary>
    /// These are opaque. WithAlpha later replaces their alpha with STAR_ALPHA.
    /// </summary>
    private static readonly Color[] StarColours = new[]
    {
        new Color(220, 220, 255),
        new Color(180, 200, 255),
        new Color(255, 255, 200),
        new Color(160, 220, 255),
        new Color(255, 200, 180),
        Color.White,
        new Color(140, 180, 255),
    };

    private struct Star
    {
        public float X;
        public float Y;
        public float Speed;
        public Color Colour;
        public int Size;
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel)
    {
        foreach (var star in _stars)
        {
            // Draw a vertical streak whose length grows with the warp intensity —
            // at full hyperdrive the stars become long light-trails.
            float streakLength = StreakLength(in star);
            // The streak is never shorter than the star, and rounding up keeps a fractional trail
            // visible.
            int streakHeight = Math.Max(star.Size, (int)Math.Ceiling(streakLength));
            // The body extends upward from the star's base by streakHeight.
            int rectY = (int)(star.Y - streakHeight + star.Size);
            spriteBatch.Draw(pixel, new Rectangle((int)star.X, rectY, star.Size, streakHeight), star.Colour);
        }
    }

    /// <summary>
    /// The vertical extent of a star's drawn streak: just the star's size
    /// while holding steady, stretching to a long trail as hyperdrive ramps up.
    /// </summary>
    private float StreakLength(in Star star)
    {
        if (_warpIntensity <= 0.001f)
        {
            return star.Size;
        }
        // During hyperdrive the trail length scales with each star's own
        // speed, so faster stars light up into longer vertical bars.
        return star.Size + star.Speed * HYPERDRIVE_STREAK_PER_SPEED * _warpIntensity;
    }

    private Star CreateStar(bool randomizeY)
    {
        // Three size cohorts; movement speed varies with the cohort
        // (distant = slow, close = fast), reinforcing the parallax impression.
        int band = _random.Next(3);
        var (speed, size, colour) = band switch
        {
            // Distant dim specks: tiny 3px, slow, dimmed colour.
            0 => (28.0f + (float)_random.NextDouble() * 22.0f, MIN_STAR_SIZE, Dim(StarColours[_random.Next(StarColours.Length)], 0.45f)),
            // Mid-field stars: medium 4px, dim, slow.
            1 => (55.0f + (float)_random.NextDouble() * 35.0f, MIN_STAR_SIZE + 1, Dim(StarColours[_random.Next(StarColours.Length)], 0.75f)),
            // Foreground / close stars: chunky 4-5px, faster, full brightness.
            _ => (95.0f + (float)_random.NextDouble() * 55.0f, MIN_STAR_SIZE + (_random.Next(2) == 0 ? 1 : 2), StarColours[_random.Next(StarColours.Length)]),
        };

        // Apply the global starfield opacity so the stars recede behind the
        // gameplay rather than competing with it for attention.
        colour = WithAlpha(colour, STAR_ALPHA);
        // randomizeY = true: spawn inside the visible field (initial seeding).
        // randomizeY = false: reset off-screen above the visible area (recycling
        // after a star crosses the bottom edge).
        float startY = randomizeY
            ? (_random.Next(_virtualHeight / size)) * size
            : -Math.Max(size, (int)(size + speed * HYPERDRIVE_STREAK_PER_SPEED * _warpIntensity));
        // X is snapped to a grid of the star's own size within [0, virtualWidth - size].
        int maxX = Math.Max(0, _virtualWidth - size);
        // X snaps to the same grid: width 320 and size 3 give Next(106), so X runs 0..315. Fields
        // narrower than one star put every star at 0.
        float startX = maxX > 0 ? _random.Next(maxX / size + 1) * size : 0;

        return new Star
        {
            X = startX,
            Y = startY,
            // Per-star velocity, sampled once per star lifetime.
            Speed = speed,
            Colour = colour,
            Size = size,
        };
    }

    /// <summary>
    /// Multiplies each RGB component by <paramref name="factor"/> while
    /// preserving the alpha channel.
    /// </summary>
    private static Color Dim(Color colour, float factor)
    {
        // Every factor used here is at most 1, so the byte casts truncate but never wrap.
        return new Color(
            (byte)(colour.R * factor),
            (byte)(colour.G * factor),
            (byte)(colour.B * factor),
            colour.A);
    }

    /// <summary>
    /// Overrides the source colour's existing alpha with a uniform value
    /// (see STAR_ALPHA) so the whole field composes uniformly into
    /// the background.
    /// </summary>
    private static Color WithAlpha(Color colour, float alpha)
    {
        // With STAR_ALPHA 0.4 this gives 255 × 0.4 = 102.
        return new Color(colour.R, colour.G, colour.B, (byte)(255 * Math.Clamp(alpha, 0.0f, 1.0f)));
    }
}
