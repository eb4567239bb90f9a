/*
 * Runs the whole game as a fixed-step MonoGame loop. Update first does per-frame work that ignores
 * state (input, starfield, music, pixel debris), then calls one update method for the current
 * GameState. Draw renders the playfield into a 1080-square logical space that is scaled into a
 * letterboxed viewport, then draws the HUD and the overlay for the current state. Score, lives,
 * pixels, power-ups, boss-battle lists and sub-phase timers are fields shared by the update and
 * draw paths, and EnterState is the one place that changes the state. Play runs from mission brief
 * through stages, deaths, docking and the boss victory to high-score entry, then back to the title
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Blitterzone.Aliens;
using Blitterzone.Effects;
using Blitterzone.Player;
using Blitterzone.PowerUps;
using Blitterzone.Projectiles;
using Blitterzone.Resources;
using Blitterzone.HighScores;
using Blitterzone.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Blitterzone;

public class Game1 : Game
{
    /// <summary>
    /// Logical render size. All gameplay, layout and collision coordinates use this square space,
    /// and Draw passes GameContext.ScaleMatrix to SpriteBatch.Begin so these units are mapped onto
    /// the real back buffer inside the letterbox.
    /// </summary>
    const int LOGICAL_RENDER_WIDTH = 1080;
    const int LOGICAL_RENDER_HEIGHT = 1080;
    
    /// <summary>
    /// Seed for every Random this class creates. StartNewGame, ResetToTitle and LoadContent all
    /// rebuild _rng from it, so each run sees the same sequence of draws from _rng for the same
    /// sequence of calls.
    /// </summary>
    const int GAME_SEED = 42;
    const int ALIEN_TOP_MARGIN = 160;
    const int PLAYER_BOTTOM_MARGIN = 40;
    /// <summary>
    /// Scale passed to formation and boss top-row updates for the alien bullets they spawn; it is
    /// not used for the player or power-ups.
    /// </summary>
    const float SPRITE_SCALE = 0.375f;
    const float PLAYER_SHIP_SCALE = 0.75f;
    const float LIFE_ICON_SCALE = 1.0f;
    const float LIFE_ICON_PADDING_X = 36f;
    const float LIFE_ICON_PADDING_Y = 28f;
    const float LIFE_ICON_GAP = 12f;
    /// <summary>
    /// Chance per eligible drop, compared against NextDouble in TrySpawnPowerUp: 0.1 means about
    /// one drop in ten spawns a pickup, and only while no other pickup is alive.
    /// </summary>
    const float POWER_UP_DROP_CHANCE = 0.1f;
    /// <summary>
    /// Lifetime given to a pickup on collection, and the time used to refresh an active pickup of
    /// the same kind. The Guns boost gets the same duration.
    /// </summary>
    const float POWER_UP_DURATION_SECONDS = 8f;
    const float POWER_UP_FALL_SPEED_MIN = 110f;
    const float POWER_UP_FALL_SPEED_MAX = 180f;
    const float POWER_UP_SCALE = 1.0f;
    const float POWER_UP_HUD_GAP = 12f;
    const float POWER_UP_ANNOUNCE_SECONDS = 1.5f;
    /// <summary>
    /// Returned by GetPixelBurstMultiplier while the Pixels power-up is active, so each debris
    /// burst spawns three times the pixels; otherwise the multiplier is 1.
    /// </summary>
    const int PIXEL_POWER_UP_BURST_MULTIPLIER = 3;
    const float HUD_FONT_SCALE = 1.875f;
    const float HUD_TOP_MARGIN = 28f;
    const float HUD_LABEL_VALUE_GAP = 8f;
    const float HUD_CENTER_GAP = 64f;
    /// <summary>
    /// _lives counts the ship in play as well as the spares. DrawLives shows _lives - 1 icons, so
    /// three lives shows two spare icons.
    /// </summary>
    const int STARTING_LIVES = 3;
    const int POINTS_STAGE_COMPLETE = 100;
    const int POINTS_BOSS = 5000;
    const int POINTS_BOSS_PROJECTILE = 25;
    /// <summary>
    /// Victory bonus per remaining life. With two lives left the lives bonus is 2 × 1000 = 2000,
    /// counted up on screen at VICTORY_LIVES_SECONDS_PER_LIFE per life.
    /// </summary>
    const int POINTS_PER_REMAINING_LIFE = 1000;
    /// <summary>
    /// Minimum time in Ready. UpdateReady can hold longer, until the starfield warp has settled.
    /// </summary>
    const float READY_SECONDS = 2f;
    /// <summary>
    /// Delay after entering MissionBrief before the intro music starts. The brief text stays hidden
    /// until this runs out.
    /// </summary>
    const float MISSION_BRIEF_PRE_INTRO_WAIT_SECONDS = 0.5f;
    /// <summary>
    /// Hold after the intro music finishes before Ready begins. The brief text is hidden during
    /// this hold, because DrawMissionBrief only draws while the wait value is still the negative
    /// sentinel.
    /// </summary>
    const float MISSION_BRIEF_POST_INTRO_WAIT_SECONDS = 1f;
    const float MISSION_BRIEF_LINE_GAP = 24f;
    const string MISSION_BRIEF_LINE1 = "DESTROY THE ALIEN ATTACK FORCE";
    const string MISSION_BRIEF_LINE2 = "AND COLLECT PIXELS FOR UPGRADES";
    const float POST_DEATH_WAIT_SECONDS = 2f;
    /// <summary>
    /// Added to the LifeLostWait hold when the ship just lost was the last one, so game over comes
    /// after 2 + 1 = 3 seconds instead of 2.
    /// </summary>
    const float POST_DEATH_BEFORE_GAME_OVER_EXTRA_SECONDS = 1f;
    const float POST_STAGE_READY_DELAY_SECONDS = 1f;
    const float GAME_OVER_SECONDS = 5f;
    /// <summary>
    /// Title, rules and high-score screens cycle 10 s → 22 s → 10 s, and then return to the title.
    /// </summary>
    const float TITLE_HOLD_SECONDS = 10f;
    const float TITLE_RULES_HOLD_SECONDS = 22f;
    const float HIGH_SCORE_HOLD_SECONDS = 10f;
    const float INITIALS_SECONDS = 60f;
    const string HIGH_SCORES_TITLE = "HIGH SCORES";
    const string RULES_OF_PLAY_TITLE = "RULES OF PLAY";
    const string RULES_LINE1_A = "PROTECT YOUR HOMEWORLD FROM";
    const string RULES_LINE1_B = "THE ALIEN ATTACK FORCE.";
    const string RULES_LINE2 = "COLLECT PIXELS TO SPEND ON UPGRADES";
    const string RULES_LINE3 = "DESTROY THE ALIEN MOTHERSHIP TO WIN";
    const int RULES_ALIEN_SCORE_COUNT = 8;
    const int RULES_SCORE_COLUMNS = 2;
    /// <summary>
    /// Typing speed of the rules intro: the visible count is floor(timer × 28). RULES_LINE1_B has
    /// 23 characters, so it completes after about 0.82 s.
    /// </summary>
    const float RULES_CHARS_PER_SECOND = 28f;
    /// <summary>
    /// Pause before the third and fourth intro lines. The first two lines type back to back as one
    /// wrapped sentence.
    /// </summary>
    const float RULES_INTRO_PAUSE_SECONDS = 1.0f;
    const float RULES_CHART_DELAY_SECONDS = 1.0f;
    /// <summary>
    /// Gap between alien score rows on the rules chart. The first row appears as soon as the chart
    /// delay ends and the other seven follow every 0.9 s, so the chart is complete about 6.3 s
    /// later.
    /// </summary>
    const float RULES_REVEAL_INTERVAL_SECONDS = 0.9f;
    const float RULES_ROW_GAP = 28f;
    const float RULES_SPRITE_SCORE_GAP = 48f;
    const float RULES_COLUMN_GAP = 96f;
    const float RULES_FLAP_SECONDS = 0.5f;
    const float RULES_WRAPPED_LINE_GAP = 10f;
    const float RULES_INTRO_TO_CHART_GAP = 48f;
    /// <summary>
    /// Typed in order by UpdateRulesIntroTyping. DrawTitleRules builds four-element arrays of tops,
    /// sizes and colours that line up with this array by index, so adding or removing a line means
    /// changing those arrays too.
    /// </summary>
    static readonly string[] RulesIntroLines =
    [
        RULES_LINE1_A,
        RULES_LINE1_B,
        RULES_LINE2,
        RULES_LINE3
    ];

    const string ENTER_INITIALS_PROMPT = "ENTER YOUR INITIALS";
    const string PRESS_FIRE_PROMPT = "PRESS FIRE";
    /// <summary>
    /// Selectable letters, 27 entries, with the underscore at index 26. The underscore is stored as
    /// a space. Indices 27 and 28 are extra entries drawn as back and end icons, which is why the
    /// wrapping count is 29. Changing this string means moving those three constants as well.
    /// </summary>
    const string INITIALS_ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ_";
    const int INITIALS_BACK_INDEX = 27;
    const int INITIALS_END_INDEX = 28;
    const int INITIALS_ALPHABET_COUNT = 29;
    const float HIGH_SCORE_LINE_GAP = 12f;
    const float HIGH_SCORE_TITLE_GAP = 36f;
    const float INITIALS_PROMPT_GAP = 28f;
    const float INITIALS_SLOTS_GAP = 40f;
    const float INITIALS_ALPHABET_GAP = 48f;
    const float INITIALS_CHAR_SPACING = 36f;
    const float INITIALS_ICON_SCALE = 0.5f;
    const float INITIALS_ICON_BASELINE_NUDGE = 3f;
    /// <summary>
    /// Odd count, so the selected entry sits in the middle cell with five neighbours on each side.
    /// </summary>
    const int INITIALS_VISIBLE_CHARS = 11;
    /// <summary>
    /// With the fixed 60 Hz step, the selected initials entry changes colour every two frames,
    /// which is a four-frame white/blue cycle.
    /// </summary>
    const int INITIALS_FLASH_FRAMES_PER_COLOUR = 2;
    const int BOSS_SHIELD_ALIEN_COUNT = 10;
    const float BOSS_SHIELD_ORBIT_RADIUS = 200f;
    const float BOSS_SHIELD_ORBIT_SPEED = 1.7f;
    /// <summary>
    /// Outer escort ring. It orbits at a larger radius than the shield ring, and its speed is
    /// negative, so it turns the opposite way.
    /// </summary>
    const int BOSS_OUTER_ALIEN_COUNT = 15;
    const float BOSS_OUTER_ORBIT_RADIUS = 300f;
    const float BOSS_OUTER_ORBIT_SPEED = -1.7f;
    /// <summary>
    /// Number of orb slots around the boss. FillBossOrbitProjectiles tracks which slot indices 0 to
    /// 49 are occupied, and SyncOrbit spaces the orbs by this count.
    /// </summary>
    const int BOSS_ORB_COUNT = 50;
    const float BOSS_ORB_ORBIT_RADIUS = 400f;
    const float BOSS_ORB_ORBIT_SPEED = 1.4f;
    /// <summary>
    /// After the first full seeding, at most one empty orb slot is refilled per 0.3 s while combat
    /// runs.
    /// </summary>
    const float BOSS_ORB_RESPAWN_INTERVAL_SECONDS = 0.3f;
    const float BOSS_SHIELD_FLAP_SECONDS = 0.5f;
    const string VICTORY_BANNER = "ALIEN THREAT NEUTRALISED!";
    const string VICTORY_CONGRATS_LINE1 = "CONGRATULATIONS!";
    const string VICTORY_CONGRATS_LINE2 = "YOU HAVE DEFEATED THE ALIEN ATTACK FORCE";
    const string VICTORY_CONGRATS_LINE3 = "AND SAVED YOUR HOMEWORLD.";
    const float VICTORY_START_DELAY_SECONDS = 0.4f;
    const float VICTORY_CHARS_PER_SECOND = 32f;
    const float VICTORY_SCORE_COUNT_SECONDS = 1.5f;
    const float VICTORY_PAUSE_AFTER_BANNER_SECONDS = 1f;
    const float VICTORY_PAUSE_AFTER_CONGRATS_SECONDS = 2f;
    const float VICTORY_PAUSE_AFTER_BODY_SECONDS = 2f;
    const float VICTORY_SCORE_STEP_PAUSE_SECONDS = 1f;
    const float VICTORY_CONTINUE_PAUSE_SECONDS = 2f;
    const float VICTORY_HOLD_SECONDS = 5f;
    const float VICTORY_FLY_AWAY_DELAY_SECONDS = 2f;
    const float VICTORY_FLY_AWAY_SECONDS = 3.5f;
    const float VICTORY_LIVES_SECONDS_PER_LIFE = 1f;
    const float VICTORY_LINE_GAP = 18f;
    const float VICTORY_CONGRATS_BODY_GAP = 36f;
    const float VICTORY_SCORES_TOP_GAP = 56f;
    const float VICTORY_SCORE_LABEL_VALUE_GAP = 48f;
    const float VICTORY_SCORE_VALUE_WIDTH = 200f;
    const string VICTORY_LABEL_SCORE = "SCORE:";
    const string VICTORY_LABEL_MOTHERSHIP = "ALIEN MOTHERSHIP BONUS:";
    const string VICTORY_LABEL_PIXELS = "REMAINING PIXELS BONUS:";
    const string VICTORY_LABEL_LIVES = "REMAINING LIVES BONUS:";
    const string VICTORY_LABEL_TOTAL = "TOTAL SCORE:";
    const float TITLE_FLASH_HZ = 2f;
    const float TITLE_LOGO_SCALE = 2.25f;
    const float TITLE_LOGO_PROMPT_GAP = 48f;
    const float TITLE_COPYRIGHT_BOTTOM_MARGIN = 36f;
    const float TITLE_COPYRIGHT_LINE_GAP = 8f;
    const float TITLE_COPYRIGHT_ICON_GAP = 10f;
    const float TITLE_COPYRIGHT_ICON_SCALE = 0.75f;
    const float TITLE_COPYRIGHT_ICON_NUDGE_Y = 3f;
    const string TITLE_COPYRIGHT_LINE1 = "2026 JORDAN PLATT";
    const string TITLE_COPYRIGHT_LINE2 = "ALL RIGHTS RESERVED";
    const float MOTHERSHIP_SCALE = 3.0f;
    const float MOTHERSHIP_APPROACH_SPEED = 180f;
    const float MOTHERSHIP_EXIT_SPEED = 750f;
    /// <summary>
    /// Distance over which the mothership slows before its stop point; it is passed to
    /// Mothership.UpdateApproach.
    /// </summary>
    const float MOTHERSHIP_BRAKE_DISTANCE = 320f;
    /// <summary>
    /// The player starts flying to the dock point once the approaching mothership is within this
    /// distance of its stop Y.
    /// </summary>
    const float PLAYER_DOCK_START_DISTANCE = 480f;
    /// <summary>
    /// Cruise multiplier for the starfield during the stage-complete catch-up. It is also the
    /// full-scale point for the background music pitch ramp in UpdateBackgroundCatchupPitch.
    /// </summary>
    const float STARFIELD_CATCHUP_CRUISE_SCALE = 6f;
    const float STARFIELD_CATCHUP_RAMP_UP_SECONDS = 1.25f;
    const float STARFIELD_CATCHUP_RAMP_DOWN_SECONDS = 1.1f;
    /// <summary>
    /// Pitch added at full catch-up. SoundEffectInstance pitch runs from -1 to 1, one octave down
    /// to one octave up, so 0.45 raises the loop by a little under half an octave.
    /// </summary>
    const float BACKGROUND_CATCHUP_PITCH = 0.45f;
    const float STAGE_MUSIC_VOLUME = 0.25f;
    const float MOTHERSHIP_ENGINES_VOLUME = 1f;
    /// <summary>
    /// Volume of the mothership music bed while the engine sound is playing. It is restored to
    /// STAGE_MUSIC_VOLUME when the engines finish.
    /// </summary>
    const float MOTHERSHIP_BED_DUCK_VOLUME = 0.08f;
    /// <summary>
    /// The dock point is this far above the player's start pad. The player is moved there during
    /// MothershipApproach.
    /// </summary>
    const float DOCK_OFFSET_Y = 330f;
    const float PLAYER_RETURN_TO_PAD_SECONDS = 2.2f;
    const float PLAYER_DOCK_SECONDS = 2.4f;
    const float PLAYER_LAUNCH_RETURN_SECONDS = 2.6f;
    const float STAGE_COMPLETE_HOLD_SECONDS = 1f;
    const float STAGE_COMPLETE_BANNER_CLEAR_SECONDS = 1f;
    /// <summary>
    /// Drain duration is the decrement divided by 90 per second, clamped to 1.2–2.5 s. Losing 45
    /// pixels gives 0.5 s, clamped up to 1.2 s (37.5 per second); losing 450 gives 5 s, clamped
    /// down to 2.5 s (180 per second).
    /// </summary>
    const float PIXEL_LOSS_DRAIN_SECONDS_MIN = 1.2f;
    const float PIXEL_LOSS_DRAIN_SECONDS_MAX = 2.5f;
    const float PIXEL_LOSS_DRAIN_PER_SECOND = 90f;
    const int DOCK_PANEL_WIDTH = 900;
    const int DOCK_PANEL_HEIGHT = 700;
    const int DOCK_PANEL_OFFSET_Y = 48;
    const float DOCK_PANEL_FRAME_SCALE = 4f;
    const int DOCK_PANEL_CONTENT_PADDING = 28;
    const int DOCK_PANEL_ROW_GAP = 20;
    const int DOCK_PANEL_TITLE_GAP = 24;
    const int DOCK_PANEL_PORTRAIT_GAP = 24;
    const int DOCK_LAUNCH_ROW_HEIGHT = 96;
    const float DOCK_LAUNCH_ROW_WIDTH_FRACTION = 0.92f;
    /// <summary>
    /// Seconds the dock shop stays open before it launches by itself. The launch row shows the
    /// rounded-up remainder.
    /// </summary>
    const float DOCK_LAUNCH_COUNTDOWN_SECONDS = 30f;
    const float DOCK_ROW_FILL_SELECTED_MIN = 0.42f;
    const float DOCK_ROW_FILL_SELECTED_MAX = 0.72f;
    const float DOCK_ROW_FILL_IDLE = 0.28f;
    const float DOCK_ROW_FILL_DISABLED = 0.18f;
    const float DOCK_ROW_BORDER_IDLE = 0.45f;
    const string DOCK_PANEL_TITLE = "SHIP UPGRADES";
    const string DOCK_LAUNCH_LABEL = "LAUNCH SHIP";
    /// <summary>
    /// Two upgrade rows plus the launch row. The launch row takes index 2, and menu wrapping uses
    /// the total of 3.
    /// </summary>
    const int DOCK_UPGRADE_ROW_COUNT = 2;
    const int DOCK_ROW_COUNT = DOCK_UPGRADE_ROW_COUNT + 1;
    const int DOCK_LAUNCH_ROW_INDEX = DOCK_ROW_COUNT - 1;
    /// <summary>
    /// Colour the whole back buffer is cleared to before the logical area is drawn, so it fills the
    /// bars outside the scaled viewport.
    /// </summary>
    static readonly Color LetterboxColor = Color.Black;
    static readonly Color SpaceBackgroundColor = Color.Black;
    static readonly Color HudLabelColor = new(180, 180, 255);
    static readonly Color HudValueColor = Color.White;
    static readonly Color HudPixelsColor = new(70, 130, 255);
    static readonly Color BannerColor = Color.White;
    static readonly Color TitleCopyrightColor = new(210, 210, 210);
    static readonly Color RulesIntroColor1 = Color.White;
    static readonly Color RulesIntroColor2 = new(70, 130, 255);
    static readonly Color RulesIntroColor3 = new(255, 220, 60);
    static readonly Color VictoryCongratsLine1Color = Color.White;
    static readonly Color VictoryCongratsBodyColor = new(180, 220, 120);
    static readonly Color VictoryMothershipBonusColor = new(255, 70, 70);
    static readonly Color VictoryLivesBonusColor = new(255, 180, 80);
    static readonly Color VictoryTotalScoreColor = new(255, 220, 60);
    static readonly Color DockTextIdleColor = new(165, 165, 165);
    static readonly Color DockTextDimColor = new(70, 70, 70);
    static readonly Color DockCostIdleColor = new(50, 95, 190);
    static readonly Color InitialsIdleColor = new(165, 165, 165);
    static readonly Color InitialsSelectedColorA = Color.White;
    static readonly Color InitialsSelectedColorB = Color.Blue;
    /// <summary>
    /// Row colours for the high-score table, picked by rank index modulo 10.
    /// </summary>
    static readonly Color[] HighScoreRankColors =
    [
        new Color(255, 60, 60),
        new Color(255, 140, 40),
        new Color(255, 220, 60),
        new Color(80, 220, 80),
        new Color(60, 220, 220),
        new Color(70, 130, 255),
        new Color(200, 80, 255),
        new Color(255, 120, 200),
        Color.White,
        new Color(180, 180, 255)
    ];
    /// <summary>
    /// Guards OnClientSizeChanged against re-entry if its own resize work raises the event again.
    /// </summary>
    bool _handlingClientSizeChanged;

    readonly GraphicsDeviceManager _graphics;
    GameContext _gameContext;
    Texture2D _pixel;

    Starfield _starfield;
    PlayerShip _player;
    Mothership _mothership;
    AlienFormation _alienFormation;
    AlienBoss _boss;
    BossTopRow _bossTopRow;
    /// <summary>
    /// Seconds until the next single orb refill is allowed. It only counts down while boss combat
    /// is enabled.
    /// </summary>
    float _bossOrbRespawnTimer;
    /// <summary>
    /// False until the first FillBossOrbitProjectiles call fills every orb slot at once. After
    /// that, refills are rate-limited.
    /// </summary>
    bool _bossOrbsSeeded;
    SoundEffectInstance _playerBoostedLoop;
    SoundEffectInstance _backgroundLoop;
    /// <summary>
    /// Track of the current loop. SyncBackgroundLoop compares it with the desired key so it can
    /// replace the instance when the track should change.
    /// </summary>
    ResourceKey? _backgroundLoopKey;
    SoundEffectInstance _mothershipEngines;
    SoundEffectInstance _introMusic;
    SoundEffectInstance _highScoreMusic;
    /// <summary>
    /// Countdown before the intro music starts in MissionBrief.
    /// </summary>
    float _missionBriefPreIntroRemaining;
    /// <summary>
    /// -1 while waiting for the intro music to finish; then counts down the post-intro hold before
    /// Ready.
    /// </summary>
    float _missionBriefWaitRemaining;
    /// <summary>
    /// Text of the centred power-up announcement. It is cleared when its timer runs out or when
    /// power-ups are cleared.
    /// </summary>
    string _powerUpAnnounceText;
    float _powerUpAnnounceTimer;
    float _bossShieldOrbitAngle;
    float _bossOuterOrbitAngle;
    float _bossOrbOrbitAngle;
    /// <summary>
    /// Accumulates time and toggles the escorts' animation frame every BOSS_SHIELD_FLAP_SECONDS.
    /// Both rings and the rules chart use the same two-frame scheme.
    /// </summary>
    float _bossShieldFlapTimer;
    bool _bossShieldUseFrameB;

    GameState _gameState = GameState.Title;
    /// <summary>
    /// Sub-phase inside GameState.StageComplete. UpdateStageComplete, DrawBanner,
    /// IsDockingWithMothership and DrawDockPanel all read it.
    /// </summary>
    StageCompletePhase _stageCompletePhase = StageCompletePhase.ReturnToPad;
    /// <summary>
    /// Set once the player's move to the dock point has started during MothershipApproach, so the
    /// move begins only once.
    /// </summary>
    bool _playerDockMoveStarted;
    /// <summary>
    /// Shared countdown whose meaning depends on the state. StageComplete reuses it for its hold
    /// and banner-clear phases, and EnterState overwrites it on every state change.
    /// </summary>
    float _stateTimer;
    /// <summary>
    /// Drives the flashing PRESS FIRE prompt and the DOCKING banner. It is reset when a title
    /// screen or the mothership approach begins.
    /// </summary>
    float _bannerFlashTimer;
    int _rulesRevealCount;
    float _rulesRevealTimer;
    int _rulesIntroLineIndex;
    int _rulesTypedChars;
    float _rulesTypeTimer;
    float _rulesIntroPauseRemaining;
    bool _rulesIntroComplete;
    float _rulesChartDelayRemaining;
    float _rulesFlapTimer;
    bool _rulesUseFrameB;
    int _score;
    int _highScore;
    int _lives = STARTING_LIVES;
    int _stageNumber = 1;
    int _pixelsCollected;
    /// <summary>
    /// Pixels removed per second while draining toward _pixelDrainTarget.
    /// </summary>
    float _pixelDrainRate;
    /// <summary>
    /// Fractional pixels owed by the drain. Only whole pixels are taken from the count each frame.
    /// </summary>
    float _pixelDrainRemainder;
    int _pixelDrainTarget;
    bool _isDrainingPixels;
    /// <summary>
    /// The Ready banner shows "STAGE n" when a stage begins and "READY" after a respawn.
    /// </summary>
    bool _readyShowsStageNumber = true;
    Random _rng;
    Vector2 _playerStartPosition;
    /// <summary>
    /// Upgrade tiers bought this run. PlayerShip is given the same instance, and a new one is made
    /// on every new game or return to title.
    /// </summary>
    ShipLoadout _shipLoadout = new();
    /// <summary>
    /// Per dock visit, indexed by upgrade row. These three arrays line up by row: purchased flag,
    /// offer (null when the category is maxed) and category.
    /// </summary>
    readonly bool[] _dockPurchasedThisVisit = new bool[DOCK_UPGRADE_ROW_COUNT];
    readonly UpgradeOffer?[] _dockShopOffers = new UpgradeOffer?[DOCK_UPGRADE_ROW_COUNT];
    readonly UpgradeCategory[] _dockShopCategories = new UpgradeCategory[DOCK_UPGRADE_ROW_COUNT];
    int _dockSelectedIndex;
    float _dockLaunchCountdown;
    /// <summary>
    /// Category left out of the next shop's rows. When null, FillDockShopOffers treats it as
    /// Propulsion.
    /// </summary>
    UpgradeCategory? _lastDockPurchaseCategory;
    /// <summary>
    /// While set, CheckPlayerHit returns at once, so nothing can cost a life. The G key toggles it.
    /// </summary>
    bool _godMode;
    /// <summary>
    /// Seconds since the boss began dying. The victory sequence starts when this reaches
    /// VICTORY_START_DELAY_SECONDS.
    /// </summary>
    float _bossVictoryHold;
    /// <summary>
    /// Makes sure the player's fly-away move starts only once per victory.
    /// </summary>
    bool _victoryFlyAwayStarted;
    /// <summary>
    /// Set when the player dies in the boss battle. While set, the boss field updates in its
    /// retreat mode until every alien bullet has left.
    /// </summary>
    bool _bossFieldRetreating;
    VictoryPhase _victoryPhase = VictoryPhase.WaitFlyAway;
    int _victoryTypedChars;
    float _victoryTypeTimer;
    /// <summary>
    /// Value being counted up for the current victory score row, and the source of the lives shown
    /// during the lives-bonus count.
    /// </summary>
    float _victoryCountDisplay;
    float _victoryPauseTimer;
    float _victoryContinueCountdown;
    /// <summary>
    /// Score parts captured when the victory begins. Later AddScore calls do not change the values
    /// shown, and the total is written back into _score when the count-up finishes.
    /// </summary>
    int _victoryBaseScore;
    int _victoryMothershipBonus;
    int _victoryPixelsBonus;
    int _victoryLivesBonus;
    int _victoryLivesAtStart;
    int _victoryTotalScore;
    HighScoreTable _highScoreTable;
    /// <summary>
    /// Initials being typed, with a space for each empty slot. Its length is the table's initials
    /// length.
    /// </summary>
    readonly char[] _initialsBuffer = new char[HighScoreTable.INITIALS_LENGTH];
    int _initialsSlotIndex;
    int _initialsAlphabetIndex;
    float _initialsCountdown;
    int _initialsFlashFrame;

    /// <summary>
    /// Live objects of the frame. Each update loop walks its list backwards so RemoveAt does not
    /// skip an element.
    /// </summary>
    readonly List<Beam> _beams = [];
    readonly List<AlienBullet> _alienBullets = [];
    readonly List<BossProjectile> _bossProjectiles = [];
    readonly List<BossShrapnel> _bossShrapnel = [];
    readonly List<Alien> _bossShieldAliens = [];
    readonly List<Alien> _bossOuterAliens = [];
    readonly List<PowerUp> _powerUps = [];
    /// <summary>
    /// Extra ship granted by the Duplicate power-up. It is active only while that power-up is, and
    /// it mirrors the player's position and shots.
    /// </summary>
    readonly DuplicateShip _duplicateShip = new();
    /// <summary>
    /// Pixel debris from destroyed aliens and orbs. It is updated in every state so pixels can fly
    /// to the HUD counter or fade.
    /// </summary>
    readonly PixelDebrisField _pixelDebris = new();

    /// <summary>
    /// Top-level modes. Update chooses its per-state method from this, and music, HUD visibility
    /// and pixel collection are keyed off it.
    /// </summary>
    enum GameState
    {
        Title,
        TitleRules,
        TitleHighScores,
        MissionBrief,
        Ready,
        Playing,
        PlayerDying,
        Reforming,
        LifeLostWait,
        StageComplete,
        PostStageWait,
        GameOver,
        Victory,
        EnterInitials,
        ShowHighScores
    }

    /// <summary>
    /// Stage-complete steps in the order they run. Docking is skipped when nothing in the shop is
    /// affordable, and play goes straight to Launch.
    /// </summary>
    enum StageCompletePhase
    {
        ReturnToPad,
        StageCompleteHold,
        BannerClear,
        MothershipApproach,
        Dock,
        AwaitSpace,
        Launch
    }

    /// <summary>
    /// Victory steps in the order they run. The declaration order matters: IsVictoryCongratsMusic,
    /// DrawVictoryScreen and DrawVictoryScoreRow compare phases with &lt; and &gt;=, so reordering
    /// members changes what is shown and what music plays.
    /// </summary>
    enum VictoryPhase
    {
        WaitFlyAway,
        TypeBanner,
        PauseAfterBanner,
        TypeCongratsTitle,
        PauseAfterCongratsTitle,
        TypeCongratsBody,
        PauseAfterCongratsBody,
        ScoreCombatLabel,
        PauseBeforeCombatValue,
        ScoreCombatValue,
        PauseBeforeMothershipLabel,
        ScoreMothershipLabel,
        PauseBeforeMothershipValue,
        ScoreMothershipValue,
        PauseBeforePixelsLabel,
        ScorePixelsLabel,
        PauseBeforePixelsValue,
        ScorePixelsValue,
        PauseBeforeLivesLabel,
        ScoreLivesLabel,
        PauseBeforeLivesValue,
        ScoreLivesValue,
        PauseBeforeTotalLabel,
        ScoreTotalLabel,
        PauseBeforeTotalValue,
        ScoreTotalValue,
        PauseBeforeContinue,
        AwaitContinue
    }

    /// <summary>
    /// Fixed 60 Hz updates. Borderless full screen is requested by turning off the hardware mode
    /// switch, so the desktop resolution is kept.
    /// </summary>
    public Game1()
    {
        _graphics = new GraphicsDeviceManager(this);
        Content.RootDirectory = "Content";
        IsMouseVisible = false;
        Window.Title = "Blitterzone";
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);

        _graphics.HardwareModeSwitch = false;
        _graphics.IsFullScreen = true;
    }

    /// <summary>
    /// Reads the desktop size, clamped to at least 1, and builds the GameContext before
    /// ApplyBorderlessDisplaySize, because that method writes the screen size into the context.
    /// </summary>
    protected override void Initialize()
    {
        int displayW = Math.Max(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width, 1);
        int displayH = Math.Max(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height, 1);

        _gameContext = new GameContext
        {
            GraphicsDevice = GraphicsDevice,
            ScreenWidth = displayW,
            ScreenHeight = displayH,
            VirtualWidth = LOGICAL_RENDER_WIDTH,
            VirtualHeight = LOGICAL_RENDER_HEIGHT,
            AdjustedVirtualWidth = LOGICAL_RENDER_WIDTH,
            AdjustedVirtualHeight = LOGICAL_RENDER_HEIGHT
        };

        // Applies the full-screen size first, then subscribes to later window resizes, then
        // computes the letterbox for the size that resulted.
        ApplyBorderlessDisplaySize();
        Window.ClientSizeChanged += OnClientSizeChanged;
        ApplyLetterboxViewport();

        base.Initialize();
    }

    void ApplyLetterboxViewport()
    {
        _gameContext.ApplyLetterboxViewport();
    }

    /// <summary>
    /// On a resize, reads the new client size into the context and recomputes the letterbox. The
    /// finally block clears the guard even if either call throws.
    /// </summary>
    void OnClientSizeChanged(object sender, EventArgs e)
    {
        if (_handlingClientSizeChanged)
            return;

        _handlingClientSizeChanged = true;
        try
        {
            SyncScreenSizeFromWindow();
            ApplyLetterboxViewport();
        }
        finally
        {
            _handlingClientSizeChanged = false;
        }
    }

    /// <summary>
    /// Applies full screen, reads the window size that results, and applies a second time only when
    /// the back buffer does not match that size, so an extra mode change is avoided when the first
    /// one already fits.
    /// </summary>
    void ApplyBorderlessDisplaySize()
    {
        _graphics.HardwareModeSwitch = false;
        _graphics.IsFullScreen = true;
        _graphics.ApplyChanges();
        SyncScreenSizeFromWindow();

        int targetW = _gameContext.ScreenWidth;
        int targetH = _gameContext.ScreenHeight;
        PresentationParameters pp = GraphicsDevice.PresentationParameters;
        if (pp.BackBufferWidth == targetW && pp.BackBufferHeight == targetH)
            return;

        _graphics.PreferredBackBufferWidth = targetW;
        _graphics.PreferredBackBufferHeight = targetH;
        _graphics.ApplyChanges();
        SyncScreenSizeFromWindow();
    }

    /// <summary>
    /// Copies the window's client size into the context and into the preferred back-buffer size.
    /// Where the client bounds report zero or less, it uses the current back buffer instead, and
    /// then clamps each side to at least 1, so later scale maths never divides by zero.
    /// </summary>
    void SyncScreenSizeFromWindow()
    {
        Rectangle client = Window.ClientBounds;
        int w = client.Width;
        int h = client.Height;
        if (GraphicsDevice != null)
        {
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            if (w <= 0)
                w = pp.BackBufferWidth;
            if (h <= 0)
                h = pp.BackBufferHeight;
        }

        _gameContext.ScreenWidth = Math.Max(1, w);
        _gameContext.ScreenHeight = Math.Max(1, h);
        _graphics.PreferredBackBufferWidth = _gameContext.ScreenWidth;
        _graphics.PreferredBackBufferHeight = _gameContext.ScreenHeight;
    }

    /// <summary>
    /// Creates the 1×1 white texture used for solid rectangles, loads every resource group, builds
    /// the Ui, and loads the saved high scores so the HUD high score starts at the table's top
    /// entry. The first starfield is built from the seeded _rng before the title state begins.
    /// </summary>
    protected override void LoadContent()
    {
        _gameContext.SpriteBatch = new SpriteBatch(GraphicsDevice);
        _pixel = new Texture2D(GraphicsDevice, 1, 1);
        _pixel.SetData([Color.White]);

        _gameContext.ResourceManager = new ResourceManager(Content);
        _gameContext.ResourceManager.LoadAlienTextures();
        _gameContext.ResourceManager.LoadPlayerTexture();
        _gameContext.ResourceManager.LoadProjectileTextures();
        _gameContext.ResourceManager.LoadPowerUpTextures();
        _gameContext.ResourceManager.LoadEffectTextures();
        _gameContext.ResourceManager.LoadUiTextures();
        _gameContext.ResourceManager.LoadFonts();
        _gameContext.ResourceManager.LoadSoundEffects();
        _gameContext.ResourceManager.LoadMusic();
        _gameContext.Ui = new Ui(_gameContext);

        _highScoreTable = HighScoreTable.LoadOrCreate();
        _highScore = _highScoreTable.TopScore;

        _rng = new Random(GAME_SEED);
        _starfield = new Starfield(_gameContext.VirtualWidth, _gameContext.VirtualHeight, _rng);
        EnterState(GameState.Title, TITLE_HOLD_SECONDS);
    }

    /// <summary>
    /// Resets everything for a new run. A new _rng is made from the seed before the starfield and
    /// formation are built, so they come out the same each game. The player can move but not fire,
    /// and the formation neither advances nor attacks, until Ready ends. The mission brief starts
    /// last.
    /// </summary>
    void StartNewGame()
    {
        _rng = new Random(GAME_SEED);
        _stageNumber = 1;
        _mothership = null;
        _starfield = new Starfield(_gameContext.VirtualWidth, _gameContext.VirtualHeight, _rng);

        ResourceManager resources = _gameContext.ResourceManager;
        Texture2D playerHullTexture = resources.GetTexture(ResourceKey.PlayerShipHull);
        Texture2D beamTexture = resources.GetTexture(ResourceKey.Beam);
        Texture2D explosionTexture = resources.GetTexture(ResourceKey.Explosion1);

        _shipLoadout = new ShipLoadout();
        _godMode = false;
        int shipWidth = PlayerShip.GetShipPixelWidth(resources, _shipLoadout);
        // Centres the scaled hull and keeps PLAYER_BOTTOM_MARGIN clear at the bottom. A hull 128
        // units wide scales to 96, giving x = (1080 − 96) / 2 = 492.
        _playerStartPosition = new Vector2(
            (_gameContext.VirtualWidth - playerHullTexture.Width * PLAYER_SHIP_SCALE) * 0.5f,
            _gameContext.VirtualHeight - playerHullTexture.Height * PLAYER_SHIP_SCALE - PLAYER_BOTTOM_MARGIN);
        _player = new PlayerShip(_playerStartPosition, playerHullTexture.Width, playerHullTexture.Height, shipWidth, beamTexture.Width, beamTexture.Height, explosionTexture.Width, explosionTexture.Height, PLAYER_SHIP_SCALE, _gameContext.VirtualWidth, _gameContext.VirtualHeight, _shipLoadout);

        _alienFormation = AlienFormation.CreateStartingFormation(resources, _gameContext.VirtualWidth, _gameContext.VirtualHeight, ALIEN_TOP_MARGIN, _stageNumber, _rng);
        _beams.Clear();
        _alienBullets.Clear();
        ClearPowerUps();
        _pixelDebris.Clear();
        ClearBossBattle();

        _score = 0;
        _pixelsCollected = 0;
        ClearPixelDrain();
        _dockSelectedIndex = 0;
        _lastDockPurchaseCategory = null;
        _lives = STARTING_LIVES;
        _player.MovementEnabled = true;
        _player.FiringEnabled = false;
        _alienFormation.SetProgressEnabled(false);
        _alienFormation.SetCombatEnabled(false);
        BeginMissionBrief();
    }

    /// <summary>
    /// Moves to the next stage: a new formation, cleared projectiles and pickups, and a recharged
    /// shield. Firing and the formation stay disabled until Ready completes after the PostStageWait
    /// hold. Pixels, score and loadout carry over.
    /// </summary>
    void StartNextStage()
    {
        _stageNumber++;
        ResourceManager resources = _gameContext.ResourceManager;
        _alienFormation = AlienFormation.CreateStartingFormation(resources, _gameContext.VirtualWidth, _gameContext.VirtualHeight, ALIEN_TOP_MARGIN, _stageNumber, _rng);
        _beams.Clear();
        _alienBullets.Clear();
        ClearPowerUps();
        ClearBossBattle();
        // Stage 15, AlienFormation.BOSS_STAGE, is the boss stage. DebugJumpToNextStage and
        // IsBossStageCombat compare against the same constant, so all three move together if it
        // changes.
        if (_stageNumber == AlienFormation.BOSS_STAGE)
            BeginBossBattle();
        _player.MovementEnabled = true;
        _player.FiringEnabled = false;
        _player.RechargeShield();
        _alienFormation.SetProgressEnabled(false);
        _alienFormation.SetCombatEnabled(false);
        EnterState(GameState.PostStageWait, POST_STAGE_READY_DELAY_SECONDS);
    }

    /// <summary>
    /// Builds the boss with fresh orbit angles, clears the respawn state so the next fill seeds
    /// every orb slot, places both escort rings around the boss centre, and adds the top row.
    /// ResetBossOrbRespawnState must run before FillBossOrbitProjectiles for the full seeding to
    /// happen.
    /// </summary>
    void BeginBossBattle()
    {
        ResourceManager resources = _gameContext.ResourceManager;
        Texture2D bossTexture = resources.GetTexture(ResourceKey.AlienBoss);
        _boss = new AlienBoss(
            bossTexture.Width,
            bossTexture.Height,
            _gameContext.VirtualWidth,
            _gameContext.VirtualHeight,
            _rng);
        _bossShieldOrbitAngle = 0f;
        _bossOuterOrbitAngle = 0f;
        _bossOrbOrbitAngle = 0f;
        _bossShieldFlapTimer = 0f;
        _bossShieldUseFrameB = false;
        ResetBossOrbRespawnState();
        SpawnBossOrbitAliens();
        FillBossOrbitProjectiles();
        _bossTopRow = new BossTopRow(
            resources,
            _gameContext.VirtualWidth,
            _gameContext.VirtualHeight,
            _rng);
    }

    /// <summary>
    /// Places the escorts evenly by index at their starting angles: 10 shield aliens every 36° at
    /// radius 200, and 15 outer aliens every 24° at radius 300. PlaceBossOrbitRing takes over their
    /// positions on each later frame.
    /// </summary>
    void SpawnBossOrbitAliens()
    {
        _bossShieldAliens.Clear();
        _bossOuterAliens.Clear();

        ResourceManager resources = _gameContext.ResourceManager;
        Vector2 bossCentre = _boss.Centre;

        for (int i = 0; i < BOSS_SHIELD_ALIEN_COUNT; i++)
        {
            float phase = MathHelper.TwoPi * i / BOSS_SHIELD_ALIEN_COUNT;
            Vector2 radial = new Vector2(MathF.Cos(phase), MathF.Sin(phase)) * BOSS_SHIELD_ORBIT_RADIUS;
            _bossShieldAliens.Add(AlienFormation.CreateBossOrbitAlien(
                resources,
                bossCentre + radial,
                8));
        }

        for (int i = 0; i < BOSS_OUTER_ALIEN_COUNT; i++)
        {
            float phase = MathHelper.TwoPi * i / BOSS_OUTER_ALIEN_COUNT;
            Vector2 radial = new Vector2(MathF.Cos(phase), MathF.Sin(phase)) * BOSS_OUTER_ORBIT_RADIUS;
            _bossOuterAliens.Add(AlienFormation.CreateBossOrbitAlien(
                resources,
                bossCentre + radial,
                9));
        }
    }

    /// <summary>
    /// Keeps the orb ring full. The first call after a reset adds an orb to every free slot at
    /// once. Later calls add only the lowest free slot, and only when the respawn timer has reached
    /// zero, then restart the timer. Nothing happens once the boss is dead or dying.
    /// </summary>
    void FillBossOrbitProjectiles()
    {
        if (_boss == null || !_boss.IsAlive || _boss.IsDying)
            return;

        // A slot counts as taken only by a live orb that is not exploding, so an orb that is
        // mid-explosion frees its slot for refilling.
        var occupied = new bool[BOSS_ORB_COUNT];
        foreach (BossProjectile proj in _bossProjectiles)
        {
            if (proj.IsAlive && !proj.IsExploding && proj.OrbitSlot >= 0 && proj.OrbitSlot < BOSS_ORB_COUNT)
                occupied[proj.OrbitSlot] = true;
        }

        Texture2D projectileTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.AlienBossProjectile);
        Vector2 bossCentre = _boss.Centre;

        if (!_bossOrbsSeeded)
        {
            for (int slot = 0; slot < BOSS_ORB_COUNT; slot++)
            {
                if (occupied[slot])
                    continue;
                _bossProjectiles.Add(new BossProjectile(
                    bossCentre,
                    slot,
                    BOSS_ORB_ORBIT_RADIUS,
                    projectileTexture.Width,
                    projectileTexture.Height));
            }

            _bossOrbsSeeded = true;
            _bossOrbRespawnTimer = BOSS_ORB_RESPAWN_INTERVAL_SECONDS;
            return;
        }

        if (_bossOrbRespawnTimer > 0f)
            return;

        // Fills at most one slot per call and restarts the cooldown, so a ring missing 10 orbs
        // needs about 3 s to refill.
        for (int slot = 0; slot < BOSS_ORB_COUNT; slot++)
        {
            if (occupied[slot])
                continue;

            _bossProjectiles.Add(new BossProjectile(
                bossCentre,
                slot,
                BOSS_ORB_ORBIT_RADIUS,
                projectileTexture.Width,
                projectileTexture.Height));
            _bossOrbRespawnTimer = BOSS_ORB_RESPAWN_INTERVAL_SECONDS;
            return;
        }
    }

    /// <summary>
    /// Returns the respawn state to the "not yet seeded" state, so the next fill repopulates the
    /// whole ring.
    /// </summary>
    void ResetBossOrbRespawnState()
    {
        _bossOrbRespawnTimer = 0f;
        _bossOrbsSeeded = false;
    }

    void TickBossOrbRespawnCooldowns(float elapsedSeconds)
    {
        if (_bossOrbRespawnTimer <= 0f)
            return;
        _bossOrbRespawnTimer = Math.Max(0f, _bossOrbRespawnTimer - elapsedSeconds);
    }

    /// <summary>
    /// Drops the boss, its escorts, orbs and shrapnel, and the victory flags. It is used when a
    /// stage begins, at game over, and when the high-score flow clears the field.
    /// </summary>
    void ClearBossBattle()
    {
        _boss = null;
        _bossTopRow = null;
        _bossProjectiles.Clear();
        _bossShrapnel.Clear();
        _bossShieldAliens.Clear();
        _bossOuterAliens.Clear();
        ResetBossOrbRespawnState();
        _bossShieldOrbitAngle = 0f;
        _bossOuterOrbitAngle = 0f;
        _bossOrbOrbitAngle = 0f;
        _bossVictoryHold = 0f;
        _victoryFlyAwayStarted = false;
        _bossFieldRetreating = false;
    }

    /// <summary>
    /// Clears combat objects but keeps _boss and its shrapnel so the death burst can finish while
    /// UpdateVictory still runs UpdateBossBattle. It takes a snapshot of the score parts. For
    /// example, score 42000, 350 pixels and 2 lives give 42000 + 5000 + 350 + 2000 = 49350.
    /// </summary>
    void BeginVictorySequence()
    {
        _beams.Clear();
        _alienBullets.Clear();
        ClearPowerUps();
        _bossProjectiles.Clear();
        _bossShieldAliens.Clear();
        _bossOuterAliens.Clear();
        _bossTopRow = null;

        if (_player != null)
        {
            _player.MovementEnabled = false;
            _player.FiringEnabled = false;
        }

        _victoryBaseScore = _score;
        _victoryMothershipBonus = POINTS_BOSS;
        _victoryPixelsBonus = _pixelsCollected;
        _victoryLivesAtStart = Math.Max(0, _lives);
        _victoryLivesBonus = _victoryLivesAtStart * POINTS_PER_REMAINING_LIFE;
        _victoryTotalScore = _victoryBaseScore + _victoryMothershipBonus + _victoryPixelsBonus + _victoryLivesBonus;

        _victoryPhase = VictoryPhase.WaitFlyAway;
        _victoryTypedChars = 0;
        _victoryTypeTimer = 0f;
        _victoryCountDisplay = 0f;
        _victoryPauseTimer = 0f;
        _victoryContinueCountdown = VICTORY_HOLD_SECONDS;
        EnterState(GameState.Victory, 0f);
    }

    /// <summary>
    /// Starts a sine-eased move to a point above the top centre of the screen. WaitFlyAway moves on
    /// once the move has finished and the ship is fully off the top.
    /// </summary>
    void BeginVictoryFlyAway()
    {
        if (_player == null || _victoryFlyAwayStarted)
            return;

        _victoryFlyAwayStarted = true;
        _player.MovementEnabled = false;
        _player.FiringEnabled = false;
        _player.BeginSmoothMove(
            _player.CreateOffscreenTopCentreTarget(_gameContext.VirtualWidth),
            VICTORY_FLY_AWAY_SECONDS,
            useSineEase: true);
    }

    /// <summary>
    /// Skips the rest of the current stage (N key). It does nothing on or past the boss stage.
    /// Leftovers from a mid-stage-complete jump are cleared, and the warp and cruise are reset,
    /// before StartNextStage runs.
    /// </summary>
    void DebugJumpToNextStage()
    {
        if (_stageNumber >= AlienFormation.BOSS_STAGE)
            return;

        _mothership = null;
        _beams.Clear();
        _alienBullets.Clear();
        ClearPowerUps();
        _starfield.ResetWarp();
        _starfield.SetCruiseSpeedScale(1f);
        // A 0.01 s move followed by a 1 s update completes the move in one step, putting the
        // player straight back on the start pad.
        _player.BeginSmoothMove(_playerStartPosition, 0.01f, useSineEase: false);
        _player.UpdateSmoothMove(1f);
        StartNextStage();
    }

    /// <summary>
    /// Raises every category to its top tier (U key), then resizes the ship and refills its shield
    /// for the new loadout.
    /// </summary>
    void DebugApplyFullUpgrade()
    {
        _shipLoadout.ApplyMaxTiers();
        _player.RefreshShipWidth(_gameContext.ResourceManager);
        _player.RechargeShield();
    }

    /// <summary>
    /// Keeps the live high score in step for the HUD. The saved table changes only in
    /// CommitInitialsAndShowTable.
    /// </summary>
    void AddScore(int points)
    {
        _score += points;
        if (_score > _highScore)
            _highScore = _score;
    }

    /// <summary>
    /// Sets the state and its timer, resets the flash timer on title screens, and rewinds every
    /// rules-screen field when entering TitleRules, so the typing restarts from the first line. It
    /// then resyncs the looping music and the high-score music. The intro music survives only into
    /// MissionBrief and Ready.
    /// </summary>
    void EnterState(GameState state, float durationSeconds)
    {
        _gameState = state;
        _stateTimer = durationSeconds;
        if (state == GameState.Title || state == GameState.TitleRules || state == GameState.TitleHighScores)
            _bannerFlashTimer = 0f;
        if (state == GameState.TitleRules)
        {
            _rulesIntroLineIndex = 0;
            _rulesTypedChars = 0;
            _rulesTypeTimer = 0f;
            _rulesIntroPauseRemaining = 0f;
            _rulesIntroComplete = false;
            _rulesChartDelayRemaining = 0f;
            _rulesRevealCount = 0;
            _rulesRevealTimer = 0f;
            _rulesFlapTimer = 0f;
            _rulesUseFrameB = false;
        }
        SyncBackgroundLoop();
        SyncHighScoreMusic();
        if (state != GameState.MissionBrief && state != GameState.Ready)
            StopIntroMusic();
    }

    /// <summary>
    /// Takes the input snapshot before any key query, then does the per-frame work that ignores
    /// state. Shortcut keys come before the state switch so their effects are visible to this
    /// frame's state update.
    /// </summary>
    protected override void Update(GameTime gameTime)
    {
        // The call runs before any key query in this frame.
        _gameContext.GetInputState();
        GamePadState gamePad = GamePad.GetState(PlayerIndex.One);
        GamePadButtons gamePadButtons = gamePad.Buttons;

        if (gamePadButtons.Back == ButtonState.Pressed || _gameContext.IsKeyDown(Keys.Escape))
        {
            Exit();
        }

        // With IsFixedTimeStep set this is normally 1/60 s. All timers in this class subtract it.
        float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _starfield.Update(elapsed);
        SyncBackgroundLoop();
        // Updated in every state, so a running drain completes and debris keeps moving even on
        // title or high-score screens.
        UpdatePixelDebris(elapsed);

        if (_gameContext.IsKeyPressed(Keys.N) && _player != null &&
            (_gameState == GameState.Ready || _gameState == GameState.Playing ||
             _gameState == GameState.StageComplete || _gameState == GameState.PostStageWait))
        {
            DebugJumpToNextStage();
        }

        if (_gameContext.IsKeyPressed(Keys.U) && _player != null)
        {
            DebugApplyFullUpgrade();
        }

        if (_gameContext.IsKeyPressed(Keys.G) && _player != null)
        {
            _godMode = !_godMode;
        }

        if (_gameContext.IsKeyPressed(Keys.I) &&
            (_gameState == GameState.Ready || _gameState == GameState.Playing ||
             _gameState == GameState.StageComplete || _gameState == GameState.PostStageWait ||
             _gameState == GameState.Victory))
        {
            AddScore(1000);
        }

        switch (_gameState)
        {
            case GameState.Title:
                UpdateTitle(elapsed, advanceToRules: true);
                break;
            case GameState.TitleRules:
                UpdateTitleRules(elapsed);
                break;
            case GameState.TitleHighScores:
                UpdateTitle(elapsed, advanceToRules: false);
                break;
            case GameState.MissionBrief:
                UpdateMissionBrief(elapsed);
                break;
            case GameState.Ready:
                UpdateReady(elapsed);
                break;
            case GameState.Playing:
                UpdatePlaying(elapsed);
                break;
            case GameState.PlayerDying:
                UpdatePlayerDying(elapsed);
                break;
            case GameState.Reforming:
                UpdateReforming(elapsed);
                break;
            case GameState.LifeLostWait:
                UpdateLifeLostWait(elapsed);
                break;
            case GameState.StageComplete:
                UpdateStageComplete(elapsed);
                break;
            case GameState.PostStageWait:
                UpdatePostStageWait(elapsed);
                break;
            case GameState.GameOver:
                UpdateGameOver(elapsed);
                break;
            case GameState.Victory:
                UpdateVictory(elapsed);
                break;
            case GameState.EnterInitials:
                UpdateEnterInitials(elapsed);
                break;
            case GameState.ShowHighScores:
                UpdateShowHighScores(elapsed);
                break;
        }

        base.Update(gameTime);
    }

    /// <summary>
    /// Shared by Title and TitleHighScores. Fire starts a game at any moment. When the timer runs
    /// out, Title moves to the rules screen and the high-score screen moves back to Title.
    /// </summary>
    void UpdateTitle(float elapsed, bool advanceToRules)
    {
        _bannerFlashTimer += elapsed;

        if (_gameContext.IsFirePressed())
        {
            ResourceManager.Play(ResourceKey.SfxSelect);
            StartNewGame();
            return;
        }

        _stateTimer -= elapsed;

        if (_stateTimer > 0)
            return;

        if (advanceToRules)
            EnterState(GameState.TitleRules, TITLE_RULES_HOLD_SECONDS);
        else
            EnterState(GameState.Title, TITLE_HOLD_SECONDS);
    }

    /// <summary>
    /// Toggles the chart's alien frames every 0.5 s, types the intro lines, waits out the chart
    /// delay, then reveals score rows. _stateTimer runs on its own, so the screen moves to the high
    /// scores after 22 s even if the reveal has not finished.
    /// </summary>
    void UpdateTitleRules(float elapsed)
    {
        _bannerFlashTimer += elapsed;
        _rulesFlapTimer += elapsed;

        if (_rulesFlapTimer >= RULES_FLAP_SECONDS)
        {
            _rulesFlapTimer -= RULES_FLAP_SECONDS;
            _rulesUseFrameB = !_rulesUseFrameB;
        }

        if (_gameContext.IsFirePressed())
        {
            ResourceManager.Play(ResourceKey.SfxSelect);
            StartNewGame();
            return;
        }

        if (!_rulesIntroComplete)
            UpdateRulesIntroTyping(elapsed);
        else
        {
            if (_rulesChartDelayRemaining > 0f)
                _rulesChartDelayRemaining -= elapsed;
            else
            {
                // The first row appears on the frame the delay ends; the interval timer governs
                // only the rows after it.
                if (_rulesRevealCount == 0)
                {
                    _rulesRevealCount = 1;
                    _rulesRevealTimer = 0f;
                }
                else if (_rulesRevealCount < RULES_ALIEN_SCORE_COUNT)
                {
                    _rulesRevealTimer += elapsed;
                    // A loop rather than an if, so a long frame reveals every row that is due
                    // instead of one per frame.
                    while (_rulesRevealCount < RULES_ALIEN_SCORE_COUNT && _rulesRevealTimer >= RULES_REVEAL_INTERVAL_SECONDS)
                    {
                        _rulesRevealTimer -= RULES_REVEAL_INTERVAL_SECONDS;
                        _rulesRevealCount++;
                    }
                }
            }
        }

        _stateTimer -= elapsed;

        if (_stateTimer > 0)
            return;

        EnterState(GameState.TitleHighScores, HIGH_SCORE_HOLD_SECONDS);
    }

    /// <summary>
    /// Visible characters are floor(timer × 28), capped at the line length. At 0.5 s that is 14
    /// characters. A finished line either ends the intro, if it is the last one, or resets the
    /// counters for the next line. The pause is checked at the top, so it delays the start of the
    /// next line.
    /// </summary>
    void UpdateRulesIntroTyping(float elapsed)
    {
        if (_rulesIntroPauseRemaining > 0f)
        {
            _rulesIntroPauseRemaining -= elapsed;
            return;
        }

        string currentLine = RulesIntroLines[_rulesIntroLineIndex];
        _rulesTypeTimer += elapsed;
        int chars = (int)(_rulesTypeTimer * RULES_CHARS_PER_SECOND);
        if (chars > _rulesTypedChars)
            _rulesTypedChars = Math.Min(currentLine.Length, chars);

        if (_rulesTypedChars < currentLine.Length)
            return;

        // Last line done: the chart delay starts, and UpdateTitleRules switches to revealing rows.
        if (_rulesIntroLineIndex >= RulesIntroLines.Length - 1)
        {
            _rulesIntroComplete = true;
            _rulesChartDelayRemaining = RULES_CHART_DELAY_SECONDS;
            return;
        }

        _rulesIntroLineIndex++;
        _rulesTypedChars = 0;
        _rulesTypeTimer = 0f;
        if (_rulesIntroLineIndex >= 2)
            _rulesIntroPauseRemaining = RULES_INTRO_PAUSE_SECONDS;
    }

    /// <summary>
    /// The -1 wait is a sentinel meaning "intro music not yet finished". UpdateMissionBrief and
    /// DrawMissionBrief both test its sign.
    /// </summary>
    void BeginMissionBrief()
    {
        _missionBriefPreIntroRemaining = MISSION_BRIEF_PRE_INTRO_WAIT_SECONDS;
        _missionBriefWaitRemaining = -1f;
        EnterState(GameState.MissionBrief, 0f);
    }

    /// <summary>
    /// Lets the player move the ship and keeps the formation animating throughout. It then runs in
    /// three steps: 0.5 s before the music starts, waiting for the music to stop, and a 1 s hold
    /// before Ready. The brief text is drawn only while waiting for the music.
    /// </summary>
    void UpdateMissionBrief(float elapsed)
    {
        _player.Update(_gameContext, elapsed, _beams);
        UpdateFormationOnly(elapsed);

        if (_missionBriefPreIntroRemaining > 0f)
        {
            _missionBriefPreIntroRemaining -= elapsed;
            if (_missionBriefPreIntroRemaining > 0f)
                return;
            _missionBriefPreIntroRemaining = 0f;
            StartIntroMusic();
            return;
        }

        if (_missionBriefWaitRemaining < 0f)
        {
            // When no intro sound loaded, _introMusic is null, the test is false and the hold
            // starts on the next frame.
            if (_introMusic?.State == SoundState.Playing)
                return;
            _missionBriefWaitRemaining = MISSION_BRIEF_POST_INTRO_WAIT_SECONDS;
            return;
        }

        _missionBriefWaitRemaining -= elapsed;
        if (_missionBriefWaitRemaining > 0f)
            return;

        StopIntroMusic();
        _readyShowsStageNumber = true;
        EnterState(GameState.Ready, READY_SECONDS);
    }

    /// <summary>
    /// Warp is disengaged on the first frame, since READY_SECONDS equals the 2 s threshold. Ready
    /// then lasts at least 2 s, and longer until the warp has faded below 0.01. Formation combat is
    /// only enabled when there is no boss; boss stages fight through UpdateBossBattle instead.
    /// </summary>
    void UpdateReady(float elapsed)
    {
        _player.Update(_gameContext, elapsed, _beams);
        UpdateFormationOnly(elapsed);
        UpdateBossBattle(elapsed, combatEnabled: false);

        if (_stateTimer <= 2f)
            _starfield.DisengageWarp();

        _stateTimer -= elapsed;

        if (_stateTimer > 0)
            return;

        // Extends Ready past its timer until the starfield warp has fully wound down.
        if (!_starfield.IsWarpSettled || _starfield.WarpIntensity > 0.01f)
            return;

        _alienFormation.SetProgressEnabled(true);
        _alienFormation.SetCombatEnabled(_boss == null);
        _player.MovementEnabled = true;
        _player.FiringEnabled = true;
        EnterState(GameState.Playing, 0f);
    }

    /// <summary>
    /// Power-ups are updated and their effects synced before the player moves, so this frame's
    /// shots use the current boosts. Beams resolve hits before the formation moves. After all
    /// updates come the Tab shortcut, the boss-death and stage-clear exits, and finally the player
    /// hit check.
    /// </summary>
    void UpdatePlaying(float elapsed)
    {
        UpdatePowerUps(elapsed);
        SyncPowerUpEffects();
        _player.Update(_gameContext, elapsed, _beams);
        UpdateDuplicateShip(elapsed);
        UpdateBeams(elapsed);
        UpdateFormationOnly(elapsed);
        UpdateAlienBullets(elapsed);
        UpdateBossBattle(elapsed, combatEnabled: true);
        TickPowerUpAnnouncement(elapsed);

        // Tab kills the boss if it is alive, or otherwise every formation alien, awarding their
        // points. Escorts and the top row are then destroyed, each scored when Hit reports a kill.
        if (_gameContext.IsKeyPressed(Keys.Tab))
        {
            if (_boss != null && _boss.IsAlive)
            {
                _boss.Kill();
            }
            else
            {
                int killedPoints = _alienFormation.KillAll();
                if (killedPoints > 0)
                {
                    AddScore(killedPoints);
                    _alienBullets.Clear();
                }
            }

            for (int i = _bossShieldAliens.Count - 1; i >= 0; i--)
            {
                Alien shieldAlien = _bossShieldAliens[i];
                if (shieldAlien.Hit(forceDestroy: true))
                    AddScore(shieldAlien.ScorePoints);
            }

            for (int i = _bossOuterAliens.Count - 1; i >= 0; i--)
            {
                Alien outerAlien = _bossOuterAliens[i];
                if (outerAlien.Hit(forceDestroy: true))
                    AddScore(outerAlien.ScorePoints);
            }

            if (_bossTopRow != null)
            {
                foreach (Alien topRowAlien in _bossTopRow.Aliens)
                {
                    if (topRowAlien.Hit(forceDestroy: true))
                        AddScore(topRowAlien.ScorePoints);
                }
            }
        }

        // On the boss stage the stage can end only through boss death, because the
        // cleared-formation branch needs _boss to be null. While the boss is dying, the hit check
        // is skipped, and victory begins after 0.4 s.
        if (_boss != null)
        {
            if (_boss.IsDying)
            {
                EnsureBossDeathBurst();
                _bossVictoryHold += elapsed;
                if (_bossVictoryHold >= VICTORY_START_DELAY_SECONDS)
                    BeginVictorySequence();
                return;
            }
        }
        else if (_alienFormation.IsCleared)
        {
            // Stage cleared: 100 points are awarded, combat debris is dropped, control is taken
            // away, and the ship glides back to its pad before the stage-complete sequence begins.
            _beams.Clear();
            _alienBullets.Clear();
            ClearPowerUps();
            _alienFormation.SetCombatEnabled(false);
            AddScore(POINTS_STAGE_COMPLETE);
            _player.MovementEnabled = false;
            _player.FiringEnabled = false;
            _stageCompletePhase = StageCompletePhase.ReturnToPad;
            _player.BeginSmoothMove(_playerStartPosition, PLAYER_RETURN_TO_PAD_SECONDS);
            ResourceManager.Play(ResourceKey.MusicStageClear);
            EnterState(GameState.StageComplete, 0f);
            return;
        }

        // A fatal hit. In the boss battle the field retreats and bullets fly off. Otherwise alien
        // bullets and orbs are cleared and every alien is called back to the formation; progress
        // stays enabled so they can dock before Reforming completes.
        if (CheckPlayerHit())
        {
            _player.Hit();
            _beams.Clear();
            ClearPowerUps();
            if (_boss != null)
                BeginBossFieldRetreat();
            else
            {
                _alienBullets.Clear();
                _bossProjectiles.Clear();
                _alienFormation.SetCombatEnabled(false);
                _alienFormation.SetProgressEnabled(true);
                _alienFormation.RecallAllToFormation();
            }

            // Collected pixels burst from the HUD and drain to zero, so a death costs every
            // unspent pixel.
            BeginPixelLossExplosion();
            EnterState(GameState.PlayerDying, 0f);
        }
    }

    /// <summary>
    /// Stops the formation and sends every alien bullet back upward. Reforming waits until all of
    /// them are gone. Shrapnel is dropped.
    /// </summary>
    void BeginBossFieldRetreat()
    {
        _bossFieldRetreating = true;
        _alienFormation.SetCombatEnabled(false);
        _alienFormation.SetProgressEnabled(false);
        _bossShrapnel.Clear();

        foreach (AlienBullet bullet in _alienBullets)
            bullet.BounceUp();
    }

    /// <summary>
    /// Keeps the boss and its orbs orbiting during the retreat, and advances the alien bullets
    /// until they leave the screen. Escorts and the top row are not updated in this mode.
    /// </summary>
    void UpdateBossFieldRetreat(float elapsed)
    {
        _boss?.Update(elapsed);
        if (_boss != null)
        {
            _bossOrbOrbitAngle += BOSS_ORB_ORBIT_SPEED * elapsed;
            Vector2 bossCentre = _boss.Centre;
            for (int i = _bossProjectiles.Count - 1; i >= 0; i--)
            {
                BossProjectile proj = _bossProjectiles[i];
                if (!proj.IsExploding)
                    proj.SyncOrbit(bossCentre, _bossOrbOrbitAngle, BOSS_ORB_COUNT);
                proj.Update(elapsed);
                if (proj.TryConsumePixelBurst(out Vector2 orbPixelPos))
                    _pixelDebris.SpawnBurst(orbPixelPos, _rng, GetPixelBurstMultiplier());
                if (!proj.IsAlive && !proj.IsExploding)
                    _bossProjectiles.RemoveAt(i);
            }
        }

        for (int i = _alienBullets.Count - 1; i >= 0; i--)
        {
            _alienBullets[i].Update(elapsed, _gameContext.VirtualHeight);
            if (!_alienBullets[i].IsAlive)
                _alienBullets.RemoveAt(i);
        }
    }

    /// <summary>
    /// Only alien bullets count. Orbs and escorts may remain.
    /// </summary>
    bool IsBossFieldCleared()
    {
        return _alienBullets.Count == 0;
    }

    /// <summary>
    /// Stays until the explosion has finished, or until the player is no longer dying. The
    /// formation or boss field keeps moving meanwhile.
    /// </summary>
    void UpdatePlayerDying(float elapsed)
    {
        _player.Update(_gameContext, elapsed, _beams);
        if (_bossFieldRetreating)
            UpdateBossFieldRetreat(elapsed);
        else
            UpdateFormationOnly(elapsed);

        if (!_player.IsExplosionComplete && _player.IsDying)
            return;

        EnterState(GameState.Reforming, 0f);
    }

    /// <summary>
    /// Waits for the retreating bullets to clear on the boss stage, or for every living alien to
    /// dock in the formation, then holds in LifeLostWait. The hold is longer when the ship just
    /// lost was the last one.
    /// </summary>
    void UpdateReforming(float elapsed)
    {
        if (_bossFieldRetreating)
        {
            UpdateBossFieldRetreat(elapsed);
            if (!IsBossFieldCleared())
                return;
            _bossFieldRetreating = false;
        }
        else
        {
            UpdateFormationOnly(elapsed);
            if (!_alienFormation.AreAllLivingDocked)
                return;
        }

        float holdSeconds = _lives <= 1
            ? POST_DEATH_WAIT_SECONDS + POST_DEATH_BEFORE_GAME_OVER_EXTRA_SECONDS
            : POST_DEATH_WAIT_SECONDS;
        EnterState(GameState.LifeLostWait, holdSeconds);
    }

    /// <summary>
    /// _lives still includes the ship just lost until this hold ends. Then the game ends if it was
    /// the last ship (the boss battle is dropped and lives forced to 0); otherwise one life is
    /// taken and the player respawns into a Ready that shows "READY".
    /// </summary>
    void UpdateLifeLostWait(float elapsed)
    {
        if (_boss != null)
            UpdateBossBattle(elapsed, combatEnabled: false);
        else
            UpdateFormationOnly(elapsed);
        _stateTimer -= elapsed;

        if (_stateTimer > 0)
            return;

        if (_lives <= 1)
        {
            _lives = 0;
            ClearBossBattle();
            EnterState(GameState.GameOver, GAME_OVER_SECONDS);
            return;
        }

        _lives--;
        _player.Respawn(_playerStartPosition);
        _alienFormation.SetProgressEnabled(false);
        _alienFormation.SetCombatEnabled(false);
        _readyShowsStageNumber = false;
        EnterState(GameState.Ready, READY_SECONDS);
    }

    /// <summary>
    /// Runs the stage-clear sequence one phase at a time. The formation keeps updating so remaining
    /// explosions and debris can finish. The banner flash timer only runs during the two docking
    /// phases, where DrawBanner flashes "DOCKING".
    /// </summary>
    void UpdateStageComplete(float elapsed)
    {
        UpdateFormationOnly(elapsed);

        if (_stageCompletePhase is StageCompletePhase.MothershipApproach or StageCompletePhase.Dock)
            _bannerFlashTimer += elapsed;

        switch (_stageCompletePhase)
        {
            case StageCompletePhase.ReturnToPad:
                // Stays in this phase until the glide to the pad returns complete.
                if (_player.UpdateSmoothMove(elapsed))
                {
                    _stageCompletePhase = StageCompletePhase.StageCompleteHold;
                    _stateTimer = STAGE_COMPLETE_HOLD_SECONDS;
                }
                break;

            case StageCompletePhase.StageCompleteHold:
                _stateTimer -= elapsed;
                if (_stateTimer <= 0f)
                {
                    // After the one-second hold, the starfield ramps to 6× cruise over 1.25 s.
                    // UpdateBackgroundCatchupPitch raises the music pitch to match.
                    _starfield.BeginCruiseSpeedScale(
                        STARFIELD_CATCHUP_CRUISE_SCALE,
                        STARFIELD_CATCHUP_RAMP_UP_SECONDS);
                    _stageCompletePhase = StageCompletePhase.BannerClear;
                    _stateTimer = STAGE_COMPLETE_BANNER_CLEAR_SECONDS;
                }
                break;

            case StageCompletePhase.BannerClear:
                // Waits until the cruise ramp has settled and every formation explosion has ended
                // before counting down the banner-clear second.
                if (_starfield.IsCruiseSettled &&
                    (_alienFormation == null || !_alienFormation.HasActiveExplosions))
                {
                    // Takes in debris that has not yet flown to the HUD, so the shop check below
                    // sees the full total.
                    if (_pixelDebris.CollectableCount > 0)
                        _pixelsCollected += _pixelDebris.CollectAll();

                    _stateTimer -= elapsed;
                    if (_stateTimer <= 0f)
                    {
                        // Docks only if at least one next-tier upgrade is affordable. Otherwise
                        // cruise speed is reset and the ship launches at once, with no mothership.
                        if (HasAffordableDockUpgrade())
                        {
                            BeginMothershipApproach();
                        }
                        else
                        {
                            _starfield.SetCruiseSpeedScale(1f);
                            BeginLaunch();
                        }
                    }
                }
                break;

            case StageCompletePhase.MothershipApproach:
            {
                float stopY = _mothership.GetCentredY(_gameContext.VirtualHeight);
                // The player's dock move starts once the mothership is within 480 of its stop Y.
                // At the same moment the starfield ramps back to normal cruise over 1.1 s.
                if (!_playerDockMoveStarted && _mothership.Position.Y >= stopY - PLAYER_DOCK_START_DISTANCE)
                {
                    Vector2 dockCentre = _playerStartPosition + new Vector2(0f, -DOCK_OFFSET_Y);
                    _player.BeginSmoothMove(dockCentre, PLAYER_DOCK_SECONDS);
                    _playerDockMoveStarted = true;
                    _starfield.BeginCruiseSpeedScale(1f, STARFIELD_CATCHUP_RAMP_DOWN_SECONDS);
                }

                if (_playerDockMoveStarted)
                    _player.UpdateSmoothMove(elapsed);

                // UpdateApproach returns true once the mothership has stopped. The player may
                // still be moving, and the Dock phase waits for that.
                if (_mothership.UpdateApproach(elapsed, stopY, MOTHERSHIP_BRAKE_DISTANCE))
                {
                    _stageCompletePhase = StageCompletePhase.Dock;
                }
                break;
            }

            case StageCompletePhase.Dock:
                if (_player.UpdateSmoothMove(elapsed))
                {
                    BeginDockShop();
                    _stageCompletePhase = StageCompletePhase.AwaitSpace;
                }
                break;

            case StageCompletePhase.AwaitSpace:
                UpdateDockShop(elapsed);
                break;

            case StageCompletePhase.Launch:
                // Next stage begins only when both the player's return glide has finished and the
                // mothership, if any, has left through the bottom.
                bool playerReady = _player.UpdateSmoothMove(elapsed);
                if (_mothership != null)
                {
                    _mothership.Update(elapsed);
                    if (_mothership.IsFullyBelowScreen)
                        _mothership = null;
                }

                if (playerReady && _mothership == null)
                    StartNextStage();
                break;
        }
    }

    /// <summary>
    /// Spawns the mothership at 3× scale entering at 180 units per second, resets the dock-move
    /// flag and banner flash, and starts the one-shot engine sound.
    /// </summary>
    void BeginMothershipApproach()
    {
        Texture2D mothershipTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.PlayerMothership);
        _mothership = Mothership.CreateEntering(
            mothershipTexture.Width,
            mothershipTexture.Height,
            MOTHERSHIP_SCALE,
            _gameContext.VirtualWidth,
            _gameContext.VirtualHeight,
            MOTHERSHIP_APPROACH_SPEED);
        _playerDockMoveStarted = false;
        _bannerFlashTimer = 0f;
        _stageCompletePhase = StageCompletePhase.MothershipApproach;
        PlayMothershipEngines();
    }

    /// <summary>
    /// Engages warp, sends any mothership off at 750 units per second, and eases the player back to
    /// the pad over 2.6 s. It is reached from the shop timeout, the launch row, a purchase, or
    /// BannerClear when nothing is affordable; in that last case _mothership is null.
    /// </summary>
    void BeginLaunch()
    {
        _starfield.EngageWarp();
        if (_mothership != null)
            _mothership.VelocityY = MOTHERSHIP_EXIT_SPEED;
        _player.BeginSmoothMove(_playerStartPosition, PLAYER_LAUNCH_RETURN_SECONDS, useSineEase: true);
        _stageCompletePhase = StageCompletePhase.Launch;
    }

    /// <summary>
    /// One-second hold after a new stage is built. The player can move but not fire, and then Ready
    /// shows "STAGE n".
    /// </summary>
    void UpdatePostStageWait(float elapsed)
    {
        _player.Update(_gameContext, elapsed, _beams);
        UpdateFormationOnly(elapsed);
        _stateTimer -= elapsed;

        if (_stateTimer > 0)
            return;

        _readyShowsStageNumber = true;
        EnterState(GameState.Ready, READY_SECONDS);
    }

    /// <summary>
    /// Lets the formation finish animating during the game-over banner. After 5 s, play passes to
    /// high-score qualification.
    /// </summary>
    void UpdateGameOver(float elapsed)
    {
        if (_alienFormation != null)
            UpdateFormationOnly(elapsed);

        _stateTimer -= elapsed;

        if (_stateTimer > 0)
            return;

        BeginPostRunHighScoreFlow();
    }

    /// <summary>
    /// Advances the formation with this frame's player centre, which falls back to a fixed point
    /// when there is no player. It lets the formation add bullets, debris and power-up drops.
    /// Knocked aliens that struck others are resolved afterwards, and their points are added to the
    /// score.
    /// </summary>
    void UpdateFormationOnly(float elapsed)
    {
        if (_alienFormation == null)
            return;

        Texture2D alienBulletTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.AlienBullet);
        _alienFormation.Update(
            elapsed,
            _alienBullets,
            alienBulletTexture.Width,
            alienBulletTexture.Height,
            SPRITE_SCALE,
            _pixelDebris,
            _rng,
            GetPlayerCentre(),
            TrySpawnPowerUp,
            GetPixelBurstMultiplier());

        int knockerScore = _alienFormation.ResolveKnockedAlienCollisions();
        if (knockerScore > 0)
            AddScore(knockerScore);
    }

    int GetPixelBurstMultiplier()
    {
        return IsPowerUpActive(PowerUpKind.Pixels) ? PIXEL_POWER_UP_BURST_MULTIPLIER : 1;
    }

    /// <summary>
    /// Spawns nothing while any pickup is alive. Active pickups stay in the list too, so no drop
    /// can happen during a running power-up. Otherwise it rolls the 10% chance, picks one kind
    /// uniformly from the count of kinds, and centres the pickup on the given point. A kind with no
    /// texture spawns nothing.
    /// </summary>
    void TrySpawnPowerUp(Vector2 centre)
    {
        foreach (PowerUp existing in _powerUps)
        {
            if (existing.IsAlive)
                return;
        }

        if (_rng.NextDouble() >= POWER_UP_DROP_CHANCE)
            return;

        PowerUpKind kind = (PowerUpKind)_rng.Next(PowerUp.KIND_COUNT);
        Texture2D texture = _gameContext.ResourceManager.GetTexture(PowerUp.GetResourceKey(kind));
        if (texture == null)
            return;

        // Fall speed is uniform between 110 and 180; a draw of 0.5 gives 145.
        float fallSpeed = POWER_UP_FALL_SPEED_MIN + (float)_rng.NextDouble() * (POWER_UP_FALL_SPEED_MAX - POWER_UP_FALL_SPEED_MIN);
        Vector2 position = new(
            centre.X - texture.Width * POWER_UP_SCALE * 0.5f,
            centre.Y - texture.Height * POWER_UP_SCALE * 0.5f);

        _powerUps.Add(new PowerUp(
            position,
            kind,
            texture.Width,
            texture.Height,
            POWER_UP_SCALE,
            fallSpeed));
    }

    /// <summary>
    /// Checks collection against the player before each pickup's own update, so a falling pickup
    /// touching the ship this frame is taken before it moves on or expires. The boosted loop is
    /// resynced once every pickup has been processed.
    /// </summary>
    void UpdatePowerUps(float elapsed)
    {
        int screenHeight = _gameContext.VirtualHeight;
        bool canCollect = _player != null && _player.IsAlive;

        for (int i = _powerUps.Count - 1; i >= 0; i--)
        {
            PowerUp pickup = _powerUps[i];

            if (pickup.Phase == PowerUpPhase.Falling && canCollect)
            {
                if (pickup.Bounds.Intersects(_player.Bounds))
                    CollectPowerUp(pickup);
            }

            pickup.Update(elapsed, screenHeight);
            if (!pickup.IsAlive)
                _powerUps.RemoveAt(i);
        }

        SyncPlayerBoostedLoop();
    }

    /// <summary>
    /// Keeps one active pickup per kind. If one is already active, its duration is refreshed and
    /// the new pickup is destroyed. Otherwise the new one becomes active. Either way the
    /// announcement is shown and the effect applied.
    /// </summary>
    void CollectPowerUp(PowerUp collected)
    {
        foreach (PowerUp active in _powerUps)
        {
            if (active == collected || !active.IsAlive || active.Kind != collected.Kind)
                continue;
            if (active.Phase == PowerUpPhase.Falling)
                continue;

            active.RefreshDuration(POWER_UP_DURATION_SECONDS);
            collected.Destroy();
            BeginPowerUpAnnouncement(active.Kind);
            ActivatePowerUpEffect(active.Kind);
            return;
        }

        collected.Collect(POWER_UP_DURATION_SECONDS);
        BeginPowerUpAnnouncement(collected.Kind);
        ActivatePowerUpEffect(collected.Kind);
    }

    void BeginPowerUpAnnouncement(PowerUpKind kind)
    {
        // Kinds not listed map to null, and DrawPowerUpAnnouncement then draws nothing even though
        // the timer runs.
        _powerUpAnnounceText = kind switch
        {
            PowerUpKind.Duplicate => "Duplicate!",
            PowerUpKind.Guns => "Guns!",
            PowerUpKind.Invulnerability => "Invulnerability!",
            PowerUpKind.Pixels => "Pixels!",
            PowerUpKind.Turncoat => "Turncoat!",
            _ => null
        };
        _powerUpAnnounceTimer = POWER_UP_ANNOUNCE_SECONDS;
    }

    /// <summary>
    /// Counts the announcement down and clears its text at zero. It only runs during Playing, so
    /// the text freezes while in other states.
    /// </summary>
    void TickPowerUpAnnouncement(float elapsed)
    {
        if (_powerUpAnnounceTimer <= 0f)
            return;

        _powerUpAnnounceTimer = Math.Max(0f, _powerUpAnnounceTimer - elapsed);
        if (_powerUpAnnounceTimer <= 0f)
            _powerUpAnnounceText = null;
    }

    /// <summary>
    /// Starts the guns boost or activates the duplicate ship. Any kind other than Duplicate
    /// deactivates the duplicate. Invulnerability needs nothing here, because SyncPowerUpEffects
    /// sets it from the list every frame.
    /// </summary>
    void ActivatePowerUpEffect(PowerUpKind kind)
    {
        if (kind == PowerUpKind.Guns && _player != null)
        {
            _player.BeginGunsBoost(POWER_UP_DURATION_SECONDS);
            return;
        }

        if (kind == PowerUpKind.Duplicate && _player != null)
        {
            _duplicateShip.Activate(_player);
            return;
        }

        if (kind != PowerUpKind.Duplicate)
            _duplicateShip.Deactivate();
    }

    /// <summary>
    /// Derives every effect from the pickup list each frame, so an expired pickup turns its effect
    /// off without any expiry callback.
    /// </summary>
    void SyncPowerUpEffects()
    {
        SyncPlayerBoostedLoop();

        if (_player == null)
            return;

        if (!IsPowerUpActive(PowerUpKind.Guns))
            _player.EndGunsBoost();

        _player.InvulnerabilityActive = IsPowerUpActive(PowerUpKind.Invulnerability);

        if (!IsPowerUpActive(PowerUpKind.Duplicate))
            _duplicateShip.Deactivate();
    }

    /// <summary>
    /// The boosted loop is created on first use and reused afterwards. It plays while any power-up
    /// is active and is stopped, not disposed, when none are. If the sound is missing, nothing
    /// happens.
    /// </summary>
    void SyncPlayerBoostedLoop()
    {
        if (HasActivePowerUp())
        {
            if (_playerBoostedLoop == null)
            {
                SoundEffect effect = _gameContext.ResourceManager?.GetSoundEffect(ResourceKey.SfxPlayerBoosted);
                if (effect == null)
                    return;

                _playerBoostedLoop = effect.CreateInstance();
                _playerBoostedLoop.IsLooped = true;
            }

            if (_playerBoostedLoop.State != SoundState.Playing)
                _playerBoostedLoop.Play();
        }
        else if (_playerBoostedLoop != null && _playerBoostedLoop.State == SoundState.Playing)
        {
            _playerBoostedLoop.Stop();
        }
    }

    /// <summary>
    /// True during the stage-complete phases in which the mothership music should play:
    /// approaching, docking, and the shop.
    /// </summary>
    bool IsDockingWithMothership()
    {
        return _gameState == GameState.StageComplete &&
               _stageCompletePhase is StageCompletePhase.MothershipApproach or StageCompletePhase.Dock or StageCompletePhase.AwaitSpace;
    }

    /// <summary>
    /// Boss music plays during Ready through LifeLostWait on the boss stage, but not in
    /// StageComplete or Victory.
    /// </summary>
    bool IsBossStageCombat()
    {
        return _stageNumber >= AlienFormation.BOSS_STAGE &&
               _gameState is GameState.Ready or GameState.Playing or GameState.PlayerDying or GameState.Reforming or GameState.LifeLostWait;
    }

    /// <summary>
    /// Relies on VictoryPhase order: every phase up to and including PauseAfterCongratsBody keeps
    /// the stage loop running, and it stops once the score count begins.
    /// </summary>
    bool IsVictoryCongratsMusic()
    {
        return _gameState == GameState.Victory &&
               _victoryPhase <= VictoryPhase.PauseAfterCongratsBody;
    }

    bool ShouldPlayStageMusic()
    {
        return IsVictoryCongratsMusic() ||
               _gameState is GameState.Ready
                   or GameState.Playing
                   or GameState.PlayerDying
                   or GameState.Reforming
                   or GameState.LifeLostWait
                   or GameState.StageComplete
                   or GameState.PostStageWait;
    }

    /// <summary>
    /// Priority is mothership bed, then boss music, then the normal background. Null means that no
    /// loop should play.
    /// </summary>
    ResourceKey? GetDesiredStageMusicKey()
    {
        if (!ShouldPlayStageMusic())
            return null;

        if (IsDockingWithMothership())
            return ResourceKey.SfxMothership;

        if (IsBossStageCombat())
            return ResourceKey.SfxBoss;

        return ResourceKey.SfxBackground;
    }

    /// <summary>
    /// Called on each state change and every frame. When the desired track differs from the current
    /// one, the old instance is disposed and a new looped instance is created at stage volume. The
    /// pitch ramp and engine ducking are then reapplied.
    /// </summary>
    void SyncBackgroundLoop()
    {
        ResourceKey? musicKey = GetDesiredStageMusicKey();
        if (musicKey == null)
        {
            StopBackgroundLoop();
            return;
        }

        if (_backgroundLoop != null && _backgroundLoopKey != musicKey)
            StopBackgroundLoop();

        if (_backgroundLoop == null)
        {
            SoundEffect effect = _gameContext.ResourceManager?.GetSoundEffect(musicKey.Value);
            if (effect == null)
                return;

            _backgroundLoop = effect.CreateInstance();
            _backgroundLoop.IsLooped = true;
            _backgroundLoop.Volume = STAGE_MUSIC_VOLUME;
            _backgroundLoopKey = musicKey;
        }

        if (_backgroundLoop.State != SoundState.Playing)
            _backgroundLoop.Play();

        UpdateBackgroundCatchupPitch();
        UpdateMothershipEnginesMix();
    }

    /// <summary>
    /// Restarts the one-shot engine sound. UpdateMothershipEnginesMix disposes the instance once it
    /// has stopped.
    /// </summary>
    void PlayMothershipEngines()
    {
        StopMothershipEngines();

        SoundEffect effect = _gameContext.ResourceManager?.GetSoundEffect(ResourceKey.SfxMothershipEngines);
        if (effect == null)
            return;

        // SoundEffect.MasterVolume is global and scales every sound effect, not just this
        // instance.
        SoundEffect.MasterVolume = MOTHERSHIP_ENGINES_VOLUME;
        _mothershipEngines = effect.CreateInstance();
        _mothershipEngines.IsLooped = false;
        _mothershipEngines.Play();
        _mothershipEngines.Volume = MOTHERSHIP_ENGINES_VOLUME;
        UpdateMothershipEnginesMix();
    }

    /// <summary>
    /// While the engines play, the mothership bed is held at 0.08. Once the engines have stopped,
    /// the instance is disposed and the bed goes back to stage volume. A paused instance changes
    /// nothing.
    /// </summary>
    void UpdateMothershipEnginesMix()
    {
        if (_mothershipEngines == null)
            return;

        if (_mothershipEngines.State == SoundState.Playing)
        {
            _mothershipEngines.Volume = MOTHERSHIP_ENGINES_VOLUME;
            if (_backgroundLoop != null && _backgroundLoopKey == ResourceKey.SfxMothership)
                _backgroundLoop.Volume = MOTHERSHIP_BED_DUCK_VOLUME;
            return;
        }

        if (_mothershipEngines.State != SoundState.Stopped)
            return;

        StopMothershipEngines();
        if (_backgroundLoop != null && _backgroundLoopKey == ResourceKey.SfxMothership)
            _backgroundLoop.Volume = STAGE_MUSIC_VOLUME;
    }

    void StopMothershipEngines()
    {
        if (_mothershipEngines == null)
            return;

        _mothershipEngines.Stop();
        _mothershipEngines.Dispose();
        _mothershipEngines = null;
    }

    /// <summary>
    /// Pitch follows how far the cruise scale is between 1 and 6. A scale of 3.5 gives (3.5 − 1) /
    /// 5 = 0.5, so pitch 0.225. During warp, and on any track other than the normal background, the
    /// pitch shift is zero or left alone.
    /// </summary>
    void UpdateBackgroundCatchupPitch()
    {
        if (_backgroundLoop == null || _backgroundLoopKey != ResourceKey.SfxBackground)
            return;

        if (_starfield == null || _starfield.WarpIntensity > 0.01f)
        {
            _backgroundLoop.Pitch = 0f;
            return;
        }

        float catchup = MathHelper.Clamp((_starfield.CruiseSpeedScale - 1f) / (STARFIELD_CATCHUP_CRUISE_SCALE - 1f), 0f, 1f);
        _backgroundLoop.Pitch = catchup * BACKGROUND_CATCHUP_PITCH;
    }

    void StopBackgroundLoop()
    {
        if (_backgroundLoop == null)
            return;

        _backgroundLoop.Stop();
        _backgroundLoop.Dispose();
        _backgroundLoop = null;
        _backgroundLoopKey = null;
    }

    /// <summary>
    /// Disposes any previous instance before playing the intro once, not looped. UpdateMissionBrief
    /// then polls its state to see when it has finished.
    /// </summary>
    void StartIntroMusic()
    {
        StopIntroMusic();

        SoundEffect effect = _gameContext.ResourceManager?.GetSoundEffect(ResourceKey.MusicIntro);
        if (effect == null)
            return;

        _introMusic = effect.CreateInstance();
        _introMusic.IsLooped = false;
        _introMusic.Play();
    }

    void StopIntroMusic()
    {
        if (_introMusic == null)
            return;

        _introMusic.Stop();
        _introMusic.Dispose();
        _introMusic = null;
    }

    /// <summary>
    /// Plays the high-score tune once, not looped, on entering EnterInitials, and never restarts it
    /// while there. It is stopped and disposed in any other state.
    /// </summary>
    void SyncHighScoreMusic()
    {
        if (_gameState == GameState.EnterInitials)
        {
            if (_highScoreMusic != null)
                return;

            SoundEffect effect = _gameContext.ResourceManager?.GetSoundEffect(ResourceKey.MusicHighScore);
            if (effect == null)
                return;

            StopIntroMusic();
            _highScoreMusic = effect.CreateInstance();
            _highScoreMusic.IsLooped = false;
            _highScoreMusic.Play();
            return;
        }

        if (_highScoreMusic == null)
            return;

        _highScoreMusic.Stop();
        _highScoreMusic.Dispose();
        _highScoreMusic = null;
    }

    /// <summary>
    /// Keeps the duplicate beside the player within the screen width. On a frame when the player
    /// fired, it fires beams at the player's current weapon tier.
    /// </summary>
    void UpdateDuplicateShip(float elapsed)
    {
        if (!_duplicateShip.IsAlive || _player == null)
            return;

        _duplicateShip.SyncFromPlayer(_player, _gameContext.VirtualWidth);
        _duplicateShip.Update(elapsed);

        if (_player.JustFired)
            _duplicateShip.Fire(_beams, _player.GetEffectiveWeaponTier());
    }

    /// <summary>
    /// Snapshot of the measured HUD layout. DrawHud uses it for placement, and the pixel-debris
    /// paths use its two pixel-counter points as targets.
    /// </summary>
    readonly struct HudLayout
    {
        public Vector2 PixelsCollectCentre { get; init; }
        public Vector2 PixelsValueCentre { get; init; }
        public float StageX { get; init; }
        public float StageBlockWidth { get; init; }
        public float PixelsX { get; init; }
        public float PixelsBlockWidth { get; init; }
        public float ScoreX { get; init; }
        public float ScoreBlockWidth { get; init; }
        public float HighX { get; init; }
        public float HighBlockWidth { get; init; }
        public float ValueY { get; init; }
        public Vector2 StageLabelSize { get; init; }
        public Vector2 StageValueSize { get; init; }
        public Vector2 PixelsLabelSize { get; init; }
        public Vector2 PixelsValueSize { get; init; }
        public Vector2 ScoreLabelSize { get; init; }
        public Vector2 ScoreValueSize { get; init; }
        public Vector2 HighLabelSize { get; init; }
        public Vector2 HighValueSize { get; init; }
    }

    /// <summary>
    /// Places the active power-up icon right after the spare-life icons and centres it on their
    /// row. With 3 lives and a 40-wide life icon: x = 36 + 2 × (40 + 12) + 12 = 152. With no spare
    /// icons it sits at the padding, with no extra gap. Missing textures fall back to a 32 icon
    /// height.
    /// </summary>
    Vector2 GetPowerUpHudSlot(ResourceManager resources, PowerUpKind kind)
    {
        float iconHeight = (resources.GetTexture(PowerUp.GetResourceKey(kind))?.Height ?? 32) * POWER_UP_SCALE;
        Texture2D lifeIcon = resources.GetTexture(ResourceKey.PlayerLife);
        float lifeIconWidth = (lifeIcon?.Width ?? 0) * LIFE_ICON_SCALE;
        float lifeIconHeight = (lifeIcon?.Height ?? 0) * LIFE_ICON_SCALE;
        float anchorSize = lifeIconHeight > 0f ? lifeIconHeight : iconHeight;
        int otherLives = Math.Max(0, _lives - 1);
        float anchorY = _gameContext.VirtualHeight - LIFE_ICON_PADDING_Y - anchorSize;
        float x = LIFE_ICON_PADDING_X + otherLives * (lifeIconWidth + LIFE_ICON_GAP);
        if (otherLives > 0)
            x += POWER_UP_HUD_GAP;
        float y = anchorY + (anchorSize - iconHeight) * 0.5f;

        return new Vector2(x, y);
    }

    bool HasActivePowerUp()
    {
        return IsPowerUpActive(null);
    }

    /// <summary>
    /// Active means alive, in the Active phase, with time left. A null kind matches any kind, which
    /// is how HasActivePowerUp asks "anything active".
    /// </summary>
    bool IsPowerUpActive(PowerUpKind? kind)
    {
        foreach (PowerUp pickup in _powerUps)
        {
            if (pickup.IsAlive &&
                pickup.Phase == PowerUpPhase.Active &&
                pickup.RemainingDuration > 0f &&
                (!kind.HasValue || pickup.Kind == kind))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The explicit nullable cast selects the other overload; without it this call would resolve to
    /// itself.
    /// </summary>
    bool IsPowerUpActive(PowerUpKind kind)
    {
        return IsPowerUpActive((PowerUpKind?)kind);
    }

    /// <summary>
    /// Destroys active pickups of this kind. It is used when the duplicate ship is destroyed, so
    /// the power-up ends with it.
    /// </summary>
    void EndPowerUp(PowerUpKind kind)
    {
        foreach (PowerUp pickup in _powerUps)
        {
            if (pickup.IsAlive && pickup.Kind == kind && pickup.Phase == PowerUpPhase.Active)
                pickup.Destroy();
        }

        if (kind == PowerUpKind.Duplicate)
            _duplicateShip.Deactivate();
    }

    /// <summary>
    /// Drops every pickup and turns off each effect at once: duplicate, guns boost,
    /// invulnerability, announcement and the boosted loop.
    /// </summary>
    void ClearPowerUps()
    {
        _powerUps.Clear();
        _duplicateShip.Deactivate();
        _powerUpAnnounceText = null;
        _powerUpAnnounceTimer = 0f;
        if (_player != null)
        {
            _player.EndGunsBoost();
            _player.InvulnerabilityActive = false;
        }

        SyncPlayerBoostedLoop();
    }

    /// <summary>
    /// Only falling pickups are drawn in the playfield; active ones are drawn in the HUD slot by
    /// DrawActivePowerUps.
    /// </summary>
    void DrawPlayfieldPowerUps(SpriteBatch spriteBatch, ResourceManager resources)
    {
        foreach (PowerUp pickup in _powerUps)
        {
            if (pickup.Phase != PowerUpPhase.Falling)
                continue;

            Texture2D texture = resources.GetTexture(PowerUp.GetResourceKey(pickup.Kind));
            pickup.Draw(spriteBatch, texture);
        }
    }

    void DrawActivePowerUps(SpriteBatch spriteBatch, ResourceManager resources)
    {
        foreach (PowerUp pickup in _powerUps)
        {
            if (pickup.Phase != PowerUpPhase.Active)
                continue;

            Vector2 hudSlot = GetPowerUpHudSlot(resources, pickup.Kind);
            Texture2D texture = resources.GetTexture(PowerUp.GetResourceKey(pickup.Kind));
            pickup.Draw(spriteBatch, texture, hudSlot);
        }
    }

    /// <summary>
    /// Runs in several states. combatEnabled is false in Ready, LifeLostWait and Victory, which
    /// freezes the orb orbit angle and stops orb refills, while existing orbs, shrapnel and escorts
    /// still update. Once the boss is dying, every orb is cleared and every escort is blown up, on
    /// each frame.
    /// </summary>
    void UpdateBossBattle(float elapsed, bool combatEnabled)
    {
        if (_boss == null)
            return;

        _boss.Update(elapsed);
        if (_boss.IsDying)
        {
            _bossProjectiles.Clear();
            ExplodeAllBossEscorts();
        }

        Vector2 bossCentre = _boss.Centre;

        if (combatEnabled && _boss.IsAlive && !_boss.IsDying)
            _bossOrbOrbitAngle += BOSS_ORB_ORBIT_SPEED * elapsed;

        for (int i = _bossProjectiles.Count - 1; i >= 0; i--)
        {
            BossProjectile proj = _bossProjectiles[i];
            // Orbs follow the boss only while it is alive. An exploding orb stays where it burst.
            if (_boss.IsAlive && !proj.IsExploding)
            {
                proj.SyncOrbit(bossCentre, _bossOrbOrbitAngle, BOSS_ORB_COUNT);
            }

            proj.Update(elapsed);
            if (proj.TryConsumePixelBurst(out Vector2 orbPixelPos))
                _pixelDebris.SpawnBurst(orbPixelPos, _rng, GetPixelBurstMultiplier());
            if (!proj.IsAlive && !proj.IsExploding)
                _bossProjectiles.RemoveAt(i);
        }

        if (combatEnabled && _boss.IsAlive && !_boss.IsDying)
        {
            TickBossOrbRespawnCooldowns(elapsed);
            FillBossOrbitProjectiles();
        }

        for (int i = _bossShrapnel.Count - 1; i >= 0; i--)
        {
            _bossShrapnel[i].Update(elapsed, _gameContext.VirtualWidth, _gameContext.VirtualHeight);
            if (!_bossShrapnel[i].IsAlive)
                _bossShrapnel.RemoveAt(i);
        }

        UpdateBossOrbitAliens(elapsed);
        // The top row fires only while combat is on and the boss is alive and not dying.
        UpdateBossTopRow(elapsed, combatEnabled: combatEnabled && _boss.IsAlive && !_boss.IsDying);
    }

    void UpdateBossTopRow(float elapsed, bool combatEnabled)
    {
        if (_bossTopRow == null)
            return;

        Texture2D bulletTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.AlienBullet);
        _bossTopRow.Update(
            elapsed,
            combatEnabled,
            _alienBullets,
            bulletTexture.Width,
            bulletTexture.Height,
            SPRITE_SCALE,
            _pixelDebris,
            TrySpawnPowerUp,
            GetPixelBurstMultiplier());
    }

    /// <summary>
    /// Forces every remaining escort into its destroyed state without awarding score, unlike the
    /// Tab shortcut.
    /// </summary>
    void ExplodeAllBossEscorts()
    {
        _bossTopRow?.ExplodeAll();

        foreach (Alien shieldAlien in _bossShieldAliens)
        {
            if (shieldAlien.IsAlive)
                shieldAlien.Hit(forceDestroy: true);
        }

        foreach (Alien outerAlien in _bossOuterAliens)
        {
            if (outerAlien.IsAlive)
                outerAlien.Hit(forceDestroy: true);
        }
    }

    /// <summary>
    /// Ticks both escort lists even after the boss is gone, so their explosions finish. Ring angles
    /// advance and positions are set only while the boss is alive and not dying.
    /// </summary>
    void UpdateBossOrbitAliens(float elapsed)
    {
        _bossShieldFlapTimer += elapsed;
        if (_bossShieldFlapTimer >= BOSS_SHIELD_FLAP_SECONDS)
        {
            _bossShieldFlapTimer -= BOSS_SHIELD_FLAP_SECONDS;
            _bossShieldUseFrameB = !_bossShieldUseFrameB;
        }

        TickBossOrbitAlienList(_bossShieldAliens, elapsed);
        TickBossOrbitAlienList(_bossOuterAliens, elapsed);

        if (_boss == null || !_boss.IsAlive || _boss.IsDying)
            return;

        Vector2 bossCentre = _boss.Centre;
        _bossShieldOrbitAngle += BOSS_SHIELD_ORBIT_SPEED * elapsed;
        _bossOuterOrbitAngle += BOSS_OUTER_ORBIT_SPEED * elapsed;

        PlaceBossOrbitRing(_bossShieldAliens, bossCentre, _bossShieldOrbitAngle, BOSS_SHIELD_ORBIT_RADIUS);
        PlaceBossOrbitRing(_bossOuterAliens, bossCentre, _bossOuterOrbitAngle, BOSS_OUTER_ORBIT_RADIUS);
    }

    /// <summary>
    /// Escorts are destroyed as soon as the boss is dying or dead. Knocked and turncoat aliens move
    /// freely instead of orbiting; they are destroyed once they pass 80 units beyond any screen
    /// edge, and otherwise checked for collisions. An alien is removed only once its explosion has
    /// also finished.
    /// </summary>
    void TickBossOrbitAlienList(List<Alien> aliens, float elapsed)
    {
        int screenW = _gameContext.VirtualWidth;
        int screenH = _gameContext.VirtualHeight;
        bool bossExplodedOut = _boss != null && (_boss.IsDying || !_boss.IsAlive);

        for (int i = aliens.Count - 1; i >= 0; i--)
        {
            Alien a = aliens[i];

            if (bossExplodedOut && a.IsAlive)
                a.Hit(forceDestroy: true);

            if (a.IsShieldKnocked || a.IsTurncoat)
            {
                a.UpdateEntry(elapsed, 0f);
                Rectangle knockBounds = a.Bounds;
                if (knockBounds.Bottom < -80 || knockBounds.Top > screenH + 80 ||
                    knockBounds.Right < -80 || knockBounds.Left > screenW + 80)
                {
                    a.Hit(forceDestroy: true);
                }
                else
                {
                    ResolveBossEscortKnockCollisions(a, aliens);
                }
            }

            a.Update(elapsed);
            if (_pixelDebris != null && a.TryConsumePixelBurst(out Vector2 burstCentre))
                _pixelDebris.SpawnBurst(burstCentre, _rng, GetPixelBurstMultiplier());
            if (a.TryConsumePowerUpDrop(out Vector2 dropCentre))
                TrySpawnPowerUp(dropCentre);

            if (!a.IsAlive && !a.IsExploding)
                aliens.RemoveAt(i);
        }
    }

    /// <summary>
    /// The first overlap found destroys both aliens and scores each one that Hit reports killed,
    /// then returns. Search order is the alien's own list, the top row, the shield ring, then the
    /// outer ring.
    /// </summary>
    void ResolveBossEscortKnockCollisions(Alien knocker, List<Alien> aliens)
    {
        if (!knocker.IsAlive)
            return;

        Rectangle knockerBounds = knocker.Bounds;
        foreach (Alien mate in aliens)
        {
            if (ReferenceEquals(mate, knocker) || !mate.IsAlive)
                continue;
            if (!knockerBounds.Intersects(mate.Bounds))
                continue;

            if (knocker.Hit(forceDestroy: true))
                AddScore(knocker.ScorePoints);
            if (mate.Hit(forceDestroy: true))
                AddScore(mate.ScorePoints);
            return;
        }

        if (_bossTopRow != null)
        {
            foreach (Alien mate in _bossTopRow.Aliens)
            {
                if (!mate.IsAlive || !knockerBounds.Intersects(mate.Bounds))
                    continue;

                if (knocker.Hit(forceDestroy: true))
                    AddScore(knocker.ScorePoints);
                if (mate.Hit(forceDestroy: true))
                    AddScore(mate.ScorePoints);
                return;
            }
        }

        foreach (Alien mate in _bossShieldAliens)
        {
            if (ReferenceEquals(mate, knocker) || !mate.IsAlive)
                continue;
            if (!knockerBounds.Intersects(mate.Bounds))
                continue;

            if (knocker.Hit(forceDestroy: true))
                AddScore(knocker.ScorePoints);
            if (mate.Hit(forceDestroy: true))
                AddScore(mate.ScorePoints);
            return;
        }

        foreach (Alien mate in _bossOuterAliens)
        {
            if (ReferenceEquals(mate, knocker) || !mate.IsAlive)
                continue;
            if (!knockerBounds.Intersects(mate.Bounds))
                continue;

            if (knocker.Hit(forceDestroy: true))
                AddScore(knocker.ScorePoints);
            if (mate.Hit(forceDestroy: true))
                AddScore(mate.ScorePoints);
            return;
        }
    }

    /// <summary>
    /// Spreads only the aliens that are still orbiting evenly around the ring. When the ring loses
    /// members, the gaps close up: 10 shield aliens sit 36° apart, and after losing two the
    /// remaining eight sit 45° apart.
    /// </summary>
    static void PlaceBossOrbitRing(List<Alien> aliens, Vector2 centre, float orbitAngle, float radius)
    {
        List<Alien> orbiters = new(aliens.Count);
        foreach (Alien alien in aliens)
        {
            if (alien.IsAlive && !alien.IsShieldKnocked && !alien.IsTurncoat)
                orbiters.Add(alien);
        }

        if (orbiters.Count == 0)
            return;

        for (int i = 0; i < orbiters.Count; i++)
        {
            float phase = orbitAngle + MathHelper.TwoPi * i / orbiters.Count;
            Vector2 offset = new Vector2(MathF.Cos(phase), MathF.Sin(phase)) * radius;
            orbiters[i].SetWorldCentre(centre + offset);
        }
    }

    /// <summary>
    /// Called every frame while the boss is dying, giving the boss the shrapnel list, the explosion
    /// size and _rng for its death burst.
    /// </summary>
    void EnsureBossDeathBurst()
    {
        if (_boss == null || !_boss.IsDying)
            return;

        Texture2D explosionTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.Explosion1);
        _boss.BeginDeathBurst(_bossShrapnel, explosionTexture.Width, explosionTexture.Height, _rng);
    }

    /// <summary>
    /// The boss field keeps updating (without combat) so the death burst finishes, and the fly-away
    /// glide is advanced here. Each case then advances one step of the victory script. Typing steps
    /// hand over to timed pauses, and pauses call the next step when they expire.
    /// </summary>
    void UpdateVictory(float elapsed)
    {
        UpdateBossBattle(elapsed, combatEnabled: false);
        _player?.UpdateSmoothMove(elapsed);

        switch (_victoryPhase)
        {
            case VictoryPhase.WaitFlyAway:
                // The ship waits 2 s in place before flying off. The banner starts typing once the
                // glide has finished and the ship is fully above the screen, or at once when there
                // is no player.
                if (!_victoryFlyAwayStarted)
                {
                    _victoryPauseTimer += elapsed;
                    if (_victoryPauseTimer >= VICTORY_FLY_AWAY_DELAY_SECONDS)
                        BeginVictoryFlyAway();
                }
                else if (_player == null || (!_player.IsSmoothMoving && _player.IsFullyOffscreenTop))
                {
                    BeginVictoryTypingPhase(VictoryPhase.TypeBanner);
                }
                break;

            case VictoryPhase.TypeBanner:
                AdvanceVictoryTyping(elapsed, VICTORY_BANNER.Length);
                if (_victoryTypedChars >= VICTORY_BANNER.Length)
                    BeginVictoryPause(VictoryPhase.PauseAfterBanner, VICTORY_PAUSE_AFTER_BANNER_SECONDS);
                break;

            case VictoryPhase.PauseAfterBanner:
                UpdateVictoryPause(elapsed, BeginVictoryCongrats);
                break;

            case VictoryPhase.TypeCongratsTitle:
                AdvanceVictoryTyping(elapsed, VICTORY_CONGRATS_LINE1.Length);
                if (_victoryTypedChars >= VICTORY_CONGRATS_LINE1.Length)
                    BeginVictoryPause(VictoryPhase.PauseAfterCongratsTitle, VICTORY_PAUSE_AFTER_CONGRATS_SECONDS);
                break;

            case VictoryPhase.PauseAfterCongratsTitle:
                UpdateVictoryPause(elapsed, () => BeginVictoryTypingPhase(VictoryPhase.TypeCongratsBody));
                break;

            case VictoryPhase.TypeCongratsBody:
            {
                int bodyTotal = VictoryCongratsBodyTotalChars;
                AdvanceVictoryTyping(elapsed, bodyTotal);
                if (_victoryTypedChars >= bodyTotal)
                    BeginVictoryPause(VictoryPhase.PauseAfterCongratsBody, VICTORY_PAUSE_AFTER_BODY_SECONDS);
                break;
            }

            case VictoryPhase.PauseAfterCongratsBody:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreLabelPhase(VictoryPhase.ScoreCombatLabel));
                break;

            case VictoryPhase.ScoreCombatLabel:
                AdvanceVictoryTyping(elapsed, VICTORY_LABEL_SCORE.Length);
                if (_victoryTypedChars >= VICTORY_LABEL_SCORE.Length)
                    BeginVictoryPause(VictoryPhase.PauseBeforeCombatValue, VICTORY_SCORE_STEP_PAUSE_SECONDS);
                break;

            case VictoryPhase.PauseBeforeCombatValue:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreValuePhase(VictoryPhase.ScoreCombatValue));
                break;

            case VictoryPhase.ScoreCombatValue:
                UpdateVictoryScoreValue(elapsed, _victoryBaseScore, VictoryPhase.PauseBeforeMothershipLabel);
                break;

            case VictoryPhase.PauseBeforeMothershipLabel:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreLabelPhase(VictoryPhase.ScoreMothershipLabel));
                break;

            case VictoryPhase.ScoreMothershipLabel:
                AdvanceVictoryTyping(elapsed, VICTORY_LABEL_MOTHERSHIP.Length);
                if (_victoryTypedChars >= VICTORY_LABEL_MOTHERSHIP.Length)
                    BeginVictoryPause(VictoryPhase.PauseBeforeMothershipValue, VICTORY_SCORE_STEP_PAUSE_SECONDS);
                break;

            case VictoryPhase.PauseBeforeMothershipValue:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreValuePhase(VictoryPhase.ScoreMothershipValue));
                break;

            case VictoryPhase.ScoreMothershipValue:
                UpdateVictoryScoreValue(elapsed, _victoryMothershipBonus, VictoryPhase.PauseBeforePixelsLabel);
                break;

            case VictoryPhase.PauseBeforePixelsLabel:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreLabelPhase(VictoryPhase.ScorePixelsLabel));
                break;

            case VictoryPhase.ScorePixelsLabel:
                AdvanceVictoryTyping(elapsed, VICTORY_LABEL_PIXELS.Length);
                if (_victoryTypedChars >= VICTORY_LABEL_PIXELS.Length)
                    BeginVictoryPause(VictoryPhase.PauseBeforePixelsValue, VICTORY_SCORE_STEP_PAUSE_SECONDS);
                break;

            case VictoryPhase.PauseBeforePixelsValue:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreValuePhase(VictoryPhase.ScorePixelsValue));
                break;

            case VictoryPhase.ScorePixelsValue:
                UpdateVictoryScoreValue(elapsed, _victoryPixelsBonus, VictoryPhase.PauseBeforeLivesLabel);
                break;

            case VictoryPhase.PauseBeforeLivesLabel:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreLabelPhase(VictoryPhase.ScoreLivesLabel));
                break;

            case VictoryPhase.ScoreLivesLabel:
                AdvanceVictoryTyping(elapsed, VICTORY_LABEL_LIVES.Length);
                if (_victoryTypedChars >= VICTORY_LABEL_LIVES.Length)
                    BeginVictoryPause(VictoryPhase.PauseBeforeLivesValue, VICTORY_SCORE_STEP_PAUSE_SECONDS);
                break;

            case VictoryPhase.PauseBeforeLivesValue:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreValuePhase(VictoryPhase.ScoreLivesValue));
                break;

            case VictoryPhase.ScoreLivesValue:
                UpdateVictoryLivesBonusValue(elapsed);
                break;

            case VictoryPhase.PauseBeforeTotalLabel:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreLabelPhase(VictoryPhase.ScoreTotalLabel));
                break;

            case VictoryPhase.ScoreTotalLabel:
                AdvanceVictoryTyping(elapsed, VICTORY_LABEL_TOTAL.Length);
                if (_victoryTypedChars >= VICTORY_LABEL_TOTAL.Length)
                    BeginVictoryPause(VictoryPhase.PauseBeforeTotalValue, VICTORY_SCORE_STEP_PAUSE_SECONDS);
                break;

            case VictoryPhase.PauseBeforeTotalValue:
                UpdateVictoryPause(elapsed, () => BeginVictoryScoreValuePhase(VictoryPhase.ScoreTotalValue));
                break;

            case VictoryPhase.ScoreTotalValue:
                UpdateVictoryScoreValue(elapsed, _victoryTotalScore, VictoryPhase.PauseBeforeContinue);
                break;

            case VictoryPhase.PauseBeforeContinue:
                UpdateVictoryPause(elapsed, BeginVictoryAwaitContinue);
                break;

            case VictoryPhase.AwaitContinue:
                // After the final 5 s hold, the total is written into the score and play passes to
                // high-score qualification.
                _victoryContinueCountdown = Math.Max(0f, _victoryContinueCountdown - elapsed);
                if (_victoryContinueCountdown <= 0f)
                {
                    _score = _victoryTotalScore;
                    BeginPostRunHighScoreFlow();
                }
                break;
        }
    }

    void BeginVictoryTypingPhase(VictoryPhase phase)
    {
        _victoryPhase = phase;
        _victoryTypedChars = 0;
        _victoryTypeTimer = 0f;
    }

    void BeginVictoryCongrats()
    {
        ResourceManager.Play(ResourceKey.MusicBossCleared);
        BeginVictoryTypingPhase(VictoryPhase.TypeCongratsTitle);
    }

    /// <summary>
    /// Also resets the count display, so a new row's value starts from zero when its value step
    /// begins.
    /// </summary>
    void BeginVictoryScoreLabelPhase(VictoryPhase phase)
    {
        _victoryPhase = phase;
        _victoryTypedChars = 0;
        _victoryTypeTimer = 0f;
        _victoryCountDisplay = 0f;
    }

    void BeginVictoryScoreValuePhase(VictoryPhase phase)
    {
        _victoryPhase = phase;
        _victoryCountDisplay = 0f;
    }

    void BeginVictoryPause(VictoryPhase pausePhase, float seconds)
    {
        _victoryPhase = pausePhase;
        _victoryPauseTimer = seconds;
    }

    /// <summary>
    /// Counts the pause down and calls the next step once it reaches zero or below; the overshoot
    /// carries into nothing.
    /// </summary>
    void UpdateVictoryPause(float elapsed, Action onComplete)
    {
        _victoryPauseTimer -= elapsed;
        if (_victoryPauseTimer > 0f)
            return;
        onComplete();
    }

    /// <summary>
    /// Every value counts up over 1.5 s whatever its size: 5000 rises at about 3333 per second,
    /// roughly 90 frames. A zero or negative target skips straight to the pause. The pause before
    /// AwaitContinue lasts 2 s; every other pause lasts 1 s.
    /// </summary>
    void UpdateVictoryScoreValue(float elapsed, int targetValue, VictoryPhase nextPausePhase)
    {
        if (targetValue <= 0)
        {
            _victoryCountDisplay = 0f;
            BeginVictoryPause(nextPausePhase, nextPausePhase == VictoryPhase.PauseBeforeContinue ? VICTORY_CONTINUE_PAUSE_SECONDS : VICTORY_SCORE_STEP_PAUSE_SECONDS);
            return;
        }

        float rate = targetValue / Math.Max(0.01f, VICTORY_SCORE_COUNT_SECONDS);
        _victoryCountDisplay = Math.Min(targetValue, _victoryCountDisplay + rate * elapsed);
        if (_victoryCountDisplay < targetValue)
            return;

        _victoryCountDisplay = targetValue;
        BeginVictoryPause(nextPausePhase, nextPausePhase == VictoryPhase.PauseBeforeContinue ? VICTORY_CONTINUE_PAUSE_SECONDS : VICTORY_SCORE_STEP_PAUSE_SECONDS);
    }

    /// <summary>
    /// Counts the lives bonus at 1 s per life and removes a life icon each time the display passes
    /// another 1000. With 3 lives the bonus is 3000 over 3 s; at 1500 shown, floor(1.5) = 1 life is
    /// gone, leaving 2 icons' worth. Lives end at 0 either way.
    /// </summary>
    void UpdateVictoryLivesBonusValue(float elapsed)
    {
        if (_victoryLivesBonus <= 0)
        {
            _victoryCountDisplay = 0f;
            _lives = 0;
            BeginVictoryPause(VictoryPhase.PauseBeforeTotalLabel, VICTORY_SCORE_STEP_PAUSE_SECONDS);
            return;
        }

        float rate = _victoryLivesBonus / Math.Max(0.01f, VICTORY_LIVES_SECONDS_PER_LIFE * _victoryLivesAtStart);
        _victoryCountDisplay = Math.Min(_victoryLivesBonus, _victoryCountDisplay + rate * elapsed);

        int livesRemoved = Math.Min(_victoryLivesAtStart, (int)(_victoryCountDisplay / POINTS_PER_REMAINING_LIFE));
        _lives = Math.Max(0, _victoryLivesAtStart - livesRemoved);

        if (_victoryCountDisplay < _victoryLivesBonus)
            return;

        _victoryCountDisplay = _victoryLivesBonus;
        _lives = 0;
        BeginVictoryPause(VictoryPhase.PauseBeforeTotalLabel, VICTORY_SCORE_STEP_PAUSE_SECONDS);
    }

    /// <summary>
    /// Commits the full total to the score and live high score before the final hold, so the HUD
    /// shows it during AwaitContinue.
    /// </summary>
    void BeginVictoryAwaitContinue()
    {
        _score = _victoryTotalScore;
        if (_score > _highScore)
            _highScore = _score;
        _victoryPhase = VictoryPhase.AwaitContinue;
        _victoryContinueCountdown = VICTORY_HOLD_SECONDS;
    }

    /// <summary>
    /// Clears the playfield and its objects, then goes to initials entry if the score qualifies for
    /// the table. Otherwise the table is shown without an insert.
    /// </summary>
    void BeginPostRunHighScoreFlow()
    {
        ClearPlayfieldForHighScores();
        if (_highScoreTable.Qualifies(_score))
        {
            BeginEnterInitials();
            return;
        }

        EnterState(GameState.ShowHighScores, HIGH_SCORE_HOLD_SECONDS);
    }

    /// <summary>
    /// Removes the player, formation and mothership so the high-score screens draw with no
    /// playfield actors and the HUD has no lives to show.
    /// </summary>
    void ClearPlayfieldForHighScores()
    {
        _beams.Clear();
        _alienBullets.Clear();
        ClearPowerUps();
        _pixelDebris.Clear();
        ClearBossBattle();
        ClearPixelDrain();
        _mothership = null;
        _player = null;
        _alienFormation = null;
    }

    /// <summary>
    /// Blanks every slot, starts at slot 0 with letter A selected, and gives 60 s before the entry
    /// is committed on its own.
    /// </summary>
    void BeginEnterInitials()
    {
        for (int i = 0; i < _initialsBuffer.Length; i++)
            _initialsBuffer[i] = ' ';

        _initialsSlotIndex = 0;
        _initialsAlphabetIndex = 0;
        _initialsCountdown = INITIALS_SECONDS;
        EnterState(GameState.EnterInitials, 0f);
    }

    /// <summary>
    /// When time runs out, whatever has been typed is committed. Left and right wrap through all 29
    /// entries. Fire on the end icon commits, on the back icon clears the previous slot, and on a
    /// letter writes it and moves to the next slot. Filling the last slot commits at once.
    /// </summary>
    void UpdateEnterInitials(float elapsed)
    {
        _bannerFlashTimer += elapsed;
        _initialsFlashFrame++;

        _initialsCountdown = Math.Max(0f, _initialsCountdown - elapsed);
        if (_initialsCountdown <= 0f)
        {
            CommitInitialsAndShowTable();
            return;
        }

        if (IsLeftPressed())
            _initialsAlphabetIndex = (_initialsAlphabetIndex + INITIALS_ALPHABET_COUNT - 1) % INITIALS_ALPHABET_COUNT;
        if (IsRightPressed())
            _initialsAlphabetIndex = (_initialsAlphabetIndex + 1) % INITIALS_ALPHABET_COUNT;

        if (!_gameContext.IsFirePressed())
            return;

        ResourceManager.Play(ResourceKey.SfxSelect);

        if (_initialsAlphabetIndex == INITIALS_END_INDEX)
        {
            CommitInitialsAndShowTable();
            return;
        }

        if (_initialsAlphabetIndex == INITIALS_BACK_INDEX)
        {
            if (_initialsSlotIndex > 0)
            {
                _initialsSlotIndex--;
                _initialsBuffer[_initialsSlotIndex] = ' ';
            }
            return;
        }

        char picked = INITIALS_ALPHABET[_initialsAlphabetIndex];
        // The underscore entry writes a space, so it enters a blank initial rather than a literal
        // underscore.
        _initialsBuffer[_initialsSlotIndex] = picked == '_' ? ' ' : picked;
        _initialsSlotIndex++;
        if (_initialsSlotIndex >= HighScoreTable.INITIALS_LENGTH)
            CommitInitialsAndShowTable();
    }

    /// <summary>
    /// Inserts the typed initials with the run's score, saves the table, and refreshes the live
    /// high score from its top entry.
    /// </summary>
    void CommitInitialsAndShowTable()
    {
        string initials = new string(_initialsBuffer);
        _highScoreTable.TryInsert(initials, _score);
        _highScoreTable.Save();
        _highScore = _highScoreTable.TopScore;
        EnterState(GameState.ShowHighScores, HIGH_SCORE_HOLD_SECONDS);
    }

    void UpdateShowHighScores(float elapsed)
    {
        _bannerFlashTimer += elapsed;
        _stateTimer -= elapsed;
        if (_stateTimer > 0f)
            return;

        ResetToTitle();
    }

    bool IsLeftPressed()
    {
        return _gameContext.IsMenuLeftPressed();
    }

    bool IsRightPressed()
    {
        return _gameContext.IsMenuRightPressed();
    }

    /// <summary>
    /// Same typing scheme as the rules intro at 32 characters per second. The 25-character victory
    /// banner takes about 0.78 s. The typed count only grows and is capped at totalChars, so the
    /// Draw code can slice safely.
    /// </summary>
    void AdvanceVictoryTyping(float elapsed, int totalChars)
    {
        _victoryTypeTimer += elapsed;
        int chars = (int)(_victoryTypeTimer * VICTORY_CHARS_PER_SECOND);
        if (chars > _victoryTypedChars)
            _victoryTypedChars = Math.Min(totalChars, chars);
    }

    /// <summary>
    /// Both body lines are typed as one count. DrawVictoryScreen splits it, giving line two its
    /// characters first and line three the rest.
    /// </summary>
    static int VictoryCongratsBodyTotalChars =>
        VICTORY_CONGRATS_LINE2.Length + VICTORY_CONGRATS_LINE3.Length;

    /// <summary>
    /// Wipes all run state, rebuilds the seeded _rng and starfield so the attract screens start the
    /// same way each time, and reloads the high score from the saved table.
    /// </summary>
    void ResetToTitle()
    {
        _score = 0;
        _pixelsCollected = 0;
        ClearPixelDrain();
        _shipLoadout = new ShipLoadout();
        _godMode = false;
        _dockSelectedIndex = 0;
        _lives = 0;
        _beams.Clear();
        _alienBullets.Clear();
        ClearPowerUps();
        _pixelDebris.Clear();
        ClearBossBattle();
        _mothership = null;
        _player = null;
        _alienFormation = null;
        _rng = new Random(GAME_SEED);
        _starfield = new Starfield(_gameContext.VirtualWidth, _gameContext.VirtualHeight, _rng);
        _highScore = _highScoreTable.TopScore;
        EnterState(GameState.Title, TITLE_HOLD_SECONDS);
    }

    /// <summary>
    /// Each beam checks the boss field first and the formation only if nothing there was hit, so
    /// one beam affects at most one target per frame. A formation hit that knocks a shield sends
    /// the beam back down from knockY instead of destroying it.
    /// </summary>
    void UpdateBeams(float elapsed)
    {
        int screenH = _gameContext.VirtualHeight;
        for (int i = _beams.Count - 1; i >= 0; i--)
        {
            Beam beam = _beams[i];
            beam.Update(elapsed, screenH);

            bool bossHit = beam.IsAlive && TryBeamHitBossContent(beam);
            if (!bossHit && beam.IsAlive && _alienFormation != null)
            {
                if (_alienFormation.TryHitAlien(beam.Bounds, out bool hitAlien, out bool shieldKnocked, out float knockY, out int alienScore, IsPowerUpActive(PowerUpKind.Turncoat)))
                {
                    if (shieldKnocked)
                        beam.BounceDown(knockY);
                    else
                    {
                        beam.Destroy();
                        if (hitAlien)
                            AddScore(alienScore);
                    }
                }
            }

            if (!beam.IsAlive)
                _beams.RemoveAt(i);
        }
    }

    /// <summary>
    /// Priority is orbs, outer ring, top row, shield ring, then the boss body, and the first
    /// overlap consumes the beam. An orb hit scores 25 and drops pixels. Shielded escorts lose
    /// their reflective shield and send the beam back down. With Turncoat active, a hit converts
    /// the escort instead of damaging it.
    /// </summary>
    bool TryBeamHitBossContent(Beam beam)
    {
        Texture2D explosionTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.Explosion1);

        foreach (BossProjectile proj in _bossProjectiles)
        {
            if (proj.IsAlive && !proj.IsExploding && beam.Bounds.Intersects(proj.Bounds))
            {
                proj.BeginDestroy(explosionTexture.Width, explosionTexture.Height, dropPixels: true);
                beam.Destroy();
                AddScore(POINTS_BOSS_PROJECTILE);
                return true;
            }
        }

        foreach (Alien outerAlien in _bossOuterAliens)
        {
            if (outerAlien.IsAlive && beam.Bounds.Intersects(outerAlien.Bounds))
            {
                if (outerAlien.TryPopReflectiveShield())
                {
                    beam.BounceDown(outerAlien.Bounds.Height);
                    return true;
                }

                if (TryConvertAlienToTurncoat(outerAlien))
                {
                    beam.Destroy();
                    return true;
                }

                bool hit = outerAlien.Hit(forceDestroy: false);
                beam.Destroy();
                if (hit)
                    AddScore(outerAlien.ScorePoints);
                return true;
            }
        }

        if (_bossTopRow != null)
        {
            foreach (Alien topRowAlien in _bossTopRow.Aliens)
            {
                if (!topRowAlien.IsAlive || !beam.Bounds.Intersects(topRowAlien.Bounds))
                    continue;

                if (TryConvertAlienToTurncoat(topRowAlien))
                {
                    beam.Destroy();
                    return true;
                }

                bool hit = topRowAlien.Hit(forceDestroy: false);
                beam.Destroy();
                if (hit)
                    AddScore(topRowAlien.ScorePoints);
                return true;
            }
        }

        foreach (Alien shieldAlien in _bossShieldAliens)
        {
            if (shieldAlien.IsAlive && beam.Bounds.Intersects(shieldAlien.Bounds))
            {
                if (shieldAlien.TryPopReflectiveShield())
                {
                    beam.BounceDown(shieldAlien.Bounds.Height);
                    return true;
                }

                if (TryConvertAlienToTurncoat(shieldAlien))
                {
                    beam.Destroy();
                    return true;
                }

                bool hit = shieldAlien.Hit(forceDestroy: false);
                beam.Destroy();
                if (hit)
                    AddScore(shieldAlien.ScorePoints);
                return true;
            }
        }

        if (_boss != null && _boss.IsAlive && beam.Bounds.Intersects(_boss.HitBounds))
        {
            beam.Destroy();
            _boss.Hit();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only bullets already reflected by a shield can hit formation aliens; they are destroyed on a
    /// hit, and points are added when an alien is killed.
    /// </summary>
    void UpdateAlienBullets(float elapsed)
    {
        for (int i = _alienBullets.Count - 1; i >= 0; i--)
        {
            AlienBullet bullet = _alienBullets[i];
            bullet.Update(elapsed, _gameContext.VirtualHeight);

            if (bullet.IsAlive && bullet.IsReflected && _alienFormation != null &&
                _alienFormation.TryHitAlien(bullet.Bounds, out bool hit, out int points, IsPowerUpActive(PowerUpKind.Turncoat)))
            {
                bullet.Destroy();
                if (hit)
                    AddScore(points);
            }

            if (!bullet.IsAlive)
                _alienBullets.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns true whenever the hit was used for Turncoat, even when no target exists. In that
    /// case the alien is destroyed and scored instead, so the caller still consumes the beam.
    /// </summary>
    bool TryConvertAlienToTurncoat(Alien alien)
    {
        if (!IsPowerUpActive(PowerUpKind.Turncoat) || alien == null || !alien.IsAlive || alien.IsTurncoat)
            return false;

        if (TryGetRandomTurncoatTarget(alien, out Vector2 enemyCentre))
        {
            alien.BeginTurncoat(enemyCentre);
            return true;
        }

        if (alien.Hit(forceDestroy: true))
            AddScore(alien.ScorePoints);
        return true;
    }

    /// <summary>
    /// Collects the centres of every other living, non-turncoat alien in the formation and boss
    /// escorts, then picks one uniformly with _rng. Returns false when there are none.
    /// </summary>
    bool TryGetRandomTurncoatTarget(Alien self, out Vector2 centre)
    {
        centre = default;
        var candidates = new List<Vector2>();

        void Consider(Alien other)
        {
            if (other == null || ReferenceEquals(other, self) || !other.IsAlive || other.IsTurncoat)
                return;
            candidates.Add(other.GetCentre());
        }

        _alienFormation?.CollectLivingCentres(self, candidates);

        foreach (Alien shieldAlien in _bossShieldAliens)
            Consider(shieldAlien);
        foreach (Alien outerAlien in _bossOuterAliens)
            Consider(outerAlien);
        if (_bossTopRow != null)
        {
            foreach (Alien topRowAlien in _bossTopRow.Aliens)
                Consider(topRowAlien);
        }

        if (candidates.Count == 0)
            return false;

        centre = candidates[_rng.Next(candidates.Count)];
        return true;
    }

    /// <summary>
    /// Returns true only for a hit that costs a life; handled collisions return false. Checks run
    /// in order (alien bullets, reflected beams, orbs, escorts, boss body, formation, duplicate
    /// ship), and the first collision found ends the check for this frame. Each threat is tested
    /// against the player before the duplicate.
    /// </summary>
    bool CheckPlayerHit()
    {
        if (!_player.IsAlive || _godMode)
            return false;

        bool invulnerable = IsPowerUpActive(PowerUpKind.Invulnerability);
        Rectangle playerBounds = _player.Bounds;
        Vector2 playerCentre = GetPlayerCentre();
        foreach (AlienBullet bullet in _alienBullets)
        {
            if (!bullet.IsAlive || bullet.IsReflected)
                continue;

            if (bullet.Bounds.Intersects(playerBounds))
            {
                // Invulnerability, or a shield that absorbs the hit, saves the ship. The bullet
                // bounces back up if the player's reflective shield is up or the ship is
                // invulnerable; otherwise it is destroyed.
                if (invulnerable || _player.TryAbsorbHit())
                {
                    if (invulnerable || _player.HasReflectiveShield)
                        bullet.BounceUp();
                    else
                        bullet.Destroy();
                    return false;
                }

                bullet.Destroy();
                return true;
            }

            // The duplicate has its own shield. If it cannot absorb, the bullet is destroyed and
            // the Duplicate power-up ends, but no life is lost.
            if (_duplicateShip.IsAlive && bullet.Bounds.Intersects(_duplicateShip.Bounds))
            {
                if (_duplicateShip.TryAbsorbHit())
                {
                    if (_duplicateShip.HasReflectiveShield)
                        bullet.BounceUp();
                    else
                        bullet.Destroy();
                }
                else
                {
                    bullet.Destroy();
                    EndPowerUp(PowerUpKind.Duplicate);
                }

                return false;
            }
        }

        // Beams reflected by shielded aliens come back down and can hit the player or the
        // duplicate like enemy fire.
        foreach (Beam beam in _beams)
        {
            if (!beam.IsAlive || !beam.IsReflected)
                continue;

            if (beam.Bounds.Intersects(playerBounds))
            {
                if (invulnerable || _player.TryAbsorbHit())
                {
                    beam.Destroy();
                    return false;
                }

                beam.Destroy();
                return true;
            }

            if (_duplicateShip.IsAlive && beam.Bounds.Intersects(_duplicateShip.Bounds))
            {
                if (!_duplicateShip.TryAbsorbHit())
                    EndPowerUp(PowerUpKind.Duplicate);
                beam.Destroy();
                return false;
            }
        }

        Texture2D explosionTexture = _gameContext.ResourceManager.GetTexture(ResourceKey.Explosion1);
        foreach (BossProjectile bossProjectile in _bossProjectiles)
        {
            if (!bossProjectile.IsAlive || bossProjectile.IsExploding)
                continue;

            // Orbs that touch the ship burst without dropping pixels, whether or not the hit was
            // absorbed.
            if (bossProjectile.Bounds.Intersects(playerBounds))
            {
                if (invulnerable || _player.TryAbsorbHit())
                {
                    bossProjectile.BeginDestroy(explosionTexture.Width, explosionTexture.Height, dropPixels: false);
                    return false;
                }

                bossProjectile.BeginDestroy(explosionTexture.Width, explosionTexture.Height, dropPixels: false);
                return true;
            }

            if (_duplicateShip.IsAlive && bossProjectile.Bounds.Intersects(_duplicateShip.Bounds))
            {
                if (!_duplicateShip.TryAbsorbHit())
                    EndPowerUp(PowerUpKind.Duplicate);
                bossProjectile.BeginDestroy(explosionTexture.Width, explosionTexture.Height, dropPixels: false);
                return false;
            }
        }

        if (TryResolveAlienBodyHitAgainstPlayer(_bossOuterAliens, playerBounds, playerCentre, invulnerable, out bool bossOuterPlayerDied))
            return bossOuterPlayerDied;

        if (TryResolveAlienBodyHitAgainstPlayer(_bossTopRow?.Aliens, playerBounds, playerCentre, invulnerable, out bool bossTopPlayerDied))
            return bossTopPlayerDied;

        if (TryResolveAlienBodyHitAgainstPlayer(_bossShieldAliens, playerBounds, playerCentre, invulnerable, out bool bossShieldPlayerDied))
            return bossShieldPlayerDied;

        // Touching the boss body costs a life unless invulnerable or the shield absorbs it;
        // nothing is destroyed.
        if (_boss != null && _boss.IsAlive && _boss.Bounds.Intersects(playerBounds))
        {
            if (invulnerable || _player.TryAbsorbHit())
                return false;
            return true;
        }

        // The first call only detects an overlap. The second formation call, with destroyAlien
        // set, destroys the alien and returns its score when a non-reflective shield absorbs the
        // hit. Invulnerability bounces the alien back to the formation instead.
        if (_alienFormation != null && _alienFormation.TryHitPlayer(playerBounds, false))
        {
            if (invulnerable)
            {
                _alienFormation.TryBounceCollidingAlienToFormation(playerBounds, playerCentre);
                return false;
            }

            if (_player.TryAbsorbHit())
            {
                if (_player.HasReflectiveShield)
                    _alienFormation.TryBounceCollidingAlien(playerBounds, playerCentre);
                else if (_alienFormation.TryHitPlayer(playerBounds, out int shieldHitScore, destroyAlien: true))
                    AddScore(shieldHitScore);
                return false;
            }
            return true;
        }

        if (_duplicateShip.IsAlive && _alienFormation != null && _alienFormation.TryHitPlayer(_duplicateShip.Bounds, false))
        {
            if (_duplicateShip.TryAbsorbHit())
            {
                if (_duplicateShip.HasReflectiveShield)
                    _alienFormation.TryBounceCollidingAlien(_duplicateShip.Bounds, _duplicateShip.Centre);
                else if (_alienFormation.TryHitPlayer(_duplicateShip.Bounds, out int dupHitScore, destroyAlien: true))
                    AddScore(dupHitScore);
            }
            else
                EndPowerUp(PowerUpKind.Duplicate);
        }

        return false;
    }

    /// <summary>
    /// Returns true when any collision was handled, by the player or by the duplicate. playerDied
    /// is set only when an unprotected player touched an alien. The sequence is copied to a list
    /// when needed because it may be walked twice, and the duplicate is checked only when the
    /// player touched nothing.
    /// </summary>
    bool TryResolveAlienBodyHitAgainstPlayer(
        IEnumerable<Alien> aliens,
        Rectangle playerBounds,
        Vector2 playerCentre,
        bool invulnerable,
        out bool playerDied)
    {
        playerDied = false;
        if (aliens == null)
            return false;

        IReadOnlyList<Alien> list = aliens as IReadOnlyList<Alien> ?? aliens.ToList();
        foreach (Alien alien in list)
        {
            if (!alien.IsAlive || alien.IsTurncoat)
                continue;

            if (!alien.Bounds.Intersects(playerBounds))
                continue;

            if (invulnerable)
            {
                alien.BounceBackToFormation(playerCentre);
                return true;
            }

            if (_player.TryAbsorbHit())
            {
                if (_player.HasReflectiveShield)
                    alien.BounceFromShield(playerCentre);
                else if (alien.Hit(forceDestroy: true))
                    AddScore(alien.ScorePoints);
                return true;
            }

            playerDied = true;
            return true;
        }

        if (!_duplicateShip.IsAlive)
            return false;

        foreach (Alien alien in list)
        {
            if (!alien.IsAlive || alien.IsTurncoat || !alien.Bounds.Intersects(_duplicateShip.Bounds))
                continue;

            if (_duplicateShip.TryAbsorbHit())
            {
                if (_duplicateShip.HasReflectiveShield)
                    alien.BounceFromShield(_duplicateShip.Centre);
                else if (alien.Hit(forceDestroy: true))
                    AddScore(alien.ScorePoints);
            }
            else
                EndPowerUp(PowerUpKind.Duplicate);
            return true;
        }

        return false;
    }

    /// <summary>
    /// With no player, falls back to the point (540, 810) in the 1080 space.
    /// </summary>
    Vector2 GetPlayerCentre()
    {
        if (_player == null)
            return new Vector2(_gameContext.VirtualWidth * 0.5f, _gameContext.VirtualHeight * 0.75f);

        return _player.GetCentre();
    }

    /// <summary>
    /// Drops all debris still in flight, so uncollected pixels are lost as well. If pixels were
    /// held, a burst is spawned from the HUD counter and the count drains to zero. With nothing
    /// held, only the drain state is reset.
    /// </summary>
    void BeginPixelLossExplosion()
    {
        _pixelDebris.Clear();
        if (_pixelsCollected <= 0)
        {
            ClearPixelDrain();
            return;
        }

        if (TryGetPixelsHudValueCentre(out Vector2 hudCentre))
            _pixelDebris.SpawnLossExplosion(hudCentre, _pixelsCollected, _rng);

        BeginPixelDrainToward(0);
    }

    void ClearPixelDrain()
    {
        _isDrainingPixels = false;
        _pixelDrainRate = 0f;
        _pixelDrainRemainder = 0f;
        _pixelDrainTarget = 0;
    }

    /// <summary>
    /// Clamps the target to the range 0 to the current count, then sets a rate that finishes within
    /// the clamped duration. Buying a 120-pixel upgrade with 300 held gives target 180 and 120 / 90
    /// ≈ 1.33 s, so the rate is 90 per second.
    /// </summary>
    void BeginPixelDrainToward(int target)
    {
        target = Math.Clamp(target, 0, _pixelsCollected);
        int decrement = _pixelsCollected - target;
        if (decrement <= 0)
        {
            _pixelsCollected = target;
            ClearPixelDrain();
            return;
        }

        float duration = MathHelper.Clamp(
            decrement / PIXEL_LOSS_DRAIN_PER_SECOND,
            PIXEL_LOSS_DRAIN_SECONDS_MIN,
            PIXEL_LOSS_DRAIN_SECONDS_MAX);

        _pixelDrainTarget = target;
        _pixelDrainRate = decrement / duration;
        _pixelDrainRemainder = 0f;
        _isDrainingPixels = true;
    }

    /// <summary>
    /// During a drain the shop reads the post-drain balance, so affordability reflects a purchase
    /// immediately rather than the draining count.
    /// </summary>
    int ShopAvailablePixels => _isDrainingPixels ? _pixelDrainTarget : _pixelsCollected;

    /// <summary>
    /// True if the next tier of any dock category costs no more than the current count. Maxed
    /// categories have no offer and are skipped.
    /// </summary>
    bool HasAffordableDockUpgrade()
    {
        int available = _pixelsCollected;
        for (int i = 0; i < ShipUpgrades.DockCategories.Length; i++)
        {
            UpgradeCategory category = ShipUpgrades.DockCategories[i];
            if (!ShipUpgrades.TryGetNextOffer(_shipLoadout, category, out UpgradeOffer offer))
                continue;
            if (available >= offer.Cost)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds this visit's two offers, clears the purchase flags, selects the first affordable row
    /// (or launch), and starts the 30 s auto-launch countdown.
    /// </summary>
    void BeginDockShop()
    {
        FillDockShopOffers();

        for (int i = 0; i < _dockPurchasedThisVisit.Length; i++)
            _dockPurchasedThisVisit[i] = false;

        SelectDefaultDockRow(ShopAvailablePixels);
        _dockLaunchCountdown = DOCK_LAUNCH_COUNTDOWN_SECONDS;
    }

    /// <summary>
    /// Fills the rows from the dock categories in order, skipping the last category bought, until
    /// both rows are used. A maxed category still takes a row, but with a null offer, which draws
    /// as "OWNED".
    /// </summary>
    void FillDockShopOffers()
    {
        UpgradeCategory lastCategory = _lastDockPurchaseCategory ?? UpgradeCategory.Propulsion;
        int slot = 0;
        for (int i = 0; i < ShipUpgrades.DockCategories.Length; i++)
        {
            UpgradeCategory category = ShipUpgrades.DockCategories[i];
            if (category == lastCategory)
                continue;
            if (slot >= DOCK_UPGRADE_ROW_COUNT)
                break;

            _dockShopCategories[slot] = category;
            _dockShopOffers[slot] = ShipUpgrades.TryGetNextOffer(_shipLoadout, category, out UpgradeOffer offer)
                ? offer
                : null;
            slot++;
        }
    }

    /// <summary>
    /// Selects the first unpurchased row whose offer is affordable. Otherwise the launch row is
    /// selected, so Fire does something useful by default.
    /// </summary>
    void SelectDefaultDockRow(int availablePixels)
    {
        for (int i = 0; i < DOCK_UPGRADE_ROW_COUNT; i++)
        {
            if (_dockPurchasedThisVisit[i])
                continue;
            UpgradeOffer? maybeOffer = _dockShopOffers[i];
            if (maybeOffer is not { } offer)
                continue;

            if (availablePixels >= offer.Cost)
            {
                _dockSelectedIndex = i;
                return;
            }
        }

        _dockSelectedIndex = DOCK_LAUNCH_ROW_INDEX;
    }

    /// <summary>
    /// Auto-launches when the countdown ends. Up and down wrap across the three rows (up from row 0
    /// lands on launch, index 2). Fire launches from the launch row and otherwise tries to buy the
    /// selected row.
    /// </summary>
    void UpdateDockShop(float elapsed)
    {
        _dockLaunchCountdown = Math.Max(0f, _dockLaunchCountdown - elapsed);
        if (_dockLaunchCountdown <= 0f)
        {
            BeginLaunch();
            return;
        }

        if (_gameContext.IsMenuUpPressed())
        {
            ResourceManager.Play(ResourceKey.SfxSelect);
            _dockSelectedIndex = (_dockSelectedIndex + DOCK_ROW_COUNT - 1) % DOCK_ROW_COUNT;
        }
        else if (_gameContext.IsMenuDownPressed())
        {
            ResourceManager.Play(ResourceKey.SfxSelect);
            _dockSelectedIndex = (_dockSelectedIndex + 1) % DOCK_ROW_COUNT;
        }

        if (_gameContext.IsFirePressed())
        {
            ResourceManager.Play(ResourceKey.SfxSelect);
            if (_dockSelectedIndex == DOCK_LAUNCH_ROW_INDEX)
            {
                BeginLaunch();
                return;
            }

            TryPurchaseSelectedUpgrade();
        }
    }

    /// <summary>
    /// Refuses while a drain is running or in any row that is purchased, maxed or unaffordable. A
    /// successful buy applies the tier, resizes the ship, excludes this category from the next
    /// shop, drains pixels down to the new balance, and launches at once, so one purchase ends the
    /// visit.
    /// </summary>
    void TryPurchaseSelectedUpgrade()
    {
        if (_isDrainingPixels || _player == null)
            return;

        int availablePixels = _pixelsCollected;
        int rowIndex = _dockSelectedIndex;
        if (rowIndex < 0 || rowIndex >= DOCK_UPGRADE_ROW_COUNT)
            return;
        if (_dockPurchasedThisVisit[rowIndex])
            return;
        if (_dockShopOffers[rowIndex] is not { } offer)
            return;
        if (availablePixels < offer.Cost)
            return;

        int remainingPixels = availablePixels - offer.Cost;
        _shipLoadout.ApplyTier(offer.Category);
        _player.RefreshShipWidth(_gameContext.ResourceManager);
        _dockPurchasedThisVisit[rowIndex] = true;
        _lastDockPurchaseCategory = offer.Category;
        BeginPixelDrainToward(remainingPixels);
        BeginLaunch();
    }

    /// <summary>
    /// Drains by accumulating fractional pixels: at 90 per second each 1/60 s frame adds 1.5, so
    /// frames remove 1 then 2 in turn and the count never goes below the target. Debris flies
    /// toward the HUD counter only in active-play states. Pixels that arrive during a drain also
    /// raise the target, so the drain does not eat them.
    /// </summary>
    void UpdatePixelDebris(float elapsed)
    {
        if (_isDrainingPixels)
        {
            _pixelDrainRemainder += _pixelDrainRate * elapsed;
            int toRemove = (int)_pixelDrainRemainder;
            if (toRemove > 0)
            {
                _pixelDrainRemainder -= toRemove;
                _pixelsCollected = Math.Max(_pixelDrainTarget, _pixelsCollected - toRemove);
            }

            if (_pixelsCollected <= _pixelDrainTarget)
            {
                _pixelsCollected = _pixelDrainTarget;
                ClearPixelDrain();
            }
        }

        Vector2? hudTarget = CanCollectPixelsIntoHud() && TryGetPixelsHudCollectTarget(out Vector2 hudCentre)
            ? hudCentre
            : null;

        int collected = _pixelDebris.Update(
            elapsed,
            hudTarget,
            _gameContext.VirtualWidth,
            _gameContext.VirtualHeight);

        if (collected > 0)
        {
            _pixelsCollected += collected;
            if (_isDrainingPixels)
                _pixelDrainTarget += collected;
        }
    }

    /// <summary>
    /// States in which debris may fly to the HUD counter and be counted.
    /// </summary>
    bool CanCollectPixelsIntoHud()
    {
        return _gameState is GameState.Ready
            or GameState.Playing
            or GameState.StageComplete
            or GameState.PostStageWait
            or GameState.Victory;
    }

    /// <summary>
    /// Clears the whole back buffer to the letterbox colour, then draws back to front with deferred
    /// sorting and point sampling: space fill, starfield, mothership, aliens and boss field,
    /// debris, bullets, beams, pickups, ships, HUD, and finally the overlay for the current state.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        _gameContext.BindBackBufferWithLetterbox();
        GraphicsDevice.Clear(LetterboxColor);
        ApplyLetterboxViewport();

        SpriteBatch spriteBatch = _gameContext.SpriteBatch;
        ResourceManager resources = _gameContext.ResourceManager;

        spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            SamplerState.PointClamp,
            null,
            null,
            null,
            transformMatrix: _gameContext.ScaleMatrix);

        // Fills only the logical area, so bars outside the scaled viewport keep the letterbox
        // clear colour.
        spriteBatch.Draw(_pixel, new Rectangle(0, 0, _gameContext.VirtualWidth, _gameContext.VirtualHeight), SpaceBackgroundColor);

        _starfield.Draw(spriteBatch, _pixel);
        if (_mothership != null)
        {
            Texture2D mothershipTexture = resources.GetTexture(ResourceKey.PlayerMothership);
            _mothership.Draw(spriteBatch, mothershipTexture);
        }

        _alienFormation?.Draw(spriteBatch, resources);
        _bossTopRow?.Draw(spriteBatch, resources);
        foreach (Alien outerAlien in _bossOuterAliens)
            outerAlien.Draw(spriteBatch, resources, _bossShieldUseFrameB);
        foreach (Alien shieldAlien in _bossShieldAliens)
            shieldAlien.Draw(spriteBatch, resources, _bossShieldUseFrameB);
        Texture2D bossProjectileTexture = resources.GetTexture(ResourceKey.AlienBossProjectile);
        foreach (BossProjectile bossProjectile in _bossProjectiles)
            bossProjectile.Draw(spriteBatch, bossProjectileTexture, resources);
        foreach (BossShrapnel chunk in _bossShrapnel)
            chunk.Draw(spriteBatch, resources);
        _boss?.Draw(spriteBatch, resources, _pixel);
        _pixelDebris.Draw(spriteBatch, resources.GetTexture(ResourceKey.WhitePixel));

        Texture2D alienBulletTexture = resources.GetTexture(ResourceKey.AlienBullet);
        foreach (AlienBullet bullet in _alienBullets)
            bullet.Draw(spriteBatch, alienBulletTexture);

        Texture2D beamTexture = resources.GetTexture(ResourceKey.Beam);
        foreach (Beam beam in _beams)
            beam.Draw(spriteBatch, beamTexture);

        DrawPlayfieldPowerUps(spriteBatch, resources);

        Color? invulnerabilityTint = null;
        // Flickers the invulnerable ship between blue and white at random each frame.
        // Random.Shared is used so drawing never consumes draws from the seeded _rng.
        if (IsPowerUpActive(PowerUpKind.Invulnerability))
            invulnerabilityTint = Random.Shared.Next(2) == 0 ? Color.Blue : Color.White;

        _player?.Draw(spriteBatch, resources, invulnerabilityTint);
        if (_duplicateShip.IsAlive)
            _duplicateShip.Draw(spriteBatch, resources, invulnerabilityTint);

        // Life icons and active power-up icons are hidden on the title, rules and high-score
        // screens.
        if (_gameState != GameState.Title && _gameState != GameState.TitleRules && _gameState != GameState.TitleHighScores &&
            _gameState != GameState.EnterInitials && _gameState != GameState.ShowHighScores)
        {
            DrawLives(spriteBatch, resources);
            DrawActivePowerUps(spriteBatch, resources);
        }

        DrawHud(spriteBatch, resources);
        DrawPowerUpAnnouncement(spriteBatch, resources);
        DrawDockPanel();

        if (_gameState == GameState.Title)
            DrawTitleScreen(spriteBatch, resources);
        else if (_gameState == GameState.TitleRules)
            DrawTitleRules(spriteBatch, resources);
        else if (_gameState == GameState.TitleHighScores)
            DrawHighScoreTable(spriteBatch, resources, showPressFire: true);
        else if (_gameState == GameState.EnterInitials)
            DrawEnterInitials(spriteBatch, resources);
        else if (_gameState == GameState.ShowHighScores)
            DrawHighScoreTable(spriteBatch, resources, showPressFire: false);
        else if (_gameState == GameState.Victory)
            DrawVictoryScreen(spriteBatch, resources);
        else
            DrawBanner(spriteBatch, resources);

        spriteBatch.End();
        base.Draw(gameTime);
    }

    /// <summary>
    /// Drawn only while the shop is open. The title is centred at the top; the launch row is pinned
    /// to the bottom at 92% width; the two upgrade rows share the height left. With 500 units
    /// available: (max(0, 500 − 96 − 20) − 20) / 2 = 182 each. If the content or rows end up with
    /// no height, nothing more is drawn.
    /// </summary>
    void DrawDockPanel()
    {
        if (_gameState != GameState.StageComplete || _stageCompletePhase != StageCompletePhase.AwaitSpace || _gameContext.Ui == null)
            return;

        Ui ui = _gameContext.Ui;
        ResourceManager resources = _gameContext.ResourceManager;
        SpriteBatch spriteBatch = _gameContext.SpriteBatch;
        Rectangle panelBounds = GetDockPanelBounds();
        ui.DrawFrameInnerPanel(panelBounds, 1f, 1f, DOCK_PANEL_FRAME_SCALE, true);

        Rectangle content = ui.GetInnerPanelContentRectangle(panelBounds, DOCK_PANEL_FRAME_SCALE, true);
        Rectangle inner = new(
            content.X + DOCK_PANEL_CONTENT_PADDING,
            content.Y + DOCK_PANEL_CONTENT_PADDING,
            Math.Max(0, content.Width - DOCK_PANEL_CONTENT_PADDING * 2),
            Math.Max(0, content.Height - DOCK_PANEL_CONTENT_PADDING * 2));
        if (inner.Width <= 0 || inner.Height <= 0)
            return;

        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        float titleBottom = 0f;
        if (font != null)
        {
            Vector2 titleSize = font.MeasureString(DOCK_PANEL_TITLE) * HUD_FONT_SCALE;
            titleBottom = titleSize.Y;
            DrawHudText(
                spriteBatch,
                font,
                DOCK_PANEL_TITLE,
                new Vector2(inner.X + (inner.Width - titleSize.X) * 0.5f, inner.Y),
                BannerColor);
        }

        int rowsTop = inner.Y + (int)MathF.Ceiling(titleBottom) + DOCK_PANEL_TITLE_GAP;
        int rowsAreaHeight = Math.Max(0, inner.Bottom - rowsTop);
        int upgradeRowHeight = (Math.Max(0, rowsAreaHeight - DOCK_LAUNCH_ROW_HEIGHT - DOCK_PANEL_ROW_GAP) - DOCK_PANEL_ROW_GAP) / 2;
        if (upgradeRowHeight <= 0)
            return;

        for (int row = 0; row < DOCK_UPGRADE_ROW_COUNT; row++)
        {
            Rectangle rowBounds = new(
                inner.X,
                rowsTop + row * (upgradeRowHeight + DOCK_PANEL_ROW_GAP),
                inner.Width,
                upgradeRowHeight);
            DrawDockUpgradeRow(spriteBatch, resources, ui, rowBounds, row);
        }

        int launchWidth = Math.Max(1, (int)(inner.Width * DOCK_LAUNCH_ROW_WIDTH_FRACTION));
        Rectangle launchBounds = new(
            inner.X + (inner.Width - launchWidth) / 2,
            inner.Bottom - DOCK_LAUNCH_ROW_HEIGHT,
            launchWidth,
            DOCK_LAUNCH_ROW_HEIGHT);
        DrawDockLaunchRow(spriteBatch, resources, ui, launchBounds);
    }

    /// <summary>
    /// Maps the shared focus pulse's current border brightness into 0–1, then into the
    /// selected-fill range 0.42–0.72. A pulse halfway between its limits gives 0.57.
    /// </summary>
    static float DockSelectedFillBrightness()
    {
        float pulse = (UiFocusPulse.BorderBrightness() - UiFocusPulse.BORDER_MIN) / (UiFocusPulse.BORDER_MAX - UiFocusPulse.BORDER_MIN);
        return DOCK_ROW_FILL_SELECTED_MIN + (DOCK_ROW_FILL_SELECTED_MAX - DOCK_ROW_FILL_SELECTED_MIN) * pulse;
    }

    /// <summary>
    /// Centred horizontally and pushed 48 down: at 1080 × 1080 the panel starts at (90, 238).
    /// </summary>
    Rectangle GetDockPanelBounds()
    {
        return new Rectangle(
            (_gameContext.VirtualWidth - DOCK_PANEL_WIDTH) / 2,
            (_gameContext.VirtualHeight - DOCK_PANEL_HEIGHT) / 2 + DOCK_PANEL_OFFSET_Y,
            DOCK_PANEL_WIDTH,
            DOCK_PANEL_HEIGHT);
    }

    /// <summary>
    /// The countdown is rounded up, so 29.2 s left shows 30 and the label reads 0 only when the
    /// countdown has ended.
    /// </summary>
    void DrawDockLaunchRow(SpriteBatch spriteBatch, ResourceManager resources, Ui ui, Rectangle rowBounds)
    {
        bool selected = _dockSelectedIndex == DOCK_LAUNCH_ROW_INDEX;
        float fillBrightness = selected ? DockSelectedFillBrightness() : DOCK_ROW_FILL_IDLE;
        float borderBrightness = selected ? UiFocusPulse.BorderBrightness() : DOCK_ROW_BORDER_IDLE;
        ui.DrawFrameInnerPanel(rowBounds, 1f, fillBrightness, DOCK_PANEL_FRAME_SCALE, true, borderBrightness);

        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        Rectangle content = ui.GetInnerPanelContentRectangle(rowBounds, DOCK_PANEL_FRAME_SCALE, true);
        int secondsLeft = Math.Max(0, (int)MathF.Ceiling(_dockLaunchCountdown));
        string label = $"{DOCK_LAUNCH_LABEL}    {secondsLeft}";
        Vector2 labelSize = font.MeasureString(label) * HUD_FONT_SCALE;
        Color labelColour = selected ? BannerColor : DockTextIdleColor;
        DrawHudText(
            spriteBatch,
            font,
            label,
            new Vector2(content.X + (content.Width - labelSize.X) * 0.5f, content.Y + (content.Height - labelSize.Y) * 0.5f),
            labelColour);
    }

    /// <summary>
    /// A maxed category shows its owned top-tier offer as "OWNED". A row bought this visit shows
    /// "INSTALLED". Otherwise the cost is shown. Rows neither bought nor affordable are dimmed, and
    /// selection brightens the fill and border.
    /// </summary>
    void DrawDockUpgradeRow(SpriteBatch spriteBatch, ResourceManager resources, Ui ui, Rectangle rowBounds, int rowIndex)
    {
        UpgradeCategory category = _dockShopCategories[rowIndex];
        UpgradeOffer? maybeOffer = _dockShopOffers[rowIndex];
        bool purchased = _dockPurchasedThisVisit[rowIndex];
        UpgradeOffer offer = maybeOffer ?? ShipUpgrades.GetOwnedMaxOffer(category);
        bool selected = rowIndex == _dockSelectedIndex;
        bool affordable = maybeOffer != null && !purchased && ShopAvailablePixels >= maybeOffer.Value.Cost;
        bool unavailable = !purchased && !affordable;
        float fillBrightness = !selected
            ? unavailable ? DOCK_ROW_FILL_DISABLED : DOCK_ROW_FILL_IDLE
            : DockSelectedFillBrightness();
        float borderBrightness = selected ? UiFocusPulse.BorderBrightness() : DOCK_ROW_BORDER_IDLE;
        ui.DrawFrameInnerPanel(rowBounds, 1f, fillBrightness, DOCK_PANEL_FRAME_SCALE, true, borderBrightness);

        Rectangle content = ui.GetInnerPanelContentRectangle(rowBounds, DOCK_PANEL_FRAME_SCALE, true);
        int portraitSize = Math.Max(1, content.Height - DOCK_PANEL_CONTENT_PADDING);
        Rectangle portrait = new(
            content.X + DOCK_PANEL_CONTENT_PADDING / 2,
            content.Y + (content.Height - portraitSize) / 2,
            portraitSize,
            portraitSize);

        DrawDockUpgradePortrait(spriteBatch, resources, portrait, offer.TextureKey,
            unavailable ? DockTextDimColor : selected ? Color.White : DockTextIdleColor);

        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        int textX = portrait.Right + DOCK_PANEL_PORTRAIT_GAP;
        Color nameColour = unavailable ? DockTextDimColor : selected ? BannerColor : DockTextIdleColor;
        Vector2 nameSize = font.MeasureString(offer.DisplayName) * HUD_FONT_SCALE;
        string costLine;
        Color costColour;
        if (purchased)
        {
            costLine = "INSTALLED";
            costColour = selected ? BannerColor : DockTextIdleColor;
        }
        else if (maybeOffer == null)
        {
            costLine = "OWNED";
            costColour = DockTextDimColor;
        }
        else
        {
            costLine = $"COST: {offer.Cost} PIXELS";
            costColour = unavailable ? DockTextDimColor : selected ? HudPixelsColor : DockCostIdleColor;
        }
        Vector2 costSize = font.MeasureString(costLine) * HUD_FONT_SCALE;
        const int DOCK_PANEL_TEXT_LINE_GAP = 8;
        float textBlockHeight = nameSize.Y + DOCK_PANEL_TEXT_LINE_GAP + costSize.Y;
        float textTop = content.Y + (content.Height - textBlockHeight) * 0.5f;

        DrawHudText(
            spriteBatch,
            font,
            offer.DisplayName,
            new Vector2(textX, textTop),
            nameColour);
        DrawHudText(
            spriteBatch,
            font,
            costLine,
            new Vector2(textX, textTop + nameSize.Y + DOCK_PANEL_TEXT_LINE_GAP),
            costColour);
    }

    /// <summary>
    /// Fits the texture inside the square and shrinks it to 85%, keeping its aspect. A 64×32
    /// texture in a 100 square gets min(1.5625, 3.125) × 0.85 ≈ 1.33.
    /// </summary>
    static void DrawDockUpgradePortrait(
        SpriteBatch spriteBatch,
        ResourceManager resources,
        Rectangle content,
        ResourceKey textureKey,
        Color tint)
    {
        if (content.Width <= 0 || content.Height <= 0)
            return;

        Texture2D texture = resources.GetTexture(textureKey);
        if (texture == null)
            return;

        const float DOCK_PORTRAIT_FILL = 0.85f;
        float scale = Math.Min(
            (float)content.Width / texture.Width,
            (float)content.Height / texture.Height) * DOCK_PORTRAIT_FILL;
        if (scale <= 0f)
            return;

        float drawWidth = texture.Width * scale;
        float drawHeight = texture.Height * scale;
        Vector2 position = new(
            content.X + (content.Width - drawWidth) * 0.5f,
            content.Y + (content.Height - drawHeight) * 0.5f);
        spriteBatch.Draw(texture, position, null, tint, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Draws one icon per spare life, left to right from the bottom-left padding. Nothing is drawn
    /// with one life or fewer.
    /// </summary>
    void DrawLives(SpriteBatch spriteBatch, ResourceManager resources)
    {
        int otherLives = _lives - 1;
        Texture2D icon = resources.GetTexture(ResourceKey.PlayerLife);
        if (icon == null || otherLives <= 0)
            return;

        float iconWidth = icon.Width * LIFE_ICON_SCALE;
        float iconHeight = icon.Height * LIFE_ICON_SCALE;
        float y = _gameContext.VirtualHeight - LIFE_ICON_PADDING_Y - iconHeight;

        for (int i = 0; i < otherLives; i++)
        {
            float x = LIFE_ICON_PADDING_X + i * (iconWidth + LIFE_ICON_GAP);
            spriteBatch.Draw(icon, new Vector2(x, y), null, Color.White, 0f, Vector2.Zero, LIFE_ICON_SCALE, SpriteEffects.None, 0f);
        }
    }

    void DrawTitleScreen(SpriteBatch spriteBatch, ResourceManager resources)
    {
        Texture2D logo = resources.GetTexture(ResourceKey.GameLogo);
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        Texture2D copyrightIcon = resources.GetTexture(ResourceKey.Copyright);
        float logoWidth = (logo?.Width ?? 0) * TITLE_LOGO_SCALE;
        float logoHeight = (logo?.Height ?? 0) * TITLE_LOGO_SCALE;
        Vector2 promptSize = font != null ? font.MeasureString(PRESS_FIRE_PROMPT) * HUD_FONT_SCALE : Vector2.Zero;
        Vector2 copyrightLine1Size = font != null ? font.MeasureString(TITLE_COPYRIGHT_LINE1) * HUD_FONT_SCALE : Vector2.Zero;
        Vector2 copyrightLine2Size = font != null ? font.MeasureString(TITLE_COPYRIGHT_LINE2) * HUD_FONT_SCALE : Vector2.Zero;
        float copyrightIconScale = copyrightIcon != null && copyrightLine1Size.Y > 0f
            ? (copyrightLine1Size.Y / copyrightIcon.Height) * TITLE_COPYRIGHT_ICON_SCALE
            : TITLE_COPYRIGHT_ICON_SCALE;
        float copyrightIconWidth = (copyrightIcon?.Width ?? 0) * copyrightIconScale;
        float copyrightIconHeight = (copyrightIcon?.Height ?? 0) * copyrightIconScale;
        float copyrightBandWidth = copyrightIconWidth + (copyrightIcon != null ? TITLE_COPYRIGHT_ICON_GAP : 0f) + copyrightLine1Size.X;
        float stackTotalHeight = logoHeight + (logo != null && font != null ? TITLE_LOGO_PROMPT_GAP : 0f) + promptSize.Y;
        float stackTop = (_gameContext.VirtualHeight - stackTotalHeight) * 0.5f;
        float logoX = _gameContext.VirtualWidth * 0.5f;

        if (logo != null)
            spriteBatch.Draw(logo, new Vector2(logoX - logoWidth * 0.5f, stackTop), null, Color.White, 0f, Vector2.Zero, TITLE_LOGO_SCALE, SpriteEffects.None, 0f);

        if (font == null)
            return;

        DrawFlashingPressFire(spriteBatch, font, stackTop + logoHeight + (logo != null ? TITLE_LOGO_PROMPT_GAP : 0f));

        float copyrightBlockTop = Math.Max(copyrightIconHeight, copyrightLine1Size.Y);
        float copyrightStackHeight = copyrightBlockTop + TITLE_COPYRIGHT_LINE_GAP + copyrightLine2Size.Y;
        float copyrightStackTop = _gameContext.VirtualHeight - TITLE_COPYRIGHT_BOTTOM_MARGIN - copyrightStackHeight;
        float copyrightBandLeft = logoX - copyrightBandWidth * 0.5f;
        float copyrightBandTop = copyrightStackTop + copyrightBlockTop * 0.5f;
        if (copyrightIcon != null)
        {
            spriteBatch.Draw(
                copyrightIcon,
                new Vector2(copyrightBandLeft, copyrightBandTop - copyrightIconHeight * 0.5f + TITLE_COPYRIGHT_ICON_NUDGE_Y),
                null,
                TitleCopyrightColor,
                0f,
                Vector2.Zero,
                copyrightIconScale,
                SpriteEffects.None,
                0f);
        }
        DrawHudText(
            spriteBatch,
            font,
            TITLE_COPYRIGHT_LINE1,
            new Vector2(
                copyrightBandLeft + copyrightIconWidth + (copyrightIcon != null ? TITLE_COPYRIGHT_ICON_GAP : 0f),
                copyrightBandTop - copyrightLine1Size.Y * 0.5f),
            TitleCopyrightColor);
        DrawHudText(
            spriteBatch,
            font,
            TITLE_COPYRIGHT_LINE2,
            new Vector2(logoX - copyrightLine2Size.X * 0.5f, copyrightStackTop + copyrightBlockTop + TITLE_COPYRIGHT_LINE_GAP),
            TitleCopyrightColor);
    }

    /// <summary>
    /// The title top comes from the high-score layout, so the title does not jump when the attract
    /// screens alternate. Intro lines are drawn at their full-line centred x, so the typed part
    /// grows rightward from a fixed start. Score rows go into two columns: kind k goes to column (k
    /// − 1) % 2 and row (k − 1) / 2.
    /// </summary>
    void DrawTitleRules(SpriteBatch spriteBatch, ResourceManager resources)
    {
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        Vector2 titleSize = font.MeasureString(RULES_OF_PLAY_TITLE) * HUD_FONT_SCALE;
        Vector2 line1ASize = font.MeasureString(RULES_LINE1_A) * HUD_FONT_SCALE;
        Vector2 line1BSize = font.MeasureString(RULES_LINE1_B) * HUD_FONT_SCALE;
        Vector2 line2Size = font.MeasureString(RULES_LINE2) * HUD_FONT_SCALE;
        Vector2 line3Size = font.MeasureString(RULES_LINE3) * HUD_FONT_SCALE;
        // Column width comes from the kind 8 score line, and every row uses that width.
        string scoreLineProbe = FormatRulesScoreLine(Alien.PointsForKind(8));
        Vector2 scoreLineSize = font.MeasureString(scoreLineProbe) * HUD_FONT_SCALE;
        float rowLineGap = line1ASize.Y;
        float alienColumnWidth = 0f;
        float alienRowHeight = 0f;
        for (int kind = 1; kind <= RULES_ALIEN_SCORE_COUNT; kind++)
        {
            Texture2D frame = resources.GetTexture(RulesAlienFrame(kind, useFrameB: false));
            if (frame != null)
            {
                alienColumnWidth = Math.Max(alienColumnWidth, frame.Width * AlienFormation.ANIMATED_ALIEN_DRAW_SCALE);
                alienRowHeight = Math.Max(alienRowHeight, frame.Height * AlienFormation.ANIMATED_ALIEN_DRAW_SCALE);
            }
        }

        float introStackHeight = line1ASize.Y + RULES_WRAPPED_LINE_GAP + line1BSize.Y + rowLineGap + line2Size.Y + rowLineGap + line3Size.Y;
        float scoreRowHeight = Math.Max(alienRowHeight, scoreLineSize.Y);
        float scoreBlockWidth = alienColumnWidth + RULES_SPRITE_SCORE_GAP + scoreLineSize.X;
        float totalWidth = scoreBlockWidth * RULES_SCORE_COLUMNS + RULES_COLUMN_GAP;
        // Rounding-up division: (8 + 2 − 1) / 2 = 4 rows.
        int scoreRowCount = (RULES_ALIEN_SCORE_COUNT + RULES_SCORE_COLUMNS - 1) / RULES_SCORE_COLUMNS;
        float scoresHeight = scoreRowCount * scoreRowHeight + (scoreRowCount - 1) * RULES_ROW_GAP;
        float titleTop = GetAttractHighScoreTitleTop(font, showPressFire: true);
        float centreX = _gameContext.VirtualWidth * 0.5f;
        float leftBlockX = centreX - totalWidth * 0.5f;
        float rightBlockX = leftBlockX + scoreBlockWidth + RULES_COLUMN_GAP;

        DrawHudText(spriteBatch, font, RULES_OF_PLAY_TITLE,
            new Vector2(centreX - titleSize.X * 0.5f, titleTop), BannerColor);

        float introTop = titleTop + titleSize.Y + HIGH_SCORE_TITLE_GAP;
        float[] introLineTops =
        [
            introTop,
            introTop + line1ASize.Y + RULES_WRAPPED_LINE_GAP,
            introTop + line1ASize.Y + RULES_WRAPPED_LINE_GAP + line1BSize.Y + rowLineGap,
            introTop + line1ASize.Y + RULES_WRAPPED_LINE_GAP + line1BSize.Y + rowLineGap + line2Size.Y + rowLineGap
        ];
        Vector2[] introSizes = [line1ASize, line1BSize, line2Size, line3Size];
        Color[] introColours = [RulesIntroColor1, RulesIntroColor1, RulesIntroColor2, RulesIntroColor3];
        for (int i = 0; i < RulesIntroLines.Length; i++)
        {
            string visible = GetRulesIntroVisibleText(i);
            if (visible.Length == 0)
                continue;
            float lineX = introSizes[i].X;
            DrawHudText(spriteBatch, font, visible, new Vector2(centreX - lineX * 0.5f, introLineTops[i]), introColours[i]);
        }

        float revealTop = introTop + introStackHeight + RULES_INTRO_TO_CHART_GAP;
        int revealCount = Math.Clamp(_rulesRevealCount, 0, RULES_ALIEN_SCORE_COUNT);
        for (int kind = 1; kind <= revealCount; kind++)
        {
            int pairIndex = kind - 1;
            int column = pairIndex % RULES_SCORE_COLUMNS;
            int row = pairIndex / RULES_SCORE_COLUMNS;
            float columnX = column == 0 ? leftBlockX : rightBlockX;
            float rowCentreY = revealTop + row * (scoreRowHeight + RULES_ROW_GAP) + scoreRowHeight * 0.5f;
            DrawRulesAlienScoreEntry(spriteBatch, resources, font, kind, columnX, rowCentreY, alienColumnWidth);
        }

        float pressFireTop = revealTop + scoresHeight + RULES_INTRO_TO_CHART_GAP;
        DrawFlashingPressFire(spriteBatch, font, pressFireTop);
    }

    /// <summary>
    /// Repeats DrawHighScoreTable's height sums, including its literal 48, so the two stay aligned
    /// only while both change together.
    /// </summary>
    float GetAttractHighScoreTitleTop(SpriteFont font, bool showPressFire)
    {
        Vector2 titleSize = font.MeasureString(HIGH_SCORES_TITLE) * HUD_FONT_SCALE;
        // Rows are sized from a sample with wide initials and six digits, so the layout does not
        // depend on the real entries.
        string sampleLine = FormatHighScoreLine(1, "WWW", 999999);
        Vector2 lineSize = font.MeasureString(sampleLine) * HUD_FONT_SCALE;
        Vector2 promptSize = showPressFire ? font.MeasureString(PRESS_FIRE_PROMPT) * HUD_FONT_SCALE : Vector2.Zero;
        float linesHeight = HighScoreTable.CAPACITY * lineSize.Y + (HighScoreTable.CAPACITY - 1) * HIGH_SCORE_LINE_GAP;
        float totalHeight = titleSize.Y + HIGH_SCORE_TITLE_GAP + linesHeight
            + (showPressFire ? 48f + promptSize.Y : 0f);
        return (_gameContext.VirtualHeight - totalHeight) * 0.5f;
    }

    /// <summary>
    /// Earlier lines show in full and later lines not at all. The current line shows its typed
    /// prefix until the intro is complete.
    /// </summary>
    string GetRulesIntroVisibleText(int lineIndex)
    {
        if (lineIndex < _rulesIntroLineIndex)
            return RulesIntroLines[lineIndex];
        if (lineIndex > _rulesIntroLineIndex)
            return string.Empty;
        if (_rulesIntroComplete)
            return RulesIntroLines[lineIndex];

        string line = RulesIntroLines[lineIndex];
        int visibleLength = Math.Clamp(_rulesTypedChars, 0, line.Length);
        return visibleLength > 0 ? line[..visibleLength] : string.Empty;
    }

    void DrawRulesAlienScoreEntry(
        SpriteBatch spriteBatch,
        ResourceManager resources,
        SpriteFont font,
        int kind,
        float columnX,
        float rowCentreY,
        float alienColumnWidth)
    {
        Texture2D spriteFrame = resources.GetTexture(RulesAlienFrame(kind, _rulesUseFrameB));
        if (spriteFrame != null)
        {
            float entryScale = AlienFormation.ANIMATED_ALIEN_DRAW_SCALE;
            float drawWidth = spriteFrame.Width * entryScale;
            float drawHeight = spriteFrame.Height * entryScale;
            float drawX = columnX + (alienColumnWidth - drawWidth) * 0.5f;
            float drawY = rowCentreY - drawHeight * 0.5f;
            spriteBatch.Draw(spriteFrame, new Vector2(drawX, drawY), null, Color.White, 0f,
                Vector2.Zero, entryScale, SpriteEffects.None, 0f);
        }

        string line = FormatRulesScoreLine(Alien.PointsForKind(kind));
        Vector2 lineSize = font.MeasureString(line) * HUD_FONT_SCALE;
        float textX = columnX + alienColumnWidth + RULES_SPRITE_SCORE_GAP;
        float textY = rowCentreY - lineSize.Y * 0.5f;
        DrawHudText(spriteBatch, font, line, new Vector2(textX, textY), BannerColor);
    }

    static string FormatRulesScoreLine(int points)
    {
        return $"=  {points} POINTS";
    }

    /// <summary>
    /// Any kind outside 2–8 uses the kind-1 frames.
    /// </summary>
    static ResourceKey RulesAlienFrame(int kind, bool useFrameB)
    {
        return kind switch
        {
            2 => useFrameB ? ResourceKey.Alien02B : ResourceKey.Alien02A,
            3 => useFrameB ? ResourceKey.Alien03B : ResourceKey.Alien03A,
            4 => useFrameB ? ResourceKey.Alien04B : ResourceKey.Alien04A,
            5 => useFrameB ? ResourceKey.Alien05B : ResourceKey.Alien05A,
            6 => useFrameB ? ResourceKey.Alien06B : ResourceKey.Alien06A,
            7 => useFrameB ? ResourceKey.Alien07B : ResourceKey.Alien07A,
            8 => useFrameB ? ResourceKey.Alien08B : ResourceKey.Alien08A,
            _ => useFrameB ? ResourceKey.Alien01B : ResourceKey.Alien01A
        };
    }

    /// <summary>
    /// Height is reserved for the table's full capacity even if it holds fewer entries, so the
    /// title stays put as the table fills.
    /// </summary>
    void DrawHighScoreTable(SpriteBatch spriteBatch, ResourceManager resources, bool showPressFire)
    {
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null || _highScoreTable == null)
            return;

        Vector2 titleSize = font.MeasureString(HIGH_SCORES_TITLE) * HUD_FONT_SCALE;
        string sampleLine = FormatHighScoreLine(1, "WWW", 999999);
        Vector2 lineSize = font.MeasureString(sampleLine) * HUD_FONT_SCALE;
        Vector2 promptSize = showPressFire ? font.MeasureString(PRESS_FIRE_PROMPT) * HUD_FONT_SCALE : Vector2.Zero;
        float linesHeight = HighScoreTable.CAPACITY * lineSize.Y + (HighScoreTable.CAPACITY - 1) * HIGH_SCORE_LINE_GAP;
        float totalHeight = titleSize.Y + HIGH_SCORE_TITLE_GAP + linesHeight
            + (showPressFire ? 48f + promptSize.Y : 0f);
        float stackTop = (_gameContext.VirtualHeight - totalHeight) * 0.5f;

        DrawHudText(spriteBatch, font, HIGH_SCORES_TITLE, new Vector2((_gameContext.VirtualWidth - titleSize.X) * 0.5f, stackTop), BannerColor);

        float lineY = stackTop + titleSize.Y + HIGH_SCORE_TITLE_GAP;
        for (int i = 0; i < _highScoreTable.Entries.Count; i++)
        {
            HighScoreEntry entry = _highScoreTable.Entries[i];
            string line = FormatHighScoreLine(i + 1, entry.Initials, entry.Score);
            Vector2 lineWidth = font.MeasureString(line) * HUD_FONT_SCALE;
            Color lineColour = HighScoreRankColors[i % HighScoreRankColors.Length];
            DrawHudText(spriteBatch, font, line, new Vector2((_gameContext.VirtualWidth - lineWidth.X) * 0.5f, lineY), lineColour);
            lineY += lineSize.Y + HIGH_SCORE_LINE_GAP;
        }

        if (showPressFire)
        {
            // lineY already includes one trailing row gap, so it is subtracted to place the prompt
            // exactly 48 below the last row.
            float promptTop = lineY + 48f - HIGH_SCORE_LINE_GAP;
            DrawFlashingPressFire(spriteBatch, font, promptTop);
        }
    }

    /// <summary>
    /// Stacks the prompt, the rounded-up countdown, the slots and the alphabet strip, and centres
    /// the whole block vertically.
    /// </summary>
    void DrawEnterInitials(SpriteBatch spriteBatch, ResourceManager resources)
    {
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        Vector2 promptSize = font.MeasureString(ENTER_INITIALS_PROMPT) * HUD_FONT_SCALE;
        string timerText = ((int)MathF.Ceiling(_initialsCountdown)).ToString();
        Vector2 timerSize = font.MeasureString(timerText) * HUD_FONT_SCALE;
        string slotsText = FormatInitialsSlots();
        Vector2 slotsSize = font.MeasureString(slotsText) * HUD_FONT_SCALE;
        float slotLineHeight = slotsSize.Y;
        float alphabetRowHeight = slotLineHeight;
        float totalHeight = promptSize.Y + INITIALS_PROMPT_GAP + timerSize.Y + INITIALS_SLOTS_GAP + slotLineHeight + INITIALS_ALPHABET_GAP + alphabetRowHeight;
        float top = (_gameContext.VirtualHeight - totalHeight) * 0.5f;

        DrawHudText(spriteBatch, font, ENTER_INITIALS_PROMPT, new Vector2((_gameContext.VirtualWidth - promptSize.X) * 0.5f, top), BannerColor);
        top += promptSize.Y + INITIALS_PROMPT_GAP;

        DrawHudText(spriteBatch, font, timerText, new Vector2((_gameContext.VirtualWidth - timerSize.X) * 0.5f, top), VictoryTotalScoreColor);
        top += timerSize.Y + INITIALS_SLOTS_GAP;

        DrawHudText(spriteBatch, font, slotsText, new Vector2((_gameContext.VirtualWidth - slotsSize.X) * 0.5f, top), BannerColor);
        top += slotLineHeight + INITIALS_ALPHABET_GAP;

        DrawInitialsAlphabetStrip(spriteBatch, font, resources, top);
    }

    /// <summary>
    /// Shows 11 cells centred on the selection, wrapping around the 29 entries. Each cell is at
    /// least 36 wide and each entry is centred in its cell; the strip is centred horizontally.
    /// </summary>
    void DrawInitialsAlphabetStrip(SpriteBatch spriteBatch, SpriteFont font, ResourceManager resources, float y)
    {
        int half = INITIALS_VISIBLE_CHARS / 2;
        int[] visibleIndices = new int[INITIALS_VISIBLE_CHARS];
        float[] entryWidths = new float[INITIALS_VISIBLE_CHARS];
        float[] cellWidths = new float[INITIALS_VISIBLE_CHARS];
        bool[] isSelected = new bool[INITIALS_VISIBLE_CHARS];

        float letterHeight = font.MeasureString("A").Y * HUD_FONT_SCALE;
        Texture2D charBack = resources.GetTexture(ResourceKey.CharBack);
        Texture2D charEnd = resources.GetTexture(ResourceKey.CharEnd);

        float stripWidth = 0f;
        for (int slot = 0; slot < INITIALS_VISIBLE_CHARS; slot++)
        {
            int offset = slot - half;
            // The offset can be as low as −5. Adding 29 × 4 keeps the sum non-negative before %,
            // so index 0 shows entries 24–28 to its left.
            int alphaIndex = (_initialsAlphabetIndex + offset + INITIALS_ALPHABET_COUNT * 4) % INITIALS_ALPHABET_COUNT;
            visibleIndices[slot] = alphaIndex;
            entryWidths[slot] = GetAlphabetEntryWidth(alphaIndex, font, charBack, charEnd);
            cellWidths[slot] = Math.Max(INITIALS_CHAR_SPACING, entryWidths[slot]);
            isSelected[slot] = offset == 0;
            stripWidth += cellWidths[slot];
        }

        float x = (_gameContext.VirtualWidth - stripWidth) * 0.5f;
        for (int slot = 0; slot < INITIALS_VISIBLE_CHARS; slot++)
        {
            Color colour = isSelected[slot] ? GetInitialsSelectedFlashColor() : InitialsIdleColor;
            float entryX = x + (cellWidths[slot] - entryWidths[slot]) * 0.5f;
            DrawAlphabetEntry(spriteBatch, font, visibleIndices[slot], new Vector2(entryX, y), colour, letterHeight,
                charBack, charEnd);
            x += cellWidths[slot];
        }
    }

    /// <summary>
    /// Switches colour every two frames: frames 0–1 white, 2–3 blue, and so on.
    /// </summary>
    Color GetInitialsSelectedFlashColor()
    {
        int colourIndex = (_initialsFlashFrame / INITIALS_FLASH_FRAMES_PER_COLOUR) % 2;
        return colourIndex == 0 ? InitialsSelectedColorA : InitialsSelectedColorB;
    }

    /// <summary>
    /// Back and end icons take their scaled texture width, or 36 × 0.5 when the texture is missing.
    /// Letters take their measured glyph width.
    /// </summary>
    static float GetAlphabetEntryWidth(int index, SpriteFont font, Texture2D charBack, Texture2D charEnd)
    {
        return index switch
        {
            INITIALS_BACK_INDEX => (charBack?.Width ?? 36f) * INITIALS_ICON_SCALE,
            INITIALS_END_INDEX => (charEnd?.Width ?? 36f) * INITIALS_ICON_SCALE,
            _ => font.MeasureString(INITIALS_ALPHABET[index].ToString()).X * HUD_FONT_SCALE
        };
    }

    /// <summary>
    /// Icons are scaled by 0.5 and bottom-aligned to the letter height, less a small nudge, so they
    /// sit on the text baseline. A missing icon draws nothing.
    /// </summary>
    static void DrawAlphabetEntry(SpriteBatch spriteBatch, SpriteFont font, int index, Vector2 position, Color colour,
        float letterHeight, Texture2D charBack, Texture2D charEnd)
    {
        if (index == INITIALS_BACK_INDEX || index == INITIALS_END_INDEX)
        {
            Texture2D icon = index == INITIALS_BACK_INDEX ? charBack : charEnd;
            if (icon == null)
                return;

            float drawHeight = icon.Height * INITIALS_ICON_SCALE;
            float y = position.Y + letterHeight - drawHeight - INITIALS_ICON_BASELINE_NUDGE;
            spriteBatch.Draw(
                icon,
                new Vector2(position.X, y),
                null,
                colour,
                0f,
                Vector2.Zero,
                INITIALS_ICON_SCALE,
                SpriteEffects.None,
                0f);
            return;
        }

        DrawHudText(spriteBatch, font, INITIALS_ALPHABET[index].ToString(), position, colour);
    }

    /// <summary>
    /// Shows every empty slot as an underscore, so the number of remaining initials is visible.
    /// </summary>
    string FormatInitialsSlots()
    {
        char[] chars = new char[HighScoreTable.INITIALS_LENGTH];
        for (int i = 0; i < chars.Length; i++)
        {
            char c = _initialsBuffer[i];
            chars[i] = c == ' ' ? '_' : c;
        }

        if (_initialsSlotIndex < HighScoreTable.INITIALS_LENGTH && _initialsBuffer[_initialsSlotIndex] == ' ')
            chars[_initialsSlotIndex] = '_';

        return new string(chars);
    }

    /// <summary>
    /// Rank is right-aligned in two columns and the score in six, padded with spaces, so "1.  ABC
    /// 12345" lines up under "10." rows.
    /// </summary>
    static string FormatHighScoreLine(int rank, string initials, int score)
    {
        string initialsText = HighScoreTable.NormalizeInitials(initials);
        return $"{rank,2}.  {initialsText}   {score,6}";
    }

    /// <summary>
    /// Shown for the first half of each cycle: floor(t × 2 × 2) % 2 toggles every 0.25 s, so at t =
    /// 0.3 the prompt is hidden.
    /// </summary>
    void DrawFlashingPressFire(SpriteBatch spriteBatch, SpriteFont font, float promptY)
    {
        int flashPhase = (int)(_bannerFlashTimer * TITLE_FLASH_HZ * 2f) % 2;
        if (flashPhase != 0)
            return;

        Vector2 promptSize = font.MeasureString(PRESS_FIRE_PROMPT) * HUD_FONT_SCALE;
        Vector2 promptPos = new((_gameContext.VirtualWidth - promptSize.X) * 0.5f, promptY);
        DrawHudText(spriteBatch, font, PRESS_FIRE_PROMPT, promptPos, BannerColor);
    }

    /// <summary>
    /// Draws nothing until the banner starts typing. Each part appears once its phase is reached,
    /// using the VictoryPhase order. Vertical spacing is always reserved for the congratulations
    /// lines, so the score block never moves.
    /// </summary>
    void DrawVictoryScreen(SpriteBatch spriteBatch, ResourceManager resources)
    {
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null || _victoryPhase == VictoryPhase.WaitFlyAway)
            return;

        // Labels start at the widest label's scaled width plus a gap, followed by a 200-wide value
        // column. Values are right-aligned to valueRight.
        float scoreBlockWidth = Math.Max(
                font.MeasureString(VICTORY_LABEL_SCORE).X,
                Math.Max(
                    font.MeasureString(VICTORY_LABEL_MOTHERSHIP).X,
                    Math.Max(
                        font.MeasureString(VICTORY_LABEL_PIXELS).X,
                        Math.Max(font.MeasureString(VICTORY_LABEL_LIVES).X, font.MeasureString(VICTORY_LABEL_TOTAL).X)))) * HUD_FONT_SCALE
            + VICTORY_SCORE_LABEL_VALUE_GAP
            + VICTORY_SCORE_VALUE_WIDTH;
        float blockLeft = (_gameContext.VirtualWidth - scoreBlockWidth) * 0.5f;
        float valueRight = blockLeft + scoreBlockWidth;

        float y = _gameContext.VirtualHeight * 0.22f;
        Vector2 bannerMeasure = font.MeasureString(VICTORY_BANNER) * HUD_FONT_SCALE;
        string bannerShow = _victoryPhase == VictoryPhase.TypeBanner
            ? VICTORY_BANNER[.._victoryTypedChars]
            : VICTORY_BANNER;
        if (bannerShow.Length > 0)
        {
            DrawHudText(
                spriteBatch,
                font,
                bannerShow,
                new Vector2((_gameContext.VirtualWidth - bannerMeasure.X) * 0.5f, y),
                BannerColor);
        }

        y += bannerMeasure.Y + VICTORY_CONGRATS_BODY_GAP;

        Vector2 congrats1Size = font.MeasureString(VICTORY_CONGRATS_LINE1) * HUD_FONT_SCALE;
        Vector2 congrats2Size = font.MeasureString(VICTORY_CONGRATS_LINE2) * HUD_FONT_SCALE;
        Vector2 congrats3Size = font.MeasureString(VICTORY_CONGRATS_LINE3) * HUD_FONT_SCALE;
        float congrats1X = (_gameContext.VirtualWidth - congrats1Size.X) * 0.5f;
        float congrats2X = (_gameContext.VirtualWidth - congrats2Size.X) * 0.5f;
        float congrats3X = (_gameContext.VirtualWidth - congrats3Size.X) * 0.5f;

        if (_victoryPhase >= VictoryPhase.TypeCongratsTitle)
        {
            string congrats1Show = _victoryPhase == VictoryPhase.TypeCongratsTitle
                ? VICTORY_CONGRATS_LINE1[.._victoryTypedChars]
                : VICTORY_CONGRATS_LINE1;
            if (congrats1Show.Length > 0)
                DrawHudText(spriteBatch, font, congrats1Show, new Vector2(congrats1X, y), VictoryCongratsLine1Color);
        }

        y += congrats1Size.Y + VICTORY_CONGRATS_BODY_GAP;

        if (_victoryPhase >= VictoryPhase.TypeCongratsBody)
        {
            int bodyTyped = _victoryPhase == VictoryPhase.TypeCongratsBody
                ? _victoryTypedChars
                : VictoryCongratsBodyTotalChars;
            int line2Visible = Math.Clamp(bodyTyped, 0, VICTORY_CONGRATS_LINE2.Length);
            if (line2Visible > 0)
            {
                DrawHudText(spriteBatch, font, VICTORY_CONGRATS_LINE2[..line2Visible], new Vector2(congrats2X, y), VictoryCongratsBodyColor);
            }
            y += congrats2Size.Y + VICTORY_LINE_GAP / 2f;

            int line3Visible = Math.Clamp(bodyTyped - VICTORY_CONGRATS_LINE2.Length, 0, VICTORY_CONGRATS_LINE3.Length);
            if (line3Visible > 0)
            {
                DrawHudText(spriteBatch, font, VICTORY_CONGRATS_LINE3[..line3Visible], new Vector2(congrats3X, y), VictoryCongratsBodyColor);
            }
            y += congrats3Size.Y + VICTORY_SCORES_TOP_GAP;
        }
        else
        {
            y += congrats2Size.Y + VICTORY_LINE_GAP / 2f + congrats3Size.Y + VICTORY_SCORES_TOP_GAP;
        }

        DrawVictoryScoreRow(spriteBatch, font, VictoryPhase.ScoreCombatLabel, VictoryPhase.ScoreCombatValue,
            VICTORY_LABEL_SCORE, _victoryBaseScore, blockLeft, valueRight, BannerColor, ref y);
        DrawVictoryScoreRow(spriteBatch, font, VictoryPhase.ScoreMothershipLabel, VictoryPhase.ScoreMothershipValue,
            VICTORY_LABEL_MOTHERSHIP, _victoryMothershipBonus, blockLeft, valueRight, VictoryMothershipBonusColor, ref y);
        DrawVictoryScoreRow(spriteBatch, font, VictoryPhase.ScorePixelsLabel, VictoryPhase.ScorePixelsValue,
            VICTORY_LABEL_PIXELS, _victoryPixelsBonus, blockLeft, valueRight, HudPixelsColor, ref y);
        DrawVictoryScoreRow(spriteBatch, font, VictoryPhase.ScoreLivesLabel, VictoryPhase.ScoreLivesValue,
            VICTORY_LABEL_LIVES, _victoryLivesBonus, blockLeft, valueRight, VictoryLivesBonusColor, ref y);
        DrawVictoryScoreRow(spriteBatch, font, VictoryPhase.ScoreTotalLabel, VictoryPhase.ScoreTotalValue,
            VICTORY_LABEL_TOTAL, _victoryTotalScore, blockLeft, valueRight, VictoryTotalScoreColor, ref y);
    }

    /// <summary>
    /// Skips a row whose label phase has not started; it also skips a row with no label characters
    /// typed yet. During the label phase the label types in. The value appears from its value phase
    /// onward: it counts up while in that phase and is shown in full afterwards. y advances only
    /// when the row was drawn.
    /// </summary>
    void DrawVictoryScoreRow(
        SpriteBatch spriteBatch,
        SpriteFont font,
        VictoryPhase labelPhase,
        VictoryPhase valuePhase,
        string label,
        int targetValue,
        float blockLeft,
        float valueRight,
        Color colour,
        ref float y)
    {
        if (_victoryPhase < labelPhase)
            return;

        string labelText = _victoryPhase == labelPhase
            ? label[..Math.Min(_victoryTypedChars, label.Length)]
            : label;
        if (labelText.Length == 0)
            return;

        Vector2 labelMeasure = font.MeasureString(labelText) * HUD_FONT_SCALE;
        DrawHudText(spriteBatch, font, labelText, new Vector2(blockLeft, y), colour);

        if (_victoryPhase >= valuePhase)
        {
            // The counted value is truncated, so the display reaches the full number only on the
            // frame the count finishes.
            int displayValue = _victoryPhase == valuePhase ? (int)_victoryCountDisplay : targetValue;
            string valueText = displayValue.ToString();
            Vector2 valueMeasure = font.MeasureString(valueText) * HUD_FONT_SCALE;
            DrawHudText(spriteBatch, font, valueText, new Vector2(valueRight - valueMeasure.X, y), colour);
        }

        y += labelMeasure.Y + VICTORY_LINE_GAP;
    }

    void DrawPowerUpAnnouncement(SpriteBatch spriteBatch, ResourceManager resources)
    {
        if (_powerUpAnnounceTimer <= 0f || string.IsNullOrEmpty(_powerUpAnnounceText))
            return;

        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        Vector2 size = font.MeasureString(_powerUpAnnounceText) * HUD_FONT_SCALE;
        Vector2 position = new(
            (_gameContext.VirtualWidth - size.X) * 0.5f,
            (_gameContext.VirtualHeight - size.Y) * 0.5f);
        DrawHudText(spriteBatch, font, _powerUpAnnounceText, position, Color.White);
    }

    /// <summary>
    /// Draws the centred banner for the remaining states. Mission brief has its own two-line text.
    /// Ready shows the stage or "READY". Stage complete shows its phase text, and "DOCKING" flashes
    /// at the prompt rate. Game over shows its banner. Every other case shows nothing.
    /// </summary>
    void DrawBanner(SpriteBatch spriteBatch, ResourceManager resources)
    {
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        if (_gameState == GameState.MissionBrief)
        {
            DrawMissionBrief(spriteBatch, font);
            return;
        }

        string text = null;
        bool flash = false;
        if (_gameState == GameState.Ready)
            text = _readyShowsStageNumber ? $"STAGE {_stageNumber}" : "READY";
        else if (_gameState == GameState.StageComplete)
        {
            text = _stageCompletePhase switch
            {
                StageCompletePhase.ReturnToPad => "STAGE COMPLETE!",
                StageCompletePhase.StageCompleteHold => "STAGE COMPLETE!",
                StageCompletePhase.BannerClear => null,
                StageCompletePhase.MothershipApproach => "DOCKING",
                StageCompletePhase.Dock => "DOCKING",
                _ => null
            };
            flash = _stageCompletePhase is StageCompletePhase.MothershipApproach or StageCompletePhase.Dock;
        }
        else if (_gameState == GameState.GameOver)
            text = "GAME OVER";

        if (text == null)
            return;

        if (flash)
        {
            int flashPhase = (int)(_bannerFlashTimer * TITLE_FLASH_HZ * 2f) % 2;
            if (flashPhase != 0)
                return;
        }

        Vector2 size = font.MeasureString(text) * HUD_FONT_SCALE;
        Vector2 position = new((_gameContext.VirtualWidth - size.X) * 0.5f, (_gameContext.VirtualHeight - size.Y) * 0.5f);
        DrawHudText(spriteBatch, font, text, position, BannerColor);
    }

    /// <summary>
    /// Drawn only after the pre-intro delay, and before the post-music hold has started.
    /// </summary>
    void DrawMissionBrief(SpriteBatch spriteBatch, SpriteFont font)
    {
        if (_missionBriefPreIntroRemaining > 0f || _missionBriefWaitRemaining >= 0f)
            return;

        Vector2 size1 = font.MeasureString(MISSION_BRIEF_LINE1) * HUD_FONT_SCALE;
        Vector2 size2 = font.MeasureString(MISSION_BRIEF_LINE2) * HUD_FONT_SCALE;
        float totalHeight = size1.Y + MISSION_BRIEF_LINE_GAP + size2.Y;
        float top = (_gameContext.VirtualHeight - totalHeight) * 0.5f;

        DrawHudText(
            spriteBatch,
            font,
            MISSION_BRIEF_LINE1,
            new Vector2((_gameContext.VirtualWidth - size1.X) * 0.5f, top),
            VictoryCongratsBodyColor);
        DrawHudText(
            spriteBatch,
            font,
            MISSION_BRIEF_LINE2,
            new Vector2((_gameContext.VirtualWidth - size2.X) * 0.5f, top + size1.Y + MISSION_BRIEF_LINE_GAP),
            VictoryCongratsBodyColor);
    }

    /// <summary>
    /// Four label-over-value blocks (stage, pixels, score, high score), each centred within its
    /// block. Numbers are padded to six digits with "D6".
    /// </summary>
    void DrawHud(SpriteBatch spriteBatch, ResourceManager resources)
    {
        SpriteFont font = resources.GetFont(ResourceKey.MainFont);
        if (font == null)
            return;

        HudLayout hud = MeasureHudLayout(font);

        DrawHudText(spriteBatch, font, "STAGE", new Vector2(hud.StageX + (hud.StageBlockWidth - hud.StageLabelSize.X) * 0.5f, HUD_TOP_MARGIN), HudLabelColor);
        DrawHudText(spriteBatch, font, _stageNumber.ToString(), new Vector2(hud.StageX + (hud.StageBlockWidth - hud.StageValueSize.X) * 0.5f, hud.ValueY), HudValueColor);

        DrawHudText(spriteBatch, font, "PIXELS", new Vector2(hud.PixelsX + (hud.PixelsBlockWidth - hud.PixelsLabelSize.X) * 0.5f, HUD_TOP_MARGIN), HudPixelsColor);
        DrawHudText(spriteBatch, font, _pixelsCollected.ToString("D6"), new Vector2(hud.PixelsX + (hud.PixelsBlockWidth - hud.PixelsValueSize.X) * 0.5f, hud.ValueY), HudPixelsColor);

        DrawHudText(spriteBatch, font, "SCORE", new Vector2(hud.ScoreX + (hud.ScoreBlockWidth - hud.ScoreLabelSize.X) * 0.5f, HUD_TOP_MARGIN), HudLabelColor);
        DrawHudText(spriteBatch, font, _score.ToString("D6"), new Vector2(hud.ScoreX + (hud.ScoreBlockWidth - hud.ScoreValueSize.X) * 0.5f, hud.ValueY), HudValueColor);

        DrawHudText(spriteBatch, font, "HIGH SCORE", new Vector2(hud.HighX + (hud.HighBlockWidth - hud.HighLabelSize.X) * 0.5f, HUD_TOP_MARGIN), HudLabelColor);
        DrawHudText(spriteBatch, font, _highScore.ToString("D6"), new Vector2(hud.HighX + (hud.HighBlockWidth - hud.HighValueSize.X) * 0.5f, hud.ValueY), HudValueColor);
    }

    /// <summary>
    /// Each block is as wide as its wider line, blocks are 64 apart, and the row is centred. Values
    /// change width as they grow, so the layout is re-measured on every call. The collect point is
    /// midway between the label top and the value bottom; the value centre is where the loss burst
    /// starts.
    /// </summary>
    HudLayout MeasureHudLayout(SpriteFont font)
    {
        const string stageLabel = "STAGE";
        const string pixelsLabel = "PIXELS";
        const string scoreLabel = "SCORE";
        const string highLabel = "HIGH SCORE";

        string stageValue = _stageNumber.ToString();
        string pixelsValue = _pixelsCollected.ToString("D6");
        string scoreValue = _score.ToString("D6");
        string highValue = _highScore.ToString("D6");

        Vector2 stageLabelSize = font.MeasureString(stageLabel) * HUD_FONT_SCALE;
        Vector2 stageValueSize = font.MeasureString(stageValue) * HUD_FONT_SCALE;
        Vector2 pixelsLabelSize = font.MeasureString(pixelsLabel) * HUD_FONT_SCALE;
        Vector2 pixelsValueSize = font.MeasureString(pixelsValue) * HUD_FONT_SCALE;
        Vector2 scoreLabelSize = font.MeasureString(scoreLabel) * HUD_FONT_SCALE;
        Vector2 scoreValueSize = font.MeasureString(scoreValue) * HUD_FONT_SCALE;
        Vector2 highLabelSize = font.MeasureString(highLabel) * HUD_FONT_SCALE;
        Vector2 highValueSize = font.MeasureString(highValue) * HUD_FONT_SCALE;

        float stageBlockWidth = Math.Max(stageLabelSize.X, stageValueSize.X);
        float pixelsBlockWidth = Math.Max(pixelsLabelSize.X, pixelsValueSize.X);
        float scoreBlockWidth = Math.Max(scoreLabelSize.X, scoreValueSize.X);
        float highBlockWidth = Math.Max(highLabelSize.X, highValueSize.X);

        float totalHudWidth = stageBlockWidth + HUD_CENTER_GAP + pixelsBlockWidth + HUD_CENTER_GAP
            + scoreBlockWidth + HUD_CENTER_GAP + highBlockWidth;
        float stageX = (_gameContext.VirtualWidth - totalHudWidth) * 0.5f;
        float pixelsX = stageX + stageBlockWidth + HUD_CENTER_GAP;
        float scoreX = pixelsX + pixelsBlockWidth + HUD_CENTER_GAP;
        float highX = scoreX + scoreBlockWidth + HUD_CENTER_GAP;

        float labelBandHeight = Math.Max(stageLabelSize.Y, Math.Max(pixelsLabelSize.Y, Math.Max(scoreLabelSize.Y, highLabelSize.Y)));
        float valueY = HUD_TOP_MARGIN + labelBandHeight + HUD_LABEL_VALUE_GAP;
        float valueBandBottom = valueY + Math.Max(stageValueSize.Y, Math.Max(pixelsValueSize.Y, Math.Max(scoreValueSize.Y, highValueSize.Y)));

        Vector2 tally = new(pixelsX + pixelsBlockWidth * 0.5f, valueY + pixelsValueSize.Y * 0.5f);
        Vector2 pixelsCollect = new(pixelsX + pixelsBlockWidth * 0.5f, (HUD_TOP_MARGIN + valueBandBottom) * 0.5f);

        return new HudLayout
        {
            PixelsCollectCentre = pixelsCollect,
            PixelsValueCentre = tally,
            StageX = stageX,
            StageBlockWidth = stageBlockWidth,
            PixelsX = pixelsX,
            PixelsBlockWidth = pixelsBlockWidth,
            ScoreX = scoreX,
            ScoreBlockWidth = scoreBlockWidth,
            HighX = highX,
            HighBlockWidth = highBlockWidth,
            ValueY = valueY,
            StageLabelSize = stageLabelSize,
            StageValueSize = stageValueSize,
            PixelsLabelSize = pixelsLabelSize,
            PixelsValueSize = pixelsValueSize,
            ScoreLabelSize = scoreLabelSize,
            ScoreValueSize = scoreValueSize,
            HighLabelSize = highLabelSize,
            HighValueSize = highValueSize
        };
    }

    /// <summary>
    /// Target for debris flying to the counter. It is unavailable without the font, in which case
    /// the debris gets no HUD target.
    /// </summary>
    bool TryGetPixelsHudCollectTarget(out Vector2 centre)
    {
        SpriteFont font = _gameContext.ResourceManager?.GetFont(ResourceKey.MainFont);
        if (font == null)
        {
            centre = default;
            return false;
        }

        centre = MeasureHudLayout(font).PixelsCollectCentre;
        return true;
    }

    /// <summary>
    /// Origin of the pixel-loss burst. Without the font, no burst is spawned, but the drain still
    /// runs.
    /// </summary>
    bool TryGetPixelsHudValueCentre(out Vector2 centre)
    {
        SpriteFont font = _gameContext.ResourceManager?.GetFont(ResourceKey.MainFont);
        if (font == null)
        {
            centre = default;
            return false;
        }

        centre = MeasureHudLayout(font).PixelsValueCentre;
        return true;
    }

    static void DrawHudText(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position, Color colour)
    {
        DrawHudText(spriteBatch, font, text, position, colour, HUD_FONT_SCALE);
    }

    /// <summary>
    /// Rounds to whole logical units so glyphs drawn with point sampling land on the pixel grid.
    /// </summary>
    static void DrawHudText(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position, Color colour, float scale)
    {
        Vector2 snapped = new(MathF.Round(position.X), MathF.Round(position.Y));
        spriteBatch.DrawString(font, text, snapped, colour, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Stops and disposes every sound instance this class created, then releases the white pixel
    /// texture.
    /// </summary>
    protected override void UnloadContent()
    {
        if (_playerBoostedLoop != null)
        {
            _playerBoostedLoop.Stop();
            _playerBoostedLoop.Dispose();
            _playerBoostedLoop = null;
        }

        StopBackgroundLoop();
        StopMothershipEngines();
        StopIntroMusic();

        if (_highScoreMusic != null)
        {
            _highScoreMusic.Stop();
            _highScoreMusic.Dispose();
            _highScoreMusic = null;
        }

        _pixel?.Dispose();
        base.UnloadContent();
    }
}
