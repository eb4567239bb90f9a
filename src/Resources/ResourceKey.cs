/*
 * Defines one enum member per game asset, grouping sprites, UI frame pieces, the font, sound
 * effects and music; members carry no explicit values, so each gets its position in the list as
 * its integer value, starting at zero.
 */
namespace Blitterzone.Resources;

/// <summary>
/// Strongly-typed identifiers for all game assets — sprites, audio, fonts.
/// </summary>
public enum ResourceKey
{
    // ------------------------------------------------------------------
    // Alien sprites  (Alien01A … Alien09B)
    // ------------------------------------------------------------------
    Alien01A, Alien01B,
    Alien02A, Alien02B,
    Alien03A, Alien03B,
    Alien04A, Alien04B,
    Alien05A, Alien05B,
    Alien06A, Alien06B,
    Alien07A, Alien07B,
    Alien08A, Alien08B,
    Alien09A, Alien09B,

    /// <summary>
    /// Nine A/B alien pairs take values 0 to 17, so AlienBoss is 18; inserting a member above here
    /// renumbers this and every later key, which matters wherever a numeric value is stored or used
    /// as an index.
    /// </summary>
    AlienBoss,
    AlienBossProjectile,

    // Boss shrapnel (10 pieces, 01–10)
    AlienBossShrapnel01, AlienBossShrapnel02, AlienBossShrapnel03,
    AlienBossShrapnel04, AlienBossShrapnel05, AlienBossShrapnel06,
    AlienBossShrapnel07, AlienBossShrapnel08, AlienBossShrapnel09,
    AlienBossShrapnel10,

    // ------------------------------------------------------------------
    // Player ship sprites
    // ------------------------------------------------------------------
    PlayerShipShields1, PlayerShipShields2, PlayerShipShields3,
    /// <summary>
    /// Numbered variants differ per part: three shield and gun members, two engine and wing
    /// members, and a single hull.
    /// </summary>
    PlayerShipEngines1, PlayerShipEngines2,
    PlayerShipWings1, PlayerShipWings2,
    PlayerShipHull,
    PlayerShipGuns1, PlayerShipGuns2, PlayerShipGuns3,
    PlayerMothership,

    // Power-ups
    PowerUpDuplicate,
    PowerUpGuns,
    PowerUpInvulnerability,
    PowerUpPixels,
    PowerUpTurncoat,

    // Projectiles / effects
    Beam,
    AlienBullet,

    /// <summary>
    /// Six explosion keys run from Explosion1 to Explosion6, with no member numbered zero.
    /// </summary>
    Explosion1, Explosion2, Explosion3,
    Explosion4, Explosion5, Explosion6,

    Invulnerability,
    Shield,
    WhitePixel,

    // ------------------------------------------------------------------
    // UI frame sprites
    // ------------------------------------------------------------------
    FrameInnerPanelTopLeft,
    /// <summary>
    /// Eight edge and corner pieces plus a background make up nine frame keys.
    /// </summary>
    FrameInnerPanelTop,
    FrameInnerPanelTopRight,
    FrameInnerPanelLeft,
    FrameInnerPanelRight,
    FrameInnerPanelBottomLeft,
    FrameInnerPanelBottom,
    FrameInnerPanelBottomRight,
    FrameInnerPanelBackground,

    PlayerLife,
    GameLogo,
    CharBack,
    CharEnd,
    Copyright,

    // ------------------------------------------------------------------
    // Fonts
    // ------------------------------------------------------------------
    MainFont,

    // ------------------------------------------------------------------
    // Sound effects
    // ------------------------------------------------------------------
    SfxAlienShoot,
    SfxFire,
    SfxEnemyExplode,
    SfxPlayerDeath,
    SfxPlayerBoosted,
    SfxWarp,
    SfxBackground,
    SfxMothership,
    SfxMothershipEngines,
    SfxBoss,
    SfxSelect,

    // ------------------------------------------------------------------
    // Music
    // ------------------------------------------------------------------
    MusicIntro,
    MusicHighScore,
    MusicBossCleared,
    MusicStageClear,
}
