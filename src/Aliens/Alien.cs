/*
 * Simulates one enemy sprite through its life: entering along a path, holding a slot in a marching
 * formation, diving, wrap-diving, dropping vertically, flying as a spawned minion, being knocked
 * or turned by a shield, and exploding. Flight is a set of flags and timers that the Begin methods
 * and the shield reactions reset and set together, and UpdateEntry reads them in a fixed priority
 * order to pick one movement routine per frame. Update runs the armor and reflective-shield regen
 * timers and advances the explosion; the alien only stops being alive at explosion frame 4, which
 * also raises one-shot flags that TryConsumePixelBurst and TryConsumePowerUpDrop hand to the
 * caller. Position is the sprite's top-left corner, and every centre, bound and draw call derives
 * from it and the scaled texture size.
 */
using Blitterzone.Effects;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Aliens;

public class Alien
{
  private const float EXPLOSION_SIZE_MULTIPLIER = 1.5f; // 50% larger
  private const float ENTRY_SPEED = 600f;
  private const float DIVE_SPEED = 380f;
  private const float SLOT_DROP_SPEED = 320f;
  private const float WRAP_DIVE_SPEED = 640f;
  /// <summary>
  /// Works out to 448 px/s, and BeginWrapDive uses this slower value for both path speed and wrap
  /// velocity.
  /// </summary>
  private const float WRAP_DIVE_SPEED_SLOW = WRAP_DIVE_SPEED * 0.7f;
  private const float MINION_FLIGHT_SPEED = DIVE_SPEED;
  private const float SHIELD_KNOCK_SPEED = 700f;
  /// <summary>
  /// Fraction of the return path's length after which the position starts blending toward the
  /// formation slot.
  /// </summary>
  private const float DOCK_BLEND_START = 0.55f;
  private const float REFLECTIVE_SHIELD_DRAW_ALPHA = 0.55f;
  /// <summary>
  /// Absolute scale for the shield texture, not multiplied by the alien's own scale.
  /// </summary>
  private const float REFLECTIVE_SHIELD_DRAW_SCALE = 0.375f;
  private const float WRAP_DIVE_DURATION_SECONDS = 5.5f;
  /// <summary>
  /// Pixels left between the sprite's lowest point in a slot drop and the playfield bottom.
  /// </summary>
  private const float SLOT_DROP_BOTTOM_MARGIN = 40f;
  private const float ARMOR_REGEN_SECONDS = 4f;
  private const float REFLECTIVE_SHIELD_REGEN_SECONDS = 3f;
  /// <summary>
  /// Draw doubles this when toggling the tint, so the colour flips 16 times a second and gives 8
  /// blue-white cycles.
  /// </summary>
  private const float TURNCOAT_FLASH_HZ = 8f;
  /// <summary>
  /// Rotation used in formation; FaceDirection also returns 0 for straight-down motion.
  /// </summary>
  private const float FORMATION_FACING_RADIANS = 0f;
  private enum SlotDropPhase
  {
    None,
    Descending,
    Ascending,
  }

  private readonly ResourceKey _frameA;
  /// <summary>
  /// Null means the alien has one frame, and Draw then always uses _frameA.
  /// </summary>
  private readonly ResourceKey? _frameB;
  private readonly int _textureWidth;
  private readonly int _textureHeight;
  private readonly int _explosionFrameWidth;
  private readonly int _explosionFrameHeight;
  private readonly float _scale;
  /// <summary>
  /// Texture centre in unscaled pixels, so SpriteBatch rotates and scales around the sprite's
  /// middle.
  /// </summary>
  private readonly Vector2 _drawOrigin;
  private readonly int _maxHits;
  private readonly bool _hasReflectiveShield;
  private readonly bool _dropsPixels;
  /// <summary>
  /// Armor only regenerates after a hit when this tint was given; it is also the colour restored on
  /// regen.
  /// </summary>
  private readonly Color? _baseTint;
  /// <summary>
  /// Top-left of the formation slot before the march offset is added.
  /// </summary>
  private readonly Vector2 _homePosition;
  /// <summary>
  /// Top-left corner of the scaled sprite; GetCentre adds half the scaled size.
  /// </summary>
  private Vector2 _position;
  private Vector2 _diveStartPosition;
  private ExplosionAnimation? _explosion;
  private EntryPath? _entryPath;
  private EntryPath? _returnPath;
  private float _entryDelay;
  /// <summary>
  /// Distance travelled along _entryPath; negative during the lead-in of a dive.
  /// </summary>
  private float _entryDistance;
  private bool _pixelBurstPending;
  private bool _pixelBurstSpawned;
  private bool _powerUpDropPending;
  /// <summary>
  /// Length of the dive lead-in from _diveStartPosition to the descent path's start.
  /// </summary>
  private float _diveTrailDistance;
  private float _pathSpeed;
  private float _rotation;
  private bool _entryStarted;
  private bool _steeringToSlot;
  private bool _onReturnPath;
  private bool _isDiving;
  private bool _isWrapDiving;
  private bool _isMinionFlight;
  private bool _isShieldKnocked;
  private float _turncoatFlashTimer;
  private bool _isTurncoat;
  private bool _exitDiveDespawn;
  private bool _reflectiveShieldActive;
  private float _reflectiveShieldRegenRemaining;
  private SlotDropPhase _slotDropPhase;
  private int _slotDropPlayfieldHeight;
  private Vector2 _knockVelocity;
  /// <summary>
  /// Shared by wrap dives and minion flight, and kept at constant speed.
  /// </summary>
  private Vector2 _wrapVelocity;
  private float _wrapDiveRemaining;
  private int _wrapPlayfieldWidth;
  private int _wrapPlayfieldHeight;
  private int _hitsRemaining;
  private Color _drawColor;
  private float _armorRegenRemaining;
  private float _minionSpawnCooldown;
  private System.Random? _minionRandom;
  private float _minionTurnRateRadians;
  private float _minionTurnPhaseRemaining;

