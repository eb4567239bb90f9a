/*
 * Tests the high-score table, both on its own and through a whole game. The table is read from and
 * written to the temporary file set up by TestHome, and deleting that file gives the default table
 * of ten scores from 10000 down to 1000. Direct tests call LoadOrCreate, Qualifies, TryInsert and
 * NormalizeInitials. The game-flow tests run from game over through initials entry, then check the
 * file on disk and the high score of a freshly started game.
 */
using Blitterzone.HighScores;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Blitterzone.Tests;

public class HighScoreTests
{
    /// <summary>
    /// Returns the scores in table order, so a whole table can be compared in one assert.
    /// </summary>
    static int[] Scores(HighScoreTable table) => table.Entries.Select(e => e.Score).ToArray();

    [Fact]
    public void QualifyingScoreAfterGameOverTakesInitialsAndIsSavedAndLoaded()
    {
        // With no file the table starts from the defaults, so 12345 becomes the new top entry.
        TestHome.WriteHighScores(null);
        using (var game = GameDriver.BeginPlay())
        {
            // With one life and a bullet on the ship, the game reaches GameOver and then
            // EnterInitials.
            game.Set("_score", 12345);
            game.Set("_lives", 1);
            game.ShootPlayer();
            game.Reach("GameOver", 20);
            game.Reach("EnterInitials", 6);

            // A, then B; three lefts from B reach the back entry, which removes the B; three
            // rights wrap round to B again, picked twice: the third letter commits.
            game.Press(Keys.Space);
            game.Press(Keys.Right);
            game.Press(Keys.Space);
            game.Press(Keys.Left);
            game.Press(Keys.Left);
            game.Press(Keys.Left);
            game.Press(Keys.Space);
            game.Press(Keys.Right);
            game.Press(Keys.Right);
            game.Press(Keys.Right);
            game.Press(Keys.Space);
            game.Press(Keys.Space);
            // Committing the third letter goes straight to the table screen, and the game's high
            // score is now 12345.
            Assert.Equal("ShowHighScores", game.State);
            Assert.Equal(12345, game.Get<int>("_highScore"));
            // After about ten seconds the table screen returns to the title.
            game.Seconds(10.1);
            Assert.Equal("Title", game.State);
        }

        // The first game has been disposed here, so this reads what it saved to disk.
        HighScoreTable saved = HighScoreTable.LoadOrCreate();
        Assert.Equal(("ABB", 12345), (saved.Entries[0].Initials, saved.Entries[0].Score));
        // A new game takes its high score from the saved table when it starts.
        using var restarted = GameDriver.Start();
        Assert.Equal(12345, restarted.Get<int>("_highScore"));
    }

    [Fact]
    public void ScoreThatDoesNotQualifyGoesStraightToTheTable()
    {
        TestHome.WriteHighScores(null);
        using var game = GameDriver.Start();
        game.Set("_score", 999);
        // 999 is below the default tenth score of 1000, so the table is shown without inserting
        // anything, and no file is written.
        game.Call("BeginPostRunHighScoreFlow");
        Assert.Equal("ShowHighScores", game.State);
        Assert.False(File.Exists(TestHome.HighScoreFile));
    }

    [Fact]
    public void InitialsAreNormalisedToThreeUpperCaseLettersDotsOrSpaces()
    {
        // A short input is padded with spaces. In "r2d2" each digit becomes a space and the fourth
        // character is cut. Input with no letters, or null, becomes three dots.
        Assert.Equal("AB ", HighScoreTable.NormalizeInitials("ab"));
        Assert.Equal("R D", HighScoreTable.NormalizeInitials("r2d2"));
        Assert.Equal("A.Z", HighScoreTable.NormalizeInitials("a.z_"));
        Assert.Equal("...", HighScoreTable.NormalizeInitials("123"));
        Assert.Equal("...", HighScoreTable.NormalizeInitials(null));
    }

    [Fact]
    public void TiesWithTheTenthQualifyAndAreInsertedAboveEqualScores()
    {
        TestHome.WriteHighScores(null);
        HighScoreTable table = HighScoreTable.LoadOrCreate();
        // The tenth default is 1000. A tie with it qualifies, 999 does not, and TryInsert returns
        // −1 for 999.
        Assert.False(table.Qualifies(999));
        Assert.True(table.Qualifies(1000));
        Assert.Equal(-1, table.TryInsert("LOW", 999));

        // The new 5000 goes in at index 5, above the existing 5000, and 1000 falls off the end.
        Assert.Equal(5, table.TryInsert("TIE", 5000));
        Assert.Equal("TIE", table.Entries[5].Initials);
        Assert.Equal([10000, 9000, 8000, 7000, 6000, 5000, 5000, 4000, 3000, 2000], Scores(table));
    }

    [Fact]
    public void ShortBrokenOrMissingFilesLoadAsAFullSortedTable()
    {
        // Three entries are loaded and seven defaults (7000 to 1000) fill the table up to ten, all
        // sorted. "lo" becomes "LO " and the −5 entry lists as 0.
        TestHome.WriteHighScores("""[{"Score":500,"Initials":"lo"},{"Score":20000,"Initials":"HI"},{"Score":-5,"Initials":"NEG"}]""");
        HighScoreTable shortTable = HighScoreTable.LoadOrCreate();
        Assert.Equal([20000, 7000, 6000, 5000, 4000, 3000, 2000, 1000, 500, 0], Scores(shortTable));
        Assert.Equal("LO ", shortTable.Entries[8].Initials);

        // A file that does not parse loads as the default table.
        TestHome.WriteHighScores("{ not json");
        Assert.Equal(10000, HighScoreTable.LoadOrCreate().TopScore);
        TestHome.WriteHighScores(null);
        Assert.Equal([10000, 9000, 8000, 7000, 6000, 5000, 4000, 3000, 2000, 1000], Scores(HighScoreTable.LoadOrCreate()));
    }
}
