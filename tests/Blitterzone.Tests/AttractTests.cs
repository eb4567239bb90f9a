using Microsoft.Xna.Framework;
using Xunit;

namespace Blitterzone.Tests;

public class AttractTests
{
    [Fact]
    public void TitleRulesAndHighScoresCycleBackToTitle()
    {
        using var game = GameDriver.Start();
        game.Seconds(9.9);
        Assert.Equal("Title", game.State);
        game.Seconds(0.2);
        Assert.Equal("TitleRules", game.State);

        // By the end of the rules screen the intro is typed and all eight kinds are revealed,
        // kind 8's sprite (either flap frame) among them.
        game.Seconds(21.5);
        Assert.Equal("TitleRules", game.State);
        Assert.True(game.Get<bool>("_rulesIntroComplete"));
        Assert.Equal(8, game.Get<int>("_rulesRevealCount"));
        Color[] frame = game.Frame();
        Assert.True(frame.Contains(new Color(0xa0, 0x80, 0xff)) || frame.Contains(new Color(0x78, 0x60, 0xc0)));

        game.Seconds(0.6);
        Assert.Equal("TitleHighScores", game.State);
        game.Seconds(10.1);
        Assert.Equal("Title", game.State);
    }
}