  public Alien(
    Vector2 homePosition,
    int row,
    int column,
    int kind,
    ResourceKey frameA,
    ResourceKey? frameB,
    int textureWidth,
    int textureHeight,
    int explosionFrameWidth,
    int explosionFrameHeight,
    float scale,
    int hitsToDestroy = 1,
    bool aimDiveAtPlayer = false,
    bool skipEntryLoop = false,
    bool usesIndependentWrapDive = false,
    bool spawnsMinionsWhileDiving = false,
    bool usesVerticalSlotDrop = false,
    bool hasReflectiveShield = false,
    bool dropsPixels = true,
    bool isMinion = false,
    Color? initialDrawColor = null)
  {
    _frameA = frameA;
    _frameB = frameB;
    _textureWidth = textureWidth;
    _textureHeight = textureHeight;
    _explosionFrameWidth = explosionFrameWidth;
    _explosionFrameHeight = explosionFrameHeight;
    _scale = scale;
    _dropsPixels = dropsPixels;
    _baseTint = initialDrawColor;
    _homePosition = homePosition;
    _drawOrigin = new Vector2(_textureWidth * 0.5f, _textureHeight * 0.5f);
    // Zero or negative hit counts become 1, so every alien takes at least one hit.
    _maxHits = Math.Max(1, hitsToDestroy);
    _hasReflectiveShield = hasReflectiveShield;
    _position = homePosition;
    _pathSpeed = ENTRY_SPEED;
    _reflectiveShieldActive = hasReflectiveShield;
    _hitsRemaining = Math.Max(1, hitsToDestroy);
    _drawColor = initialDrawColor ?? Color.White;
    IsAlive = true;
    Kind = kind;
    AimsDiveAtPlayer = aimDiveAtPlayer;
    SkipsEntryLoop = skipEntryLoop;
    UsesIndependentWrapDive = usesIndependentWrapDive;
    SpawnsMinionsWhileDiving = spawnsMinionsWhileDiving;
    UsesVerticalSlotDrop = usesVerticalSlotDrop;
    IsMinion = isMinion;
    Row = row;
    Column = column;
  }

  public bool IsAlive { get; private set; }
  public bool IsAnimated => _frameB != null;
  public bool IsInFormation { get; private set; }
  public int Kind { get; }

  public int ScorePoints => PointsForKind(Kind);

  /// <summary>
  /// Kinds outside 1–9 are clamped first, so kind 0 scores 10 and kind 12 scores 90.
  /// </summary>
  public static int PointsForKind(int kind) =>
    Math.Clamp(kind, 1, 9) * 10;

  public bool AimsDiveAtPlayer { get; }
  public bool SkipsEntryLoop { get; }
  public bool UsesIndependentWrapDive { get; }
  public bool SpawnsMinionsWhileDiving { get; }
  public bool UsesVerticalSlotDrop { get; }
  public bool IsMinion { get; }

  public bool HasStartedEntry => _entryStarted || IsInFormation;

  /// <summary>
  /// Stays true on a dive's return path and during a wrap dive, but not while the start delay runs,
  /// in formation, knocked, or as a minion.
  /// </summary>
  public bool IsDiveFlying =>
    _isDiving && _entryDelay <= 0f && !IsInFormation && !_isShieldKnocked && !_isMinionFlight;

  public bool IsSlotDropping => _slotDropPhase != SlotDropPhase.None;

  public bool IsExploding => _explosion != null;

  public bool IsShieldKnocked => _isShieldKnocked && IsAlive && _explosion == null;
  public bool IsTurncoat => _isTurncoat && IsAlive && _explosion == null;

  public Vector2 Position => _position;
  public int Row { get; }
  public int Column { get; }
  public Vector2 HomePosition => _homePosition;

  private float ScaledWidth => _textureWidth * _scale;
  private float ScaledHeight => _textureHeight * _scale;

  /// <summary>
  /// Axis-aligned box from the truncated top-left; rotation is ignored.
  /// </summary>
  public Rectangle Bounds =>
    new((int)_position.X, (int)_position.Y, (int)ScaledWidth, (int)ScaledHeight);

  /// <summary>
  /// Resets every flight flag and parks the alien at the path start; _entryStarted stays false
  /// until UpdateEntry runs after the delay.
  /// </summary>
  public void BeginEntry(EntryPath path, float delaySeconds)
  {
    _entryPath = path;
    _returnPath = null;
    _entryDelay = delaySeconds;
    _entryDistance = 0f;
    _pathSpeed = ENTRY_SPEED;
    _entryStarted = false;
    _steeringToSlot = false;
    _onReturnPath = false;
    _isDiving = false;
    _isWrapDiving = false;
    _isMinionFlight = false;
    _slotDropPhase = SlotDropPhase.None;
    _exitDiveDespawn = false;
    IsInFormation = false;
    _position = path.SampleAtDistance(0f);
    FaceDirection(path.SampleDirection(0f));
  }

