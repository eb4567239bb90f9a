/*
 * Tests startup and graphics setup. The tests check that every ResourceKey loads as a texture,
 * font or sound and that the title shows. They check the letterbox viewport maths on a GameContext
 * built by hand, and that a ContentManager aimed at an empty folder raises ResourceLoadException
 * with its message.
 */
using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Blitterzone.Tests;

public class StartTests
{
    [Fact]
    public void GameLoadsEveryAssetAndShowsTheTitleScreen()
    {
        using var game = GameDriver.Start();

        // Each key must load as at least one of the three asset types.
        foreach (ResourceKey key in Enum.GetValues<ResourceKey>())
            Assert.True(
                game.Resources.GetTexture(key) != null || game.Resources.GetFont(key) != null || game.Resources.GetSoundEffect(key) != null,
                $"{key} was not loaded");
        Assert.Equal("Title", game.State);

        // The placeholder logo is the only thing drawn in its flat blue.
        Color logo = new(0x30, 0x60, 0xc0);
        Assert.Contains(logo, game.Frame());
    }

    [Fact]
    public void CanvasIsLetterboxedCentredAtTheLargestSquareThatFits()
    {
        using var game = GameDriver.Start();
        // On a 1920×1200 screen the largest square is 1200. It is centred at x = (1920 − 1200) / 2
        // = 360 and scaled 1200/1080.
        var context = new GameContext
        {
            GraphicsDevice = game.GraphicsDevice,
            AdjustedVirtualWidth = 1080,
            AdjustedVirtualHeight = 1080,
            ScreenWidth = 1920,
            ScreenHeight = 1200,
        };

        context.ApplyLetterboxViewport();
        Assert.Equal(new Rectangle(360, 0, 1200, 1200), game.GraphicsDevice.Viewport.Bounds);
        Assert.Equal(1200f / 1080f, context.ScaleMatrix.M11, 5);

        // On a 1000×1601 screen the square is 1000. (1601 − 1000) / 2 = 300.5 gives a top of 300.
        context.ScreenWidth = 1000;
        context.ScreenHeight = 1601;
        context.ApplyLetterboxViewport();
        Assert.Equal(new Rectangle(0, 300, 1000, 1000), game.GraphicsDevice.Viewport.Bounds);
    }

    [Fact]
    public void MissingAssetFailsWithTheKeyAndPath()
    {
        using var game = GameDriver.Start();
        // Content is looked for under a folder with no assets, so the first font load fails.
        var resources = new ResourceManager(new ContentManager(game.Services, "NoContentHere"));

        var error = Assert.Throws<ResourceLoadException>(resources.LoadFonts);
        Assert.StartsWith("Failed to load resource MainFont (Graphics/Fonts/main).", error.Message);
        Assert.IsType<ContentLoadException>(error.InnerException);

        // Nested messages follow once each; an empty path is named as unknown.
        var wrapped = new ResourceLoadException(ResourceKey.Beam, "", new Exception("outer", new Exception("outer", new Exception("root"))));
        // The duplicate "outer" message appears only once, and an empty path is shown as "(unknown
        // path)".
        Assert.Equal("Failed to load resource Beam ((unknown path)).\n\nouter\n\nroot", wrapped.Message);
    }
}
