/*
 * Enumerates the three upgrade categories: weapons, shields and propulsion.
 */
namespace Blitterzone.Player;

public enum UpgradeCategory
{
    Weapons,
    Shields,
    Propulsion,
}