  /// <summary>
  /// Starting _entryDistance at minus the trail makes UpdateEntry spend trail / DIVE_SPEED seconds
  /// on a lead-in from startPosition; a trail of 190 gives 0.5 s.
  /// </summary>
  public void BeginDive(
    EntryPath descent,
    EntryPath returnPath,
    Vector2 startPosition,
    float trailDistance)
  {
    _entryPath = descent;
    _returnPath = returnPath;
    _entryDelay = 0f;
    _diveStartPosition = startPosition;
    // Negative trails count as zero, which skips the lead-in.
    _diveTrailDistance = MathF.Max(0f, trailDistance);
    _entryDistance = -_diveTrailDistance;
    _pathSpeed = DIVE_SPEED;
    _entryStarted = true;
    _steeringToSlot = false;
    _onReturnPath = false;
    _isDiving = true;
    _isWrapDiving = false;
    _isMinionFlight = false;
    _slotDropPhase = SlotDropPhase.None;
    _exitDiveDespawn = false;
    IsInFormation = false;
    _position = startPosition;
    FaceDirection(descent.SampleDirection(0f));
  }

  /// <summary>
  /// Flies in a straight line at 448 px/s for WRAP_DIVE_DURATION_SECONDS, reappearing at the
  /// opposite edge, then steers back to its slot.
  /// </summary>
  public void BeginWrapDive(Vector2 direction, int virtualWidth, int virtualHeight)
  {
    // A near-zero direction becomes straight down instead of normalizing to NaN.
    if (direction.LengthSquared() < 0.0001f)
    {
      direction = new Vector2(0f, 1f);
    }
    else
    {
      direction.Normalize();
    }

    _entryPath = null;
    _returnPath = null;
    _entryDelay = 0f;
    _entryDistance = 0f;
    _diveTrailDistance = 0f;
    _pathSpeed = WRAP_DIVE_SPEED_SLOW;
    _entryStarted = true;
    _steeringToSlot = false;
    _onReturnPath = false;
    _isDiving = true;
    _isWrapDiving = true;
    _isMinionFlight = false;
    _slotDropPhase = SlotDropPhase.None;
    IsInFormation = false;
    _wrapPlayfieldWidth = virtualWidth;
    _wrapPlayfieldHeight = virtualHeight;
    _wrapVelocity = direction * WRAP_DIVE_SPEED_SLOW;
    _wrapDiveRemaining = WRAP_DIVE_DURATION_SECONDS;
    FaceDirection(direction);
  }

  /// <summary>
  /// Ignored unless this alien uses slot drops, is in formation and is not already dropping;
  /// IsInFormation stays true throughout the drop.
  /// </summary>
  public void BeginSlotDrop(int virtualHeight)
  {
    if (!UsesVerticalSlotDrop || !IsInFormation || IsSlotDropping)
    {
      return;
    }

    _slotDropPlayfieldHeight = virtualHeight;
    _slotDropPhase = SlotDropPhase.Descending;
    _rotation = FORMATION_FACING_RADIANS;
  }

  /// <summary>
  /// Returns null unless this alien spawns minions and is dive-flying; the minion starts centred on
  /// this alien's centre.
  /// </summary>
  public Alien? TryCreateMinion(
    Vector2 aimCentre,
    int virtualWidth,
    int virtualHeight,
    float scaleFactor,
    System.Random random)
  {
    if (!SpawnsMinionsWhileDiving || !IsAlive || !IsDiveFlying)
    {
      return null;
    }

    // Runs only after the gating checks, so a null random with a non-qualifying alien returns null
    // instead of throwing.
    ArgumentNullException.ThrowIfNull(random);

    var minionScale = _scale * scaleFactor;
    var centre = GetCentre();
    // Half the minion's scaled size; with a 16-px texture, _scale 3 and scaleFactor 0.5,
    // minionScale is 1.5 and half width is 12.
    var half = new Vector2(_textureWidth * minionScale * 0.5f, _textureHeight * minionScale * 0.5f);
    var spawnPosition = centre - half;
    var toward = aimCentre - centre;
    // Under one pixel apart, the minion heads straight down.
    if (toward.LengthSquared() < 1f)
    {
      toward = new Vector2(0f, 1f);
    }

    // Row and column -1 mark it as outside the grid; no tint is passed, so it draws white, takes
    // one hit and drops no pixel burst.
    var minion = new Alien(
      spawnPosition,
      -1,
      -1,
      Kind,
      _frameA,
      _frameB,
      _textureWidth,
      _textureHeight,
      _explosionFrameWidth,
      _explosionFrameHeight,
      minionScale,
      dropsPixels: false,
      isMinion: true);
    minion.BeginMinionFlight(toward, virtualWidth, virtualHeight, random);
    return minion;
  }

