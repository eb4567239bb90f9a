/*
 * Turns a ShipLoadout's current tiers into shop offers. TryGetNextOffer reads the category's tier
 * through GetTier, declines once it reaches MAX_TIER, and otherwise has CreateOffer build the next
 * tier's name, preview sprite key and CostForTier price. GetOwnedMaxOffer builds the top-tier
 * offer without looking at any loadout.
 */
using Blitterzone.Resources;

namespace Blitterzone.Player;

/// <summary>
/// Defines the upgrade ladder and per-category offers used by the shop.
/// </summary>
public static class ShipUpgrades
{
    public const int MAX_TIER = 3;
    public const int CATEGORY_COUNT = 3;

    /// <summary>
    /// Example: a Propulsion tier of 1 yields the tier-2 offer "Engines 1" at a cost of 500.
    /// </summary>
    public static bool TryGetNextOffer(ShipLoadout loadout, UpgradeCategory category, out UpgradeOffer offer)
    {
        var current = GetTier(loadout, category);
        if (current >= MAX_TIER)
        {
            // A maxed category leaves offer as default, so callers must check the return value
            // before using it.
            offer = default;
            return false;
        }

        var nextTier = current + 1;
        offer = CreateOffer(category, nextTier);
        return true;
    }

    public static UpgradeOffer GetOwnedMaxOffer(UpgradeCategory category) => CreateOffer(category, MAX_TIER);

    /// <summary>
    /// Tiers outside 1–3 fall through to a cost of 0.
    /// </summary>
    private static int CostForTier(int tier)
    {
        // Keep all upgrades intentionally very affordable.
        return tier switch
        {
            1 => 250,
            2 => 500,
            3 => 750,
            _ => 0,
        };
    }

    /// <summary>
    /// A category not matched here reads as tier 0, so TryGetNextOffer offers its tier 1.
    /// </summary>
    private static int GetTier(ShipLoadout loadout, UpgradeCategory category)
        => category switch
        {
            UpgradeCategory.Weapons => loadout.WeaponTier,
            UpgradeCategory.Shields => loadout.ShieldTier,
            UpgradeCategory.Propulsion => loadout.PropulsionTier,
            _ => 0,
        };

    private static UpgradeOffer CreateOffer(UpgradeCategory category, int tier)
    {
        // Any tier above 2 maps to the third variant. Propulsion tier 1 is "Wings 2" because tier
        // 0 already draws Wings 1. An unmatched category gets a generic name with the hull
        // preview.
        var (name, preview) = category switch
        {
            UpgradeCategory.Weapons => tier switch
            {
                1 => ("Guns 1", ResourceKey.PlayerShipGuns1),
                2 => ("Guns 2", ResourceKey.PlayerShipGuns2),
                _ => ("Guns 3", ResourceKey.PlayerShipGuns3),
            },
            UpgradeCategory.Shields => tier switch
            {
                1 => ("Shields 1", ResourceKey.PlayerShipShields1),
                2 => ("Shields 2", ResourceKey.PlayerShipShields2),
                _ => ("Shields 3", ResourceKey.PlayerShipShields3),
            },
            UpgradeCategory.Propulsion => tier switch
            {
                1 => ("Wings 2", ResourceKey.PlayerShipWings2),
                2 => ("Engines 1", ResourceKey.PlayerShipEngines1),
                _ => ("Engines 2", ResourceKey.PlayerShipEngines2),
            },
            _ => ("Upgrade", ResourceKey.PlayerShipHull),
        };

        return new UpgradeOffer(category, name, CostForTier(tier), preview);
    }

    /// <summary>
    /// Holds the three categories in a fixed order, matching CATEGORY_COUNT.
    /// </summary>
    public static readonly UpgradeCategory[] DockCategories =
    [
        UpgradeCategory.Weapons,
        UpgradeCategory.Shields,
        UpgradeCategory.Propulsion,
    ];
}
