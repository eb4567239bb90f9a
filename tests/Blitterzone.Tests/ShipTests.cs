/*
 * Tests the player ship outside the game loop. A started GameDriver supplies the GameContext and
 * MonoGame's keyboard. Ship builds a ship with a loadout raised by one ApplyTier call per tier.
 * Run holds keys and, for each 1/60 s frame, reads input and then updates the ship, adding beams
 * to a shared list. The last tests read the upgrade ladder and call the dock-shop methods on
 * Game1.
 */
using Blitterzone.Player;
using Blitterzone.Projectiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Blitterzone.Tests;

/// <summary>
/// The player's ship, built as Game1 builds it and fed the game's own per-frame input.
/// </summary>
public sealed class ShipTests : IDisposable
{
    /// <summary>
    /// Supplies the context whose GetInputState Run calls before each ship update.
    /// </summary>
    readonly GameDriver _game = GameDriver.Start();
    readonly List<Beam> _beams = [];

    public void Dispose() => _game.Dispose();

    static PlayerShip Ship(UpgradeCategory category, int tier)
    {
        // Tier 0 means no ApplyTier calls, which is a bare loadout.
        var loadout = new ShipLoadout();
        for (int i = 0; i < tier; i++)
            loadout.ApplyTier(category);
        return new PlayerShip(new Vector2(500, 1000), 64, 64, 64, 16, 32, 32, 32, 0.75f, 1080, 1080, loadout);
    }

    /// <summary>
    /// Input is read before each Update so the ship sees the held keys. After release, one more
    /// read means the next Run starts with keys up, so holding a key again counts as a new press.
    /// </summary>
    void Run(PlayerShip ship, float seconds, params Keys[] held)
    {
        GameDriver.Hold(held);
        for (float t = 0; t < seconds; t += 1f / 60f)
        {
            _game.Context.GetInputState();
            ship.Update(_game.Context, 1f / 60f, _beams);
        }
        GameDriver.Hold();
        _game.Context.GetInputState();
    }

    int VolleyAtWeaponTier(int tier)
    {
        // Counts the beams from one second of held fire at the given weapon tier.
        _beams.Clear();
        Run(Ship(UpgradeCategory.Weapons, tier), 1, Keys.Space);
        return _beams.Count;
    }

    [Fact]
    public void WeaponTierSetsBeamsPerVolleyAndOnlyTierTwoAutofiresUpToSixBeams()
    {
        // One held second: a single volley unless autofire repeats it.
        Assert.Equal(1, VolleyAtWeaponTier(0));
        // Tier 1 fires two beams, tier 2 autofires up to the six-beam cap, and tier 3 fires one
        // volley of three.
        Assert.Equal(2, VolleyAtWeaponTier(1));
        Assert.Equal(6, VolleyAtWeaponTier(2));
        Assert.Equal(3, VolleyAtWeaponTier(3));

        // Each press fires again, but a volley that would pass six beams on screen is held back.
        PlayerShip ship = Ship(UpgradeCategory.Weapons, 3);
        _beams.Clear();
        // Two separate presses give two volleys of three, which is six beams.
        Run(ship, 0.3f, Keys.Space);
        Run(ship, 0.3f);
        Run(ship, 0.3f, Keys.Space);
        Assert.Equal(6, _beams.Count);
        Run(ship, 0.3f);
        // A third volley would make nine, so it is held back at six.
        Run(ship, 0.3f, Keys.Space);
        Assert.Equal(6, _beams.Count);
    }

    [Fact]
    public void ShipMovesVerticallyOnlyFromPropulsionTierOne()
    {
        // At propulsion tier 0, Up does nothing while Left still moves the ship sideways.
        PlayerShip basic = Ship(UpgradeCategory.Propulsion, 0);
        Vector2 start = basic.HullPosition;
        Run(basic, 0.5f, Keys.Up, Keys.Left);
        Assert.Equal(start.Y, basic.HullPosition.Y);
        Assert.True(basic.HullPosition.X < start.X);

        // One propulsion tier lets W move the ship up, so its Y falls.
        PlayerShip winged = Ship(UpgradeCategory.Propulsion, 1);
        Run(winged, 0.5f, Keys.W);
        Assert.True(winged.HullPosition.Y < start.Y);
    }

