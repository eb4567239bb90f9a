/*
 * Represents an enemy bullet that travels straight down at a fixed 450 units per second and that
 * BounceUp can turn upward. Update moves it and marks it dead once it leaves the vertical range
 * from 0 to virtualHeight.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Projectiles;

public class AlienBullet
{
    public AlienBullet(Vector2 position, int textureWidth, int textureHeight, float scale)
    {
        this.textureWidth = textureWidth;
        this.textureHeight = textureHeight;
        Position = position;
        Scale = scale;
        _velocityY = SPEED;
        IsAlive = true;
    }

    private Vector2 Position { get; set; }

    private float Scale { get; }

    public bool IsAlive { get; private set; }
    public bool IsReflected { get; private set; }

    private float ScaledWidth => textureWidth * Scale;

    private float ScaledHeight => textureHeight * Scale;

    public Rectangle Bounds => new((int)Position.X, (int)Position.Y, (int)System.Math.Max(1f, ScaledWidth), (int)System.Math.Max(1f, ScaledHeight));

    public void Destroy()
    {
        IsAlive = false;
    }

    public void BounceUp()
    {
        // Abs keeps the velocity upward whatever the constant's sign. The position isn't moved
        // here, so the change only shows on the next Update.
        _velocityY = -System.Math.Abs(SPEED);
        IsReflected = true;
    }

    public void Update(float elapsedSeconds, int virtualHeight)
    {
        if (!IsAlive)
        {
            return;
        }

        Position = new Vector2(Position.X, Position.Y + _velocityY * elapsedSeconds);

        // The bottom edge is tested for leaving the top and the top edge for leaving the bottom,
        // so the bullet dies only once it is fully off-screen; at 60 fps it moves 7.5 units per
        // frame.
        if (Position.Y > virtualHeight || Position.Y + ScaledHeight < 0f)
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

        spriteBatch.Draw(texture, Position, null, Color.White, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
    }

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "SCREAMING_SNAKE_CASE constant per project C# standard")]
    private const float SPEED = 450f;

    private float _velocityY;
    private readonly int textureHeight;
    private readonly int textureWidth;
}
