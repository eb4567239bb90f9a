using Blitterzone.Resources;

namespace Blitterzone.Player;

/// <summary>
/// Describes a single upgrade option shown on the Upgrade screen.
/// </summary>
public readonly record struct UpgradeOffer(
    UpgradeCategory Category,
    string DisplayName,
    int Cost,
    ResourceKey TextureKey);