    [Fact]
    public void ShieldTierSetsChargesAndTierThreeReflects()
    {
        // With no shield tier there is no charge to absorb a hit.
        Assert.False(Ship(UpgradeCategory.Shields, 0).TryAbsorbHit());

        // Tier 1 gives one charge. A hit during the flash that follows is absorbed without using a
        // charge, and after 1.5 s the ship has nothing left to absorb with.
        PlayerShip one = Ship(UpgradeCategory.Shields, 1);
        Assert.True(one.TryAbsorbHit());
        Assert.True(one.TryAbsorbHit()); // still flashing: absorbed for free
        Run(one, 1.5f);
        Assert.False(one.TryAbsorbHit());

        PlayerShip two = Ship(UpgradeCategory.Shields, 2);
        // Tier 2 gives two charges but no reflection. Only tier 3 reflects.
        Assert.Equal(2, two.ShieldHitsRemaining);
        Assert.False(two.HasReflectiveShield);
        Assert.True(Ship(UpgradeCategory.Shields, 3).HasReflectiveShield);
    }

    [Fact]
    public void UpgradeLadderCostsRiseByTierAndStopAtThree()
    {
        var loadout = new ShipLoadout();
        var offers = new List<(string, int)>();
        // Starting from a fresh loadout, buying each offer in turn gives three offers costing 250,
        // 500 and 750. There is no fourth, and the loadout ends on the Engines 2 key.
        while (ShipUpgrades.TryGetNextOffer(loadout, UpgradeCategory.Propulsion, out UpgradeOffer offer))
        {
            offers.Add((offer.DisplayName, offer.Cost));
            loadout.ApplyTier(UpgradeCategory.Propulsion);
        }
        Assert.Equal([("Wings 2", 250), ("Engines 1", 500), ("Engines 2", 750)], offers);
        Assert.Equal(Resources.ResourceKey.PlayerShipEngines2, loadout.EnginesKey);
    }

    [Fact]
    public void DockOffersLeaveOutTheLastBoughtCategoryAndNeedAnAffordableUpgrade()
    {
        // The array is read once. The asserts after each FillDockShopOffers see new offers, so it
        // is refilled in place.
        var offers = _game.Get<UpgradeOffer?[]>("_dockShopOffers");
        // A new game offers weapons and shields.
        _game.Call("StartNewGame");
        _game.Call("FillDockShopOffers");
        Assert.Equal([UpgradeCategory.Weapons, UpgradeCategory.Shields], offers.Select(o => o.Value.Category));

        // With everything at maximum and weapons bought last, both slots are empty.
        _game.Set("_lastDockPurchaseCategory", (UpgradeCategory?)UpgradeCategory.Weapons);
        _game.Get<ShipLoadout>("_shipLoadout").ApplyMaxTiers();
        _game.Call("FillDockShopOffers");
        Assert.Equal([null, null], offers.Select(o => o?.DisplayName));

        // With a fresh loadout, weapons are still left out because they were bought last, so
        // shields and propulsion are offered.
        _game.Set("_shipLoadout", new ShipLoadout());
        _game.Call("FillDockShopOffers");
        Assert.Equal(["Shields 1", "Wings 2"], offers.Select(o => o.Value.DisplayName));

        // The cheapest offer costs 250, so 249 pixels cannot buy it and 250 can.
        _game.Set("_pixelsCollected", 249);
        Assert.False((bool)_game.Call("HasAffordableDockUpgrade"));
        _game.Set("_pixelsCollected", 250);
        Assert.True((bool)_game.Call("HasAffordableDockUpgrade"));
    }
}
