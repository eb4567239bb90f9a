/*
 * Moves a scaled sprite vertically, starting horizontally centred and just above the top edge.
 * UpdateApproach drives it to a target Y at cruise speed, then brakes to a stop exactly there.
 * Update instead applies whatever VelocityY is set to. IsFullyBelowScreen reports when its top
 * edge has passed the bottom of the virtual screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Blitterzone.Player;

/// <summary>Transport that enters from above the screen and descends to a target height.</summary>
public sealed class Mothership
{
    private readonly float _scale;
    private readonly int _textureHeight;
    private readonly int _virtualHeight;
    private readonly float _cruiseSpeed;
    private bool _isBraking;

    public Vector2 Position { get; private set; }
    public float VelocityY { get; set; }
    private float ScaledHeight => _textureHeight * _scale;
    public bool IsFullyBelowScreen => Position.Y >= _virtualHeight;

    private Mothership(Vector2 position, int textureHeight, float scale, int virtualHeight, float velocityY)
    {
        Position = position;
        _textureHeight = textureHeight;
        _scale = scale;
        _virtualHeight = virtualHeight;
        _cruiseSpeed = velocityY;
        VelocityY = velocityY;
    }

    public static Mothership CreateEntering(int textureWidth, int textureHeight, float scale,
        int virtualWidth, int virtualHeight, float velocityY)
    {
        float scaledWidth = textureWidth * scale;
        float scaledHeight = textureHeight * scale;
        // Starting Y is minus the scaled height, so the sprite's bottom edge touches the top of
        // the screen.
        return new Mothership(new Vector2((virtualWidth - scaledWidth) * 0.5f, -scaledHeight),
            textureHeight, scale, virtualHeight, velocityY);
    }

    /// <summary>Y position that centres the ship vertically within the given height.</summary>
    public float GetCentredY(int virtualHeight) => (virtualHeight - ScaledHeight) * 0.5f;

    /// <summary>Cruise downward then brake so VelocityY reaches zero at the target Y. Returns true when arrived.</summary>
    public bool UpdateApproach(float elapsedSeconds, float targetY, float brakeDistance)
    {
        float distance = targetY - Position.Y;
        // Snaps to the target when within half a unit, or when braking has already brought
        // velocity to zero.
        if (distance <= 0.5f || (VelocityY <= 0f && _isBraking))
        {
            Position = new Vector2(Position.X, targetY);
            VelocityY = 0f;
            return true;
        }

        // A floor of 1 keeps the deceleration formula from dividing by zero.
        float clampedBrakeDistance = Math.Max(1f, brakeDistance);
        if (!_isBraking && distance <= clampedBrakeDistance)
        {
            _isBraking = true;
            // Braking always starts from cruise speed, so the deceleration below covers exactly
            // the brake distance.
            VelocityY = _cruiseSpeed;
        }

        if (_isBraking)
        {
            // Uses v²/(2d), the constant deceleration that stops in distance d. For example,
            // cruise 120 and brake distance 60 give 120 units/s².
            float brakeDecel = _cruiseSpeed * _cruiseSpeed / (2f * clampedBrakeDistance);
            VelocityY = Math.Max(0f, VelocityY - brakeDecel * elapsedSeconds);
        }
        else
            VelocityY = _cruiseSpeed;

        Position = new Vector2(Position.X, Position.Y + VelocityY * elapsedSeconds);
        // Clamps any overshoot and ends the approach once velocity has dropped to zero.
        if (Position.Y >= targetY || VelocityY <= 0f)
        {
            Position = new Vector2(Position.X, targetY);
            VelocityY = 0f;
            return true;
        }
        return false;
    }

    public void Update(float elapsedSeconds)
    {
        // Free movement with no target. A zero velocity leaves the position untouched.
        if (VelocityY == 0f) return;
        Position = new Vector2(Position.X, Position.Y + VelocityY * elapsedSeconds);
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D texture)
    {
        if (texture == null) return;
        spriteBatch.Draw(texture, Position, null, Color.White, 0f, Vector2.Zero, _scale, SpriteEffects.None, 0f);
    }
}
