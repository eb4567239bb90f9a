/*
 * Loads the game's textures, fonts and sounds through a ContentManager into three dictionaries
 * keyed by ResourceKey, and hands them out by key. Each Load method covers one category and skips
 * keys already present, so calling it again loads nothing new. A failed load is rethrown as a
 * ResourceLoadException carrying the key and the asset path. The getters return null for keys not
 * loaded, and loading sounds or music also registers the instance as the static target of Play.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Resources;

public class ResourceManager
{
    public ResourceManager(ContentManager content)
    {
        this.content = content;
        _textures = [];
        _fonts = [];
        _sounds = [];
    }

    /// <summary>
    /// Set by LoadSoundEffects and LoadMusic. The last instance to call either becomes the one that
    /// the static Play uses, and until then Play does nothing.
    /// </summary>
    private static ResourceManager? Current { get; set; }

    public void LoadAlienTextures()
    {
        // Catalog pairs load in order, and a failure stops the loop, leaving earlier entries
        // loaded and later ones missing.
        foreach (var (key, assetPath) in AlienTextureCatalog)
        {
            SetTextureIfMissing(key, assetPath);
        }
    }

    public void LoadPlayerTexture()
    {
        // If a load throws partway through, the keys above it stay stored, so a later call only
        // retries the rest.
        SetTextureIfMissing(ResourceKey.PlayerShipShields1, "Graphics/Player/player_ship_shields_1");
        SetTextureIfMissing(ResourceKey.PlayerShipShields2, "Graphics/Player/player_ship_shields_2");
        SetTextureIfMissing(ResourceKey.PlayerShipShields3, "Graphics/Player/player_ship_shields_3");
        SetTextureIfMissing(ResourceKey.PlayerShipEngines1, "Graphics/Player/player_ship_engines_1");
        SetTextureIfMissing(ResourceKey.PlayerShipEngines2, "Graphics/Player/player_ship_engines_2");
        SetTextureIfMissing(ResourceKey.PlayerShipWings1, "Graphics/Player/player_ship_wings_1");
        SetTextureIfMissing(ResourceKey.PlayerShipWings2, "Graphics/Player/player_ship_wings_2");
        SetTextureIfMissing(ResourceKey.PlayerShipHull, "Graphics/Player/player_ship");
        SetTextureIfMissing(ResourceKey.PlayerShipGuns1, "Graphics/Player/player_ship_guns_1");
        SetTextureIfMissing(ResourceKey.PlayerShipGuns2, "Graphics/Player/player_ship_guns_2");
        SetTextureIfMissing(ResourceKey.PlayerShipGuns3, "Graphics/Player/player_ship_guns_3");
        SetTextureIfMissing(ResourceKey.PlayerMothership, "Graphics/Player/mothership");
    }

    public void LoadProjectileTextures()
    {
        SetTextureIfMissing(ResourceKey.Beam, "Graphics/Projectiles/beam");
        SetTextureIfMissing(ResourceKey.AlienBullet, "Graphics/Projectiles/alien_bullet");
    }

    public void LoadPowerUpTextures()
    {
        SetTextureIfMissing(ResourceKey.PowerUpDuplicate, "Graphics/PowerUps/duplicate");
        SetTextureIfMissing(ResourceKey.PowerUpGuns, "Graphics/PowerUps/guns");
        SetTextureIfMissing(ResourceKey.PowerUpInvulnerability, "Graphics/PowerUps/invulnerability");
        SetTextureIfMissing(ResourceKey.PowerUpPixels, "Graphics/PowerUps/pixels");
        SetTextureIfMissing(ResourceKey.PowerUpTurncoat, "Graphics/PowerUps/turncoat");
    }

    public void LoadEffectTextures()
    {
        // Explosion frames come from the catalog, whose six entries match the
        // EXPLOSION_FRAME_COUNT used by GetExplosionKey.
        foreach (var (key, assetPath) in ExplosionTextureCatalog)
        {
            SetTextureIfMissing(key, assetPath);
        }

        SetTextureIfMissing(ResourceKey.Invulnerability, "Graphics/Effects/invulnerability");
        SetTextureIfMissing(ResourceKey.Shield, "Graphics/Effects/shield");
        SetTextureIfMissing(ResourceKey.WhitePixel, "Graphics/Effects/white_pixel");
    }

    public void LoadFonts()
    {
        // Fonts go through LoadFont, which also rewrites the font's glyph texture.
        SetFontIfMissing(ResourceKey.MainFont, "Graphics/Fonts/main");
    }

    public void LoadSoundEffects()
    {
        // Registers this instance for the static Play before loading, so Play is routed here even
        // if a sound below fails to load.
        Current = this;
        SetSoundIfMissing(ResourceKey.SfxAlienShoot, "Audio/SFX/alien_shoot");
        SetSoundIfMissing(ResourceKey.SfxFire, "Audio/SFX/fire");
        SetSoundIfMissing(ResourceKey.SfxEnemyExplode, "Audio/SFX/enemy_explode");
        SetSoundIfMissing(ResourceKey.SfxPlayerDeath, "Audio/SFX/player_death");
        SetSoundIfMissing(ResourceKey.SfxPlayerBoosted, "Audio/SFX/player_boosted");
        SetSoundIfMissing(ResourceKey.SfxWarp, "Audio/SFX/warp");
        SetSoundIfMissing(ResourceKey.SfxBackground, "Audio/SFX/background");
        SetSoundIfMissing(ResourceKey.SfxMothership, "Audio/SFX/mothership");
        SetSoundIfMissing(ResourceKey.SfxMothershipEngines, "Audio/SFX/mothership_engines");
        SetSoundIfMissing(ResourceKey.SfxBoss, "Audio/SFX/boss");
        SetSoundIfMissing(ResourceKey.SfxSelect, "Audio/SFX/select");
    }

    public void LoadMusic()
    {
        // Music is stored as SoundEffect in the same dictionary as the effects, so PlaySound and
        // Play work for these keys too.
        Current = this;
        SetSoundIfMissing(ResourceKey.MusicIntro, "Audio/Music/intro");
        SetSoundIfMissing(ResourceKey.MusicHighScore, "Audio/Music/high_score");
        SetSoundIfMissing(ResourceKey.MusicBossCleared, "Audio/Music/boss_cleared");
        SetSoundIfMissing(ResourceKey.MusicStageClear, "Audio/Music/stage_clear");
    }

    public void LoadUiTextures()
    {
        SetTextureIfMissing(ResourceKey.FrameInnerPanelTopLeft, "Graphics/UI/Controls/frame_inner_panel_top_left");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelTop, "Graphics/UI/Controls/frame_inner_panel_top");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelTopRight, "Graphics/UI/Controls/frame_inner_panel_top_right");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelLeft, "Graphics/UI/Controls/frame_inner_panel_left");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelRight, "Graphics/UI/Controls/frame_inner_panel_right");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelBottomLeft, "Graphics/UI/Controls/frame_inner_panel_bottom_left");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelBottom, "Graphics/UI/Controls/frame_inner_panel_bottom");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelBottomRight, "Graphics/UI/Controls/frame_inner_panel_bottom_right");
        SetTextureIfMissing(ResourceKey.FrameInnerPanelBackground, "Graphics/UI/Controls/frame_inner_panel_background");
        SetTextureIfMissing(ResourceKey.GameLogo, "Graphics/UI/game_logo");
        SetTextureIfMissing(ResourceKey.PlayerLife, "Graphics/UI/player_life");
        SetTextureIfMissing(ResourceKey.CharBack, "Graphics/UI/char_back");
        SetTextureIfMissing(ResourceKey.CharEnd, "Graphics/UI/char_end");
        SetTextureIfMissing(ResourceKey.Copyright, "Graphics/UI/copyright");
    }

    public static ResourceKey GetExplosionKey(int frameIndex)
    {
        // Frames out of range are clamped to 1 through 6 and then offset from Explosion1, which
        // relies on the six explosion keys being consecutive; e.g. 0 gives Explosion1, 3 gives
        // Explosion1 + 2 and 9 gives Explosion6.
        var clamped = System.Math.Clamp(frameIndex, 1, EXPLOSION_FRAME_COUNT);
        return ResourceKey.Explosion1 + (clamped - 1);
    }

    public Texture2D? GetTexture(ResourceKey key)
    {
        // Returns null rather than throwing when the key hasn't been loaded.
        return _textures.GetValueOrDefault(key);
    }

    public SpriteFont? GetFont(ResourceKey key)
    {
        return _fonts.GetValueOrDefault(key);
    }

    public SoundEffect? GetSoundEffect(ResourceKey key)
    {
        return _sounds.GetValueOrDefault(key);
    }

    public void PlaySound(ResourceKey key)
    {
        // A missing sound is skipped without error, and each call starts a new fire-and-forget
        // playback.
        GetSoundEffect(key)?.Play();
    }

    public static void Play(ResourceKey key)
    {
        // A static shortcut for code without a ResourceManager reference. It does nothing before
        // any instance has loaded sounds or music.
        Current?.PlaySound(key);
    }

    private void SetTextureIfMissing(ResourceKey key, string assetPath)
    {
        // Existing entries win, so a key already present is never reloaded or replaced.
        if (_textures.ContainsKey(key))
        {
            return;
        }

        _textures[key] = LoadTexture(key, assetPath);
    }

    private void SetFontIfMissing(ResourceKey key, string assetPath)
    {
        if (_fonts.ContainsKey(key))
        {
            return;
        }

        _fonts[key] = LoadFont(key, assetPath);
    }

    private void SetSoundIfMissing(ResourceKey key, string assetPath)
    {
        if (_sounds.ContainsKey(key))
        {
            return;
        }

        _sounds[key] = LoadSoundEffect(key, assetPath);
    }

    private Texture2D LoadTexture(ResourceKey key, string assetPath)
    {
        try
        {
            // Any exception from the content pipeline, a missing asset included, is wrapped with
            // the key and path so the failing resource can be identified.
            return content.Load<Texture2D>(assetPath);
        }
        catch (System.Exception exception)
        {
            throw new ResourceLoadException(key, assetPath, exception);
        }
    }

    private SpriteFont LoadFont(ResourceKey key, string assetPath)
    {
        try
        {
            var font = content.Load<SpriteFont>(assetPath);
            // Runs inside the try, so a failure while rewriting pixels is also reported as a load
            // failure for this font.
            MakeFontPixelPerfect(font);
            return font;
        }
        catch (System.Exception exception)
        {
            throw new ResourceLoadException(key, assetPath, exception);
        }
    }

    /// <summary>
    /// Thresholds every texel of the font's texture: an alpha at or above alphaThreshold becomes
    /// opaque white and anything lower becomes fully transparent, which removes soft edges. With
    /// the default of 128, a texel of alpha 127 vanishes and one of 128 turns solid. The texture is
    /// changed in place, so glyph colour comes only from the tint passed when drawing.
    /// </summary>
    private static void MakeFontPixelPerfect(SpriteFont font, byte alphaThreshold = 128)
    {
        var texture = font.Texture;
        // Holds one Color per texel, Width × Height in all, which is read and then written back as
        // a whole.
        var pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);

        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = pixels[i].A >= alphaThreshold ? Color.White : Color.Transparent;
        }

        texture.SetData(pixels);
    }

    private SoundEffect LoadSoundEffect(ResourceKey key, string assetPath)
    {
        try
        {
            return content.Load<SoundEffect>(assetPath);
        }
        catch (System.Exception exception)
        {
            throw new ResourceLoadException(key, assetPath, exception);
        }
    }

    private readonly ContentManager content;
    /// <summary>
    /// The highest explosion frame index. It must equal the number of entries in
    /// ExplosionTextureCatalog for GetExplosionKey to map onto loaded textures.
    /// </summary>
    private const int EXPLOSION_FRAME_COUNT = 6;

    /// <summary>
    /// Key and asset-path pairs for the alien, boss, boss projectile and shrapnel textures loaded
    /// by LoadAlienTextures.
    /// </summary>
    private static readonly (ResourceKey Key, string Path)[] AlienTextureCatalog =
    [
        (ResourceKey.Alien01A, "Graphics/Aliens/alien_01a"),
        (ResourceKey.Alien01B, "Graphics/Aliens/alien_01b"),
        (ResourceKey.Alien02A, "Graphics/Aliens/alien_02a"),
        (ResourceKey.Alien02B, "Graphics/Aliens/alien_02b"),
        (ResourceKey.Alien03A, "Graphics/Aliens/alien_03a"),
        (ResourceKey.Alien03B, "Graphics/Aliens/alien_03b"),
        (ResourceKey.Alien04A, "Graphics/Aliens/alien_04a"),
        (ResourceKey.Alien04B, "Graphics/Aliens/alien_04b"),
        (ResourceKey.Alien05A, "Graphics/Aliens/alien_05a"),
        (ResourceKey.Alien05B, "Graphics/Aliens/alien_05b"),
        (ResourceKey.Alien06A, "Graphics/Aliens/alien_06a"),
        (ResourceKey.Alien06B, "Graphics/Aliens/alien_06b"),
        (ResourceKey.Alien07A, "Graphics/Aliens/alien_07a"),
        (ResourceKey.Alien07B, "Graphics/Aliens/alien_07b"),
        (ResourceKey.Alien08A, "Graphics/Aliens/alien_08a"),
        (ResourceKey.Alien08B, "Graphics/Aliens/alien_08b"),
        (ResourceKey.Alien09A, "Graphics/Aliens/alien_09a"),
        (ResourceKey.Alien09B, "Graphics/Aliens/alien_09b"),
        (ResourceKey.AlienBoss, "Graphics/Aliens/boss"),
        (ResourceKey.AlienBossProjectile, "Graphics/Aliens/boss_projectile"),
        (ResourceKey.AlienBossShrapnel01, "Graphics/Aliens/boss_shrapnel_01"),
        (ResourceKey.AlienBossShrapnel02, "Graphics/Aliens/boss_shrapnel_02"),
        (ResourceKey.AlienBossShrapnel03, "Graphics/Aliens/boss_shrapnel_03"),
        (ResourceKey.AlienBossShrapnel04, "Graphics/Aliens/boss_shrapnel_04"),
        (ResourceKey.AlienBossShrapnel05, "Graphics/Aliens/boss_shrapnel_05"),
        (ResourceKey.AlienBossShrapnel06, "Graphics/Aliens/boss_shrapnel_06"),
        (ResourceKey.AlienBossShrapnel07, "Graphics/Aliens/boss_shrapnel_07"),
        (ResourceKey.AlienBossShrapnel08, "Graphics/Aliens/boss_shrapnel_08"),
        (ResourceKey.AlienBossShrapnel09, "Graphics/Aliens/boss_shrapnel_09"),
        (ResourceKey.AlienBossShrapnel10, "Graphics/Aliens/boss_shrapnel_10")
    ];

    private static readonly (ResourceKey Key, string Path)[] ExplosionTextureCatalog =
    [
        (ResourceKey.Explosion1, "Graphics/Effects/explosion1"),
        (ResourceKey.Explosion2, "Graphics/Effects/explosion2"),
        (ResourceKey.Explosion3, "Graphics/Effects/explosion3"),
        (ResourceKey.Explosion4, "Graphics/Effects/explosion4"),
        (ResourceKey.Explosion5, "Graphics/Effects/explosion5"),
        (ResourceKey.Explosion6, "Graphics/Effects/explosion6")
    ];

    /// <summary>
    /// Keyed storage for loaded assets. Entries are added only by the SetTextureIfMissing,
    /// SetFontIfMissing and SetSoundIfMissing helpers and are never removed.
    /// </summary>
    private readonly Dictionary<ResourceKey, Texture2D> _textures;
    private readonly Dictionary<ResourceKey, SpriteFont> _fonts;
    private readonly Dictionary<ResourceKey, SoundEffect> _sounds;
}
