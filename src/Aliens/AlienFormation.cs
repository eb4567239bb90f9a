/*
 * Builds and runs the enemy alien grid for one stage. It picks species and row count from the
 * stage number, lays out home slots from sprite sizes and sends each alien along a timed entry
 * path to its slot. Once every living alien has docked, it marches the block side to side and
 * launches dives and bullets on random cooldowns. The static factories hand a prepared alien list
 * to the private constructor, which derives fire pacing and reinforcement settings from the stage.
 * Update runs each frame in a fixed order and shares _marchX, the cooldowns and _isFormed across
 * its helpers. The collision methods walk both the main grid and the minions list.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Blitterzone.Effects;
using Blitterzone.Projectiles;
using Blitterzone.Resources;

namespace Blitterzone.Aliens;

#pragma warning disable SA1649

/// <summary>
/// The constructor is private, so a formation only comes from the static factories; each one lays
/// out or leaves empty the alien list before construction.
/// </summary>
public sealed class AlienFormation
{
    /// <summary>
    /// Stages whose content stage is 3 or higher add a fourth row on top of these three.
    /// </summary>
    private const int BASE_ROW_COUNT = 3;
    /// <summary>
    /// Columns 0 to 6 form the left group and 7 to 13 the right group; the literal 7 used for that
    /// split throughout matches half of this count.
    /// </summary>
    private const int COLUMN_COUNT = 14;
    /// <summary>
    /// Entry patterns cycle modulo this count, and the result is cast straight to EntryPattern in
    /// AssignEntryPaths and AssignReinforcementEntryPaths.
    /// </summary>
    private const int ENTRY_PATTERN_COUNT = 5;
    /// <summary>
    /// The mixed roster always uses four rows, whatever the species drawn into them.
    /// </summary>
    private const int MIXED_ROSTER_ROW_COUNT = 4;
    /// <summary>
    /// Random species kinds are drawn from 1 to this value inclusive, so kind 9 is never picked at
    /// random.
    /// </summary>
    private const int MIXED_ROSTER_SPECIES_COUNT = 8;
    /// <summary>
    /// Row index used for the stage 2 reinforcement, directly below that stage's three rows (0 to
    /// 2).
    /// </summary>
    private const int REINFORCEMENT_ROW_EARLY = 3;
    /// <summary>
    /// Row index used for the later reinforcements, directly below the four-row layouts (0 to 3).
    /// </summary>
    private const int REINFORCEMENT_ROW_LATE = 4;
    /// <summary>
    /// Reinforcement kind 0 means each reinforcement slot draws its own random kind.
    /// </summary>
    private const int REINFORCEMENT_KIND_RANDOM = 0;
    /// <summary>
    /// These thresholds are compared against GetContentStage, not the raw stage number; for example
    /// content stage 3 is first reached on stage 3 and content stage 8 on stage 13.
    /// </summary>
    private const int ALIEN04_INTRODUCED_AT_CONTENT_STAGE = 3;
    private const int ALIEN05_INTRODUCED_AT_CONTENT_STAGE = 4;
    private const int ALIEN06_INTRODUCED_AT_CONTENT_STAGE = 5;
    private const int ALIEN07_INTRODUCED_AT_CONTENT_STAGE = 6;
    private const int ALIEN08_INTRODUCED_AT_CONTENT_STAGE = 7;
    /// <summary>
    /// At this content stage, the rows of fixed species are replaced by a grid of randomly chosen
    /// species.
    /// </summary>
    private const int ALIEN_MIXED_ROSTER_AT_CONTENT_STAGE = 8;
    /// <summary>
    /// Stages at or past this value get an empty formation, and GetContentStage returns this value
    /// for them unchanged.
    /// </summary>
    public const int BOSS_STAGE = 15;
    /// <summary>
    /// Used only for the Alien04 row of the classic layout; the species table carries the same
    /// count for kind 4.
    /// </summary>
    private const int ALIEN04_HITS_TO_DESTROY = 2;
    /// <summary>
    /// Horizontal and vertical gaps are added to the largest scaled sprite size to give the cell
    /// pitch.
    /// </summary>
    private const float CELL_GAP_X = 8f;
    private const float CELL_GAP_Y = 10f;
    /// <summary>
    /// Minimum distance kept between the outermost living home slot and either screen edge while
    /// marching.
    /// </summary>
    private const float SIDE_MARGIN = 48f;
    /// <summary>
    /// March speed goes from FORMATION_SPEED to FORMATION_SPEED_MAX as the grid empties; see
    /// UpdateMarch.
    /// </summary>
    private const float FORMATION_SPEED = 60f;
    private const float FORMATION_SPEED_MAX = 300f;
    /// <summary>
    /// Every alien this class creates is drawn at this scale, and cell sizes are computed at the
    /// same scale.
    /// </summary>
    public const float ANIMATED_ALIEN_DRAW_SCALE = 1.125f;
    private const float MINION_SCALE_FACTOR = 0.55f;
    /// <summary>
    /// Interval passed to each alien's TickMinionSpawnCooldown; the class-wide cap is MAX_MINIONS
    /// living minions.
    /// </summary>
    private const float MINION_SPAWN_INTERVAL_SECONDS = 0.9f;
    private const int MAX_MINIONS = 8;
    /// <summary>
    /// Cap on aliens that are in a slot drop at once.
    /// </summary>
    private const int MAX_SIMULTANEOUS_SLOT_DROPS = 3;
    /// <summary>
    /// Half a second per animation frame, so frames A and B swap twice a second.
    /// </summary>
    private const float ALIEN_FRAME_SECONDS = 0.5f;
    /// <summary>
    /// Random range for formation shots before _fireIntervalScale is applied.
    /// </summary>
    private const float MIN_FIRE_INTERVAL_SECONDS = 0.45f;
    private const float MAX_FIRE_INTERVAL_SECONDS = 1.8f;
    /// <summary>
    /// Random range for shots from diving aliens before _fireIntervalScale is applied.
    /// </summary>
    private const float MIN_DIVE_FIRE_INTERVAL_SECONDS = 0.45f;
    private const float MAX_DIVE_FIRE_INTERVAL_SECONDS = 0.85f;
    /// <summary>
    /// The on-screen bullet cap grows from 2 to this value across content stages 1 to
    /// MAX_FIRE_SCALING_STAGE.
    /// </summary>
    private const int MAX_ALIEN_BULLETS_ON_SCREEN = 5;
    private const int MAX_FIRE_SCALING_STAGE = 4;
    /// <summary>
    /// On content stage 1, fire intervals are multiplied by this factor; the factor falls to 1 at
    /// MAX_FIRE_SCALING_STAGE.
    /// </summary>
    private const float STAGE1_FIRE_INTERVAL_SCALE = 2.4f;
    /// <summary>
    /// Entry delay between successive aliens in one row, and the per-row stagger on top of it; see
    /// AssignEntryPaths.
    /// </summary>
    private const float CONVOY_SPACING_SECONDS = 0.18f;
    private const float ROW_START_STAGGER_SECONDS = 2.9f;
    private const float ROW_2_EXTRA_DELAY_SECONDS = 1.1f;
    /// <summary>
    /// Each follower in a convoy dive receives its position in the group times this value as its
    /// last BeginDive argument.
    /// </summary>
    private const float DIVE_CONVOY_GAP_PIXELS = 72f;
    /// <summary>
    /// A solo dive may only launch while fewer than this many aliens are out of formation; chosen
    /// solo divers must be three columns apart in one row.
    /// </summary>
    private const int MAX_SIMULTANEOUS_SOLO_DIVES = 3;
    private const int SOLO_DIVE_MIN_COLUMN_SEPARATION = 3;
    /// <summary>
    /// Random range for the wait between dive attempts, not scaled by stage.
    /// </summary>
    private const float MIN_DIVE_INTERVAL_SECONDS = 0.7f;
    private const float MAX_DIVE_INTERVAL_SECONDS = 1.8f;
    /// <summary>
    /// Draw tint given to the two-hit Alien04 row and carried by species kind 4.
    /// </summary>
    private static readonly Color Alien04InitialTint = new(140, 210, 255);
    /// <summary>
    /// Per-species settings looked up by kind in GetAlienSpecies, used when aliens are built from a
    /// kind rather than from a fixed row layout.
    /// </summary>
    private readonly record struct AlienSpecies(
        ResourceKey FrameA,
        ResourceKey? FrameB,
        int HitsToDestroy,
        bool AimDiveAtPlayer,
        bool SkipEntryLoop,
        bool UsesIndependentWrapDive,
        bool SpawnsMinionsWhileDiving,
        bool UsesVerticalSlotDrop,
        bool HasReflectiveShield,
        Color? InitialDrawColor);

    /// <summary>
    /// Main grid aliens; dead aliens stay in the list, so every scan filters on IsAlive, and
    /// reinforcements are appended.
    /// </summary>
    private readonly List<Alien> _aliens;
    /// <summary>
    /// Minions are updated, drawn and collided alongside the grid, and are removed once dead and no
    /// longer exploding.
    /// </summary>
    private readonly List<Alien> _minions = [];
    /// <summary>
    /// Null only for CreateEmpty formations, which blocks reinforcement spawning since that needs
    /// textures.
    /// </summary>
    private readonly ResourceManager? _resources;
    /// <summary>
    /// Not readonly because a reinforcement row can raise it, which widens dive-group scans and the
    /// march speed denominator.
    /// </summary>
    private int _rowCount;
    private readonly int _virtualWidth;
    private readonly int _virtualHeight;
    private readonly Random _random;
    private readonly float _fireIntervalScale;
    private readonly int _maxAlienBulletsOnScreen;
    private readonly bool _mixedRoster;
    /// <summary>
    /// Fixed at construction as the baseline for the destroyed fraction that triggers
    /// reinforcements; later reinforcements do not change it.
    /// </summary>
    private readonly int _initialAlienCount;
    /// <summary>
    /// Layout values kept from the factory so reinforcements land on the same grid pitch and
    /// origin; all zero for an empty formation.
    /// </summary>
    private readonly float _cellWidth;
    private readonly float _cellHeight;
    private readonly float _originX;
    private readonly float _originY;
    private readonly float _maxScaledWidth;
    private readonly float _maxScaledHeight;
    /// <summary>
    /// Zero on stages with no reinforcement spec, which also keeps TrySpawnReinforcementRow from
    /// running.
    /// </summary>
    private readonly float _reinforcementDestroyFraction;
    private readonly int _reinforcementRow;
    private readonly int _reinforcementKind;
    /// <summary>
    /// Set once the reinforcement row has spawned, so each formation adds at most one.
    /// </summary>
    private bool _reinforcementSpawned;

    /// <summary>
    /// Horizontal offset applied to every alien's home slot; starts at 0 and is clamped to the
    /// range UpdateMarch computes.
    /// </summary>
    private float _marchX;
    private float _marchDirection = 1f;
    /// <summary>
    /// Accumulates frame time and flips _useFrameB each ALIEN_FRAME_SECONDS.
    /// </summary>
    private float _flapAnimTimer;
    private bool _useFrameB;
    /// <summary>
    /// Countdowns in seconds; each is reset by its Schedule method or by the short retry values in
    /// TryLaunchDiveAttack.
    /// </summary>
    private float _fireCooldown;
    private float _diveFireCooldown;
    private float _diveCooldown;
    /// <summary>
    /// Only ever goes from false to true, once every living alien has docked after entry; later
    /// reinforcements enter while it stays true.
    /// </summary>
    private bool _isFormed;
    /// <summary>
    /// Progress gates entry movement and minion spawning; combat gates marching, dives, firing and
    /// the minion list itself.
    /// </summary>
    private bool _progressEnabled = true;
    private bool _combatEnabled = true;

    /// <summary>
    /// Layout arguments default to zero for the empty formation, which has no grid.
    /// </summary>
    private AlienFormation(
        List<Alien> aliens,
        int rowCount,
        int virtualWidth,
        int virtualHeight,
        Random random,
        int stageNumber,
        ResourceManager? resources = null,
        float cellWidth = 0,
        float cellHeight = 0,
        float originX = 0,
        float originY = 0,
        float maxScaledWidth = 0,
        float maxScaledHeight = 0,
        bool mixedRoster = false)
    {
        // The aliens list is not null-checked here; the factories always pass one.
        ArgumentNullException.ThrowIfNull(random);

        _aliens = aliens;
        _rowCount = rowCount;
        _virtualWidth = virtualWidth;
        _virtualHeight = virtualHeight;
        _random = random;
        _resources = resources;
        _mixedRoster = mixedRoster;
        // Reinforcement aliens are appended later, so this count stays at the factory-built size.
        _initialAlienCount = aliens.Count;
        _cellWidth = cellWidth;
        _cellHeight = cellHeight;
        _originX = originX;
        _originY = originY;
        _maxScaledWidth = maxScaledWidth;
        _maxScaledHeight = maxScaledHeight;

        // When the stage has no reinforcement spec, the three fields keep their default zeros.
        if (TryGetReinforcementSpec(stageNumber, out float destroyFraction, out int row, out int kind))
        {
            _reinforcementDestroyFraction = destroyFraction;
            _reinforcementRow = row;
            _reinforcementKind = kind;
        }

        int contentStage = GetContentStage(stageNumber);
        // Maps content stage 1 to t = 0 and content stage 4 or higher to t = 1; stage 3 gives
        // content stage 3, so t = (3 − 1) / 3 ≈ 0.667.
        float t = (Math.Clamp(contentStage, 1, MAX_FIRE_SCALING_STAGE) - 1) / (MAX_FIRE_SCALING_STAGE - 1f);
        // Continuing the stage 3 example, the scale is 2.4 − 1.4 × 0.667 ≈ 1.47; content stage 4
        // and later fire at the base intervals.
        _fireIntervalScale = MathHelper.Lerp(STAGE1_FIRE_INTERVAL_SCALE, 1f, t);
        // Stage 1 allows round(2) = 2 bullets and stage 3 allows round(4.0) = 4; Math.Max keeps
        // the cap at one or more.
        _maxAlienBulletsOnScreen = Math.Max(1, (int)MathF.Round(MathHelper.Lerp(2f, MAX_ALIEN_BULLETS_ON_SCREEN, t)));
        // All three cooldowns start at a random interval, so nothing fires or dives on the first
        // frame; the dive timer is drawn again once the grid forms.
        ScheduleNextFire();
        ScheduleNextDiveFire();
        ScheduleNextDive();
    }

    /// <summary>
    /// Pairs stages and skips content stage 2: stages 1 and 2 give 1, stages 3 and 4 give 3, stages
    /// 5 and 6 give 4, up to stages 13 and 14, which give 8.
    /// </summary>
    private static int GetContentStage(int stageNumber)
    {
        if (stageNumber >= BOSS_STAGE)
        {
            return BOSS_STAGE;
        }

        // Stage 0 or below is treated as stage 1; integer division pairs stage 2k − 1 with stage
        // 2k, for example (7 + 1) / 2 = 4 for stage 7.
        int contentStage = (Math.Max(1, stageNumber) + 1) / 2;
        // Any paired value above 1 is shifted up by one, so stage 7 yields content stage 5.
        return contentStage > 1 ? contentStage + 1 : 1;
    }

    private static bool IsReinforcedStage(int stageNumber)
    {
        // Only even stages from 2 to 14 qualify; the boss stage and anything past it never
        // reinforce.
        return stageNumber > 0 && stageNumber < BOSS_STAGE && stageNumber % 2 == 0;
    }

    private static bool TryGetReinforcementSpec(int stageNumber, out float destroyFraction, out int row, out int kind)
    {
        if (!IsReinforcedStage(stageNumber))
        {
            destroyFraction = 0f;
            row = 0;
            kind = REINFORCEMENT_KIND_RANDOM;
            return false;
        }

        // Later stages trigger earlier, from 80% destroyed on stage 2 down to 50% on stage 14; the
        // kind chooses the species of every slot in the row.
        switch (stageNumber)
        {
            case 2:
                destroyFraction = 0.8f;
                row = REINFORCEMENT_ROW_EARLY;
                // Stage 2 has only three rows (content stage 1), so row 3 is the first free row
                // beneath them.
                kind = 1;
                return true;
            case 4:
                destroyFraction = 0.75f;
                row = REINFORCEMENT_ROW_LATE;
                kind = 1;
                return true;
            case 6:
                destroyFraction = 0.7f;
                row = REINFORCEMENT_ROW_LATE;
                kind = 7;
                return true;
            case 8:
                destroyFraction = 0.65f;
                row = REINFORCEMENT_ROW_LATE;
                kind = 6;
                return true;
            case 10:
                destroyFraction = 0.6f;
                row = REINFORCEMENT_ROW_LATE;
                kind = 5;
                return true;
            case 12:
                destroyFraction = 0.55f;
                row = REINFORCEMENT_ROW_LATE;
                kind = 4;
                return true;
            case 14:
                destroyFraction = 0.5f;
                row = REINFORCEMENT_ROW_LATE;
                // Stage 14 is a mixed-roster stage, so its reinforcements are random kinds as
                // well.
                kind = REINFORCEMENT_KIND_RANDOM;
                return true;
            // Unreachable for the inputs IsReinforcedStage lets through, but the compiler requires
            // the out values to be set on every path.
            default:
                destroyFraction = 0f;
                row = 0;
                kind = REINFORCEMENT_KIND_RANDOM;
                return false;
        }
    }

    /// <summary>
    /// True for an empty list. Aliens still entering, diving or otherwise out of their slot make it
    /// false; dead aliens are ignored.
    /// </summary>
    public bool AreAllLivingDocked
    {
        get
        {
            foreach (Alien alien in _aliens)
            {
                if (alien.IsAlive && !alien.IsInFormation)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Counts only the main grid, so living minions do not keep a stage from being cleared.
    /// </summary>
    public bool IsCleared => LivingCount == 0;
    private int LivingCount
    {
        get
        {
            int count = 0;
            foreach (Alien alien in _aliens)
            {
                if (alien.IsAlive)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Covers minions too, which lets a caller wait for every explosion to finish after IsCleared
    /// turns true.
    /// </summary>
    public bool HasActiveExplosions
    {
        get
        {
            foreach (Alien alien in _aliens)
            {
                if (alien.IsExploding)
                {
                    return true;
                }
            }

            foreach (Alien minion in _minions)
            {
                if (minion.IsExploding)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Neither toggle changes an alien's own Update, so explosions and in-progress motion still
    /// advance while both are off.
    /// </summary>
    public void SetProgressEnabled(bool enabled) => _progressEnabled = enabled;
    public void SetCombatEnabled(bool enabled) => _combatEnabled = enabled;

    /// <summary>
    /// Calls RecallToFormation on every grid alien, dead or alive, then destroys the minions.
    /// </summary>
    public void RecallAllToFormation()
    {
        foreach (Alien alien in _aliens)
        {
            alien.RecallToFormation();
        }

        // Living minions are force-destroyed first, then the list is emptied, so this class no
        // longer updates or draws their explosions.
        ClearMinions();
    }

    private void ClearMinions()
    {
        foreach (Alien minion in _minions)
        {
            if (minion.IsAlive)
            {
                minion.Hit(forceDestroy: true);
            }
        }

        // Emptied after the loop rather than inside it, because removing during a foreach over the
        // same list would throw.
        _minions.Clear();
    }

    /// <summary>
    /// Returns on the first living overlapping target; only that one alien is affected per call.
    /// </summary>
    public bool TryHitPlayer(Rectangle bounds, out int scorePoints, bool destroyAlien = false)
    {
        scorePoints = 0;

        foreach (Alien alien in EnumerateCombatTargets())
        {
            // Shield-knocked and turncoat aliens are ignored here because
            // ResolveKnockedAlienCollisions handles them.
            if (alien.IsAlive && !alien.IsShieldKnocked && !alien.IsTurncoat && bounds.Intersects(alien.Bounds))
            {
                // scorePoints stays 0 unless destroyAlien was requested and Hit reports that this
                // hit destroyed the alien.
                if (destroyAlien && alien.Hit(forceDestroy: true))
                {
                    scorePoints = alien.ScorePoints;
                }

                // Contact is reported even when the alien was not destroyed, so a caller can
                // damage the player either way.
                return true;
            }
        }

        return false;
    }

    public bool TryHitPlayer(Rectangle bounds, bool destroyAlien = false)
    {
        return TryHitPlayer(bounds, out _, destroyAlien);
    }

    /// <summary>
    /// Uses the same target filter as TryHitPlayer and bounces only the first overlapping alien,
    /// away from the shield centre.
    /// </summary>
    public bool TryBounceCollidingAlien(Rectangle bounds, Vector2 shieldCentre)
    {
        foreach (Alien alien in EnumerateCombatTargets())
        {
            if (alien.IsAlive && !alien.IsShieldKnocked && !alien.IsTurncoat && bounds.Intersects(alien.Bounds))
            {
                alien.BounceFromShield(shieldCentre);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same first-match filter as TryBounceCollidingAlien, but calls BounceBackToFormation with the
    /// shield centre.
    /// </summary>
    public bool TryBounceCollidingAlienToFormation(Rectangle bounds, Vector2 shieldCentre)
    {
        foreach (Alien alien in EnumerateCombatTargets())
        {
            if (alien.IsAlive && !alien.IsShieldKnocked && !alien.IsTurncoat && bounds.Intersects(alien.Bounds))
            {
                alien.BounceBackToFormation(shieldCentre);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the summed score of every alien this pass destroyed; the caller credits it.
    /// </summary>
    public int ResolveKnockedAlienCollisions()
    {
        int scoreAwarded = 0;

        foreach (Alien alien in EnumerateCombatTargets())
        {
            // Only aliens that were knocked by the shield or turned are checked; ordinary aliens
            // only take part as the thing they collide with.
            if (!alien.IsShieldKnocked && !alien.IsTurncoat)
            {
                continue;
            }

            Rectangle bounds = alien.Bounds;
            // A knocked or turncoat alien whose bounds lie wholly outside the virtual screen is
            // destroyed, with score, instead of being left to fly on.
            if (bounds.Right < 0 || bounds.Left > _virtualWidth || bounds.Bottom < 0 || bounds.Top > _virtualHeight)
            {
                if (alien.Hit(forceDestroy: true))
                {
                    scoreAwarded += alien.ScorePoints;
                }

                continue;
            }

            // A second walk over all targets; neither list is changed, so nesting the enumerations
            // does not invalidate them.
            foreach (Alien other in EnumerateCombatTargets())
            {
                // The overlapped target only has to be alive; it can be an ordinary alien, a
                // minion or another knocked alien.
                if (other == alien || !other.IsAlive || !bounds.Intersects(other.Bounds))
                {
                    continue;
                }

                // Both aliens are force-destroyed, and each adds its score only when its Hit
                // reports a kill.
                if (alien.Hit(forceDestroy: true))
                {
                    scoreAwarded += alien.ScorePoints;
                }

                // Either way only the first overlapping target is used; a knocked alien destroys
                // at most one other per pass.
                if (!other.Hit(forceDestroy: true))
                {
                    break;
                }

                scoreAwarded += other.ScorePoints;
                break;
            }
        }

        return scoreAwarded;
    }

    /// <summary>
    /// Walks the grid first and the minions after, lazily, so adding to or removing from either
    /// list during a caller's loop would throw.
    /// </summary>
    private IEnumerable<Alien> EnumerateCombatTargets()
    {
        foreach (Alien alien in _aliens)
        {
            yield return alien;
        }

        foreach (Alien minion in _minions)
        {
            yield return minion;
        }
    }

    /// <summary>
    /// Stage numbers pick between three layouts: empty at the boss stage, the random mixed roster
    /// at content stage 8, and the classic fixed-species rows otherwise.
    /// </summary>
    public static AlienFormation CreateStartingFormation(
        ResourceManager resources,
        int virtualWidth,
        int virtualHeight,
        float topMargin,
        int stageNumber,
        Random random)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(random);

        // The boss stage returns before any textures are loaded, so boss aliens come from
        // CreateBossOrbitAlien and CreateBossTopRowAlien instead.
        if (stageNumber >= BOSS_STAGE)
        {
            return CreateEmpty(virtualWidth, virtualHeight, random, stageNumber);
        }

        int contentStage = GetContentStage(stageNumber);
        // Only stages 13 and 14 reach content stage 8.
        if (contentStage == ALIEN_MIXED_ROSTER_AT_CONTENT_STAGE)
        {
            return CreateMixedRosterFormation(
                resources,
                virtualWidth,
                virtualHeight,
                topMargin,
                stageNumber,
                random);
        }

        // Only the explosion size is read; each alien gets the width and height so its explosion
        // can be sized.
        Texture2D explosionTexture = resources.GetTexture(ResourceKey.Explosion1);

        // Each newer species replaces one base row from its content stage on, and Alien04 adds a
        // fourth row. For example stage 7 (content stage 5) uses Alien05, Alien06, Alien03 and
        // Alien04.
        bool useAlien04 = contentStage >= ALIEN04_INTRODUCED_AT_CONTENT_STAGE;
        bool useAlien05 = contentStage >= ALIEN05_INTRODUCED_AT_CONTENT_STAGE;
        bool useAlien06 = contentStage >= ALIEN06_INTRODUCED_AT_CONTENT_STAGE;
        bool useAlien07 = contentStage >= ALIEN07_INTRODUCED_AT_CONTENT_STAGE;
        bool useAlien08 = contentStage >= ALIEN08_INTRODUCED_AT_CONTENT_STAGE;
        // Four rows from content stage 3 onward, when the Alien04 row appears.
        int rowCount = useAlien04 ? BASE_ROW_COUNT + 1 : BASE_ROW_COUNT;
        // Row A is Alien05 or Alien01, row B Alien06 or Alien02, row C Alien07 or Alien03, and row
        // D Alien08 or Alien04.
        ResourceKey rowAFrame = useAlien05 ? ResourceKey.Alien05A : ResourceKey.Alien01A;
        ResourceKey? rowAFrameB = useAlien05 ? ResourceKey.Alien05B : ResourceKey.Alien01B;
        ResourceKey rowBFrame = useAlien06 ? ResourceKey.Alien06A : ResourceKey.Alien02A;
        ResourceKey? rowBFrameB = useAlien06 ? ResourceKey.Alien06B : ResourceKey.Alien02B;
        ResourceKey rowCFrame = useAlien07 ? ResourceKey.Alien07A : ResourceKey.Alien03A;
        ResourceKey? rowCFrameB = useAlien07 ? ResourceKey.Alien07B : ResourceKey.Alien03B;
        ResourceKey rowDFrame = useAlien08 ? ResourceKey.Alien08A : ResourceKey.Alien04A;
        ResourceKey? rowDFrameB = useAlien08 ? ResourceKey.Alien08B : ResourceKey.Alien04B;
        // Kind numbers match the species index, so GetAlienSpecies with the same kind would find
        // the same sprites.
        int rowAKind = useAlien05 ? 5 : 1;
        int rowBKind = useAlien06 ? 6 : 2;
        int rowCKind = useAlien07 ? 7 : 3;
        int rowDKind = useAlien08 ? 8 : 4;
        ResourceKey[] rowFrames;
        ResourceKey?[] rowFramesB;
        float[] rowScales;
        int[] rowKinds;
        bool[] rowTwoHit;
        bool[] rowWrapDive;
        bool[] rowMinions;
        bool[] rowSlotDrop;
        bool[] rowReflectiveShield;
        // Every array has one entry per row, indexed by row, and only one row per array ever turns
        // a flag on.
        if (useAlien04)
        {
            rowFrames = new[] { rowAFrame, rowBFrame, rowCFrame, rowDFrame };
            rowFramesB = new ResourceKey?[] { rowAFrameB, rowBFrameB, rowCFrameB, rowDFrameB };
            rowScales = new[] { ANIMATED_ALIEN_DRAW_SCALE, ANIMATED_ALIEN_DRAW_SCALE, ANIMATED_ALIEN_DRAW_SCALE, ANIMATED_ALIEN_DRAW_SCALE };
            rowKinds = new[] { rowAKind, rowBKind, rowCKind, rowDKind };
            // Row D is two-hit only while it is still Alien04; once Alien08 takes that row it gets
            // the reflective shield instead.
            rowTwoHit = new[] { false, false, false, !useAlien08 };
            // Each flag follows its replacement species: wrap dives for Alien05 in row A, minions
            // for Alien06 in row B, slot drops for Alien07 in row C.
            rowWrapDive = new[] { useAlien05, false, false, false };
            rowMinions = new[] { false, useAlien06, false, false };
            rowSlotDrop = new[] { false, false, useAlien07, false };
            rowReflectiveShield = new[] { false, false, false, useAlien08 };
        }
        else
        {
            rowFrames = new[] { rowAFrame, rowBFrame, rowCFrame };
            rowFramesB = new ResourceKey?[] { rowAFrameB, rowBFrameB, rowCFrameB };
            rowScales = new[] { ANIMATED_ALIEN_DRAW_SCALE, ANIMATED_ALIEN_DRAW_SCALE, ANIMATED_ALIEN_DRAW_SCALE };
            rowKinds = new[] { rowAKind, rowBKind, rowCKind };
            // Three-row stages have no Alien04 or Alien08 row, so the two-hit and shield arrays
            // stay all false.
            rowTwoHit = new bool[BASE_ROW_COUNT];
            rowWrapDive = new[] { useAlien05, false, false };
            rowMinions = new[] { false, useAlien06, false };
            rowSlotDrop = new[] { false, false, useAlien07 };
            rowReflectiveShield = new bool[BASE_ROW_COUNT];
        }

        // Size the cell gap from the actual rendered size of the largest sprite among all rows, at the render scale.
        float maxScaledWidth = 0f;
        float maxScaledHeight = 0f;
        // Textures are kept per row so the second loop does not load them again.
        Texture2D[] rowTextures = new Texture2D[rowCount];
        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            Texture2D rowTexture = resources.GetTexture(rowFrames[rowIndex]);
            rowTextures[rowIndex] = rowTexture;
            maxScaledWidth = Math.Max(maxScaledWidth, rowTexture.Width * rowScales[rowIndex]);
            maxScaledHeight = Math.Max(maxScaledHeight, rowTexture.Height * rowScales[rowIndex]);
        }

        // Example: a largest scaled sprite of 36 by 27 gives a 44 by 37 cell.
        float cellWidth = maxScaledWidth + CELL_GAP_X;
        float cellHeight = maxScaledHeight + CELL_GAP_Y;

        // No gap after the last column; with 44-pixel cells that is 14 × 44 − 8 = 608 pixels,
        // which an 800-wide screen centres at originX = 96.
        float formationWidth = (COLUMN_COUNT * cellWidth) - CELL_GAP_X;
        float originX = (virtualWidth - formationWidth) * 0.5f;
        float originY = topMargin;

        // Capacity is exact for this layout; a later reinforcement grows the list by one row.
        List<Alien> aliens = new(rowCount * COLUMN_COUNT);

        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            Texture2D rowTexture = rowTextures[rowIndex];
            float rowScale = rowScales[rowIndex];
            float scaledW = rowTexture.Width * rowScale;
            float scaledH = rowTexture.Height * rowScale;
            bool useTwoHit = rowTwoHit[rowIndex];
            bool useWrapDive = rowWrapDive[rowIndex];
            bool useMinions = rowMinions[rowIndex];
            bool useSlotDrop = rowSlotDrop[rowIndex];
            bool useReflectiveShield = rowReflectiveShield[rowIndex];

            for (int column = 0; column < COLUMN_COUNT; column++)
            {
                // Rows stack downward from topMargin, one cell height apart.
                float slotX = originX + (column * cellWidth);
                float slotY = originY + (rowIndex * cellHeight);
                // Smaller sprites are centred inside the largest sprite's box; a sprite scaled to
                // 27 wide in a 36-wide box is offset by 4.5 pixels.
                Vector2 homePosition = new(
                    slotX + ((maxScaledWidth - scaledW) * 0.5f),
                    slotY + ((maxScaledHeight - scaledH) * 0.5f));
                // Only the two-hit row is tinted; every other row draws untinted.
                Color? initialDrawColor = useTwoHit ? Alien04InitialTint : null;
                // The two-hit flag fills the positions where the mixed-roster path passes
                // AimDiveAtPlayer and SkipEntryLoop, so the Alien04 row also aims dives and skips
                // the entry loop.
                aliens.Add(
                    new Alien(
                        homePosition,
                        rowIndex,
                        column,
                        rowKinds[rowIndex],
                        rowFrames[rowIndex],
                        rowFramesB[rowIndex],
                        rowTexture.Width,
                        rowTexture.Height,
                        explosionTexture.Width,
                        explosionTexture.Height,
                        rowScale,
                        useTwoHit ? ALIEN04_HITS_TO_DESTROY : 1,
                        useTwoHit,
                        useTwoHit,
                        useWrapDive,
                        useMinions,
                        useSlotDrop,
                        useReflectiveShield,
                        true,
                        false,
                        initialDrawColor));
            }
        }

        // Entry paths are started before the formation exists, so every alien has its entry delay
        // running from construction.
        AssignEntryPaths(aliens, virtualWidth, virtualHeight, stageNumber);

        // mixedRoster is left at its default of false here.
        return new AlienFormation(
            aliens,
            rowCount,
            virtualWidth,
            virtualHeight,
            random,
            stageNumber,
            resources,
            cellWidth,
            cellHeight,
            originX,
            originY,
            maxScaledWidth,
            maxScaledHeight);
    }

    /// <summary>
    /// No resources and zero rows, so there is no grid to march and no reinforcement can spawn; the
    /// cooldowns are still scheduled.
    /// </summary>
    public static AlienFormation CreateEmpty(int virtualWidth, int virtualHeight, Random random, int stageNumber)
    {
        return new AlienFormation(new List<Alien>(), 0, virtualWidth, virtualHeight, random, stageNumber);
    }

    /// <summary>
    /// Builds a standalone alien that is not added to any formation, with no entry path started.
    /// </summary>
    public static Alien CreateBossOrbitAlien(ResourceManager resources, Vector2 centre, int kind)
    {
        ArgumentNullException.ThrowIfNull(resources);

        // classicEntryOnly is true, so kind 4 keeps its entry loop here.
        AlienSpecies species = GetAlienSpecies(kind, classicEntryOnly: true);
        Texture2D frameATexture = resources.GetTexture(species.FrameA);
        Texture2D explosionTexture = resources.GetTexture(ResourceKey.Explosion1);
        float drawScale = ANIMATED_ALIEN_DRAW_SCALE;
        // Position is the sprite's top-left corner, offset by half the scaled size so the sprite
        // is centred on centre.
        Vector2 position = new(
            centre.X - ((frameATexture.Width * drawScale) * 0.5f),
            centre.Y - ((frameATexture.Height * drawScale) * 0.5f));

        // Row and column are −1, so the grid lookups in GetAlien never match this alien.
        return new Alien(
            position,
            -1,
            -1,
            kind,
            species.FrameA,
            species.FrameB,
            frameATexture.Width,
            frameATexture.Height,
            explosionTexture.Width,
            explosionTexture.Height,
            drawScale,
            species.HitsToDestroy,
            false,
            false,
            false,
            false,
            false,
            species.HasReflectiveShield,
            true,
            false,
            species.InitialDrawColor);
    }

    /// <summary>
    /// Always builds kind 7 in row 0 and starts its entry at once, so the caller only adds it and
    /// updates it.
    /// </summary>
    public static Alien CreateBossTopRowAlien(
        ResourceManager resources,
        Vector2 homePosition,
        int column,
        int virtualWidth,
        float entryDelaySeconds)
    {
        ArgumentNullException.ThrowIfNull(resources);

        int kind = 7;
        AlienSpecies species = GetAlienSpecies(kind, classicEntryOnly: true);
        Texture2D frameATexture = resources.GetTexture(species.FrameA);
        Texture2D explosionTexture = resources.GetTexture(ResourceKey.Explosion1);
        float drawScale = ANIMATED_ALIEN_DRAW_SCALE;
        // Compared with the mixed-roster argument order, true sits where SkipEntryLoop and
        // UsesVerticalSlotDrop go, while the reflective shield flag stays false.
        Alien alien = new(
            homePosition,
            0,
            column,
            kind,
            species.FrameA,
            species.FrameB,
            frameATexture.Width,
            frameATexture.Height,
            explosionTexture.Width,
            explosionTexture.Height,
            drawScale,
            species.HitsToDestroy,
            false,
            true,
            false,
            false,
            true,
            false,
            true,
            false,
            null);
        // Same left and right split at column 7 as the main grid.
        bool fromLeftGroup = column < 7;
        // A negative delay is clamped to 0 before it reaches BeginEntry.
        alien.BeginEntry(
            EntryPath.FromTopDirect(fromLeftGroup, homePosition, virtualWidth),
            Math.Max(0f, entryDelaySeconds));

        return alien;
    }

    /// <summary>
    /// Each slot draws a random kind, so cells are sized for the largest of all eight species
    /// rather than per row.
    /// </summary>
    private static AlienFormation CreateMixedRosterFormation(
        ResourceManager resources,
        int virtualWidth,
        int virtualHeight,
        float topMargin,
        int stageNumber,
        Random random)
    {
        Texture2D explosionTexture = resources.GetTexture(ResourceKey.Explosion1);

        int rowCount = MIXED_ROSTER_ROW_COUNT;

        float maxScaledWidth = 0f;
        float maxScaledHeight = 0f;
        // Every species the random draw can pick is measured, so no drawn sprite is larger than
        // its cell.
        for (int kind = 1; kind <= MIXED_ROSTER_SPECIES_COUNT; kind++)
        {
            AlienSpecies species = GetAlienSpecies(kind, classicEntryOnly: true);
            Texture2D tex = resources.GetTexture(species.FrameA);
            maxScaledWidth = Math.Max(maxScaledWidth, tex.Width * ANIMATED_ALIEN_DRAW_SCALE);
            maxScaledHeight = Math.Max(maxScaledHeight, tex.Height * ANIMATED_ALIEN_DRAW_SCALE);
        }

        float cellWidth = maxScaledWidth + CELL_GAP_X;
        float cellHeight = maxScaledHeight + CELL_GAP_Y;

        float formationWidth = (COLUMN_COUNT * cellWidth) - CELL_GAP_X;
        float originX = (virtualWidth - formationWidth) * 0.5f;
        float originY = topMargin;

        List<Alien> aliens = new(rowCount * COLUMN_COUNT);
        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            for (int column = 0; column < COLUMN_COUNT; column++)
            {
                // Random.Next has an exclusive upper bound, so this yields kinds 1 to 8.
                int kind = random.Next(1, MIXED_ROSTER_SPECIES_COUNT + 1);
                AlienSpecies species = GetAlienSpecies(kind, classicEntryOnly: true);
                Texture2D tex = resources.GetTexture(species.FrameA);
                float scaledW = tex.Width * ANIMATED_ALIEN_DRAW_SCALE;
                float scaledH = tex.Height * ANIMATED_ALIEN_DRAW_SCALE;
                float slotX = originX + (column * cellWidth);
                float slotY = originY + (rowIndex * cellHeight);
                // Same centring rule as the classic layout; it uses this slot's own sprite against
                // the largest species box.
                Vector2 homePosition = new(
                    slotX + ((maxScaledWidth - scaledW) * 0.5f),
                    slotY + ((maxScaledHeight - scaledH) * 0.5f));

                aliens.Add(
                    new Alien(
                        homePosition,
                        rowIndex,
                        column,
                        kind,
                        species.FrameA,
                        species.FrameB,
                        tex.Width,
                        tex.Height,
                        explosionTexture.Width,
                        explosionTexture.Height,
                        ANIMATED_ALIEN_DRAW_SCALE,
                        species.HitsToDestroy,
                        species.AimDiveAtPlayer,
                        species.SkipEntryLoop,
                        species.UsesIndependentWrapDive,
                        species.SpawnsMinionsWhileDiving,
                        species.UsesVerticalSlotDrop,
                        species.HasReflectiveShield,
                        true,
                        false,
                        species.InitialDrawColor));
            }
        }

        // Mixed rosters always use the CrissCross pattern, and classicEntryOnly keeps kind 4 from
        // skipping its entry loop.
        AssignEntryPaths(aliens, virtualWidth, virtualHeight, stageNumber, forceClassicEntry: true);
        return new AlienFormation(
            aliens,
            rowCount,
            virtualWidth,
            virtualHeight,
            random,
            stageNumber,
            resources,
            cellWidth,
            cellHeight,
            originX,
            originY,
            maxScaledWidth: maxScaledWidth,
            maxScaledHeight: maxScaledHeight,
            mixedRoster: true);
    }

    /// <summary>
    /// Any kind outside 2 to 9, including 0 and negatives, falls to the Alien01 defaults.
    /// classicEntryOnly changes only kind 4's SkipEntryLoop.
    /// </summary>
    private static AlienSpecies GetAlienSpecies(int kind, bool classicEntryOnly)
    {
        return kind switch
        {
            2 => new(
                ResourceKey.Alien02A,
                ResourceKey.Alien02B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: null),
            3 => new(
                ResourceKey.Alien03A,
                ResourceKey.Alien03B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: null),
            4 => new(
                ResourceKey.Alien04A,
                ResourceKey.Alien04B,
                HitsToDestroy: 2,
                AimDiveAtPlayer: true,
                SkipEntryLoop: !classicEntryOnly,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: Alien04InitialTint),
            5 => new(
                ResourceKey.Alien05A,
                ResourceKey.Alien05B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: true,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: null),
            6 => new(
                ResourceKey.Alien06A,
                ResourceKey.Alien06B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: true,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: null),
            7 => new(
                ResourceKey.Alien07A,
                ResourceKey.Alien07B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: true,
                HasReflectiveShield: false,
                InitialDrawColor: null),
            8 => new(
                ResourceKey.Alien08A,
                ResourceKey.Alien08B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: true,
                InitialDrawColor: null),
            9 => new(
                ResourceKey.Alien09A,
                ResourceKey.Alien09B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: null),
            _ => new(
                ResourceKey.Alien01A,
                ResourceKey.Alien01B,
                HitsToDestroy: 1,
                AimDiveAtPlayer: false,
                SkipEntryLoop: false,
                UsesIndependentWrapDive: false,
                SpawnsMinionsWhileDiving: false,
                UsesVerticalSlotDrop: false,
                HasReflectiveShield: false,
                InitialDrawColor: null)
        };
    }

    /// <summary>
    /// Gives every alien an entry path and a start delay, based on its row and column and the
    /// stage's pattern.
    /// </summary>
    private static void AssignEntryPaths(
        List<Alien> aliens,
        int virtualWidth,
        int virtualHeight,
        int stageNumber,
        bool forceClassicEntry = false)
    {
        int contentStage = GetContentStage(stageNumber);
        // Outside the forced case, content stage c uses pattern (c − 1) mod 5; stage 1 gives 0 and
        // stage 5 (content stage 4) gives 3.
        EntryPattern pattern = forceClassicEntry
            ? EntryPattern.CrissCross
            : (EntryPattern)((Math.Max(1, contentStage) - 1) % ENTRY_PATTERN_COUNT);
        foreach (Alien alien in aliens)
        {
            // fromLeftGroup is true for columns 0 to 6.
            bool fromLeftGroup = alien.Column < 7;
            // Rows past 2 reuse row 2's path variant; an alien that skips the entry loop keeps its
            // own row because CreateEntryPathForPattern ignores patternRow for it anyway.
            int patternRow = alien.SkipsEntryLoop ? alien.Row : Math.Min(alien.Row, 2);
            // Row-1 aliens launch from the outside in and all other rows from the inside out, so
            // neighbouring rows arrive from opposite ends of each group.
            int orderIndex = patternRow == 1 ? OutsideInOrder(alien.Column) : InsideOutOrder(alien.Column);

            // Example: row 2, column 0 has patternRow 2 and order 6, so the delay is 5.8 + 1.08 +
            // 1.1 = 7.98 seconds. Row 0, column 7 starts at 0.
            float delaySeconds = (alien.Row * ROW_START_STAGGER_SECONDS) + (orderIndex * CONVOY_SPACING_SECONDS);
            // Every row after the first gets the same extra 1.1 seconds, which puts a longer gap
            // between rows 0 and 1 than between later rows.
            if (alien.Row >= 1)
            {
                delaySeconds += ROW_2_EXTRA_DELAY_SECONDS;
            }

            EntryPath entryPath = CreateEntryPathForPattern(
                pattern,
                alien,
                patternRow,
                fromLeftGroup,
                virtualWidth,
                virtualHeight);
            alien.BeginEntry(entryPath, delaySeconds);
        }
    }

    /// <summary>
    /// Adds one extra row once enough of the original aliens are destroyed, at most once per
    /// formation.
    /// </summary>
    private void TrySpawnReinforcementRow()
    {
        // Stages with no spec, empty formations and a spawned reinforcement all exit here.
        if (_reinforcementSpawned || _reinforcementDestroyFraction <= 0f || _resources == null || _initialAlienCount <= 0)
        {
            return;
        }

        // No reinforcement while combat or progress is paused; the check runs again on the next
        // Update.
        if (!_combatEnabled || !_progressEnabled)
        {
            return;
        }

        // Example: stage 4 starts with 56 aliens and a 0.75 threshold, so the row appears once 42
        // are destroyed, that is, with 14 or fewer left alive.
        float destroyedFraction = (float)(_initialAlienCount - LivingCount) / _initialAlienCount;
        if (destroyedFraction < _reinforcementDestroyFraction)
        {
            return;
        }

        // Set before building so this runs at most once.
        _reinforcementSpawned = true;

        Texture2D explosionTexture = _resources.GetTexture(ResourceKey.Explosion1);
        // A fixed, non-random kind outside a mixed roster builds species with classicEntryOnly
        // false, so a kind 4 row skips the entry loop.
        bool usesClassicRoster = _mixedRoster || _reinforcementKind == REINFORCEMENT_KIND_RANDOM;
        List<Alien> spawned = new(COLUMN_COUNT);
        for (int column = 0; column < COLUMN_COUNT; column++)
        {
            // Random reinforcements draw a kind per column; fixed ones repeat the same kind in all
            // 14 columns.
            int kind = _reinforcementKind == REINFORCEMENT_KIND_RANDOM
                ? _random.Next(1, MIXED_ROSTER_SPECIES_COUNT + 1)
                : _reinforcementKind;
            AlienSpecies species = GetAlienSpecies(kind, classicEntryOnly: usesClassicRoster);
            Texture2D tex = _resources.GetTexture(species.FrameA);
            float scaledW = tex.Width * ANIMATED_ALIEN_DRAW_SCALE;
            float scaledH = tex.Height * ANIMATED_ALIEN_DRAW_SCALE;
            float slotX = _originX + (column * _cellWidth);
            // The row sits _reinforcementRow cells below the original origin, on the stored grid.
            // Centring uses the original largest sprite size, not this species' own box.
            float slotY = _originY + (_reinforcementRow * _cellHeight);
            Vector2 homePosition = new(
                slotX + ((_maxScaledWidth - scaledW) * 0.5f),
                slotY + ((_maxScaledHeight - scaledH) * 0.5f));

            spawned.Add(
                new Alien(
                    homePosition,
                    _reinforcementRow,
                    column,
                    kind,
                    species.FrameA,
                    species.FrameB,
                    tex.Width,
                    tex.Height,
                    explosionTexture.Width,
                    explosionTexture.Height,
                    ANIMATED_ALIEN_DRAW_SCALE,
                    species.HitsToDestroy,
                    species.AimDiveAtPlayer,
                    species.SkipEntryLoop,
                    species.UsesIndependentWrapDive,
                    species.SpawnsMinionsWhileDiving,
                    species.UsesVerticalSlotDrop,
                    species.HasReflectiveShield,
                    true,
                    false,
                    species.InitialDrawColor));
        }

        // Paths are started before the aliens join the grid, so the row enters from off-grid
        // positions rather than jumping to home.
        AssignReinforcementEntryPaths(spawned);
        // Entering reinforcements are alive and out of formation, so CountDiving counts them until
        // they dock, which holds back convoy dives.
        _aliens.AddRange(spawned);
        // Raising the row count lets TryPickDiveGroup scan the new row and lowers the depletion
        // ratio in UpdateMarch.
        _rowCount = Math.Max(_rowCount, _reinforcementRow + 1);
    }

    /// <summary>
    /// Uses no row stagger, only the 0.18-second order spacing, so the whole row finishes launching
    /// within about 1.1 seconds.
    /// </summary>
    private void AssignReinforcementEntryPaths(List<Alien> aliens)
    {
        // Reinforcements use one authored pattern so the whole group arrives as a coordinated convoy.
        EntryPattern pattern = (EntryPattern)_random.Next(ENTRY_PATTERN_COUNT);
        foreach (Alien alien in aliens)
        {
            bool fromLeftGroup = alien.Column < 7;
            // Each alien draws its own path variant from 0 to 2, so aliens in one reinforcement
            // row can take different entry routes.
            int patternRow = alien.SkipsEntryLoop ? alien.Row : _random.Next(3);
            int orderIndex = patternRow == 1 ? OutsideInOrder(alien.Column) : InsideOutOrder(alien.Column);
            // Example: column 13 with patternRow 1 has order 0 and starts at once, while column 0
            // with patternRow 0 waits 6 × 0.18 = 1.08 seconds.
            float delaySeconds = orderIndex * CONVOY_SPACING_SECONDS;
            EntryPath entryPath = CreateEntryPathForPattern(
                pattern,
                alien,
                patternRow,
                fromLeftGroup,
                _virtualWidth,
                _virtualHeight);
            alien.BeginEntry(entryPath, delaySeconds);
        }
    }

    /// <summary>
    /// Chooses the path builder from the pattern and the variant row; the side argument is flipped
    /// in some arms so groups enter from opposite sides.
    /// </summary>
    private static EntryPath CreateEntryPathForPattern(
        EntryPattern pattern,
        Alien alien,
        int patternRow,
        bool fromLeftGroup,
        int virtualWidth,
        int virtualHeight)
    {
        Vector2 homePosition = alien.HomePosition;
        // Aliens that skip the entry loop fly straight in from the top, whatever the pattern.
        if (alien.SkipsEntryLoop)
        {
            return EntryPath.FromTopDirect(fromLeftGroup, homePosition, virtualWidth);
        }

        // Arms are tried in order, so each pattern's when-guarded cases must come before its
        // general case, and the final arms cover any pattern not named here.
        return pattern switch
        {
            EntryPattern.CrissCross when patternRow == 1 => EntryPath.CrissCrossFromSide(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.CrissCross when patternRow == 2 => EntryPath.FromBottomCorner(!fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.CrissCross => EntryPath.FromTop(!fromLeftGroup, homePosition, virtualWidth),
            EntryPattern.AllFromTop => EntryPath.FromTopWide(fromLeftGroup, homePosition, virtualWidth, patternRow),
            EntryPattern.SideSweep when patternRow == 0 => EntryPath.FromSideSweep(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.SideSweep when patternRow == 1 => EntryPath.FromSideSweep(!fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.SideSweep => EntryPath.FromSide(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.MirroredBottom when patternRow == 0 => EntryPath.FromBottomCorner(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.MirroredBottom when patternRow == 1 => EntryPath.FromSide(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            EntryPattern.MirroredBottom => EntryPath.FromTop(fromLeftGroup, homePosition, virtualWidth),
            _ when patternRow == 1 => EntryPath.FromSide(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            _ when patternRow == 2 => EntryPath.FromBottomCorner(fromLeftGroup, homePosition, virtualWidth, virtualHeight),
            _ => EntryPath.FromTop(fromLeftGroup, homePosition, virtualWidth)
        };
    }

    /// <summary>
    /// Example: columns 6 and 7 both get order 0, while columns 0 and 13 both get order 6.
    /// </summary>
    private static int InsideOutOrder(int column)
    {
        // For the group on each side of the centre, the column closest to the middle is first.
        // Column 6 is the last left-side column and column 7 is the first right-side column.
        return column < 7 ? 6 - column : column - 7;
    }

    /// <summary>
    /// Example: columns 0 and 13 both get order 0, while columns 6 and 7 both get order 6.
    /// </summary>
    private static int OutsideInOrder(int column)
    {
        // Outside-in launches the outer columns first and leaves the centre columns until last.
        return column < 7 ? column : (COLUMN_COUNT - 1) - column;
    }

    /// <summary>
    /// Must be called once per frame. The optional debris, random and callback arguments only
    /// switch their effects off when null, and pixelBurstMultiplier is passed on to SpawnBurst.
    /// </summary>
    public void Update(
        float elapsedSeconds,
        List<AlienBullet> alienBullets,
        int bulletTextureWidth,
        int bulletTextureHeight,
        float bulletScale,
        PixelDebrisField? pixelDebris = null,
        Random? random = null,
        Vector2? playerCentre = null,
        Action<Vector2>? onAlienDestroyed = null,
        int pixelBurstMultiplier = 1)
    {
        // Runs first, so a reinforcement row added this frame gets its entry update and its march
        // offset in this same frame.
        TrySpawnReinforcementRow();

        // No marching until every living alien has docked, so entry paths aim at homes that are
        // not moving.
        if (_isFormed && _combatEnabled)
        {
            UpdateMarch(elapsedSeconds);
        }

        foreach (Alien alien in _aliens)
        {
            // Entry motion follows _progressEnabled, while alien.Update below runs for every
            // alien, alive or dead, so explosions keep advancing.
            if (alien.IsAlive && _progressEnabled)
            {
                alien.UpdateEntry(elapsedSeconds, _marchX);
            }

            // Runs after the entry step and receives only the frame time.
            alien.Update(elapsedSeconds);

            // Pixel bursts are consumed only when both a debris field and a random source are
            // supplied; otherwise they stay unconsumed.
            if (pixelDebris != null && random != null && alien.TryConsumePixelBurst(out Vector2 burstCentre))
            {
                pixelDebris.SpawnBurst(burstCentre, random, pixelBurstMultiplier);
            }

            // The drop is consumed first because of the && order, so it is discarded when no
            // callback is supplied.
            if (alien.TryConsumePowerUpDrop(out Vector2 destroyedAt) && onAlienDestroyed != null)
            {
                onAlienDestroyed(destroyedAt);
            }
        }

        // Minions update after the grid, so a minion spawned this frame starts moving in the same
        // frame.
        UpdateMinions(elapsedSeconds, playerCentre, onAlienDestroyed);

        // Repeats the AreAllLivingDocked scan inline; an empty or fully destroyed grid counts as
        // docked.
        if (!_isFormed)
        {
            bool allDocked = true;
            foreach (Alien alien in _aliens)
            {
                if (alien.IsAlive && !alien.IsInFormation)
                {
                    allDocked = false;
                    break;
                }
            }

            _isFormed = allDocked;
            // The dive timer is drawn again here, so the first dive comes 0.7 to 1.8 seconds after
            // the last alien docks, however long entry took.
            if (_isFormed)
            {
                ScheduleNextDive();
            }
        }

        // Diving needs the grid formed and combat on; once formed, that never changes back to
        // false.
        if (_isFormed && _combatEnabled)
        {
            TryLaunchDiveAttack(elapsedSeconds, playerCentre);
        }

        // Every grid alien gets the offset, whatever its state. Minions are not included.
        foreach (Alien alien in _aliens)
        {
            alien.ApplyFormationOffset(_marchX);
        }

        // Subtracting rather than zeroing keeps the remainder; a single frame longer than half a
        // second still flips only once.
        _flapAnimTimer += elapsedSeconds;
        if (_flapAnimTimer >= ALIEN_FRAME_SECONDS)
        {
            _flapAnimTimer -= ALIEN_FRAME_SECONDS;
            _useFrameB = !_useFrameB;
        }

        // Formation shots and dive shots keep separate timers but share the bullet cap.
        if (_combatEnabled)
        {
            TryFireAlienBullet(elapsedSeconds, alienBullets, bulletTextureWidth, bulletTextureHeight, bulletScale);
            TryFireDiveBullet(elapsedSeconds, alienBullets, bulletTextureWidth, bulletTextureHeight, bulletScale);
        }
    }

    /// <summary>
    /// Advances, spawns and culls minions; with combat off the list is dropped without destroying
    /// its minions.
    /// </summary>
    private void UpdateMinions(float elapsedSeconds, Vector2? playerCentre, Action<Vector2>? onAlienDestroyed)
    {
        if (!_combatEnabled)
        {
            // Unlike ClearMinions, no Hit is called, so these minions vanish without explosions,
            // drops or score.
            _minions.Clear();
            return;
        }

        // Spawning needs progress on and a known player position, which TryCreateMinion receives.
        if (_progressEnabled && playerCentre != null)
        {
            TrySpawnMinions(elapsedSeconds, playerCentre.Value);
        }

        // Walks backwards so RemoveAt does not shift an unvisited element into the current index.
        for (int i = _minions.Count - 1; i >= 0; i--)
        {
            Alien minion = _minions[i];
            if (minion.IsAlive && _progressEnabled)
            {
                minion.UpdateEntry(elapsedSeconds, _marchX);
            }

            minion.Update(elapsedSeconds);

            if (minion.TryConsumePowerUpDrop(out Vector2 destroyedAt) && onAlienDestroyed != null)
            {
                onAlienDestroyed(destroyedAt);
            }

            // Kept while its explosion runs so Draw and HasActiveExplosions still see it.
            if (!minion.IsAlive && !minion.IsExploding)
            {
                _minions.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Lets each grid alien ask for a minion through its own cooldown, stopping at MAX_MINIONS
    /// living minions.
    /// </summary>
    private void TrySpawnMinions(float elapsedSeconds, Vector2 playerCentre)
    {
        int livingMinions = 0;
        foreach (Alien minion in _minions)
        {
            if (minion.IsAlive)
            {
                livingMinions++;
            }
        }

        foreach (Alien alien in _aliens)
        {
            // The cap is checked before each tick, so once it is reached the rest of the grid's
            // cooldowns are not ticked this frame.
            if (livingMinions >= MAX_MINIONS)
            {
                return;
            }

            // The alien decides readiness itself, so which aliens spawn minions is set by Alien,
            // not by this class.
            if (!alien.TickMinionSpawnCooldown(elapsedSeconds, MINION_SPAWN_INTERVAL_SECONDS))
            {
                continue;
            }

            // A null result adds nothing and leaves the living count unchanged.
            Alien? minion = alien.TryCreateMinion(playerCentre, _virtualWidth, _virtualHeight, MINION_SCALE_FACTOR, _random);
            if (minion != null)
            {
                _minions.Add(minion);
                livingMinions++;
            }
        }
    }

    /// <summary>
    /// Moves _marchX at a speed that grows as the grid empties, bouncing between limits that keep
    /// the living block inside the side margins.
    /// </summary>
    private void UpdateMarch(float elapsedSeconds)
    {
        if (!TryGetLivingHomeExtents(out float leftmost, out float rightmost, out int livingCount))
        {
            return;
        }

        // Example: on an 800-wide screen with homes from 96 to 704, the offset may range from −48
        // to 48.
        float minOffset = SIDE_MARGIN - leftmost;
        float maxOffset = _virtualWidth - SIDE_MARGIN - rightmost;
        // When the living block is too wide for both margins, the two limits collapse to their
        // midpoint and the block stays there.
        if (minOffset > maxOffset)
        {
            maxOffset = minOffset = (minOffset + maxOffset) * 0.5f;
        }

        // Example: with 56 slots and 28 alive, progress is 0.5 and speed is 60 + 240 × 0.5 = 180
        // pixels per second. A reinforcement row raises the slot count.
        float depletionProgress = 1f - ((float)livingCount / (_rowCount * COLUMN_COUNT));
        float currentSpeed = MathHelper.Lerp(FORMATION_SPEED, FORMATION_SPEED_MAX, depletionProgress);

        _marchX += _marchDirection * currentSpeed * elapsedSeconds;

        // Overshoot is clamped to the limit and the direction reverses on the same frame.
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
    /// Uses home positions rather than current positions, so aliens away from their slots do not
    /// change the march range.
    /// </summary>
    private bool TryGetLivingHomeExtents(out float leftmost, out float rightmost, out int livingCount)
    {
        // Starts from the float extremes so the first living alien sets both bounds; with none
        // alive the method returns false and the caller skips marching.
        leftmost = float.MaxValue;
        rightmost = float.MinValue;
        livingCount = 0;

        foreach (Alien alien in _aliens)
        {
            if (!alien.IsAlive)
            {
                continue;
            }

            livingCount++;
            float left = alien.HomePosition.X;
            // The right edge comes from the alien's current Bounds width added to its home X.
            float right = left + alien.Bounds.Width;
            if (left < leftmost)
            {
                leftmost = left;
            }

            if (right > rightmost)
            {
                rightmost = right;
            }
        }

        return livingCount > 0;
    }

    /// <summary>
    /// Runs each frame once formed. When the timer expires it tries a slot drop, then a group dive,
    /// then solo dives, each within its own limits.
    /// </summary>
    private void TryLaunchDiveAttack(float elapsedSeconds, Vector2? playerCentre)
    {
        _diveCooldown -= elapsedSeconds;
        if (_diveCooldown > 0f)
        {
            return;
        }

        // Tried on every expiry, separately from the other dives; the result only decides whether
        // to take a full interval or a short retry below.
        bool launchedSlotDrop = TryLaunchOneSlotDrop();

        int divingCount = CountDiving();
        // Tries a four-alien or three-alien group first with equal odds, and falls back to the
        // other size.
        int firstGroup = _random.Next(2) == 0 ? 4 : 3;
        int secondGroup = firstGroup == 4 ? 3 : 4;

        // The second call overwrites the out values only when the first found nothing.
        if (TryPickDiveGroup(firstGroup, out int firstRow, out int firstColumn, out int firstCount) ||
            TryPickDiveGroup(secondGroup, out firstRow, out firstColumn, out firstCount))
        {
            Alien? leadAlien = GetAlien(firstRow, firstColumn);
            bool wrapDive = leadAlien != null && leadAlien.UsesIndependentWrapDive;

            // Classic convoys wait while any alien is out of formation; wrap dives and
            // mixed-roster dives go ahead anyway.
            if (!wrapDive && !_mixedRoster && divingCount > 0)
            {
                if (launchedSlotDrop)
                {
                    ScheduleNextDive();
                }
                else
                {
                    // A short 0.35-second retry when nothing launched, so the dive goes soon after
                    // the divers return.
                    _diveCooldown = 0.35f;
                }

                return;
            }

            // The mixed-roster check comes first, so its groups launch each alien by its own
            // species instead of as a convoy.
            if (_mixedRoster)
            {
                LaunchTypedDives(firstRow, firstColumn, firstCount, playerCentre);
            }
            else if (wrapDive)
            {
                LaunchIndependentWrapDives(firstRow, firstColumn, firstCount);
            }
            else
            {
                LaunchConvoyDive(firstRow, firstColumn, firstCount, playerCentre);
            }

            ScheduleNextDive();
            return;
        }

        // Reached only when no run of three or four docked aliens exists. Example: with one alien
        // out, up to two solo divers may launch.
        int maxSoloDivers = MAX_SIMULTANEOUS_SOLO_DIVES - divingCount;
        if (maxSoloDivers <= 0)
        {
            if (launchedSlotDrop)
            {
                ScheduleNextDive();
            }
            else
            {
                _diveCooldown = 0.35f;
            }

            return;
        }

        // Random.Next's upper bound is exclusive, so this asks for 1 to maxSoloDivers divers.
        int wanted = _random.Next(1, maxSoloDivers + 1);
        // Each diver is launched by its own dive style, either a wrap dive or a solo dive.
        if (TryPickSpreadSoloDivers(wanted, out List<Alien> chosen))
        {
            foreach (Alien alien in chosen)
            {
                if (alien.UsesIndependentWrapDive)
                {
                    LaunchWrapDive(alien);
                }
                else
                {
                    LaunchSoloDive(alien, playerCentre);
                }
            }

            ScheduleNextDive();
        }
        else if (launchedSlotDrop)
        {
            ScheduleNextDive();
        }
        else
        {
            // A half-second retry when no candidate was available.
            _diveCooldown = 0.5f;
        }
    }

    /// <summary>
    /// Starts a slot drop on one random docked slot-drop alien, unless MAX_SIMULTANEOUS_SLOT_DROPS
    /// are already dropping.
    /// </summary>
    private bool TryLaunchOneSlotDrop()
    {
        int slotDropsActive = 0;
        List<Alien> readyToLaunch = new();
        foreach (Alien alien in _aliens)
        {
            if (!alien.IsAlive || !alien.UsesVerticalSlotDrop)
            {
                continue;
            }

            if (alien.IsSlotDropping)
            {
                slotDropsActive++;
            }
            else if (alien.IsInFormation)
            {
                readyToLaunch.Add(alien);
            }
        }

        if (slotDropsActive >= MAX_SIMULTANEOUS_SLOT_DROPS || readyToLaunch.Count == 0)
        {
            return false;
        }

        // Only one alien starts per call, so a row of slot droppers leaves one at a time.
        readyToLaunch[_random.Next(readyToLaunch.Count)].BeginSlotDrop(_virtualHeight);
        return true;
    }

    /// <summary>
    /// Launches each docked, living alien in the run on its own random wrap direction; missing or
    /// absent members are skipped.
    /// </summary>
    private void LaunchIndependentWrapDives(int row, int startColumn, int count)
    {
        for (int offset = 0; offset < count; offset++)
        {
            Alien? alien = GetAlien(row, startColumn + offset);
            if (alien != null && alien.IsAlive && alien.IsInFormation)
            {
                LaunchWrapDive(alien);
            }
        }
    }

    /// <summary>
    /// Mixed-roster version of a group dive: each alien in the run does a solo dive or a wrap dive
    /// by its species, with no shared corridor.
    /// </summary>
    private void LaunchTypedDives(int row, int startColumn, int count, Vector2? playerCentre)
    {
        for (int offset = 0; offset < count; offset++)
        {
            Alien? alien = GetAlien(row, startColumn + offset);
            if (alien == null || !alien.IsAlive || !alien.IsInFormation)
            {
                continue;
            }

            if (alien.UsesIndependentWrapDive)
            {
                LaunchWrapDive(alien);
            }
            else
            {
                LaunchSoloDive(alien, playerCentre);
            }
        }
    }

    /// <summary>
    /// Starts a wrap dive for a single alien in a random direction.
    /// </summary>
    private void LaunchWrapDive(Alien alien)
    {
        // Snaps the alien to its current marched slot first, so the dive starts from where it is
        // drawn.
        alien.ApplyFormationOffset(_marchX);
        // The angle is uniform over a full turn, so the wrap direction can point anywhere,
        // including upward.
        float angle = (float)(_random.NextDouble() * Math.PI * 2d);
        Vector2 direction = new(MathF.Cos(angle), MathF.Sin(angle));
        alien.BeginWrapDive(direction, _virtualWidth, _virtualHeight);
    }

    /// <summary>
    /// Every member follows one corridor built from the lead alien, each with its own return path
    /// to its home slot.
    /// </summary>
    private void LaunchConvoyDive(int row, int startColumn, int count, Vector2? playerCentre)
    {
        Alien? leadAlien = GetAlien(row, startColumn);
        if (leadAlien == null || !leadAlien.IsAlive || !leadAlien.IsInFormation)
        {
            return;
        }

        leadAlien.ApplyFormationOffset(_marchX);
        // The side comes from the group's middle column; start 5 with 4 aliens gives 5 + 2 = 7,
        // the right half.
        bool fromLeftHalf = startColumn + (count / 2) < 7;
        // Built from the lead alone, so an aiming lead steers the whole convoy at the player.
        List<Vector2> corridor = BuildDiveCorridorForAlien(leadAlien, fromLeftHalf, playerCentre);
        EntryPath diveCorridor = EntryPath.FromCorridor(corridor);
        // Every member starts its return from the corridor's final X.
        float returnBaseX = corridor[^1].X;

        for (int offset = 0; offset < count; offset++)
        {
            Alien? alien = GetAlien(row, startColumn + offset);
            if (alien == null || !alien.IsAlive || !alien.IsInFormation)
            {
                continue;
            }

            alien.ApplyFormationOffset(_marchX);
            EntryPath diveReturn = EntryPath.DiveReturnFromTop(returnBaseX, alien.HomePosition, fromLeftHalf);
            // Each member starts from its own position; its last argument is offset × 72 pixels,
            // so 0, 72, 144 and 216 for a group of four.
            alien.BeginDive(diveCorridor, diveReturn, alien.Position, offset * DIVE_CONVOY_GAP_PIXELS);
        }
    }

    /// <summary>
    /// Builds one alien's own corridor and a return path that starts from the corridor's end X,
    /// with no convoy offset.
    /// </summary>
    private void LaunchSoloDive(Alien alien, Vector2? playerCentre)
    {
        alien.ApplyFormationOffset(_marchX);
        bool fromLeftHalf = alien.Column < 7;
        List<Vector2> corridor = BuildDiveCorridorForAlien(alien, fromLeftHalf, playerCentre);
        EntryPath diveCorridor = EntryPath.FromCorridor(corridor);
        EntryPath diveReturn = EntryPath.DiveReturnFromTop(corridor[^1].X, alien.HomePosition, fromLeftHalf);
        alien.BeginDive(diveCorridor, diveReturn, alien.Position, 0f);
    }

    /// <summary>
    /// Aims at the player only when the species aims and a player position is known; otherwise it
    /// uses the side-based corridor.
    /// </summary>
    private List<Vector2> BuildDiveCorridorForAlien(Alien alien, bool fromLeftHalf, Vector2? playerCentre)
    {
        if (alien.AimsDiveAtPlayer && playerCentre != null)
        {
            return EntryPath.BuildAimedDiveCorridor(alien.Position, playerCentre.Value, _virtualHeight);
        }

        return EntryPath.BuildDiveCorridor(alien.Position, fromLeftHalf, _virtualWidth, _virtualHeight);
    }

    /// <summary>
    /// Counts any living alien whose IsInFormation is false, including aliens still entering.
    /// </summary>
    private int CountDiving()
    {
        int count = 0;
        foreach (Alien alien in _aliens)
        {
            if (alien.IsAlive && !alien.IsInFormation)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Chooses up to wanted docked aliens from a random order, keeping them spread out: two or more
    /// columns apart in any row, three or more within one row.
    /// </summary>
    private bool TryPickSpreadSoloDivers(int wanted, out List<Alien> chosen)
    {
        chosen = new List<Alien>(wanted);

        // Slot-drop aliens are left out because TryLaunchOneSlotDrop launches them.
        List<Alien> candidates = new(_rowCount * COLUMN_COUNT);
        foreach (Alien alien in _aliens)
        {
            if (alien.IsAlive && alien.IsInFormation && !alien.UsesVerticalSlotDrop)
            {
                candidates.Add(alien);
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Fisher–Yates shuffle, so each candidate order is equally likely before the greedy pass
        // below.
        for (int i = candidates.Count - 1; i > 0; i--)
        {
            int j = _random.Next(i + 1);
            (candidates[j], candidates[i]) = (candidates[i], candidates[j]);
        }

        // Greedy pass: each candidate is checked only against those already chosen, so the first
        // shuffled candidate is always taken.
        foreach (Alien candidate in candidates)
        {
            bool tooClose = false;
            foreach (Alien alreadyChosen in chosen)
            {
                // Example: with column 5 in row 0 chosen, column 7 in row 0 is rejected (gap 2 <
                // 3), but column 7 in row 1 passes.
                if (Math.Abs(candidate.Column - alreadyChosen.Column) < SOLO_DIVE_MIN_COLUMN_SEPARATION &&
                    candidate.Row == alreadyChosen.Row)
                {
                    tooClose = true;
                    break;
                }

                // Whatever the row, aliens in neighbouring or equal columns are rejected.
                if (Math.Abs(candidate.Column - alreadyChosen.Column) < 2)
                {
                    tooClose = true;
                    break;
                }
            }

            if (!tooClose)
            {
                chosen.Add(candidate);
                if (chosen.Count >= wanted)
                {
                    break;
                }
            }
        }

        // After the greedy pass at least one candidate is chosen whenever candidates exist, so the
        // result is true exactly when the candidate list was non-empty.
        if (chosen.Count == 0)
        {
            chosen.Add(candidates[0]);
        }

        return chosen.Count > 0;
    }

    /// <summary>
    /// Picks at random one run of groupSize side-by-side docked aliens in a single row; runs may
    /// cross the column 6/7 split.
    /// </summary>
    private bool TryPickDiveGroup(int groupSize, out int row, out int startColumn, out int count)
    {
        row = 0;
        startColumn = 0;
        count = 0;

        // Scans every row up to _rowCount, including a reinforcement row once it has been added.
        List<(int Row, int StartColumn)> candidates = new(_rowCount * COLUMN_COUNT);
        for (int rowIndex = 0; rowIndex < _rowCount; rowIndex++)
        {
            // With groupSize 4, starts run from 0 to 10, so the last run covers columns 10 to 13.
            for (int column = 0; column <= COLUMN_COUNT - groupSize; column++)
            {
                bool valid = true;
                for (int offset = 0; offset < groupSize; offset++)
                {
                    Alien? alien = GetAlien(rowIndex, column + offset);
                    // One missing, dead, undocked or slot-drop alien anywhere in the run rules out
                    // that start.
                    if (alien == null || !alien.IsAlive || !alien.IsInFormation || alien.UsesVerticalSlotDrop)
                    {
                        valid = false;
                        break;
                    }
                }

                if (valid)
                {
                    candidates.Add((rowIndex, column));
                }
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        (int chosenRow, int chosenColumn) = candidates[_random.Next(candidates.Count)];
        // Every valid run is equally likely, whatever its row.
        row = chosenRow;
        startColumn = chosenColumn;
        count = groupSize;
        return true;
    }

    /// <summary>
    /// Linear search that returns dead aliens too, so callers check IsAlive; row and column pairs
    /// are unique because the reinforcement row lies below the original rows.
    /// </summary>
    private Alien? GetAlien(int row, int column)
    {
        foreach (Alien alien in _aliens)
        {
            if (alien.Row == row && alien.Column == column)
            {
                return alien;
            }
        }

        return null;
    }

    /// <summary>
    /// Uniform from 0.7 to 1.8 seconds and not scaled by stage, unlike the fire timers.
    /// </summary>
    private void ScheduleNextDive()
    {
        _diveCooldown = MIN_DIVE_INTERVAL_SECONDS + ((float)_random.NextDouble() * (MAX_DIVE_INTERVAL_SECONDS - MIN_DIVE_INTERVAL_SECONDS));
    }

    /// <summary>
    /// Fires from one random alien that is alive, has begun its entry and is not dive-flying, when
    /// the cooldown has expired and the cap allows.
    /// </summary>
    private void TryFireAlienBullet(float elapsedSeconds, List<AlienBullet> alienBullets, int bulletTextureWidth, int bulletTextureHeight, float bulletScale)
    {
        _fireCooldown -= elapsedSeconds;
        if (_fireCooldown > 0f)
        {
            return;
        }

        // The timer is reset before the cap check, so a shot blocked by the cap waits a full new
        // interval.
        ScheduleNextFire();

        // The cap counts every bullet in the caller's list, including dive shots.
        if (alienBullets.Count >= _maxAlienBulletsOnScreen)
        {
            return;
        }

        // First pass counts candidates so the second pass can pick one uniformly without building
        // a list.
        int candidateCount = 0;
        foreach (Alien alien in _aliens)
        {
            if (alien.IsAlive && alien.HasStartedEntry && !alien.IsDiveFlying)
            {
                candidateCount++;
            }
        }

        if (candidateCount == 0)
        {
            return;
        }

        // Example: with 5 candidates and selected = 2, the first two matches are skipped and the
        // third fires.
        int selected = _random.Next(candidateCount);
        foreach (Alien alien in _aliens)
        {
            if (!alien.IsAlive || !alien.HasStartedEntry || alien.IsDiveFlying)
            {
                continue;
            }

            // selected is tested and then decremented, so a value of 0 fires on the current
            // candidate.
            if (selected-- > 0)
            {
                continue;
            }

            SpawnBulletFrom(alien, alienBullets, bulletTextureWidth, bulletTextureHeight, bulletScale);
            return;
        }
    }

    /// <summary>
    /// Same counting and selection as TryFireAlienBullet, but only dive-flying aliens fire. Its
    /// shorter intervals give about 1.08 to 2.04 seconds at content stage 1.
    /// </summary>
    private void TryFireDiveBullet(float elapsedSeconds, List<AlienBullet> alienBullets, int bulletTextureWidth, int bulletTextureHeight, float bulletScale)
    {
        _diveFireCooldown -= elapsedSeconds;
        if (_diveFireCooldown > 0f)
        {
            return;
        }

        // Reset before the cap check, like the formation timer.
        ScheduleNextDiveFire();

        if (alienBullets.Count >= _maxAlienBulletsOnScreen)
        {
            return;
        }

        int candidateCount = 0;
        foreach (Alien alien in _aliens)
        {
            if (alien.IsAlive && alien.IsDiveFlying)
            {
                candidateCount++;
            }
        }

        if (candidateCount == 0)
        {
            return;
        }

        int selected = _random.Next(candidateCount);
        foreach (Alien alien in _aliens)
        {
            if (!alien.IsAlive || !alien.IsDiveFlying)
            {
                continue;
            }

            if (selected-- > 0)
            {
                continue;
            }

            SpawnBulletFrom(alien, alienBullets, bulletTextureWidth, bulletTextureHeight, bulletScale);
            return;
        }
    }

    /// <summary>
    /// The bullet spawn position comes from the alien using the bullet's scaled width, and each
    /// spawned bullet plays the shoot sound.
    /// </summary>
    private static void SpawnBulletFrom(Alien alien, List<AlienBullet> alienBullets, int bulletTextureWidth, int bulletTextureHeight, float bulletScale)
    {
        float scaledWidth = bulletTextureWidth * bulletScale;
        alienBullets.Add(new AlienBullet(alien.GetBulletSpawnPosition(scaledWidth), bulletTextureWidth, bulletTextureHeight, bulletScale));
        ResourceManager.Play(ResourceKey.SfxAlienShoot);
    }

    /// <summary>
    /// Example: at content stage 1 the scale is 2.4, giving 1.08 to 4.32 seconds between formation
    /// shots; from content stage 4 on it is 0.45 to 1.8.
    /// </summary>
    private void ScheduleNextFire()
    {
        _fireCooldown = (MIN_FIRE_INTERVAL_SECONDS + ((float)_random.NextDouble() * (MAX_FIRE_INTERVAL_SECONDS - MIN_FIRE_INTERVAL_SECONDS))) * _fireIntervalScale;
    }

    /// <summary>
    /// Example: at content stage 4 and later the scale is 1, so dive shots come every 0.45 to 0.85
    /// seconds.
    /// </summary>
    private void ScheduleNextDiveFire()
    {
        _diveFireCooldown = (MIN_DIVE_FIRE_INTERVAL_SECONDS + ((float)_random.NextDouble() * (MAX_DIVE_FIRE_INTERVAL_SECONDS - MIN_DIVE_FIRE_INTERVAL_SECONDS))) * _fireIntervalScale;
    }

    /// <summary>
    /// Draws every alien, alive or dead, and leaves each Alien to skip or draw its own state. The
    /// grid comes first, then the minions.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, ResourceManager resources)
    {
        foreach (Alien alien in _aliens)
        {
            // Every animated alien and minion uses the same frame at once, so the whole grid flaps
            // together.
            alien.Draw(spriteBatch, resources, useAlternateFrame: alien.IsAnimated && _useFrameB);
        }

        foreach (Alien minion in _minions)
        {
            minion.Draw(spriteBatch, resources, useAlternateFrame: minion.IsAnimated && _useFrameB);
        }
    }

    /// <summary>
    /// Resolves one projectile against the first living target it overlaps. A reflective shield, a
    /// turncoat conversion and a normal hit are tried in that order, and any contact returns true.
    /// </summary>
    public bool TryHitAlien(Rectangle bounds, out bool destroyed, out bool reflected, out float reflectClearance, out int scorePoints, bool turncoatActive = false)
    {
        destroyed = false;
        reflected = false;
        reflectClearance = 0f;
        scorePoints = 0;

        foreach (Alien alien in EnumerateCombatTargets())
        {
            if (!alien.IsAlive || !bounds.Intersects(alien.Bounds))
            {
                continue;
            }

            // A shield pop only reflects: no damage, no score, and the out value is the alien's
            // current height.
            if (alien.TryPopReflectiveShield())
            {
                reflected = true;
                reflectClearance = alien.Bounds.Height;
                return true;
            }

            // An alien that is already a turncoat falls through to a normal hit instead of being
            // converted again.
            if (turncoatActive && !alien.IsTurncoat)
            {
                if (TryGetRandomOtherAlienCentre(alien, out Vector2 turncoatDestination))
                {
                    alien.BeginTurncoat(turncoatDestination);
                }
                else
                {
                    // When no other living, non-turncoat target exists, the hit is a guaranteed
                    // kill.
                    destroyed = alien.Hit(forceDestroy: true);
                    if (destroyed)
                    {
                        scorePoints = alien.ScorePoints;
                    }
                }

                return true;
            }

            // forceDestroy: false lets multi-hit aliens survive. destroyed is true only when this hit
            // finished the alien.
            destroyed = alien.Hit(forceDestroy: false);
            if (destroyed)
            {
                scorePoints = alien.ScorePoints;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Overload that drops the score out value.
    /// </summary>
    public bool TryHitAlien(Rectangle bounds, out bool destroyed, out bool reflected, out float reflectClearance, bool turncoatActive = false)
    {
        return TryHitAlien(bounds, out destroyed, out reflected, out reflectClearance, out _, turncoatActive);
    }

    /// <summary>
    /// Overload for callers that only need the hit and kill results.
    /// </summary>
    public bool TryHitAlien(Rectangle bounds, out bool destroyed, bool turncoatActive = false)
    {
        return TryHitAlien(bounds, out destroyed, out _, out _, out _, turncoatActive);
    }

    /// <summary>
    /// Overload that keeps the score but drops the reflection results.
    /// </summary>
    public bool TryHitAlien(Rectangle bounds, out bool destroyed, out int scorePoints, bool turncoatActive = false)
    {
        return TryHitAlien(bounds, out destroyed, out _, out _, out scorePoints, turncoatActive);
    }

    /// <summary>
    /// Picks a random living alien (excluding <paramref name="self"/> and any
    /// currently-turncoated alien) and writes its current world centre to
    /// <paramref name="centre"/>. Returns <see langword="false"/> when no other
    /// eligible alien is alive (e.g. last alien standing or all remaining are
    /// already turncoats), so the caller can fall back to a normal kill.
    /// </summary>
    private bool TryGetRandomOtherAlienCentre(Alien self, out Vector2 centre)
    {
        centre = default;

        Alien? pick = null;
        int seen = 0;
        foreach (Alien candidate in EnumerateCombatTargets())
        {
            if (candidate == self || !candidate.IsAlive || candidate.IsTurncoat)
            {
                continue;
            }

            // Example: with three eligible aliens, the first survives with chance 1 × 1/2 × 2/3 =
            // 1/3, the same as the other two.
            seen++;
            // Reservoir-sample a single uniformly-random eligible alien without
            // having to materialise the full list first.
            if (_random.Next(seen) == 0)
            {
                pick = candidate;
            }
        }

        if (pick == null)
        {
            return false;
        }

        centre = pick.GetCentre();
        return true;
    }

    /// <summary>
    /// Appends to destinations without clearing it, so a caller that reuses the list must clear it
    /// first; minions are included.
    /// </summary>
    public void CollectLivingCentres(Alien? exclude, List<Vector2> destinations)
    {
        foreach (Alien alien in EnumerateCombatTargets())
        {
            // The null check covers targets from either list.
            if (alien == null || alien == exclude || !alien.IsAlive || alien.IsTurncoat)
            {
                continue;
            }

            destinations.Add(alien.GetCentre());
        }
    }

    /// <summary>
    /// Instantly explodes every living alien.
    /// Returns the total score the caller should credit to the player.
    /// </summary>
    public int KillAll()
    {
        int score = 0;
        foreach (Alien alien in EnumerateCombatTargets())
        {
            // Minions are included through EnumerateCombatTargets, and an alien adds score only
            // when its Hit reports the kill.
            if (alien.IsAlive && alien.Hit(forceDestroy: true))
            {
                score += alien.ScorePoints;
            }
        }

        return score;
    }
}
