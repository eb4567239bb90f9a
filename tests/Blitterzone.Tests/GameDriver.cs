using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Blitterzone.Tests;

/// <summary>
/// Runs the game's own Game1 in fixed 60 Hz steps with no real waiting: held keys are handed to
/// MonoGame's keyboard, and private state is read back by name.
/// </summary>
public sealed class GameDriver : Game1
{
    const double STEP_SECONDS = 1.0 / 60.0;
    static readonly MethodInfo SetKeys = typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static);
    TimeSpan _total;

    GameDriver() { }

    /// <summary>Creates the game and runs its first frame, which loads all content.</summary>
    public static GameDriver Start()
    {
        Hold();
        // Disposing the previous test's game shut OpenAL down; this brings it back.
        typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Audio.OpenALSoundController")
            .GetMethod("EnsureInitialized", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        var game = new GameDriver();
        game.RunOneFrame();
        return game;
    }

    /// <summary>Sets the keys that MonoGame reports as down.</summary>
    public static void Hold(params Keys[] keys) => SetKeys.Invoke(null, [keys.ToList()]);

    public void Step(int frames = 1)
    {
        var elapsed = TimeSpan.FromSeconds(STEP_SECONDS);
        for (int i = 0; i < frames; i++)
        {
            _total += elapsed;
            // As Game.Tick does before each Update: recycles finished sound instances.
            FrameworkDispatcher.Update();
            Update(new GameTime(_total, elapsed));
        }
    }

    public void Seconds(double seconds) => Step((int)Math.Ceiling(seconds / STEP_SECONDS));

    /// <summary>Holds the keys for one frame, then releases them for one.</summary>
    public void Press(params Keys[] keys)
    {
        Hold(keys);
        Step();
        Hold();
        Step();
    }

    /// <summary>Steps until the condition holds, failing after the given number of game seconds.</summary>
    public void StepUntil(Func<bool> condition, double maxSeconds, string what)
    {
        for (int i = 0; i < maxSeconds / STEP_SECONDS; i++)
        {
            if (condition())
                return;
            Step();
        }
        throw new Xunit.Sdk.XunitException($"not reached within {maxSeconds} s: {what} (state {State})");
    }

    /// <summary>Draws one frame and returns the back buffer's pixels.</summary>
    public Color[] Frame()
    {
        Draw(new GameTime(_total, TimeSpan.FromSeconds(STEP_SECONDS)));
        var pixels = new Color[GraphicsDevice.PresentationParameters.BackBufferWidth * GraphicsDevice.PresentationParameters.BackBufferHeight];
        GraphicsDevice.GetBackBufferData(pixels);
        return pixels;
    }

    /// <summary>Fires on the title screen and plays through the mission brief to the first stage.</summary>
    public static GameDriver BeginPlay()
    {
        var game = Start();
        game.Press(Keys.Space);
        game.PlayThroughBrief();
        game.Reach("Playing", 10);
        return game;
    }

    /// <summary>
    /// Steps while the mission brief shows. It waits for the intro music, which plays in real
    /// time, so these frames sleep a little.
    /// </summary>
    public void PlayThroughBrief()
    {
        for (int i = 0; i < 3000 && State == "MissionBrief"; i++)
        {
            Step();
            Thread.Sleep(1);
        }
    }

    /// <summary>Puts an alien bullet on the player's ship.</summary>
    public Projectiles.AlienBullet ShootPlayer()
    {
        Rectangle ship = Get<Player.PlayerShip>("_player").Bounds;
        var bullet = new Projectiles.AlienBullet(new Vector2(ship.Center.X, ship.Center.Y), 16, 32, 0.375f);
        Get<List<Projectiles.AlienBullet>>("_alienBullets").Add(bullet);
        return bullet;
    }

    public void Reach(string state, double maxSeconds) => StepUntil(() => State == state, maxSeconds, state);

    public string State => Get<object>("_gameState").ToString();

    public GameContext Context => Get<GameContext>("_gameContext");

    public Resources.ResourceManager Resources => Context.ResourceManager;

    public T Get<T>(string field) => (T)Field(field).GetValue(this);

    public void Set(string field, object value) => Field(field).SetValue(this, value);

    public object Call(string method, params object[] args) =>
        typeof(Game1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, args);

    static FieldInfo Field(string name) =>
        typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
        ?? throw new ArgumentException("Game1 has no field " + name);
}
