/*
 * Tests the end of a stage and the boss stage, driving the whole game through GameDriver. Phase
 * reads the stage-complete phase enum as text. BeginBossStage starts a game with god mode on, sets
 * the stage to 14 and presses N to reach stage 15. ShootBossDown puts a beam on the boss's weak
 * point every frame until it dies. Later checks follow the dock shop, the boss's rings and orbs,
 * and the victory tally.
 */
using Blitterzone.Aliens;
using Blitterzone.Player;
using Blitterzone.Projectiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Blitterzone.Tests;

public class StageTests
{
    string Phase(GameDriver game) => game.Get<object>("_stageCompletePhase").ToString();

    /// <summary>Jumps to stage 15 with the N key and plays on to the boss fight.</summary>
    static GameDriver BeginBossStage()
    {
        // N moves on from the stage that was set, so 14 becomes 15.
        var game = GameDriver.BeginPlay();
        game.Press(Keys.G);
        game.Set("_stageNumber", 14);
        game.Press(Keys.N);
        game.Reach("Playing", 10);
        return game;
    }

    static void ShootBossDown(GameDriver game)
    {
        var boss = game.Get<AlienBoss>("_boss");
        var beams = game.Get<List<Beam>>("_beams");
        // HitBounds is read again each frame so every beam lands on the boss's current weak point.
        // The loop gives up after 60 frames.
        for (int i = 0; i < 60 && boss.IsAlive; i++)
        {
            Rectangle weakPoint = boss.HitBounds;
            beams.Add(new Beam(new Vector2(weakPoint.Center.X, weakPoint.Center.Y), 16, 32, 0.375f, 0f));
            game.Step();
        }
    }

    [Fact]
    public void ClearedStageDocksAtTheMothershipAndSellsAnUpgrade()
    {
        using var game = GameDriver.BeginPlay();
        game.Press(Keys.G);
        // This is enough pixels for a 250-pixel upgrade.
        game.Set("_pixelsCollected", 600);
        game.Press(Keys.Tab);
        game.Reach("StageComplete", 5);

        // Waits up to 30 s for the docking sequence to reach the shop.
        game.StepUntil(() => Phase(game) == "AwaitSpace", 30, "dock shop");
        Assert.NotNull(game.Get<Mothership>("_mothership"));
        var offers = game.Get<UpgradeOffer?[]>("_dockShopOffers");
        // A new game is offered Guns 1 and Shields 1, with the first one selected.
        Assert.Equal(["Guns 1", "Shields 1"], offers.Select(o => o.Value.DisplayName));
        Assert.Equal(0, game.Get<int>("_dockSelectedIndex"));

        int atDock = game.Get<int>("_pixelsCollected");
        // Space buys the selected upgrade and starts the launch. Three seconds later the 250-pixel
        // cost has been taken.
        game.Press(Keys.Space);
        Assert.Equal(1, game.Get<ShipLoadout>("_shipLoadout").WeaponTier);
        Assert.Equal("Launch", Phase(game));
        game.Seconds(3);
        Assert.Equal(atDock - 250, game.Get<int>("_pixelsCollected"));

        // The next Ready is for stage 2, and the ship is drawn with the new part.
        game.Reach("Ready", 10);
        Assert.Equal(2, game.Get<int>("_stageNumber"));
        Assert.Contains(new Color(0xb0, 0xb0, 0x40), game.Frame()); // the Guns 1 part on the ship
    }

    [Fact]
    public void BossStageBringsTheBossAndItsRingsAndDiesInShrapnel()
    {
        using var game = BeginBossStage();
        Assert.Equal(15, game.Get<int>("_stageNumber"));
        // The boss stage starts with 10 shield aliens, 15 outer aliens and a top row.
        Assert.Equal(10, game.Get<List<Alien>>("_bossShieldAliens").Count);
        Assert.Equal(15, game.Get<List<Alien>>("_bossOuterAliens").Count);
        Assert.NotEmpty(game.Get<BossTopRow>("_bossTopRow").Aliens);

        // A destroyed orb is replaced.
        var orbs = game.Get<List<BossProjectile>>("_bossProjectiles");
        // There are 50 orbs. After one is destroyed, the game brings the count of live,
        // non-exploding orbs back to 50 within five seconds.
        Assert.Equal(50, orbs.Count);
        orbs[0].BeginDestroy(32, 32, dropPixels: true);
        game.StepUntil(() => orbs.Count(o => o.IsAlive && !o.IsExploding) == 50, 5, "orb respawn");

        ShootBossDown(game);
        Assert.True(game.Get<AlienBoss>("_boss").IsDying);
        game.Step();
        // The boss is dying, and one more step scatters shrapnel before Victory follows.
        Assert.NotEmpty(game.Get<List<BossShrapnel>>("_bossShrapnel"));
        game.Reach("Victory", 1);
    }

    [Fact]
    public void VictoryTalliesScoreBonusPixelsAndLives()
    {
        using var game = BeginBossStage();
        game.Set("_score", 42000);
        game.Set("_pixelsCollected", 350);
        ShootBossDown(game);
        game.Reach("Victory", 1);

        // The base score keeps at least the 42000 that was set. The pixel bonus is at least the
        // 350 pixels collected.
        int score = game.Get<int>("_victoryBaseScore");
        Assert.True(score >= 42000);
        Assert.Equal(5000, game.Get<int>("_victoryMothershipBonus"));
        Assert.Equal(3000, game.Get<int>("_victoryLivesBonus"));
        int pixels = game.Get<int>("_victoryPixelsBonus");
        Assert.True(pixels >= 350);

        // Once the tally finishes, the score is the sum of the four amounts, the lives have been
        // cashed in to 0, and initials entry follows.
        game.StepUntil(() => game.Get<object>("_victoryPhase").ToString() == "AwaitContinue", 60, "tally");
        Assert.Equal(score + 5000 + pixels + 3000, game.Get<int>("_score"));
        Assert.Equal(0, game.Get<int>("_lives"));
        game.Reach("EnterInitials", 6);
    }
}
