/*
 * Runs a row of ten aliens during the boss fight. Each column has a fixed home position, the whole
 * row slides left and right by one shared offset, and a column whose alien has fully died is
 * refilled with a fresh one. Update keeps a fixed order: flip the two-frame animation, advance the
 * march, update each alien and pass on its debris burst and power-up drop, clear finished slots,
 * reapply the offset, then, only while combat is enabled, start slot drops, fire and refill.
 * Firing and slot drops run on separate random cooldowns drawn from the shared Random.
 */
using System;
using System.Collections.Generic;
using Blitterzone.Effects;
using Blitterzone.Projectiles;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Aliens;

/// <summary>
/// Ten-slot march row used during the boss fight. Destroyed slots are refilled.
/// </summary>
public sealed class BossTopRow
{
    private const int COLUMN_COUNT = 10;
    private const float TOP_MARGIN = 48f;
    private const float CELL_GAP_X = 13.5f;
    private const float SIDE_MARGIN = 48f;
    private const float MARCH_SPEED = 140f;
    private const float DRAW_SCALE = 1.5f;

    private const float MIN_FIRE_INTERVAL_SECONDS = 0.55f;
    private const float MAX_FIRE_INTERVAL_SECONDS = 1.4f;
    private const float MIN_SLOT_DROP_INTERVAL_SECONDS = 0.7f;
    private const float MAX_SLOT_DROP_INTERVAL_SECONDS = 1.8f;
    private const int MAX_SIMULTANEOUS_SLOT_DROPS = 3;
    private const int MAX_BULLETS_ON_SCREEN = 5;
    private const float ALIEN_FRAME_SECONDS = 0.5f;

    private readonly ResourceManager _resources;
    private readonly int _virtualWidth;
    private readonly int _virtualHeight;
    private readonly Random _random;

    /// <summary>
    /// A null entry is an empty column; a slot is cleared only once its alien is neither alive nor
    /// exploding, so an explosion keeps drawing in place until it ends.
    /// </summary>
    private readonly Alien?[] _slots = new Alien?[COLUMN_COUNT];
    /// <summary>
    /// Homes are written only by BuildHomeSlots in the constructor; marching moves aliens by an
    /// offset rather than by editing these positions.
    /// </summary>
    private readonly Vector2[] _homes = new Vector2[COLUMN_COUNT];

    /// <summary>
    /// Horizontal offset shared by every living alien, kept inside bounds by UpdateMarch;
    /// _marchDirection is always +1 or -1.
    /// </summary>
    private float _marchX;
    private float _marchDirection = 1f;
    private float _fireCooldown;
    private float _slotDropCooldown;
    private float _flapTimer;
    private bool _useFrameB;

    public BossTopRow(
        ResourceManager resources,
        int virtualWidth,
        int virtualHeight,
        Random random)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(random);

        _resources = resources;
        _virtualWidth = virtualWidth;
        _virtualHeight = virtualHeight;
        _random = random;

        // Homes must be built before SpawnSlot, which reads _homes[column].
        BuildHomeSlots();
        for (int column = 0; column < COLUMN_COUNT; column++)
        {
            // Each column gets a larger stagger delay, e.g. column 3 gets 3 × 0.12 = 0.36 s.
            SpawnSlot(column, staggerDelay: column * 0.12f);
        }