  /// <summary>
  /// Sets up endless wrapping flight at DIVE_SPEED with random turning; random is kept for later
  /// turn phases.
  /// </summary>
  public void BeginMinionFlight(
    Vector2 direction,
    int virtualWidth,
    int virtualHeight,
    System.Random random)
  {
    ArgumentNullException.ThrowIfNull(random);

    if (direction.LengthSquared() < 0.0001f)
    {
      direction = new Vector2(0f, 1f);
    }
    else
    {
      direction.Normalize();
    }

    _entryPath = null;
    _returnPath = null;
    _entryDelay = 0f;
    _entryDistance = 0f;
    _diveTrailDistance = 0f;
    _pathSpeed = MINION_FLIGHT_SPEED;
    _entryStarted = true;
    _steeringToSlot = false;
    _onReturnPath = false;
    _isDiving = false;
    _isWrapDiving = false;
    _isMinionFlight = true;
    _slotDropPhase = SlotDropPhase.None;
    IsInFormation = false;
    _wrapPlayfieldWidth = virtualWidth;
    _wrapPlayfieldHeight = virtualHeight;
    _wrapVelocity = direction * MINION_FLIGHT_SPEED;
    // UpdateMinionFlight never reads this, so minion flight has no time limit.
    _wrapDiveRemaining = 0f;
    _minionRandom = random;
    ScheduleNextMinionTurnPhase();
    FaceDirection(direction);
  }

  /// <summary>
  /// Requires _minionRandom to be set. Each phase lasts 0.35–1.75 s and turns with 65% chance, at
  /// 0.35–2.45 rad/s in a random direction.
  /// </summary>
  private void ScheduleNextMinionTurnPhase()
  {
    var turning = _minionRandom!.NextDouble() < 0.65;
    _minionTurnPhaseRemaining = 0.35f + ((float)_minionRandom.NextDouble() * 1.4f);
    if (!turning)
    {
      _minionTurnRateRadians = 0f;
      return;
    }

    var magnitude = 0.35f + ((float)_minionRandom.NextDouble() * 2.1f);
    var flipped = _minionRandom.Next(2) == 0;
    _minionTurnRateRadians = flipped ? magnitude : -magnitude;
  }

  /// <summary>
  /// Resets to zero whenever not dive-flying, so the first tick of a new dive returns true at once.
  /// After that it fires about every intervalSeconds, and overshoot is not carried over.
  /// </summary>
  public bool TickMinionSpawnCooldown(float elapsedSeconds, float intervalSeconds)
  {
    if (!SpawnsMinionsWhileDiving || !IsDiveFlying)
    {
      _minionSpawnCooldown = 0f;
      return false;
    }

    _minionSpawnCooldown -= elapsedSeconds;
    if (_minionSpawnCooldown > 0f)
    {
      return false;
    }

    _minionSpawnCooldown = intervalSeconds;
    return true;
  }

  /// <summary>
  /// marchX is the formation's current horizontal offset. Knock, turncoat, slot drop and formation
  /// are checked before any flight mode, so they override whatever flight flags are set.
  /// </summary>
  public void UpdateEntry(float elapsedSeconds, float marchX)
  {
    if (!IsAlive)
    {
      return;
    }

    if (_isShieldKnocked)
    {
      UpdateShieldKnock(elapsedSeconds);
      return;
    }

    if (_isTurncoat)
    {
      UpdateTurncoat(elapsedSeconds);
      return;
    }

    if (IsSlotDropping)
    {
      UpdateSlotDrop(elapsedSeconds);
      return;
    }

    if (IsInFormation)
    {
      return;
    }

    if (_isWrapDiving)
    {
      UpdateWrapDive(elapsedSeconds, marchX);
      return;
    }

    if (_isMinionFlight)
    {
      UpdateMinionFlight(elapsedSeconds);
      return;
    }

    if (_steeringToSlot || _entryPath == null)
    {
      SteerIntoSlot(elapsedSeconds, marchX);
      return;
    }

    // While the delay runs, the alien is held at the path start and faces along it.
    if (_entryDelay > 0f)
    {
      _entryDelay -= elapsedSeconds;
      if (_entryDelay > 0f)
      {
        _position = _entryPath.SampleAtDistance(0f);
        FaceDirection(_entryPath.SampleDirection(0f));
        return;
      }

      elapsedSeconds += _entryDelay;
      _entryDelay = 0f;
      _entryStarted = true;
    }

    if (!_entryStarted)
    {
      _entryStarted = true;
    }

    _entryDistance += _pathSpeed * elapsedSeconds;

    // Dive lead-in: a smoothstep from the dive start to the path start. The first 35% of the
    // lead-in holds at the start position; at lineProgress 0.5, blend is 0.23 before smoothing and
    // about 0.135 after.
    if (_isDiving && !_onReturnPath && _entryDistance < 0f)
    {
      // The floor of 1 keeps the division defined for a zero trail.
      var trail = MathF.Max(_diveTrailDistance, 1f);
      var lineProgress = MathHelper.Clamp(1f + (_entryDistance / trail), 0f, 1f);
      var blend = MathHelper.Clamp((lineProgress - 0.35f) / 0.65f, 0f, 1f);
      blend = blend * blend * (3f - (2f * blend));
      var previous = _position;
      _position = Vector2.Lerp(_diveStartPosition, _entryPath.SampleAtDistance(0f), blend);
      FaceFromMovement(previous, _position);
      return;
    }

    // At the path end, a dive switches to its return path, a despawning dive is destroyed, and
    // anything else steers to its slot in the same frame.
    if (_entryDistance >= _entryPath.Length)
    {
      if (_returnPath != null)
      {
        _entryPath = _returnPath;
        _returnPath = null;
        _entryDistance = 0f;
        _diveTrailDistance = 0f;
        _pathSpeed = DIVE_SPEED;
        _onReturnPath = true;
        _position = _entryPath.SampleAtDistance(0f);
        FaceDirection(_entryPath.SampleDirection(0f));
        return;
      }

      // Destroyed through a forced Hit, so the explosion and the pending drops follow as for a
      // kill.
      if (_exitDiveDespawn)
      {
        _entryPath = null;
        _isDiving = false;
        Hit(forceDestroy: true);
        return;
      }

      _entryPath = null;
      _steeringToSlot = true;
      SteerIntoSlot(elapsedSeconds, marchX);
      return;
    }

    _position = _entryPath.SampleAtDistance(_entryDistance);
    FaceDirection(_entryPath.SampleDirection(_entryDistance));

    // Near the end of the return path, blend toward the formation slot.
    if (_onReturnPath)
    {
      // Between t = 0.55 and 1 the blend rises from 0 to 1 and is squared; at t = 0.775 it is
      // 0.25, and at the path end the alien sits on the slot.
      var t = _entryDistance / _entryPath.Length;
      if (t > DOCK_BLEND_START)
      {
        var blend = (t - DOCK_BLEND_START) / (1f - DOCK_BLEND_START);
        blend *= blend;
        var previous = _position;
        // previous is the path sample, so the facing follows the pull toward the slot, not last
        // frame's motion.
        _position = Vector2.Lerp(_position, FormationSlot(marchX), blend);
        FaceFromMovement(previous, _position);
        // Arrive upright rather than mid-bank when the steering takes over.
        _rotation = MathHelper.Lerp(_rotation, FORMATION_FACING_RADIANS, blend);
      }
    }
  }

