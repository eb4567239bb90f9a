/*
 * Runs one boss enemy from its entry to the end of its death effects. The boss starts fully above
 * the screen and moves straight down to a park height. It then roams inside a margin band,
 * bouncing off the edges and sometimes taking a new random heading. Each Hit lowers a counter from
 * MAX_HITS, and a non-lethal hit starts a blue/white flash; reaching zero, or calling Kill,
 * switches the boss to dying. BeginDeathBurst then fills the caller's shrapnel list and starts
 * explosions that this object updates, draws and prunes, while Draw fades the sprite over the
 * first half second.
 */
using Blitterzone.Effects;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Blitterzone.Aliens
{
    public sealed class AlienBoss
    {
        /// <summary>
        /// Number of Hit calls that kill the boss; also the denominator of the health bar fraction.
        /// </summary>
        private const int MAX_HITS = 50;
        private const float DRAW_SCALE = 3f;
        private const float ENTER_SPEED = 160f;
        /// <summary>
        /// With a virtual height of 720 the boss parks at y = 129.6.
        /// </summary>
        private const float PARK_Y_FRACTION = 0.18f;       // horizon base height while visible
        private const float MOVE_SPEED = 140f;             // roaming pixels/second
        private const float MOVE_MARGIN = 48f;             // gap from virtual screen edges
        /// <summary>
        /// For a 64x48 texture drawn at scale 3 the body is 192x144, so the weak-point window is
        /// 53x40 after truncation.
        /// </summary>
        private const float WEAK_POINT_FRACTION = 0.28f;   // small hit window at dome centre
        private const float HEALTH_BAR_WIDTH = 420f;
        private const float HEALTH_BAR_HEIGHT = 18f;
        private const float HEALTH_BAR_GAP = 28f;
        private const int DEATH_EXPLOSION_COUNT = 20;
        private const int DEATH_SHRAPNEL_COUNT = 40;
        private const float DEATH_EXPLOSION_SCALE = 3.5f;
        /// <summary>
        /// Extra explosion clusters stop being added once this much time has passed since
        /// BeginDeathBurst.
        /// </summary>
        private const float DEATH_EXPLOSION_BURST_SECONDS = 1.6f;
        /// <summary>
        /// At two explosions per 0.08 s interval, about 20 intervals fit in 1.6 s, adding roughly
        /// 40 explosions to the initial 20.
        /// </summary>
        private const float DEATH_EXTRA_EXPLOSION_INTERVAL = 0.08f;
        private const float SHRAPNEL_SPEED_MIN = 90f;
        private const float SHRAPNEL_SPEED_MAX = 220f;
        private const float SHRAPNEL_SPIN_MIN = 1.2f;
        private const float SHRAPNEL_SPIN_MAX = 4.5f;
        private const float SHRAPNEL_SPAWN_RADIUS_FRACTION = 0.55f;

        // Brief flash when a non-lethal hit lands (bullet or missile) — blue, then back to white
        private const float HIT_FLASH_DURATION_SECONDS = 0.5f;
        /// <summary>
        /// The flash colour is the parity of (int)(remaining * 16), so it switches between blue and
        /// white every 1/16 s.
        /// </summary>
        private const float HIT_FLASH_TOGGLE_HZ = 16f;

        /// <summary>
        /// Each shard picks one of these keys uniformly at random.
        /// </summary>
        private static readonly ResourceKey[] ShrapnelKeys =
        {
            ResourceKey.AlienBossShrapnel01,
            ResourceKey.AlienBossShrapnel02,
            ResourceKey.AlienBossShrapnel03,
            ResourceKey.AlienBossShrapnel04,
            ResourceKey.AlienBossShrapnel05,
            ResourceKey.AlienBossShrapnel06,
            ResourceKey.AlienBossShrapnel07,
            ResourceKey.AlienBossShrapnel08,
            ResourceKey.AlienBossShrapnel09,
            ResourceKey.AlienBossShrapnel10
        };

        private static readonly Color HealthBarBack = new(40, 40, 50);
        private static readonly Color HealthBarFill = new(220, 48, 64);
        private static readonly Color HealthBarBorder = new(220, 220, 230);
        private static readonly Color HitFlashBlue = new(140, 210, 255);

        private readonly int _textureWidth;
        private readonly int _textureHeight;
        private readonly float _parkY;
        private readonly int _virtualWidth;
        private readonly int _virtualHeight;
        /// <summary>
        /// Owned by the boss: filled by SpawnExplosionCluster, advanced and pruned in
        /// UpdateDeathExplosions, drawn in Draw.
        /// </summary>
        private readonly List<ExplosionAnimation> _deathExplosions = new();
        /// <summary>
        /// Used only for roaming headings; the death effects use the Random passed to
        /// BeginDeathBurst.
        /// </summary>
        private readonly Random _random;

        private Vector2 _position;
        private Vector2 _velocity;
        private bool _entered;
        private bool _dying;
        /// <summary>
        /// Makes BeginDeathBurst effective only on its first call.
        /// </summary>
        private bool _deathBurstStarted;
        private float _deathElapsed;
        private float _extraExplosionCooldown;
        private float _hitFlashRemaining;
        private int _hitsRemaining = MAX_HITS;
        private int _deathExplosionFrameWidth;
        private int _deathExplosionFrameHeight;
        /// <summary>
        /// Stays null until BeginDeathBurst runs, and that keeps UpdateDeathExplosions from adding
        /// extra clusters before the burst starts.
        /// </summary>
        private Random? _deathRandom;

        public AlienBoss(
            int textureWidth,
            int textureHeight,
            int virtualWidth,
            int virtualHeight,
            Random random)
        {
            ArgumentNullException.ThrowIfNull(random);

            _textureWidth = textureWidth;
            _textureHeight = textureHeight;
            _virtualWidth = virtualWidth;
            _virtualHeight = virtualHeight;
            _random = random;
            float spriteHeight = textureHeight * DRAW_SCALE;
            _parkY = virtualHeight * PARK_Y_FRACTION;
            float spriteWidth = textureWidth * DRAW_SCALE;
            // Centred horizontally and fully off-screen above the top with a 40 px gap; a 144 px
            // tall sprite starts at y = -184.
            _position = new Vector2(
                (virtualWidth - spriteWidth) * 0.5f,
                -spriteHeight - 40f);
            // The entry phase ignores this velocity, and a new heading is picked again on arrival.
            PickNewMoveDirection();
        }

        /// <summary>
        /// Becomes false as soon as dying starts, even while the death explosions are still
        /// playing.
        /// </summary>
        public bool IsAlive => _hitsRemaining > 0 && !_dying;
        public bool IsDying => _dying;
        public Vector2 Centre => GetCentre();
        /// <summary>
        /// Position and scaled size are truncated to ints.
        /// </summary>
        public Rectangle Bounds => new Rectangle(
            (int)_position.X,
            (int)_position.Y,
            (int)(_textureWidth * DRAW_SCALE),
            (int)(_textureHeight * DRAW_SCALE));
        /// <summary>
        /// Small weak-point window at the dome centre; only hits here can damage the boss.
        /// </summary>
        public Rectangle HitBounds
        {
            get
            {
                Rectangle body = Bounds;
                // Math.Max keeps the window at least 1x1 for very small sprites.
                int w = Math.Max(1, (int)(body.Width * WEAK_POINT_FRACTION));
                int h = Math.Max(1, (int)(body.Height * WEAK_POINT_FRACTION));
                return new Rectangle(
                    body.X + (body.Width - w) / 2,
                    body.Y + (body.Height - h) / 2,
                    w,
                    h);
            }
        }

        public void Update(float elapsedSeconds)
        {
            // The flash timer keeps counting down while dying, though Draw no longer shows the
            // flash then.
            if (_hitFlashRemaining > 0f)
            {
                _hitFlashRemaining = Math.Max(0f, _hitFlashRemaining - elapsedSeconds);
            }

            if (_dying)
            {
                UpdateDeathExplosions(elapsedSeconds);
                return;
            }

            // Moving at 160 px/s, descending from -184 to 129.6 takes about 1.96 s.
            if (!_entered)
            {
                _position.Y += ENTER_SPEED * elapsedSeconds;
                if (_position.Y >= _parkY)
                {
                    // Snaps to the park height so a large frame step cannot overshoot it.
                    _position.Y = _parkY;
                    _entered = true;
                    PickNewMoveDirection();
                }

                return;
            }

            UpdateMovement(elapsedSeconds);
        }

        public void Hit()
        {
            // Hits on a dying or dead boss change nothing.
            if (!IsAlive)
            {
                return;
            }

            // Non-lethal bullet/missile strikes flash blue. The killing blow goes
            // straight into the smash sequence (no blue flash).
            _hitFlashRemaining = HIT_FLASH_DURATION_SECONDS;
            _hitsRemaining--;
            if (_hitsRemaining <= 0)
            {
                // Clamped so the health bar fraction never goes negative.
                _hitsRemaining = 0;
                _dying = true;
            }
        }

        /// <summary>
        /// Forces death without starting the flash; it does nothing if the boss is already dying.
        /// </summary>
        public void Kill()
        {
            if (!IsAlive)
            {
                return;
            }

            _hitsRemaining = 0;
            _dying = true;
        }

        /// <summary>
        /// Does not check _dying itself. A repeated call returns before the null checks, so later
        /// arguments are ignored.
        /// </summary>
        public void BeginDeathBurst(
            List<BossShrapnel> shrapnel,
            int explosionFrameWidth,
            int explosionFrameHeight,
            Random random)
        {
            if (_deathBurstStarted)
            {
                return;
            }

            ArgumentNullException.ThrowIfNull(shrapnel);
            ArgumentNullException.ThrowIfNull(random);

            _deathBurstStarted = true;
            // Restarts the death timer, so the sprite fade and the extra-explosion window are
            // measured from the burst.
            _deathElapsed = 0f;
            // The first extra cluster comes one interval after the initial cluster.
            _extraExplosionCooldown = DEATH_EXTRA_EXPLOSION_INTERVAL;
            _deathExplosionFrameWidth = explosionFrameWidth;
            _deathExplosionFrameHeight = explosionFrameHeight;
            _deathRandom = random;

            ResourceManager.Play(ResourceKey.SfxEnemyExplode);

            SpawnShrapnelRing(shrapnel, random);
            SpawnExplosionCluster(DEATH_EXPLOSION_COUNT, random, explosionFrameWidth, explosionFrameHeight);
        }

        public void Draw(SpriteBatch spriteBatch, ResourceManager resources, Texture2D pixel)
        {
            // After 0.5 s of dying the sprite and bar are skipped, but the explosions below are
            // still drawn.
            if (!_dying || _deathElapsed < 0.5f)
            {
                Texture2D? texture = resources.GetTexture(ResourceKey.AlienBoss);
                if (texture is not null)
                {
                    // Linear fade; at 0.25 s into the death the alpha is 0.5.
                    float alpha = _dying
                        ? MathHelper.Clamp(1f - (_deathElapsed / 0.5f), 0f, 1f)
                        : 1f;
                    Color tint = Color.White;
                    if (_hitFlashRemaining > 0f && !_dying)
                    {
                        tint = (((int)(_hitFlashRemaining * HIT_FLASH_TOGGLE_HZ) & 1) == 0)
                            ? HitFlashBlue
                            : Color.White;
                    }

                    spriteBatch.Draw(
                        texture,
                        _position,
                        null,
                        tint * alpha,
                        0f,
                        Vector2.Zero,
                        DRAW_SCALE,
                        SpriteEffects.None,
                        0f);
                }

                if (_entered && !_dying)
                {
                    DrawHealthBar(spriteBatch, pixel);
                }
            }

            foreach (ExplosionAnimation explosion in _deathExplosions)
            {
                explosion.Draw(spriteBatch, resources);
            }
        }

        private void SpawnShrapnelRing(List<BossShrapnel> shrapnel, Random random)
        {
            Vector2 centre = GetCentre();
            // For a 192x144 body the shards start 192 * 0.5 * 0.55 = 52.8 px from the centre.
            float spawnRadius = Math.Max(Bounds.Width, Bounds.Height) * 0.5f * SHRAPNEL_SPAWN_RADIUS_FRACTION;

            for (int i = 0; i < DEATH_SHRAPNEL_COUNT; i++)
            {
                ResourceKey key = ShrapnelKeys[random.Next(ShrapnelKeys.Length)];
                // Shards are spaced evenly, 9 degrees apart for 40 shards, then shifted by up to
                // ±0.175 rad.
                float baseAngle = (MathHelper.TwoPi * i) / DEATH_SHRAPNEL_COUNT;
                float jitter = (float)(random.NextDouble() - 0.5) * 0.35f;
                float angle = baseAngle + jitter;
                Vector2 outward = new(MathF.Cos(angle), MathF.Sin(angle));
                float speed = MathHelper.Lerp(SHRAPNEL_SPEED_MIN, SHRAPNEL_SPEED_MAX, (float)random.NextDouble());
                Vector2 velocity = outward * speed;
                float spinMagnitude = MathHelper.Lerp(SHRAPNEL_SPIN_MIN, SHRAPNEL_SPIN_MAX, (float)random.NextDouble());
                // The spin direction is chosen at random with equal odds.
                float spin = random.Next(2) == 0 ? spinMagnitude : -spinMagnitude;
                Vector2 spawn = centre + (outward * spawnRadius);

                shrapnel.Add(new BossShrapnel(key, spawn, velocity, spin));
            }
        }

        private void SpawnExplosionCluster(
            int count,
            Random random,
            int explosionFrameWidth,
            int explosionFrameHeight)
        {
            Vector2 centre = GetCentre();
            Rectangle bounds = Bounds;
            for (int i = 0; i < count; i++)
            {
                // Offsets reach ±57.5% of the body size, so some explosions sit slightly past the
                // sprite's edges.
                Vector2 offset = new(
                    (float)(random.NextDouble() - 0.5) * bounds.Width * 1.15f,
                    (float)(random.NextDouble() - 0.5) * bounds.Height * 1.15f);
                // Scales fall between 2.45 and 4.9.
                float scale = DEATH_EXPLOSION_SCALE * (0.7f + ((float)random.NextDouble() * 0.7f));
                _deathExplosions.Add(new ExplosionAnimation(
                    centre + offset,
                    explosionFrameWidth,
                    explosionFrameHeight,
                    scale));
            }
        }

        private void UpdateDeathExplosions(float elapsedSeconds)
        {
            _deathElapsed += elapsedSeconds;

            // No extra clusters are added before BeginDeathBurst has supplied a Random.
            if (_deathRandom is not null && _deathElapsed < DEATH_EXPLOSION_BURST_SECONDS)
            {
                _extraExplosionCooldown -= elapsedSeconds;
                // The loop catches up on long frames: a 0.2 s step from a cooldown of 0.08 goes to
                // -0.12, then -0.04, then 0.04, spawning two clusters.
                while (_extraExplosionCooldown <= 0f && _deathElapsed < DEATH_EXPLOSION_BURST_SECONDS)
                {
                    _extraExplosionCooldown += DEATH_EXTRA_EXPLOSION_INTERVAL;
                    SpawnExplosionCluster(2, _deathRandom, _deathExplosionFrameWidth, _deathExplosionFrameHeight);
                }
            }

            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = _deathExplosions.Count - 1; i >= 0; i--)
            {
                _deathExplosions[i].Update(elapsedSeconds);
                if (_deathExplosions[i].IsComplete)
                {
                    _deathExplosions.RemoveAt(i);
                }
            }
        }

        private void UpdateMovement(float elapsedSeconds)
        {
            // The position moves first and is then clamped, so a sprite that crosses a limit is
            // pulled back to it in the same frame.
            _position += _velocity * elapsedSeconds;

            float spriteWidth = _textureWidth * DRAW_SCALE;
            float spriteHeight = _textureHeight * DRAW_SCALE;

            float minX = MOVE_MARGIN;
            float maxX = _virtualWidth - MOVE_MARGIN - spriteWidth;
            float minY = MOVE_MARGIN;
            // Keeps the sprite's bottom edge at or above 55% of the screen height.
            float maxY = (_virtualHeight * 0.55f) - spriteHeight;

            // Sprite may be wider than the margin band; fall back to screen bounds.
            if (maxX < minX)
            {
                // When the sprite is too wide for the margins, the horizontal range collapses to
                // the centred position.
                minX = maxX = (_virtualWidth - spriteWidth) * 0.5f;
            }

            if (maxY < minY)
            {
                // When the vertical band is too small, movement is pinned to the park height.
                minY = maxY = _parkY;
            }

            bool bounced = false;

            if (_position.X <= minX)
            {
                _position.X = minX;
                // Math.Abs makes the velocity point inward even if it was already reversed, so the
                // boss cannot stick to an edge.
                _velocity.X = Math.Abs(_velocity.X);
                bounced = true;
            }
            else if (_position.X >= maxX)
            {
                _position.X = maxX;
                _velocity.X = -Math.Abs(_velocity.X);
                bounced = true;
            }

            if (_position.Y <= minY)
            {
                _position.Y = minY;
                _velocity.Y = Math.Abs(_velocity.Y);
                bounced = true;
            }
            else if (_position.Y >= maxY)
            {
                _position.Y = maxY;
                _velocity.Y = -Math.Abs(_velocity.Y);
                bounced = true;
            }

            // After a bounce there is a 35% chance of a fresh random heading; if it points back
            // into the wall, the next frame's clamp reflects it again.
            if (bounced && _random.NextDouble() < 0.35)
            {
                PickNewMoveDirection();
            }
        }

        private void PickNewMoveDirection()
        {
            float angle = (float)(_random.NextDouble() * Math.PI * 2);
            // The speed is always MOVE_SPEED; only the direction is random.
            _velocity = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * MOVE_SPEED;
        }

        private void DrawHealthBar(SpriteBatch spriteBatch, Texture2D pixel)
        {
            if (pixel is null)
            {
                return;
            }

            // With 25 hits left the fraction is 0.5, so the fill is (420 - 4) * 0.5 = 208 px wide.
            float healthPercent = MathHelper.Clamp(_hitsRemaining / (float)MAX_HITS, 0f, 1f);
            float barX = GetCentre().X - (HEALTH_BAR_WIDTH * 0.5f);
            // The bar is centred on the boss and sits HEALTH_BAR_GAP pixels above the sprite's top
            // edge.
            float barY = _position.Y - HEALTH_BAR_GAP - HEALTH_BAR_HEIGHT;

            Rectangle outer = new Rectangle((int)barX, (int)barY, (int)HEALTH_BAR_WIDTH, (int)HEALTH_BAR_HEIGHT);
            Rectangle fill = new Rectangle(
                outer.X + 2,
                outer.Y + 2,
                (int)((HEALTH_BAR_WIDTH - 4f) * healthPercent),
                (int)(HEALTH_BAR_HEIGHT - 4f));

            // The border fills the whole rectangle, the background is inset by 1 px over it, and
            // the fill is inset by 2 px.
            spriteBatch.Draw(pixel, outer, HealthBarBorder);
            spriteBatch.Draw(
                pixel,
                new Rectangle(outer.X + 1, outer.Y + 1, outer.Width - 2, outer.Height - 2),
                HealthBarBack);

            // Skips drawing when the fill has rounded down to zero width.
            if (fill.Width > 0)
            {
                spriteBatch.Draw(pixel, fill, HealthBarFill);
            }
        }

        /// <summary>
        /// Uses the untruncated float size, unlike Bounds, so it can differ from the Bounds centre
        /// by a fraction of a pixel.
        /// </summary>
        private Vector2 GetCentre()
        {
            return new Vector2(
                _position.X + (_textureWidth * DRAW_SCALE * 0.5f),
                _position.Y + (_textureHeight * DRAW_SCALE * 0.5f));
        }
    }
}
