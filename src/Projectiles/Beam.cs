/*
 * Represents a player shot that flies upward at Speed, 1200 units per second by default, and that
 * BounceDown can reflect downward. WidthScale stretches only the horizontal size, and Bounds and
 * Draw use the same scaled size. Update kills the beam once it is fully outside the range from 0
 * to virtualHeight.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Projectiles;

public class Beam
{
    public const float DEFAULT_SPEED = 1200f;

    public Beam(Vector2 position, int textureWidth, int textureHeight, float scale, float speed = DEFAULT_SPEED, float widthScale = 1f)
    {
        this.textureWidth = textureWidth;
        this.textureHeight = textureHeight;
        Position = position;
        Scale = scale;
        Speed = speed;
        WidthScale = widthScale;
        _directionY = -1f;
        IsAlive = true;
    }

    private Vector2 Position { get; set; }

    private float Scale { get; }

    private float Speed { get; }

    private float WidthScale { get; }

    public bool IsAlive { get; private set; }
    public bool IsReflected { get; private set; }

    private float ScaledWidth => textureWidth * Scale * WidthScale;

    private float ScaledHeight => textureHeight * Scale;

    /// <summary>Collision bounds matching the drawn beam sprite.</summary>
    public Rectangle Bounds => new((int)Position.X, (int)Position.Y, (int)System.Math.Max(1f, ScaledWidth), (int)System.Math.Max(1f, ScaledHeight));

    public void Destroy()
    {
        IsAlive = false;
    }

    public void BounceDown(float clearDistance)
    {
        _directionY = 1f;
        IsReflected = true;
        // The shift is applied at once, and a negative distance counts as 0, so the beam is moved
        // down by clearDistance before its next Update.
        Position = new Vector2(Position.X, Position.Y + System.Math.Max(0f, clearDistance));
    }

    public void Update(float elapsedSeconds, int virtualHeight)
    {
        if (!IsAlive)
        {
            return;
        }

        // At the default speed and 60 fps this is 20 units per frame; _directionY stays -1 until
        // the beam is reflected.
        Position = new Vector2(Position.X, Position.Y + _directionY * Speed * elapsedSeconds);

        if (Position.Y + ScaledHeight < 0f || Position.Y > virtualHeight)
        {
            IsAlive = false;
        }
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D? texture)
    {
        if (!IsAlive || texture is null)
        {
            return;
        }

        // A reflected beam is drawn mirrored vertically because it now travels downward.
        var effects = IsReflected ? SpriteEffects.FlipVertically : SpriteEffects.None;
        spriteBatch.Draw(texture, Position, null, Color.White, 0f, Vector2.Zero, new Vector2(Scale * WidthScale, Scale), effects, 0f);
    }

    private float _directionY;
    private readonly int textureHeight;
    private readonly int textureWidth;
}