        // Both cooldowns start randomised: the first shot is due after 0.55 to 1.4 s and the first
        // slot drop after 0.7 to 1.8 s, counted only while combat is enabled.
        ScheduleNextFire();
        ScheduleNextSlotDrop();
    }

    /// <summary>
    /// Yields only non-null slots, which includes dead aliens still exploding, so callers must
    /// check IsAlive themselves.
    /// </summary>
    public IEnumerable<Alien> Aliens
    {
        get
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                var alien = _slots[i];
                if (alien is not null)
                {
                    yield return alien;
                }
            }
        }
    }

    public void Update(
        float elapsedSeconds,
        bool combatEnabled,
        List<AlienBullet> alienBullets,
        int bulletTextureWidth,
        int bulletTextureHeight,
        float bulletScale,
        PixelDebrisField? pixelDebris,
        Action<Vector2>? onAlienDestroyed,
        int pixelBurstMultiplier = 1)
    {
        // The animation frame flips every 0.5 s even with combat off; subtracting rather than
        // zeroing keeps leftover time, so a timer of 0.6 s leaves 0.1 s toward the next flip.
        _flapTimer += elapsedSeconds;
        if (_flapTimer >= ALIEN_FRAME_SECONDS)
        {
            _flapTimer -= ALIEN_FRAME_SECONDS;
            _useFrameB = !_useFrameB;
        }

        if (combatEnabled)
        {
            UpdateMarch(elapsedSeconds);
        }

        for (int column = 0; column < COLUMN_COUNT; column++)
        {
            var alien = _slots[column];
            if (alien is null) continue;

            if (alien.IsAlive)
            {
                // Only living aliens get the march offset for their entry; dying ones still run
                // Update below so their explosion can finish.
                alien.UpdateEntry(elapsedSeconds, _marchX);
            }

            alien.Update(elapsedSeconds);

            // The && short-circuits, so with no debris field the burst is not consumed here.
            if (pixelDebris is not null && alien.TryConsumePixelBurst(out var burstCentre))
            {
                pixelDebris.SpawnBurst(burstCentre, _random, pixelBurstMultiplier);
            }

            // The drop is consumed before the callback is checked, so with a null callback it is
            // discarded.
            if (alien.TryConsumePowerUpDrop(out var dropCentre) && onAlienDestroyed is not null)
            {
                onAlienDestroyed(dropCentre);
            }

            if (!alien.IsAlive && !alien.IsExploding)
            {
                _slots[column] = null;
            }
        }

        // The offset is reapplied after all alien updates so every living alien ends the frame at
        // the latest _marchX.
        foreach (var alien in _slots)
        {
            if (alien is not null && alien.IsAlive)
            {
                alien.ApplyFormationOffset(_marchX);
            }
        }

        // With combat off the row still animates and finishes explosions but does not march, fire,
        // drop or refill.
        if (!combatEnabled)
        {
            return;
        }

        TryLaunchSlotDrop(elapsedSeconds);
        TryFire(
            elapsedSeconds,
            alienBullets,
            bulletTextureWidth,
            bulletTextureHeight,
            bulletScale);
        // Refill runs last, so a slot cleared earlier in this Update is respawned in the same call
        // with no stagger delay.
        FillEmptySlots();
    }

    public void Draw(SpriteBatch spriteBatch, ResourceManager resources)
    {
        foreach (var alien in _slots)
        {
            alien?.Draw(spriteBatch, resources, _useFrameB);
        }
    }

    /// <summary>
    /// Forces every living alien to be destroyed; their slots are cleared by later Updates once the
    /// explosions end, and refilled there if combat is enabled.
    /// </summary>
    public void ExplodeAll()
    {
        ForceDestroyAllLiving();
    }

    private void ForceDestroyAllLiving()
    {
        foreach (var alien in _slots)
        {
            if (alien is null || !alien.IsAlive)
            {
                continue;
            }

            alien.Hit(forceDestroy: true);
        }
    }

    private void BuildHomeSlots()
    {
        var sample = _resources.GetTexture(ResourceKey.Alien07A);
        // Alien07A's width sets the cell size for every column; e.g. a 32-wide texture gives a
        // drawn width of 48, a cell of 61.5 and a formation of 10 × 61.5 − 13.5 = 601.5, so on a
        // 1280-wide screen the first home X is 339.25.
        float cellWidth = sample.Width * DRAW_SCALE + CELL_GAP_X;
        float drawnWidth = sample.Width * DRAW_SCALE;
        float formationWidth = COLUMN_COUNT * cellWidth - CELL_GAP_X;
        float leftCell = (_virtualWidth - formationWidth) * 0.5f;

        for (int column = 0; column < COLUMN_COUNT; column++)
        {
            float cellLeft = leftCell + column * cellWidth;
            // drawnWidth equals the scaled width, so the centring term is zero and each home is
            // the cell's left edge at TOP_MARGIN.
            _homes[column] = new Vector2(
                cellLeft + (sample.Width * DRAW_SCALE - drawnWidth) * 0.5f,
                TOP_MARGIN);
        }
    }

    private void SpawnSlot(int column, float staggerDelay)
    {
        var alien = AlienFormation.CreateBossTopRowAlien(
            _resources,
            _homes[column],
            column,
            _virtualWidth,
            staggerDelay);
        _slots[column] = alien;
    }

    private void FillEmptySlots()
    {
        for (int column = 0; column < COLUMN_COUNT; column++)
        {
            if (_slots[column] is null)
            {
                SpawnSlot(column, staggerDelay: 0f);
            }
        }
    }

    private void UpdateMarch(float elapsedSeconds)
    {
        // With no living alien the offset stays where it is.
        if (!TryGetLivingHomeExtents(out float leftmost, out float rightmost))
        {
            return;
        }

        // The bounds keep the living aliens' home span at least SIDE_MARGIN from each edge; they
        // widen as outer columns die and narrow again when those columns are refilled.
        float minOffset = SIDE_MARGIN - leftmost;
        float maxOffset = _virtualWidth - SIDE_MARGIN - rightmost;
        if (minOffset > maxOffset)
        {
            // When the span is too wide to fit, both bounds collapse to their midpoint, so the row
            // is pinned there and stops moving sideways.
            maxOffset = minOffset = (minOffset + maxOffset) * 0.5f;
        }

        _marchX += _marchDirection * MARCH_SPEED * elapsedSeconds;

        // Clamping before reversing drops any overshoot; at 140 units/s a 0.1 s step from 5 units
        // short of the limit stops on the limit instead of 9 past it.
        if (_marchX >= maxOffset)
        {
            _marchX = maxOffset;
            _marchDirection = -1f;
        }
        else if (_marchX <= minOffset)
        {
            _marchX = minOffset;
            _marchDirection = 1f;
        }
    }

    /// <summary>
    /// Uses each living alien's home X plus its current bounds width, not its on-screen position;
    /// returns false when none is alive, leaving the out values at their sentinels.
    /// </summary>
    private bool TryGetLivingHomeExtents(out float leftmost, out float rightmost)
    {
        leftmost = float.MaxValue;
        rightmost = float.MinValue;
        bool found = false;

        foreach (var alien in _slots)
        {
            if (alien is null || !alien.IsAlive)
            {
                continue;
            }

            found = true;
            float left = alien.HomePosition.X;
            float right = left + alien.Bounds.Width;
            if (left < leftmost) leftmost = left;
            if (right > rightmost) rightmost = right;
        }

        return found;
    }

    private void TryLaunchSlotDrop(float elapsedSeconds)
    {
        _slotDropCooldown -= elapsedSeconds;
        if (_slotDropCooldown > 0f)
        {
            return;
        }

        // The cooldown is rescheduled as soon as it expires, even when no drop follows, so a
        // blocked attempt waits a whole new interval.
        ScheduleNextSlotDrop();

        int activeDrops = 0;
        var candidates = new List<Alien>(COLUMN_COUNT);
        foreach (var alien in _slots)
        {
            if (alien is null || !alien.IsAlive || !alien.UsesVerticalSlotDrop)
            {
                continue;
            }

            // Aliens already dropping count toward the cap of three and are never candidates; only
            // aliens in formation can start a drop.
            if (alien.IsSlotDropping)
            {
                activeDrops++;
                continue;
            }

            if (alien.IsInFormation)
            {
                candidates.Add(alien);
            }
        }

        if (activeDrops >= MAX_SIMULTANEOUS_SLOT_DROPS || candidates.Count == 0)
        {
            return;
        }

        var pick = candidates[_random.Next(candidates.Count)];
        pick.BeginSlotDrop(_virtualHeight);
    }

    private void TryFire(
        float elapsedSeconds,
        List<AlienBullet> alienBullets,
        int bulletTextureWidth,
        int bulletTextureHeight,
        float bulletScale)
    {
        _fireCooldown -= elapsedSeconds;
        if (_fireCooldown > 0f)
        {
            return;
        }

        ScheduleNextFire();

        // The cap counts every bullet in the list passed in, not only bullets fired by this row.
        if (alienBullets.Count >= MAX_BULLETS_ON_SCREEN)
        {
            return;
        }

        var firable = new List<Alien>(COLUMN_COUNT);
        foreach (var alien in _slots)
        {
            // A shooter must be alive, have started its entry and not be on a dive path.
            if (alien is null || !alien.IsAlive || !alien.HasStartedEntry || alien.IsDiveFlying)
            {
                continue;
            }

            firable.Add(alien);
        }

        if (firable.Count == 0)
        {
            return;
        }

        var shooter = firable[_random.Next(firable.Count)];
        // The scaled width is what reaches GetBulletSpawnPosition, e.g. a 6-pixel texture at scale
        // 2 passes 12.
        float bulletWidth = bulletTextureWidth * bulletScale;
        var spawn = shooter.GetBulletSpawnPosition(bulletWidth);
        alienBullets.Add(new AlienBullet(spawn, bulletTextureWidth, bulletTextureHeight, bulletScale));
        ResourceManager.Play(ResourceKey.SfxAlienShoot);
    }

    private void ScheduleNextFire()
    {
        float range = MAX_FIRE_INTERVAL_SECONDS - MIN_FIRE_INTERVAL_SECONDS;
        // Uniform draw in the configured range; NextDouble returning 0.5 gives 0.55 + 0.5 × 0.85 =
        // 0.975 s.
        _fireCooldown = MIN_FIRE_INTERVAL_SECONDS + (float)_random.NextDouble() * range;
    }

    private void ScheduleNextSlotDrop()
    {
        float range = MAX_SLOT_DROP_INTERVAL_SECONDS - MIN_SLOT_DROP_INTERVAL_SECONDS;
        _slotDropCooldown = MIN_SLOT_DROP_INTERVAL_SECONDS + (float)_random.NextDouble() * range;
    }
}