  /// <summary>
  /// When the timer runs out, the alien stops diving and steers home at DIVE_SPEED; until then it
  /// moves linearly and wraps.
  /// </summary>
  private void UpdateWrapDive(float elapsedSeconds, float marchX)
  {
    _wrapDiveRemaining -= elapsedSeconds;
    if (_wrapDiveRemaining <= 0f)
    {
      _isWrapDiving = false;
      _isDiving = false;
      _steeringToSlot = true;
      _pathSpeed = DIVE_SPEED;
      SteerIntoSlot(elapsedSeconds, marchX);
      return;
    }

    _position += _wrapVelocity * elapsedSeconds;
    FaceDirection(_wrapVelocity);
    WrapPositionToPlayfield();
  }

  private void UpdateSlotDrop(float elapsedSeconds)
  {
    // Lowest point of the drop, never above home. With height 720 and a 48-px sprite it is 632; a
    // home Y of 650 makes it 650, so the alien turns round at once.
    var bottomRest = MathF.Max(
      _homePosition.Y,
      _slotDropPlayfieldHeight - ScaledHeight - SLOT_DROP_BOTTOM_MARGIN);
    var dropDelta = SLOT_DROP_SPEED * elapsedSeconds;

    // Only Y changes here; ApplyFormationOffset keeps X marching during the drop.
    if (_slotDropPhase == SlotDropPhase.Descending)
    {
      _position.Y += dropDelta;
      if (_position.Y >= bottomRest)
      {
        _position.Y = bottomRest;
        _slotDropPhase = SlotDropPhase.Ascending;
      }

      return;
    }

    if (_slotDropPhase != SlotDropPhase.Ascending)
    {
      return;
    }

    _position.Y -= dropDelta;
    if (_position.Y <= _homePosition.Y)
    {
      _position.Y = _homePosition.Y;
      _slotDropPhase = SlotDropPhase.None;
      _rotation = FORMATION_FACING_RADIANS;
    }
  }

  /// <summary>
  /// Turning rotates the heading by rate × dt and rebuilds the velocity at full
  /// MINION_FLIGHT_SPEED; at 1.4 rad/s and 60 fps that is about 0.023 rad a frame.
  /// </summary>
  private void UpdateMinionFlight(float elapsedSeconds)
  {
    _minionTurnPhaseRemaining -= elapsedSeconds;
    if (_minionTurnPhaseRemaining <= 0f && _minionRandom is not null)
    {
      ScheduleNextMinionTurnPhase();
    }

    if (_minionTurnRateRadians != 0f)
    {
      var heading = MathF.Atan2(_wrapVelocity.Y, _wrapVelocity.X);
      heading += _minionTurnRateRadians * elapsedSeconds;
      _wrapVelocity = new Vector2(MathF.Cos(heading), MathF.Sin(heading)) * MINION_FLIGHT_SPEED;
    }

    _position += _wrapVelocity * elapsedSeconds;
    FaceDirection(_wrapVelocity);
    WrapPositionToPlayfield();
  }

