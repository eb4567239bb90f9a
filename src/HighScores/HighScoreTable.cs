using System.Text.Json;

namespace Blitterzone.HighScores;

/// <summary>
/// One row of the classic arcade-style top ten.
/// </summary>
public sealed class HighScoreEntry
{
    public int Score { get; set; }

    public string Initials { get; set; } = "...";
}

/// <summary>
/// Persistent top-ten score log that survives between game runs. The backing store is
/// <c>%LOCALAPPDATA%\Blitterzone\highscores.json</c>, written by <see cref="Save"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Data shape</b>: always exactly <see cref="CAPACITY"/> entries sorted by
/// <see cref="HighScoreEntry.Score"/> descending. Loading is forgiving — missing
/// file, malformed JSON, or a short list all fall back to seeded default rows —
/// so a corrupt save can never lock the player out of starting a new run.
/// </para>
/// <para>
/// <b>Non-qualifying scores</b>: when a score doesn't reach the current tenth slot,
/// nothing is inserted and the high-score table is left untouched.
/// </para>
/// <para>
/// <b>Initials contract</b>: every stored entry has exactly
/// <see cref="INITIALS_LENGTH"/> characters, uppercase A–Z, dots, or space padding, and no
/// <see langword="null"/> values. <see cref="NormalizeInitials"/> is the single
/// choke point that enforces this; both insertion and the loader route through it
/// so any handcrafted or corrupted JSON is rewritten into the canonical form.
/// </para>
/// <para>
/// <b>Don't mutate <see cref="HighScoreEntry.Score"/> directly</b>. Every read path
/// assumes the list is sorted, so the only safe way to change a row is through
/// <see cref="TryInsert"/> followed by <see cref="Save"/>.
/// </para>
/// </remarks>
public sealed class HighScoreTable
{
    /// <summary>Fixed row count of the stored top-ten ladder.</summary>
    public const int CAPACITY = 10;

    /// <summary>
    /// Canonical width of <see cref="HighScoreEntry.Initials"/>. Every stored
    /// entry is normalised to exactly this many characters (space-padded or
    /// truncated by <see cref="NormalizeInitials"/>).
    /// </summary>
    public const int INITIALS_LENGTH = 3;

    /// <summary>AppData subfolder holding the high-score file.</summary>
    private const string APP_FOLDER_NAME = "Blitterzone";

    /// <summary>File name of the JSON document inside <see cref="APP_FOLDER_NAME"/>.</summary>
    private const string FILE_NAME = "highscores.json";
    private const string WEB_STORAGE_KEY = "BlitterzoneHighScores";

    /// <summary>Score given to the #1 seeded slot. Higher slots step down by <see cref="DEFAULT_SCORE_STEP"/>.</summary>
    private const int DEFAULT_TOP_SCORE = 10000;

    /// <summary>Point delta between consecutive seeded high scores (#1 = 10000, #2 = 9000, …).</summary>
    private const int DEFAULT_SCORE_STEP = 1000;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly List<HighScoreEntry> _entries = new(CAPACITY);

    /// <summary>
    /// Ordering: slot 0 is the record holder and holds <see cref="TopScore"/>; higher
    /// indices step down. Lists are always sorted on <see cref="HighScoreEntry.Score"/>
    /// descending and capped at <see cref="CAPACITY"/> by <see cref="TryInsert"/>.
    /// </summary>
    public IReadOnlyList<HighScoreEntry> Entries => _entries;

    /// <summary>
    /// Returns 0 when the list is empty. Otherwise it returns the first row, which is the highest
    /// because the list is kept sorted descending.
    /// </summary>
    public int TopScore
        => _entries.Count <= 0 ? 0 : _entries[0].Score;

    /// <summary>
    /// A missing file gives the seeded rows, 10000 down to 1000. So does any exception from reading
    /// or parsing, because the catch takes I/O errors as well as bad JSON.
    /// </summary>
    public static HighScoreTable LoadOrCreate()
    {
        var table = new HighScoreTable();

        var filePath = GetFilePath();
        if (!File.Exists(filePath))
        {
            table.SeedDefaults();
            return table;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            return ApplyLoadedJson(table, json);
        }
        catch
        {
            table.SeedDefaults();
            return table;
        }

    }

