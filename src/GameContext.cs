/*
 * Holds the shared graphics device, sprite batch, resources and UI handles along with the screen
 * and virtual sizes, and turns keyboard and first-gamepad state into movement, fire and menu
 * queries. GetInputState should run once per frame before any query. It recomputes the letterbox
 * viewport and ScaleMatrix, then moves the current keyboard and gamepad snapshots into the
 * previous slots before reading new ones. Edge-triggered queries compare the two snapshots, so a
 * second GetInputState call in the same frame would hide presses. Held queries read only the
 * current snapshot.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Blitterzone;

public class GameContext
{
    /// <summary>
    /// A stick axis must go past this magnitude to count, both for held movement and for menu edge
    /// detection.
    /// </summary>
    private const float STICK_DEADZONE = 0.25f;

    public GraphicsDevice GraphicsDevice { get; init; } = null!;
    public SpriteBatch SpriteBatch { get; set; } = null!;
    public Resources.ResourceManager ResourceManager { get; set; } = null!;
    public UI.Ui Ui { get; set; } = null!;
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public int VirtualWidth { get; init; }
    public int VirtualHeight { get; init; }
    /// <summary>
    /// ApplyLetterboxViewport fits these adjusted sizes, not VirtualWidth and VirtualHeight, into
    /// the screen.
    /// </summary>
    public int AdjustedVirtualWidth { get; init; }
    public int AdjustedVirtualHeight { get; init; }
    public int LetterboxMargin { get; set; }
    /// <summary>
    /// Stays identity until ApplyLetterboxViewport first runs.
    /// </summary>
    public Matrix ScaleMatrix { get; private set; } = Matrix.Identity;

    private KeyboardState KeyboardState { get; set; }
    private KeyboardState PreviousKeyboardState { get; set; }
    private GamePadState GamePadState { get; set; }
    private GamePadState PreviousGamePadState { get; set; }

    /// <summary>Returns true once when <paramref name="key"/> transitions from up to down this frame.</summary>
    public bool IsKeyPressed(Keys key) =>
        KeyboardState.IsKeyDown(key) && PreviousKeyboardState.IsKeyUp(key);

    public bool IsKeyDown(Keys key) => KeyboardState.IsKeyDown(key);

    private bool IsButtonPressed(Buttons button) =>
        GamePadState.IsButtonDown(button) && PreviousGamePadState.IsButtonUp(button);

    private bool IsButtonDown(Buttons button) => GamePadState.IsButtonDown(button);

    /// <summary>
    /// Combined keyboard and gamepad movement for world logic (D-pad, both sticks, arrow and letter keys).
    /// </summary>
    public Vector2 GetMoveInput(bool allowVertical)
    {
        // Each source adds ±1 per axis on its own, and the result is neither clamped nor
        // normalized. Holding A and D cancels to X = 0. Holding A and D-pad left while pushing
        // both sticks left gives X = -4.
        Vector2 move = Vector2.Zero;

        if (IsKeyDown(Keys.A) || IsKeyDown(Keys.Left))
            move.X -= 1f;
        if (IsKeyDown(Keys.D) || IsKeyDown(Keys.Right))
            move.X += 1f;
        // When allowVertical is false, Y stays 0 whatever W/S, the D-pad or the sticks report.
        if (allowVertical)
        {
            if (IsKeyDown(Keys.W) || IsKeyDown(Keys.Up))
                move.Y -= 1f;
            if (IsKeyDown(Keys.S) || IsKeyDown(Keys.Down))
                move.Y += 1f;
        }

        if (GamePadState.DPad.Left == ButtonState.Pressed)
            move.X -= 1f;
        if (GamePadState.DPad.Right == ButtonState.Pressed)
            move.X += 1f;
        if (allowVertical)
        {
            if (GamePadState.DPad.Up == ButtonState.Pressed)
                move.Y -= 1f;
            if (GamePadState.DPad.Down == ButtonState.Pressed)
                move.Y += 1f;
        }

        // Sticks add only their sign, so a stick past the deadzone counts like a full digital
        // press however far it is pushed.
        ApplyStick(GamePadState.ThumbSticks.Left, allowVertical, ref move);
        ApplyStick(GamePadState.ThumbSticks.Right, allowVertical, ref move);

        return move;
    }

    public bool IsFireDown() =>
        IsKeyDown(Keys.Space) ||
        IsKeyDown(Keys.Enter) ||
        IsButtonDown(Buttons.A) ||
        IsButtonDown(Buttons.LeftShoulder) ||
        IsButtonDown(Buttons.RightShoulder);

    /// <summary>
    /// The inputs are ORed, so pressing Space while A is already held still reports a press on that
    /// frame.
    /// </summary>
    public bool IsFirePressed() =>
        IsKeyPressed(Keys.Space) ||
        IsKeyPressed(Keys.Enter) ||
        IsButtonPressed(Buttons.A) ||
        IsButtonPressed(Buttons.LeftShoulder) ||
        IsButtonPressed(Buttons.RightShoulder);

    /// <summary>Edge-triggered: keyboard arrow/W, gamepad DPad, or either stick crossing the deadzone.</summary>
    public bool IsMenuUpPressed() =>
        IsKeyPressed(Keys.Up) || IsKeyPressed(Keys.W) || IsButtonPressed(Buttons.DPadUp) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Left.Y, PreviousGamePadState.ThumbSticks.Left.Y, positive: true) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Right.Y, PreviousGamePadState.ThumbSticks.Right.Y, positive: true);

    /// <summary>
    /// A negative stick Y means pulled down, so down checks the negative side, unlike world
    /// movement, where ApplyStick flips Y.
    /// </summary>
    public bool IsMenuDownPressed() =>
        IsKeyPressed(Keys.Down) || IsKeyPressed(Keys.S) || IsButtonPressed(Buttons.DPadDown) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Left.Y, PreviousGamePadState.ThumbSticks.Left.Y, positive: false) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Right.Y, PreviousGamePadState.ThumbSticks.Right.Y, positive: false);

    public bool IsMenuLeftPressed() =>
        IsKeyPressed(Keys.Left) || IsKeyPressed(Keys.A) || IsButtonPressed(Buttons.DPadLeft) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Left.X, PreviousGamePadState.ThumbSticks.Left.X, positive: false) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Right.X, PreviousGamePadState.ThumbSticks.Right.X, positive: false);

    public bool IsMenuRightPressed() =>
        IsKeyPressed(Keys.Right) || IsKeyPressed(Keys.D) || IsButtonPressed(Buttons.DPadRight) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Left.X, PreviousGamePadState.ThumbSticks.Left.X, positive: true) ||
        IsStickAxisPressed(GamePadState.ThumbSticks.Right.X, PreviousGamePadState.ThumbSticks.Right.X, positive: true);

    private static void ApplyStick(Vector2 stick, bool allowVertical, ref Vector2 move)
    {
        if (MathF.Abs(stick.X) > STICK_DEADZONE)
            move.X += MathF.Sign(stick.X);
        // XNA/MonoGame: stick up is +Y but screen/world use -Y for forward; match keyboard W (Y -= 1).
        if (allowVertical && MathF.Abs(stick.Y) > STICK_DEADZONE)
            move.Y -= MathF.Sign(stick.Y);
    }

    /// <summary>
    /// True only on the frame the axis first moves past the deadzone on the chosen side. For
    /// example, with positive set, previous 0.2 and current 0.6 gives true, and 0.6 then 0.6 gives
    /// false. A previous value of exactly 0.25 counts as inside.
    /// </summary>
    private static bool IsStickAxisPressed(float current, float previous, bool positive)
    {
        if (positive)
            return current > STICK_DEADZONE && previous <= STICK_DEADZONE;
        return current < -STICK_DEADZONE && previous >= -STICK_DEADZONE;
    }

    /// <summary>
    /// Rebinds to the swapchain with <see cref="ApplyLetterboxViewport"/> applied.
    /// </summary>
    public void BindBackBufferWithLetterbox()
    {
        // Setting a render target resets the viewport to the full target in MonoGame, so the
        // letterbox viewport must be applied afterwards.
        GraphicsDevice.SetRenderTarget(null);
        ApplyLetterboxViewport();
    }

    /// <summary>
    /// Sets a centered viewport inside the letterbox margin and the <see cref="ScaleMatrix"/>
    /// for virtual-resolution drawing.
    /// </summary>
    public void ApplyLetterboxViewport()
    {
        // Screen sizes are clamped to at least 1 and the margin to at least 0, so the content area
        // below is never zero or negative.
        int bw = Math.Max(1, ScreenWidth);
        int bh = Math.Max(1, ScreenHeight);
        int margin = Math.Max(0, LetterboxMargin);

        int maxContentWidth = Math.Max(1, bw - margin * 2);
        int maxContentHeight = Math.Max(1, bh - margin * 2);

        int vw = AdjustedVirtualWidth;
        int vh = AdjustedVirtualHeight;
        // Uniform scale taken from the tighter axis. For example, a 1920x1080 screen with margin
        // 20 and a 320x180 virtual size gives content of 1880x1040. The scale is min(5.875, 5.78)
        // ≈ 5.78, the used size is 1849x1040, and the offsets are 35 and 20.
        float scale = MathF.Min((float)maxContentWidth / vw, (float)maxContentHeight / vh);
        int usedWidth = Math.Max(1, (int)Math.Round(vw * scale));
        int usedHeight = Math.Max(1, (int)Math.Round(vh * scale));
        int offsetX = (bw - usedWidth) / 2;
        int offsetY = (bh - usedHeight) / 2;

        GraphicsDevice.Viewport = new Viewport(offsetX, offsetY, usedWidth, usedHeight);

        // The matrix is rebuilt from the rounded used size so that virtual coordinates fill the
        // viewport exactly. Because of that rounding, the X and Y factors can differ slightly.
        float scaleX = usedWidth / (float)vw;
        float scaleY = usedHeight / (float)vh;
        ScaleMatrix = Matrix.CreateScale(scaleX, scaleY, 1f);
    }

    public void GetInputState()
    {
        // Runs every frame, so changes to ScreenWidth, ScreenHeight or LetterboxMargin take effect
        // on the next call.
        ApplyLetterboxViewport();

        PreviousKeyboardState = KeyboardState;
        KeyboardState = Keyboard.GetState();

        PreviousGamePadState = GamePadState;
        GamePadState = GamePad.GetState(PlayerIndex.One);
    }
}