  /// <summary>
  /// Wraps only once the whole sprite is past an edge, shifting it by playfield plus sprite size.
  /// With width 800 and a 48-px sprite, X = -50 becomes 798 and X = 801 becomes -47, just off the
  /// opposite side.
  /// </summary>
  private void WrapPositionToPlayfield()
  {
    var w = ScaledWidth;
    var h = ScaledHeight;
    var pw = _wrapPlayfieldWidth;
    var ph = _wrapPlayfieldHeight;

    if (_position.X + w < 0f)
    {
      _position.X += pw + w;
    }
    else if (_position.X > pw)
    {
      _position.X -= pw + w;
    }

    if (_position.Y + h < 0f)
    {
      _position.Y += ph + h;
    }
    else if (_position.Y > ph)
    {
      _position.Y -= ph + h;
    }
  }

  /// <summary>
  /// Sends anything still flying back to steer into its formation slot; aliens already in
  /// formation stay put and a slot drop is cancelled.
  /// </summary>
  public void RecallToFormation()
  {
    // Minions ignore recall.
    if (!IsAlive || IsMinion)
    {
      return;
    }

    // The drop is cancelled where it stands; the next ApplyFormationOffset puts the alien back at
    // home Y.
    if (IsSlotDropping)
    {
      _slotDropPhase = SlotDropPhase.None;
      _rotation = FORMATION_FACING_RADIANS;
    }

    if (IsInFormation)
    {
      return;
    }

    // Clears every flight mode, including knock and turncoat, and steers home at DIVE_SPEED.
    _entryPath = null;
    _returnPath = null;
    _entryDelay = 0f;
    _entryDistance = 0f;
    _diveTrailDistance = 0f;
    _onReturnPath = false;
    _isDiving = false;
    _isWrapDiving = false;
    _isMinionFlight = false;
    _slotDropPhase = SlotDropPhase.None;
    _steeringToSlot = true;
    _isShieldKnocked = false;
    _isTurncoat = false;
    _pathSpeed = DIVE_SPEED;
    _entryStarted = true;
  }

  /// <summary>
  /// Sends the alien flying in a straight line away from the shield at 700 px/s until something
  /// else changes its state.
  /// </summary>
  public void BounceFromShield(Vector2 shieldCentre)
  {
    if (!IsAlive || _explosion != null)
    {
      return;
    }

    var outward = GetCentre() - shieldCentre;
    if (outward.LengthSquared() < 1f)
    {
      // Coincident centres send it straight up.
      outward = new Vector2(0f, -1f);
    }
    else
    {
      outward.Normalize();
    }

    // Always knock upward off the shield.
    outward.Y = MathF.Min(outward.Y, -0.55f);
    outward.Normalize();

    ClearFlightStateForKnock();
    _isShieldKnocked = true;
    _isTurncoat = false;
    _knockVelocity = outward * SHIELD_KNOCK_SPEED;
    // The 40-px nudge moves the sprite away from the shield before the knock begins.
    _position += outward * 40f;
    FaceDirection(outward);
  }

  /// <summary>
  /// Reflective shield bounce: head back to the formation band rather than off-screen.
  /// </summary>
  public void BounceBackToFormation(Vector2 shieldCentre)
  {
    if (!IsAlive || _explosion != null)
    {
      return;
    }

    var outward = GetCentre() - shieldCentre;
    if (outward.LengthSquared() < 1f)
    {
      outward = new Vector2(0f, -1f);
    }
    else
    {
      outward.Normalize();
    }

    outward.Y = MathF.Min(outward.Y, -0.35f);
    outward.Normalize();

    ClearFlightStateForKnock();
    _isShieldKnocked = false;
    _isTurncoat = false;
    _position += outward * 48f;
    _steeringToSlot = true;
    _pathSpeed = DIVE_SPEED;
    FaceDirection(outward);
  }

  /// <summary>
  /// The direction is fixed once here, so the turncoat flies straight at where the target was, at
  /// knock speed, flashing until it is hit or recalled.
  /// </summary>
  public void BeginTurncoat(Vector2 targetCentre)
  {
    if (!IsAlive || _explosion != null)
    {
      return;
    }

    var from = GetCentre();
    var direction = targetCentre - from;
    if (direction.LengthSquared() < 1f)
    {
      direction = new Vector2(0f, 1f);
    }
    else
    {
      direction.Normalize();
    }

    ClearFlightStateForKnock();
    _isShieldKnocked = false;
    _isTurncoat = true;
    _turncoatFlashTimer = 0f;
    _knockVelocity = direction * SHIELD_KNOCK_SPEED;
    FaceDirection(direction);
  }

  /// <summary>
  /// Leaves _isShieldKnocked and _isTurncoat for callers to set, and marks the entry as started so
  /// HasStartedEntry stays true.
  /// </summary>
  private void ClearFlightStateForKnock()
  {
    _entryPath = null;
    _returnPath = null;
    _entryDelay = 0f;
    _entryDistance = 0f;
    _diveTrailDistance = 0f;
    _onReturnPath = false;
    _isDiving = false;
    _isWrapDiving = false;
    _isMinionFlight = false;
    _slotDropPhase = SlotDropPhase.None;
    _steeringToSlot = false;
    IsInFormation = false;
    _entryStarted = true;
  }

  private void UpdateShieldKnock(float elapsedSeconds)
  {
    var previous = _position;
    _position += _knockVelocity * elapsedSeconds;
    FaceFromMovement(previous, _position);
  }

