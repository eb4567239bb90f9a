/*
 * Declares the five power-up kinds and two phases, Falling and Active.
 */
namespace Blitterzone.PowerUps;

public enum PowerUpKind
{
    Duplicate,
    Guns,
    Invulnerability,
    Pixels,
    Turncoat,
}

public enum PowerUpPhase
{
    Falling,
    Active,
}
