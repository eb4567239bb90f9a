/*
 * Moves one piece of wreckage in a straight line at a fixed velocity while spinning it, and draws
 * it centred on its position. Update must be called each frame with the frame time. Once the piece
 * passes the retirement margin, IsAlive turns false and both Update and Draw return at once from
 * then on.
 */
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Aliens;

/// <summary>
/// Spinning lump of boss wreckage that drifts until it leaves the screen.
/// </summary>
public sealed class BossShrapnel
{
    private const float DRAW_SCALE = 0.85f;

    private readonly ResourceKey _textureKey;
    private Vector2 _centre;
    private Vector2 _velocity;
    private float _spinSpeed;
    private float _rotation;

    public BossShrapnel(ResourceKey textureKey, Vector2 centre, Vector2 velocity, float spinSpeed)
    {
        _textureKey = textureKey;
        _velocity = velocity;
        _spinSpeed = spinSpeed;
        _centre = centre;
        IsAlive = true;
    }

    public bool IsAlive { get; private set; }

    public void Update(float elapsedSeconds, int virtualWidth, int virtualHeight)
    {
        if (!IsAlive) return;

        _centre += _velocity * elapsedSeconds;
        _rotation += _spinSpeed * elapsedSeconds;

        // Retirement uses a 200-unit margin beyond each edge, not the edge itself; with a virtual
        // width of 1280 the piece dies only once its centre passes X = 1480.
        if (_centre.X < -200f
            || _centre.Y < -200f
            || _centre.X > virtualWidth + 200f
            || _centre.Y > virtualHeight + 200f)
        {
            IsAlive = false;
        }
    }

    public void Draw(SpriteBatch spriteBatch, ResourceManager resources)
    {
        if (!IsAlive) return;

        var texture = resources.GetTexture(_textureKey);
        // A missing texture skips drawing for this frame but leaves the piece alive and moving.
        if (texture is null) return;

        // An origin at the texture's centre makes the rotation spin the sprite about _centre
        // rather than about its top-left corner.
        var origin = new Vector2(texture.Width * 0.5f, texture.Height * 0.5f);
        spriteBatch.Draw(
            texture,
            _centre,
            sourceRectangle: null,
            Color.White,
            _rotation,
            origin,
            DRAW_SCALE,
            SpriteEffects.None,
            0f);
    }
}
