using System;

internal class Program
{
    static void Main(string[] args)
    {
        // Set these before Game1 is created, because SDL reads them when it initializes.
        if (OperatingSystem.IsWindows())
        {
            // SDL2: read gamepads via XInput (Xbox/GIP, wireless Xbox dongles) — not WM_INPUT/Raw Input,
            // which often exposes empty vendor/product IDs for these device paths.
            Environment.SetEnvironmentVariable("SDL_XINPUT_ENABLED", "1");
            // Allow joystick access when another window is active (background / off-focus);
            // keyboard still needs the game window focused.
            Environment.SetEnvironmentVariable("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            // Use SDL's HIDAPI drivers for PlayStation 4 and 5 controllers.
            Environment.SetEnvironmentVariable("SDL_JOYSTICK_HIDAPI_PS4", "1");
            Environment.SetEnvironmentVariable("SDL_JOYSTICK_HIDAPI_PS5", "1");
        }

        try
        {
            using var game = new Blitterzone.Game1();
            game.Run();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            // Rethrow so the process still ends as a crash after logging.
            throw;
        }

    }
}
