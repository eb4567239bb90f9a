/*
 * Tests the alien formation on its own. Each formation is built with CreateStartingFormation using
 * the content of a started GameDriver and a Random seeded with 42, then stepped directly in 1/60 s
 * frames. Every test shares one bullet list, one debris field and one list of drop positions, and
 * all of them fill as the formation runs. Hits go in through TryHitAlien using a tiny rectangle
 * around an alien's centre. The boss-orbit factory builds single aliens of a chosen kind, so
 * armour and shields can be checked without a whole formation.
 */
using Blitterzone.Aliens;
using Blitterzone.Effects;
using Blitterzone.Projectiles;
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Xunit;

namespace Blitterzone.Tests;

/// <summary>
/// The formation built and driven as Game1 builds and drives it, with the game's real content.
/// </summary>
public sealed class FormationTests : IDisposable
{
    /// <summary>
    /// This matches GameDriver's 60 Hz step, so game seconds here mean the same number of frames as
    /// in the whole-game tests.
    /// </summary>
    const float STEP = 1f / 60f;
    static readonly Vector2 PlayerCentre = new(540, 1000);
    readonly GameDriver _game = GameDriver.Start();
    readonly List<AlienBullet> _bullets = [];
    readonly PixelDebrisField _debris = new();
    /// <summary>
    /// A fixed seed makes fly-in paths, shots and bursts repeat from run to run, so exact counts
    /// can be asserted.
    /// </summary>
    readonly Random _random = new(42);
    /// <summary>
    /// Update reports each drop through the _drops.Add callback. The first test expects exactly one
    /// drop after one kill.
    /// </summary>
    readonly List<Vector2> _drops = [];

    public void Dispose() => _game.Dispose();

    AlienFormation Create(int stage) =>
        AlienFormation.CreateStartingFormation(_game.Resources, 1080, 1080, 160, stage, _random);

    /// <summary>
    /// Accumulates float time in whole STEPs. Run(formation, STEP) makes exactly one Update,
    /// because t goes from 0 to STEP and then stops. Longer spans can pick up one extra step from
    /// float rounding.
    /// </summary>
    void Run(AlienFormation formation, float seconds)
    {
        for (float t = 0; t < seconds; t += STEP)
            formation.Update(STEP, _bullets, 16, 32, 0.375f, _debris, _random, PlayerCentre, _drops.Add);
    }

    /// <summary>Runs the formation until every living alien has flown in and taken its slot.</summary>
    void FormUp(AlienFormation formation)
    {
        // One second first lets the fly-in start. After that, single steps go on for at most 1200
        // frames (20 game seconds) until every living alien is docked, or the assert fails.
        Run(formation, 1);
        for (int i = 0; i < 1200 && !formation.AreAllLivingDocked; i++)
            Run(formation, STEP);
        Assert.True(formation.AreAllLivingDocked);
    }

    static List<Vector2> Living(AlienFormation formation)
    {
        // A fresh list each call, so counts from earlier calls never carry over.
        var centres = new List<Vector2>();
        formation.CollectLivingCentres(null, centres);
        return centres;
    }

    /// <summary>
    /// A 2×2 box just around the centre, so only the alien under that point is hit. For example
    /// (540.7, 300.2) becomes (539, 299, 2, 2).
    /// </summary>
    static Rectangle At(Vector2 centre) => new((int)centre.X - 1, (int)centre.Y - 1, 2, 2);

    [Fact]
    public void AliensFlyInFormUpAndShootAndABeamKillScoresAndBurstsIntoPixels()
    {
        AlienFormation formation = Create(1);
        FormUp(formation);
        // Five more seconds of docked play must produce at least one alien bullet.
        Run(formation, 5);
        Assert.NotEmpty(_bullets);
        // Forming up again ensures the alien picked next is sitting in its slot.
        FormUp(formation);

        // The top-left alien is kind 1.
        Vector2 target = Living(formation).OrderBy(c => c.Y).ThenBy(c => c.X).First();
        // TryHitAlien reports through out values whether the hit alien was destroyed and how many
        // points it gave.
        Assert.True(formation.TryHitAlien(At(target), out bool destroyed, out int points));
        Assert.True(destroyed);
        Assert.Equal(10, points);

        Run(formation, 0.5f);
        // A stage-1 formation starts with 3 rows of 14 (42 aliens), and one kill leaves 41.
        Assert.Equal(41, Living(formation).Count);
        Assert.Single(_drops);
        // The kill burst leaves collectable debris. Stepping the field toward (400, 40) for up to
        // 600 frames must collect some of it.
        Assert.True(_debris.CollectableCount > 0);
        int collected = 0;
        for (int i = 0; i < 600 && _debris.CollectableCount > 0; i++)
            collected += _debris.Update(STEP, new Vector2(400, 40), 1080, 1080);
        Assert.True(collected > 0);
    }

