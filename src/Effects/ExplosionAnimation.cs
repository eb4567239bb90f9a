using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Effects;

/// <summary>
/// One-shot explosion graphic drawn as a short frame sequence, centred on a point.
/// </summary>
/// <remarks>
/// <para>
/// <b>Lifecycle.</b> <c>SetCentre</c> (re)positions the anchor. <c>Update</c> advances
/// through <see cref="FRAME_COUNT"/> frames at 1/12&nbsp;s each; after the sixth frame
/// expires, <see cref="IsComplete"/> flips and the animation stops drawing.
/// </para>
/// </remarks>
public class ExplosionAnimation
{
    /// <summary>
    /// Explosion textures are keyed 1..6, while _frameIndex runs 0..5.
    /// </summary>
    private const int FRAME_COUNT = 6;

    /// <summary>
    /// Seconds each frame stays on screen before advancing. 
    /// With <see cref="FRAME_COUNT"/> = 6 the total playback time is ~0.5&nbsp;s.
    /// </summary>
    private const float FRAME_DURATION = 1f / 12f;

    private readonly int _frameWidth;
    private readonly int _frameHeight;
    private readonly float _scale;
    private Vector2 _position;
    private float _frameTimer;
    private int _frameIndex;

    /// <summary>
    /// True after the last frame has been displayed for its full duration.
    /// </summary>
    public bool IsComplete { get; private set; }

    /// <summary>
    /// Debug: <c>1</c>..<c>6</c> while playing, <c>7</c> after <see cref="IsComplete"/>.
    /// </summary>
    public int FrameNumber => IsComplete ? FRAME_COUNT + 1 : _frameIndex + 1;

    /// <summary>
    /// Builds an animation instance positioned on <paramref name="centre"/>.
    /// </summary>
    /// <param name="centre">Initial world-space centre of the explosion.</param>
    /// <param name="frameWidth">Native width of an explosion frame in source pixels.</param>
    /// <param name="frameHeight">
    /// Native height of an explosion frame in source pixels.
    /// Used together with the scale to offset the draw position so the sprite is
    /// horizontally and vertically centred on the supplied point.
    /// </param>
    /// <param name="scale">Uniform scale applied to the frame art when drawing.</param>
    public ExplosionAnimation(Vector2 centre, int frameWidth, int frameHeight, float scale)
    {
        _frameWidth = frameWidth;
        _frameHeight = frameHeight;
        _scale = scale;
        SetCentre(centre);
    }

    /// <summary>
    /// Moves the explosion so its visual centre lands on <paramref name="centre"/>,
    /// compensating for the scaled sprite's own width/height so the art is
    /// centred on the supplied point rather than drawn from its top-left corner.
    /// </summary>
    /// <param name="centre">World-space point the explosion should appear centred on.</param>
    public void SetCentre(Vector2 centre)
    {
        // Because Draw uses a zero origin, _position is the top-left corner. For example, a 32×32
        // frame at scale 2 is 64 px square, so it is placed 32 px left of and above the centre.
        var scaledWidth = _frameWidth * _scale;
        var scaledHeight = _frameHeight * _scale;
        _position = new Vector2(
            centre.X - (scaledWidth * 0.5f),
            centre.Y - (scaledHeight * 0.5f));
    }

    /// <summary>
    /// Advances the timer and frame index. Call once per game tick.
    /// </summary>
    /// <param name="elapsedSeconds">Seconds since the previous tick (delta time).</param>
    public void Update(float elapsedSeconds)
    {
        // After completion the timer stops, so FrameNumber stays at 7.
        if (IsComplete) return;

        _frameTimer += elapsedSeconds;
        // This is a loop, not a single step, so a long tick can advance several frames. From the
        // start, 0.2 s moves two frames and carries about 0.033 s over. The IsComplete test ends
        // the loop at the sixth frame even if time is left.
        while (_frameTimer >= FRAME_DURATION && !IsComplete)
        {
            // Subtracting instead of zeroing keeps the leftover time, so frame pacing does not
            // drift with uneven ticks.
            _frameTimer -= FRAME_DURATION;
            _frameIndex++;
            if (_frameIndex >= FRAME_COUNT)
                IsComplete = true;
        }
    }

    /// <summary>
    /// Draws the current frame at <see cref="_position"/>. Safe to call every tick;
    /// no-ops when complete or if the manager/texture is missing.
    /// </summary>
    /// <param name="spriteBatch">The renderer already inside a <c>Begin...End</c> block.</param>
    /// <param name="resources">Source of the explosion frame textures.</param>
    public void Draw(SpriteBatch spriteBatch, ResourceManager resources)
    {
        if (IsComplete || resources is null) return;

        // The + 1 maps the 0-based index to the 1-based texture key.
        var texture = resources.GetTexture(ResourceManager.GetExplosionKey(_frameIndex + 1));
        if (texture is null) return;

        // Scale is applied about the top-left corner (origin zero), matching the offset SetCentre
        // computed.
        spriteBatch.Draw(texture, _position, null, Color.White, 0f, Vector2.Zero, _scale, SpriteEffects.None, 0f);
    }
}
