using Blitterzone.Resources;

namespace Blitterzone.Player;

/// <summary>
/// Record of which variant of each shop-purchasable component the player's
/// ship currently has. Default loadout is the "basic" set: Wings 1, no
/// engines, no guns, no shields. Each purchase in the shop moves one of
/// these three fields up by one tier; this object is the single source of
/// truth the renderer reads from when deciding which sprite variant to use
/// for each slot.
/// </summary>
public sealed class ShipLoadout
{
    /// <summary>Current weapon tier. 0 = no guns, 1 = Guns 1, 2 = Guns 2, 3 = Guns 3.</summary>
    public int WeaponTier { get; private set; }

    /// <summary>Current shield tier. 0 = no shields, 1 = Shields 1, 2 = Shields 2, 3 = Shields 3.</summary>
    public int ShieldTier { get; private set; }

    /// <summary>Current propulsion tier. 0 = Wings 1 only, 1 = Wings 2, 2 = Engines 1, 3 = Engines 2.</summary>
    public int PropulsionTier { get; private set; }

    /// <summary>
    /// Resource key for the gun sprite, or <c>null</c> when the player has
    /// no guns equipped. The renderer skips drawing the gun layer when
    /// this is null.
    /// </summary>
    public ResourceKey? GunsKey => WeaponTier switch
    {
        1 => ResourceKey.PlayerShipGuns1,
        2 => ResourceKey.PlayerShipGuns2,
        >= 3 => ResourceKey.PlayerShipGuns3,
        _ => null,
    };

    /// <summary>
    /// Resource key for the wings sprite. Every tier has wings equipped:
    /// Wings 1 at <see cref="PropulsionTier"/> 0, Wings 2 from tier 1 upwards.
    /// </summary>
    public ResourceKey WingsKey => PropulsionTier < 1
        ? ResourceKey.PlayerShipWings1
        : ResourceKey.PlayerShipWings2;

    /// <summary>
    /// Resource key for the engines sprite (<see cref="PropulsionTier"/> 2 or 3),
    /// or <c>null</c> when no Engines are installed.
    /// </summary>
    public ResourceKey? EnginesKey => PropulsionTier switch
    {
        2 => ResourceKey.PlayerShipEngines1,
        >= 3 => ResourceKey.PlayerShipEngines2,
        _ => null,
    };

    /// <summary>
    /// Resource key for the shield sprite (always drawn ON TOP of the hull)
    /// or <c>null</c> when no shields are installed.
    /// </summary>
    public ResourceKey? ShieldsKey => ShieldTier switch
    {
        1 => ResourceKey.PlayerShipShields1,
        2 => ResourceKey.PlayerShipShields2,
        >= 3 => ResourceKey.PlayerShipShields3,
        _ => null,
    };

    /// <summary>
    /// Raises one category by a single tier and stops at ShipUpgrades.MAX_TIER. A category not
    /// listed below leaves the loadout unchanged. For Propulsion, tier 1 swaps Wings 1 for Wings 2,
    /// and tiers 2 and 3 add Engines 1 and 2 while Wings 2 stays drawn.
    /// </summary>
    public void ApplyTier(UpgradeCategory category)
    {
        switch (category)
        {
            case UpgradeCategory.Weapons:
                // A purchase at the cap does nothing, so the tier never goes past the variants the
                // key properties map.
                if (WeaponTier < ShipUpgrades.MAX_TIER) WeaponTier++;
                break;
            case UpgradeCategory.Shields:
                if (ShieldTier < ShipUpgrades.MAX_TIER) ShieldTier++;
                break;
            case UpgradeCategory.Propulsion:
                if (PropulsionTier < ShipUpgrades.MAX_TIER) PropulsionTier++;
                break;
        }
    }

    /// <summary>
    /// Sets every category straight to the maximum tier.
    /// </summary>
    public void ApplyMaxTiers()
    {
        // All key properties then resolve to their top variant: Guns 3, Shields 3, and Wings 2
        // with Engines 2.
        WeaponTier = ShipUpgrades.MAX_TIER;
        ShieldTier = ShipUpgrades.MAX_TIER;
        PropulsionTier = ShipUpgrades.MAX_TIER;
    }
}