    [Fact]
    public void StageNumberSetsRowsAndTheBossStageStartsEmpty()
    {
        // Stages 1 and 2 have three rows and stages 3 and 13 have four. Stage 15 starts with no
        // aliens.
        Assert.Equal(3 * 14, Living(Create(1)).Count);
        Assert.Equal(3 * 14, Living(Create(2)).Count);
        Assert.Equal(4 * 14, Living(Create(3)).Count);
        Assert.Equal(4 * 14, Living(Create(13)).Count);
        Assert.Empty(Living(Create(15)));
    }

    [Fact]
    public void EvenStagesAddAReinforcementRowOnceEnoughAliensAreDown()
    {
        AlienFormation formation = Create(2);
        FormUp(formation);
        // 33 of 42 down is under stage 2's 80%: no row yet; the 34th brings fourteen more.
        foreach (Vector2 centre in Living(formation).Take(33))
            formation.TryHitAlien(At(centre), out _);
        // 42 − 33 = 9 are left, and no reinforcement row has come.
        Run(formation, 1);
        Assert.Equal(9, Living(formation).Count);

        // The 34th hit leaves 8, and the reinforcement row adds 14, giving 22.
        formation.TryHitAlien(At(Living(formation)[0]), out _);
        Run(formation, 1);
        Assert.Equal(8 + 14, Living(formation).Count);

        // On odd stage 1 the same 34 hits leave 8 aliens, with no row added.
        AlienFormation odd = Create(1);
        FormUp(odd);
        foreach (Vector2 centre in Living(odd).Take(34))
            odd.TryHitAlien(At(centre), out _);
        Run(odd, 1);
        Assert.Equal(8, Living(odd).Count);
    }

    [Fact]
    public void ArmouredAliensTakeTwoHitsAndRegainArmourUnhit()
    {
        // Kind 4 is armoured. The first Hit only strips the armour, and 4.1 s unhit restores it,
        // so two more hits are needed.
        Alien armoured = AlienFormation.CreateBossOrbitAlien(_game.Resources, new Vector2(500, 500), 4);
        Assert.False(armoured.Hit());
        armoured.Update(4.1f);
        Assert.False(armoured.Hit());
        Assert.True(armoured.Hit());

        // A kind-1 alien dies on its first Hit.
        Alien plain = AlienFormation.CreateBossOrbitAlien(_game.Resources, new Vector2(500, 500), 1);
        Assert.True(plain.Hit());
    }

    [Fact]
    public void ReflectiveShieldsTurnAwayOneBeamThenRegenerate()
    {
        AlienFormation formation = Create(11);
        FormUp(formation);
        // On stage 11 the lowest alien (largest Y) is one with a reflective shield.
        Vector2 shielded = Living(formation).OrderByDescending(c => c.Y).First();

        // This overload also reports whether the beam was reflected. A reflected beam neither
        // destroys the alien nor scores.
        Assert.True(formation.TryHitAlien(At(shielded), out bool destroyed, out bool reflected, out _));
        Assert.True(reflected);
        Assert.False(destroyed);

        // A kind-8 alien pops its shield once, has none to pop straight after, and has it back
        // after 3.1 s.
        Alien alien = AlienFormation.CreateBossOrbitAlien(_game.Resources, new Vector2(500, 500), 8);
        Assert.True(alien.TryPopReflectiveShield());
        Assert.False(alien.TryPopReflectiveShield());
        alien.Update(3.1f);
        Assert.True(alien.TryPopReflectiveShield());
    }
}