  private void UpdateTurncoat(float elapsedSeconds)
  {
    _turncoatFlashTimer += elapsedSeconds;
    var previous = _position;
    _position += _knockVelocity * elapsedSeconds;
    FaceFromMovement(previous, _position);
  }

  /// <summary>
  /// The slot moves with marchX, so it is recomputed every frame.
  /// </summary>
  private void SteerIntoSlot(float elapsedSeconds, float marchX)
  {
    var slot = FormationSlot(marchX);
    var toSlot = slot - _position;
    var distanceToSlot = toSlot.LengthSquared();
    var step = _pathSpeed * elapsedSeconds;
    // Compares squared distances: it snaps when within one step or 6 px. At 380 px/s and 60 fps a
    // step is about 6.3 px.
    if (distanceToSlot <= step * step || distanceToSlot < 36f)
    {
      _position = slot;
      _rotation = FORMATION_FACING_RADIANS;
      IsInFormation = true;
      _steeringToSlot = false;
      _onReturnPath = false;
      _isDiving = false;
      _entryPath = null;
      _returnPath = null;
      return;
    }

    var previous = _position;
    // Scales toSlot to exactly one step of length.
    _position += toSlot * (step / MathF.Sqrt(distanceToSlot));
    FaceFromMovement(previous, _position);
    _steeringToSlot = true;
  }

  private void FaceFromMovement(Vector2 from, Vector2 to)
  {
    var motion = to - from;
    // Moves under 0.5 px leave the rotation unchanged.
    if (motion.LengthSquared() < 0.25f)
    {
      return;
    }

    motion.Normalize();
    FaceDirection(motion);
  }

  private void FaceDirection(Vector2 direction)
  {
    if (direction.LengthSquared() < 0.0001f)
    {
      return;
    }

    // Path direction uses screen-space Y-down; shared sprite art points up (-Y), not +X.
    _rotation = MathF.Atan2(-direction.X, direction.Y);
  }

  private Vector2 FormationSlot(float marchX)
  {
    return new Vector2(_homePosition.X + marchX, _homePosition.Y);
  }

  /// <summary>
  /// Inverse of GetCentre: turns a centre back into the top-left position.
  /// </summary>
  public void SetWorldCentre(Vector2 centre)
  {
    _position = new Vector2(centre.X - (ScaledWidth * 0.5f), centre.Y - (ScaledHeight * 0.5f));
  }

  /// <summary>
  /// Horizontal march sync only. Slot-drop aliens keep their vertical offset.
  /// </summary>
  public void ApplyFormationOffset(float marchX)
  {
    if (!IsInFormation)
    {
      return;
    }

    // During a slot drop X follows the march, while Y and rotation are left to UpdateSlotDrop.
    if (IsSlotDropping)
    {
      _position = new Vector2(_homePosition.X + marchX, _position.Y);
      return;
    }

    _position = new Vector2(_homePosition.X + marchX, _homePosition.Y);
    _rotation = FORMATION_FACING_RADIANS;
  }

  /// <summary>
  /// Returns true when an active shield absorbed the hit. Regen is scheduled only for aliens built
  /// with a reflective shield.
  /// </summary>
  public bool TryPopReflectiveShield()
  {
    if (!_reflectiveShieldActive)
    {
      return false;
    }

    _reflectiveShieldActive = false;
    if (_hasReflectiveShield)
    {
      _reflectiveShieldRegenRemaining = REFLECTIVE_SHIELD_REGEN_SECONDS;
    }

    return true;
  }

  /// <summary>
  /// Returns true when this was the kill blow. An armored alien turns white on a non-lethal hit
  /// and regains full armor after <see cref="ARMOR_REGEN_SECONDS"/> without another hit.
  /// </summary>
  public bool Hit(bool forceDestroy = false)
  {
    if (!IsAlive || _explosion != null)
    {
      return false;
    }

    if (forceDestroy)
    {
      _reflectiveShieldActive = false;
      _reflectiveShieldRegenRemaining = 0f;
    }

    // Each non-lethal hit restarts the regen timer, so armor returns only after
    // ARMOR_REGEN_SECONDS with no further hits.
    if (!forceDestroy && _hitsRemaining > 1)
    {
      _hitsRemaining--;
      _drawColor = Color.White;
      if (_baseTint.HasValue)
      {
        _armorRegenRemaining = ARMOR_REGEN_SECONDS;
      }

      return false;
    }

    _hitsRemaining = 0;
    _armorRegenRemaining = 0f;
    _reflectiveShieldActive = false;
    _reflectiveShieldRegenRemaining = 0f;
    _isShieldKnocked = false;
    _isTurncoat = false;
    ResourceManager.Play(ResourceKey.SfxEnemyExplode);
    // Size explosion to alien sprite bounds
    var explosionScale = ScaledWidth / _explosionFrameWidth * EXPLOSION_SIZE_MULTIPLIER;
    _explosion = new ExplosionAnimation(
      GetCentre(),
      _explosionFrameWidth,
      _explosionFrameHeight,
      explosionScale);
    // IsAlive stays true here; Update clears it and raises these flags at explosion frame 4.
    _pixelBurstPending = false;
    _pixelBurstSpawned = false;
    _powerUpDropPending = false;
    return true;
  }