    private static HighScoreTable ApplyLoadedJson(HighScoreTable table, string json)
    {
        // A JSON null or an empty array deserialises to nothing usable, so the seeded rows are
        // used instead.
        var parsed = JsonSerializer.Deserialize<List<HighScoreEntry>>(json, JsonOptions);
        if (parsed is null || parsed.Count == 0)
        {
            table.SeedDefaults();
            return table;
        }

        table._entries.Clear();
        // Rows are taken in file order, and null rows are skipped. The loop stops after CAPACITY
        // rows, before any sorting, so a longer file keeps its first ten rows, not its ten
        // highest. Negative scores become 0.
        foreach (var row in parsed)
        {
            if (row is null) continue;
            table._entries.Add(new HighScoreEntry
            {
                Initials = NormalizeInitials(row.Initials),
                Score = Math.Max(0, row.Score),
            });
            if (table._entries.Count >= CAPACITY) break;
        }

        // Padding rows take their score from their position. For example, three loaded rows get
        // 7000, 6000 … 1000 added.
        while (table._entries.Count < CAPACITY)
            table._entries.Add(CreateDefaultEntry(table._entries.Count));

        // Sorting last restores descending order, whatever order the file and the padding
        // produced.
        table.SortDescending();
        return table;
    }

    /// <summary>Writes the current entries to disk using formatted JSON.</summary>
    public void Save()
    {
        var json = JsonSerializer.Serialize(_entries, JsonOptions);
        var filePath = GetFilePath();
        // CreateDirectory covers the first save, when the folder does not exist yet. The write
        // then replaces any existing file whole.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(filePath, json);
    }

    /// <summary>True when <paramref name="score"/> should be inserted and edited by the player.</summary>
    public bool Qualifies(int score)
        => _entries.Count < CAPACITY || score >= _entries[^1].Score;

    /// <summary>
    /// Inserts the score if it qualifies for the top-ten list.
    /// Returns the inserted slot index, or -1 if the score no longer qualifies.
    /// </summary>
    public int TryInsert(string initials, int score)
    {
        // Ties with the tenth score qualify, because Qualifies compares with >=.
        if (!Qualifies(score))
            return -1;

        var entry = new HighScoreEntry
        {
            Initials = NormalizeInitials(initials),
            Score = Math.Max(0, score),
        };

        // The search stops at the first row whose score is not higher, so a new score that ties
        // existing rows is placed above them.
        var insertIndex = 0;
        while (insertIndex < _entries.Count && _entries[insertIndex].Score > score)
            insertIndex++;

        _entries.Insert(insertIndex, entry);
        // On a full table the insert makes eleven rows, and dropping the last one keeps CAPACITY.
        while (_entries.Count > CAPACITY)
            _entries.RemoveAt(_entries.Count - 1);

        return insertIndex;
    }

    private void SeedDefaults()
    {
        _entries.Clear();
        for (var i = 0; i < CAPACITY; i++)
            _entries.Add(CreateDefaultEntry(i));
    }

    /// <summary>
    /// Index 0 scores 10000 and index 9 scores 1000.
    /// </summary>
    private static HighScoreEntry CreateDefaultEntry(int index)
        => new()
        {
            Initials = "...",
            Score = DEFAULT_TOP_SCORE - (index * DEFAULT_SCORE_STEP),
        };

    private void SortDescending()
        => _entries.Sort((a, b) => b.Score.CompareTo(a.Score));

    /// <summary>
    /// Pads or truncates the initials field to <see cref="INITIALS_LENGTH"/> and
    /// clamps each character to uppercase letters, spaces, or dots. Empty or
    /// all-blank input becomes <c>"..."</c>.
    /// </summary>
    public static string NormalizeInitials(string? initials)
    {
        // Null or empty input goes straight to "..." without scanning.
        if (string.IsNullOrEmpty(initials)) return "...";

        var chars = new char[INITIALS_LENGTH];
        for (var i = 0; i < INITIALS_LENGTH; i++)
        {
            if (i >= initials.Length)
            {
                chars[i] = ' ';
                continue;
            }

            var c = initials[i];
            // Underscore becomes a space. Only ASCII a–z are folded to upper case; anything else
            // outside A–Z, space or dot becomes a space below.
            if (c == '_') c = ' ';
            else if (c is >= 'a' and <= 'z') c = (char)(c - 'a' + 'A');

            // Dots are allowed through so the "..." default survives normalisation.
            if (c is not (' ' or '.') && (c < 'A' || c > 'Z'))
                c = ' ';

            // For example, "ab" becomes "AB " and "r2d" becomes "R D".
            chars[i] = c;
        }

        var result = new string(chars);
        // Input with no letter or dot, such as "123", ends up all spaces and becomes "...".
        return string.IsNullOrWhiteSpace(result)
            ? "..."
            : result;
    }

    private static string GetFilePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            APP_FOLDER_NAME,
            FILE_NAME);
}
