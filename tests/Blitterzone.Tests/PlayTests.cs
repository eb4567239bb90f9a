/*
 * Tests the running game from start to game over. Each test uses GameDriver to start a game and
 * press keys, then reads and sets Game1's private fields by name. It checks the brief and stage
 * banner, losing lives, the pixel drain, power-up announce and timing, and the test keys. Frames
 * are drawn only when a colour on screen is checked.
 */
using Blitterzone.Player;
using Blitterzone.PowerUps;
using Blitterzone.Projectiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Blitterzone.Tests;

public class PlayTests
{
    /// <summary>
    /// The tests look for this colour in a drawn frame to show that the lives are drawn.
    /// </summary>
    static readonly Color LifeIcon = new(0xf0, 0xc8, 0xa0);

    [Fact]
    public void FireStartsAGameThroughTheBriefAndStageBanner()
    {
        using var game = GameDriver.Start();
        // Enter starts a game from the title, as Space does in BeginPlay.
        game.Press(Keys.Enter);
        Assert.Equal("MissionBrief", game.State);

        game.PlayThroughBrief();
        Assert.Equal("Ready", game.State);
        // The first Ready screen shows the stage number.
        Assert.True(game.Get<bool>("_readyShowsStageNumber"));

        game.Reach("Playing", 10);
        Assert.Equal(1, game.Get<int>("_stageNumber"));
        Assert.Equal(3, game.Get<int>("_lives"));
        Assert.Contains(LifeIcon, game.Frame());
    }

    [Fact]
    public void LosingALifeDrainsPixelsReformsAndRespawnsUntilGameOver()
    {
        using var game = GameDriver.BeginPlay();
        // Collected pixels are given here, so the death drain can be seen taking them to zero.
        game.Set("_pixelsCollected", 300);

        // One step with the bullet on the ship kills the player. The explosion must finish and
        // leave PlayerDying within two seconds.
        game.ShootPlayer();
        game.Step();
        Assert.Equal("PlayerDying", game.State);
        Assert.False(game.Get<PlayerShip>("_player").IsAlive);
        game.StepUntil(() => game.State != "PlayerDying", 2, "explosion end");
        Assert.True(game.Get<PlayerShip>("_player").IsExplosionComplete);

        // At Ready the pixels have drained to 0, one life has gone, and the ship is alive again.
        game.Reach("Ready", 20);
        Assert.Equal(0, game.Get<int>("_pixelsCollected"));
        Assert.Equal(2, game.Get<int>("_lives"));
        Assert.True(game.Get<PlayerShip>("_player").IsAlive);

        game.Reach("Playing", 10);
        // With one life left, another hit leads to GameOver.
        game.Set("_lives", 1);
        game.ShootPlayer();
        game.Reach("GameOver", 20);
    }

    [Fact]
    public void CaughtPowerUpIsAnnouncedAndLastsEightSeconds()
    {
        using var game = GameDriver.BeginPlay();
        // G switches on god mode, which the test-keys test checks.
        game.Press(Keys.G);
        Rectangle ship = game.Get<PlayerShip>("_player").Bounds;
        var powerUps = game.Get<List<PowerUp>>("_powerUps");
        // The power-up is placed at the ship's top-left, so the next step catches it.
        powerUps.Add(new PowerUp(new Vector2(ship.X, ship.Y), PowerUpKind.Guns, 32, 32, 1f, 0f));

        game.Step();
        Assert.Equal("Guns!", game.Get<string>("_powerUpAnnounceText"));
        Assert.Contains(new Color(0xff, 0xd0, 0x40), game.Frame());

        // Guns: held fire autofires triple volleys without a weapon upgrade.
        var beams = game.Get<List<Beam>>("_beams");
        // Holding fire puts three beams out at once. By 0.3 s a second volley has followed, making
        // six.
        GameDriver.Hold(Keys.Space);
        game.Step();
        Assert.Equal(3, beams.Count);
        game.Seconds(0.3);
        Assert.Equal(6, beams.Count);
        GameDriver.Hold();

        // The frames since the catch add up to 1 + 1 + 18 + 468 = 488, about 8.13 s, so the
        // eight-second power-up has expired and left the list.
        game.Seconds(7.8);
        Assert.Empty(powerUps);
    }

    [Fact]
    public void PixelsFlyIntoTheTallyAndADrainTakesBetweenOneAndAHalfAndTwoAndAHalfSeconds()
    {
        using var game = GameDriver.BeginPlay();
        game.Press(Keys.G);
        // This seeded burst ends with 5 pixels in the tally after five seconds.
        game.Get<Effects.PixelDebrisField>("_pixelDebris").SpawnBurst(new Vector2(540, 600), new Random(1));
        game.Seconds(5);
        Assert.Equal(5, game.Get<int>("_pixelsCollected"));

        // 100 pixels would take 1.1 s at 90 per second: the floor is 1.2 s.
        game.Set("_pixelsCollected", 100);
        // Drains the tally toward 0. After 1.1 s some pixels remain, and after 0.15 s more the
        // tally is 0.
        game.Call("BeginPixelDrainToward", 0);
        game.Seconds(1.1);
        Assert.True(game.Get<int>("_pixelsCollected") > 0);
        game.Seconds(0.15);
        Assert.Equal(0, game.Get<int>("_pixelsCollected"));

        // 500 would take 5.6 s: the ceiling is 2.5 s.
        game.Set("_pixelsCollected", 500);
        game.Call("BeginPixelDrainToward", 0);
        // This drain is capped at 2.5 s. Some pixels remain at 2.4 s and none at 2.55 s.
        game.Seconds(2.4);
        Assert.True(game.Get<int>("_pixelsCollected") > 0);
        game.Seconds(0.15);
        Assert.Equal(0, game.Get<int>("_pixelsCollected"));
    }

    [Fact]
    public void TestKeysJumpUpgradeToggleGodModeAddPointsAndClear()
    {
        using var game = GameDriver.BeginPlay();

        game.Press(Keys.I);
        Assert.Equal(1000, game.Get<int>("_score"));
        game.Press(Keys.G);
        Assert.True(game.Get<bool>("_godMode"));
        game.Press(Keys.U);
        ShipLoadout loadout = game.Get<ShipLoadout>("_shipLoadout");
        Assert.Equal((3, 3, 3), (loadout.WeaponTier, loadout.ShieldTier, loadout.PropulsionTier));

        // Tab clears the stage, and N moves to stage 2 in the PostStageWait state.
        game.Press(Keys.Tab);
        game.Reach("StageComplete", 5);

        game.Press(Keys.N);
        Assert.Equal(2, game.Get<int>("_stageNumber"));
        Assert.Equal("PostStageWait", game.State);
    }
}
