using Blitterzone.Resources;
using Microsoft.Xna.Framework;
using Xunit;

namespace Blitterzone.Tests;

public class StartTests
{
    [Fact]
    public void GameLoadsEveryAssetAndShowsTheTitleScreen()
    {
        using var game = GameDriver.Start();

        var resources = game.Get<GameContext>("_gameContext").ResourceManager;
        foreach (ResourceKey key in Enum.GetValues<ResourceKey>())
            Assert.True(
                resources.GetTexture(key) != null || resources.GetFont(key) != null || resources.GetSoundEffect(key) != null,
                $"{key} was not loaded");
        Assert.Equal("Title", game.State);

        // The placeholder logo is the only thing drawn in its flat blue.
        Color logo = new(0x30, 0x60, 0xc0);
        Assert.Contains(logo, game.Frame());
    }
}
