/*
 * Models a collectible power-up that falls down the play area until it is collected or passes the
 * bottom, and then, once active, counts down a duration until it expires. Update moves it while in
 * the Falling phase and spends RemainingDuration in any other phase. Collect switches it to
 * Active, and RefreshDuration resets the countdown. Once IsAlive is false, Update and Draw do
 * nothing.
 */
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.PowerUps;

public class PowerUp
{
    /// <summary>
    /// Matches the five resource keys that GetResourceKey can return.
    /// </summary>
    public const int KIND_COUNT = 5;

    public PowerUp(Vector2 position, PowerUpKind kind, int textureWidth, int textureHeight, float scale, float fallSpeed)
    {
        this.textureWidth = textureWidth;
        this.textureHeight = textureHeight;
        Position = position;
        Scale = scale;
        FallSpeed = fallSpeed;
        Kind = kind;
        // Phase isn't set here, so it starts at the enum's default value.
        IsAlive = true;
    }

    private Vector2 Position { get; set; }

    private float Scale { get; }

    private float FallSpeed { get; }

    public PowerUpKind Kind { get; }

    public PowerUpPhase Phase { get; private set; }

    public bool IsAlive { get; private set; }

    public float RemainingDuration { get; private set; }

    private float ScaledWidth => textureWidth * Scale;

    private float ScaledHeight => textureHeight * Scale;

    /// <summary>
    /// Size is truncated to whole pixels but never drops below 1; e.g. a 16-pixel texture at scale
    /// 0.05 gives 0.8, which becomes a width of 1.
    /// </summary>
    public Rectangle Bounds => new((int)Position.X, (int)Position.Y, (int)System.Math.Max(1f, ScaledWidth), (int)System.Math.Max(1f, ScaledHeight));

    /// <summary>
    /// Any kind without its own arm, including out-of-range values, maps to the turncoat texture.
    /// </summary>
    public static ResourceKey GetResourceKey(PowerUpKind kind) => kind switch
    {
        PowerUpKind.Duplicate =>        ResourceKey.PowerUpDuplicate,
        PowerUpKind.Guns =>             ResourceKey.PowerUpGuns,
        PowerUpKind.Invulnerability =>  ResourceKey.PowerUpInvulnerability,
        PowerUpKind.Pixels =>           ResourceKey.PowerUpPixels,
        _ =>                            ResourceKey.PowerUpTurncoat
    };

    public void Destroy()
    {
        IsAlive = false;
    }

    public void Collect(float durationSeconds)
    {
        // A second Collect, or one made after activation, is ignored; RefreshDuration is the way
        // to extend an active power-up.
        if (Phase != PowerUpPhase.Falling)
        {
            return;
        }

        Phase = PowerUpPhase.Active;
        RemainingDuration = durationSeconds;
    }

    public void RefreshDuration(float durationSeconds)
    {
        RemainingDuration = durationSeconds;
    }

    public void Update(float elapsedSeconds, int virtualHeight)
    {
        if (!IsAlive)
        {
            return;
        }

        if (Phase == PowerUpPhase.Falling)
        {
            Position = new Vector2(Position.X, Position.Y + FallSpeed * elapsedSeconds);
            if (Position.Y > virtualHeight)
            {
                IsAlive = false;
            }

            return;
        }

        // There is no lower clamp, so a frame that overshoots leaves a negative value but still
        // ends the power-up.
        RemainingDuration -= elapsedSeconds;
        if (RemainingDuration <= 0f)
        {
            IsAlive = false;
        }
    }

    public void Draw(
        SpriteBatch spriteBatch,
        Texture2D? texture,
        Vector2? hudPosition = null)
    {
        if (!IsAlive || texture is null)
        {
            return;
        }

        // A supplied hudPosition replaces the world position, so the same sprite can be drawn
        // somewhere other than where it falls.
        var drawPosition = hudPosition ?? Position;
        spriteBatch.Draw(
            texture,
            drawPosition,
            null,
            Color.White,
            0f,
            Vector2.Zero,
            Scale,
            SpriteEffects.None,
            0f);
    }

    private readonly int textureHeight;
    private readonly int textureWidth;
}
