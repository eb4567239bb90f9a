/*
 * Tests what catching each kind of power-up does in a live game. Catch drops a pickup onto the
 * ship and steps once, then returns it so its life and time left can be checked. FormationAliens
 * reads AlienFormation's private alien list by reflection. Between kinds, Game1's ClearPowerUps is
 * called so one effect does not run into the next.
 */
using System.Reflection;
using Blitterzone.Aliens;
using Blitterzone.Player;
using Blitterzone.PowerUps;
using Blitterzone.Projectiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Blitterzone.Tests;

public class PowerUpTests
{
    /// <summary>Drops a power-up of the given kind onto the ship and lets the game catch it.</summary>
    static PowerUp Catch(GameDriver game, PowerUpKind kind)
    {
        Rectangle ship = game.Get<PlayerShip>("_player").Bounds;
        // Placed at the ship's top-left, so the single step that follows catches it.
        var pickup = new PowerUp(new Vector2(ship.X, ship.Y), kind, 32, 32, 1f, 0f);
        game.Get<List<PowerUp>>("_powerUps").Add(pickup);
        game.Step();
        return pickup;
    }

    /// <summary>
    /// Reads the list itself, so it shows each alien's current state every time it is called.
    /// </summary>
    static List<Alien> FormationAliens(GameDriver game) =>
        (List<Alien>)typeof(AlienFormation).GetField("_aliens", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(game.Get<AlienFormation>("_alienFormation"));

    [Fact]
    public void EachKindStartsItsOwnEffect()
    {
        using var game = GameDriver.BeginPlay();
        var beams = game.Get<List<Beam>>("_beams");
        PlayerShip player = game.Get<PlayerShip>("_player");

        // With Duplicate, one press fires two beams. The beams are cleared as well as the
        // power-ups before the next kind.
        Catch(game, PowerUpKind.Duplicate);
        game.Press(Keys.Space);
        Assert.Equal(2, beams.Count);
        game.Call("ClearPowerUps");
        beams.Clear();

        // With Invulnerability a bullet on the ship is reflected, and the player lives.
        Catch(game, PowerUpKind.Invulnerability);
        AlienBullet bullet = game.ShootPlayer();
        game.Step();
        Assert.True(player.IsAlive);
        Assert.True(bullet.IsReflected);
        game.Call("ClearPowerUps");

        Catch(game, PowerUpKind.Pixels);
        // Pixels triples burst size. The call returns a boxed int that compares equal to 3.
        Assert.Equal(3, game.Call("GetPixelBurstMultiplier"));
        game.Call("ClearPowerUps");

        Catch(game, PowerUpKind.Turncoat);
        // Waits up to five seconds for an alien fully inside this on-screen box, then puts a beam
        // on its centre.
        bool OnScreen(Alien a) => a.IsAlive && new Rectangle(0, 100, 1080, 800).Contains(a.Bounds);
        game.StepUntil(() => FormationAliens(game).Any(OnScreen), 5, "an alien on screen");
        Alien target = FormationAliens(game).First(OnScreen);
        beams.Add(new Beam(target.GetCentre(), 16, 32, 0.375f, 0f));
        game.Step();
        // The hit alien turns on the others instead of dying: nothing scores.
        Assert.Single(FormationAliens(game), a => a.IsTurncoat);
        Assert.Equal(0, game.Get<int>("_score"));
    }

    [Fact]
    public void CatchingAKindAlreadyRunningRefreshesItInsteadOfStacking()
    {
        using var game = GameDriver.BeginPlay();
        game.Press(Keys.G);
        PowerUp first = Catch(game, PowerUpKind.Guns);
        game.Seconds(5);
        // The second pickup is used up without adding a second entry, and the first is reset to
        // nearly its full eight seconds.
        PowerUp second = Catch(game, PowerUpKind.Guns);

        Assert.False(second.IsAlive);
        Assert.True(first.RemainingDuration > 7.9f);
        Assert.Single(game.Get<List<PowerUp>>("_powerUps"));
    }
}
