using System.Runtime.CompilerServices;

// Every test drives one real game window and MonoGame's shared keyboard state, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Blitterzone.Tests;

static class TestHome
{
    /// <summary>The high-score table lives in local application data: point that at a temporary folder.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "blitterzone-tests-" + Environment.ProcessId);

    public static string HighScoreFile => Path.Combine(DataHome, "Blitterzone", "highscores.json");

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    /// <summary>Writes the high-score file, or deletes it when json is null.</summary>
    public static void WriteHighScores(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HighScoreFile));
        if (json == null)
            File.Delete(HighScoreFile);
        else
            File.WriteAllText(HighScoreFile, json);
    }
}