  /// <summary>
  /// Must keep being called after a kill so the explosion plays out. The regen timers only run
  /// while alive and not exploding.
  /// </summary>
  public void Update(float elapsedSeconds)
  {
    if (IsAlive && _explosion == null)
    {
      if (_armorRegenRemaining > 0f)
      {
        _armorRegenRemaining -= elapsedSeconds;
        if (_armorRegenRemaining <= 0f && _baseTint.HasValue)
        {
          _armorRegenRemaining = 0f;
          _hitsRemaining = _maxHits;
          _drawColor = _baseTint.Value;
        }
      }

      if (_reflectiveShieldRegenRemaining > 0f)
      {
        _reflectiveShieldRegenRemaining -= elapsedSeconds;
        if (_reflectiveShieldRegenRemaining <= 0f && _hasReflectiveShield)
        {
          _reflectiveShieldRegenRemaining = 0f;
          _reflectiveShieldActive = true;
        }
      }
    }

    if (_explosion == null)
    {
      return;
    }

    // The explosion follows the alien's centre, which can still move until IsAlive goes false.
    _explosion.SetCentre(GetCentre());
    _explosion.Update(elapsedSeconds);

    // Frame 4 is when the alien stops being alive; the power-up flag is set for every alien, the
    // pixel burst only when _dropsPixels.
    if (!_pixelBurstSpawned && _explosion.FrameNumber >= 4)
    {
      _pixelBurstSpawned = true;
      if (_dropsPixels)
      {
        _pixelBurstPending = true;
      }

      _powerUpDropPending = true;
      IsAlive = false;
    }

    if (_explosion.IsComplete)
    {
      _explosion = null;
    }
  }

  /// <summary>
  /// Call once per frame after collisions.
  /// </summary>
  public bool TryConsumePixelBurst(out Vector2 centre)
  {
    // Each event is reported once, at the alien's current centre.
    if (!_pixelBurstPending)
    {
      centre = default;
      return false;
    }

    _pixelBurstPending = false;
    centre = GetCentre();
    return true;
  }

  /// <summary>
  /// Call once per frame after collisions.
  /// </summary>
  public bool TryConsumePowerUpDrop(out Vector2 centre)
  {
    if (!_powerUpDropPending)
    {
      centre = default;
      return false;
    }

    _powerUpDropPending = false;
    centre = GetCentre();
    return true;
  }

  /// <summary>
  /// The sprite keeps drawing under the explosion's first four frames. Drawing at the centre with
  /// _drawOrigin makes rotation pivot on the middle.
  /// </summary>
  public void Draw(
    SpriteBatch spriteBatch,
    ResourceManager resources,
    bool useAlternateFrame)
  {
    if (IsAlive && (_explosion == null || _explosion.FrameNumber < 4))
    {
      // Falls back to _frameA when there is no second frame.
      var frame = useAlternateFrame && _frameB.HasValue ? _frameB.Value : _frameA;
      var texture = resources.GetTexture(frame);
      // A missing texture skips only the sprite; the shield still draws.
      if (texture != null)
      {
        // Wrap-diving and minion aliens flip their art while out of formation.
        var effects = !IsInFormation && (UsesIndependentWrapDive || SpawnsMinionsWhileDiving || IsMinion)
          ? SpriteEffects.FlipVertically
          : SpriteEffects.None;
        // The flash timer × 16 is floored and its parity chosen; at 0.07 s that gives 1, so the
        // tint is white.
        var tint = _isTurncoat
          ? ((int)MathF.Floor(_turncoatFlashTimer * TURNCOAT_FLASH_HZ * 2f) % 2 == 0)
            ? Color.Blue
            : Color.White
          : _drawColor;

        spriteBatch.Draw(
          texture,
          GetCentre(),
          null,
          tint,
          _rotation,
          _drawOrigin,
          _scale,
          effects,
          0f);
      }

      DrawReflectiveShield(spriteBatch, resources);
    }

    if (_explosion != null)
    {
      _explosion.SetCentre(GetCentre());
      _explosion.Draw(spriteBatch, resources);
    }
  }

  /// <summary>
  /// Draws a translucent shield at the alien's centre whenever it is active, at a fixed scale.
  /// </summary>
  private void DrawReflectiveShield(SpriteBatch spriteBatch, ResourceManager resources)
  {
    if (!_reflectiveShieldActive)
    {
      return;
    }

    var shieldTexture = resources.GetTexture(ResourceKey.Shield);
    if (shieldTexture == null)
    {
      return;
    }

    var shieldOrigin = new Vector2(shieldTexture.Width * 0.5f, shieldTexture.Height * 0.5f);
    spriteBatch.Draw(
      shieldTexture,
      GetCentre(),
      null,
      Color.White * REFLECTIVE_SHIELD_DRAW_ALPHA,
      0f,
      shieldOrigin,
      REFLECTIVE_SHIELD_DRAW_SCALE,
      SpriteEffects.None,
      0f);
  }

  public Vector2 GetCentre()
  {
    return new Vector2(
      _position.X + (ScaledWidth * 0.5f),
      _position.Y + (ScaledHeight * 0.5f));
  }

  public Vector2 GetBulletSpawnPosition(float bulletScaledWidth)
  {
    // Bottom centre of the sprite.
    return new Vector2(
      _position.X + ((ScaledWidth - bulletScaledWidth) * 0.5f),
      _position.Y + ScaledHeight);
  }
}
