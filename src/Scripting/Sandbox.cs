namespace NoQuarter.Scripting;

/// Limits on a game type's files. Loading a folder and receiving a download are the same
/// situation, so they use the same rules.
public sealed class PackageLimits
{
    public bool IndexedColorOnly;

    /// <summary>
    /// Each access returns a new instance, so a caller that changes fields never affects anyone
    /// else's limits.
    /// </summary>
    public static PackageLimits Protocol => new();
    public static PackageLimits Default => Protocol;

    /// What downloaded game types may use — a server's own choice, stricter than the
    /// protocol floor. Everything that opens a game type must agree, or the one that
    /// unpacks the bytes refuses them while the one that chose them accepted them.
    public static PackageLimits ServerDefault => new()
    {
        MaxImageBytes = 512 * 1024, MaxImageWidth = 1024, MaxImageHeight = 2048,
        MaxTotalPixels = 4096L * 1024, MaxModelBytes = 1024 * 1024,
        MaxTotalBytes = 4096 * 1024, MaxArchiveBytes = 4096 * 1024,
    };

    // ---- text and content files ----
    public int MaxFiles = 256;
    public int MaxFileBytes = 256 * 1024;
    /// A 3D model, one .json file, within one package.
    public int MaxModelBytes = 1024 * 1024;
    public int MaxTextBytes = 2048 * 1024;
    public int MaxImageBytes = 2048 * 1024;
    // image files: the package checks their dimensions with the decoder's header check
    public int MaxImageWidth = 2048, MaxImageHeight = 2048;
    public long MaxTotalPixels = 16L * 1024 * 1024;
    /// The expanded size of the whole package.
    public int MaxTotalBytes = 8192 * 1024;
    /// The compressed size of the whole package.
    public int MaxArchiveBytes = 8192 * 1024;

    /// The longest line a .lua file may have.
    public int MaxLuaLineChars = 4096;
    /// Nesting allowed when parsing the manifest.
    public int MaxJsonDepth = 32;
    /// The largest readme.md a game type may ship.
    public int MaxReadmeBytes = 16384;

    /// The limit for one file, chosen by its path. Deterministic, so every peer loading the
    /// same bytes gets the same answer.
    public int MaxBytesFor(string path)
    {
        // The readme is checked first because "readme.md" would otherwise fall through to
        // MaxFileBytes.
        if (path == PackageRules.ReadmePath) return MaxReadmeBytes;
        if (PackageRules.IsImage(path)) return MaxImageBytes;
        if (PackageRules.IsModel(path)) return MaxModelBytes;
        return MaxFileBytes;
    }

    /// The shared archive rules — manifest name, file count, byte caps, size per path, and
    /// a classification that keeps valid package paths and refuses the rest.
    public GameCommons.CustomContent.ArchiveRules ArchiveRules() => new()
    {
        ManifestName = PackageRules.ManifestPath,
        MaxFiles = MaxFiles,
        MaxArchiveBytes = MaxArchiveBytes,
        MaxTotalBytes = MaxTotalBytes,
        MaxBytesFor = MaxBytesFor,
        Classify = path => ContentPath.IsValidPackagePath(path)
            ? GameCommons.CustomContent.PathVerdict.Keep
            : GameCommons.CustomContent.PathVerdict.Refuse,
    };

    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    public PackageLimits Clone() => (PackageLimits)MemberwiseClone();
}

/// What files in a game type are for, and which paths they may use.
public static class PackageRules
{
    /// The game type's manifest — its identity and its scripts list.
    public const string ManifestPath = "gametype.json";
    /// The notes a browser shows — who made the game type, what it changes.
    public const string ReadmePath = "readme.md";
    /// The one sanctioned way to retune without a script — a JSON patch, because
    /// system/tuning.json itself can't be replaced.
    public const string TuningPatchPath = "system/tuning.patch.json";
    /// 2D art a game type ships.
    public const string SpritesFolder = "sprites/";
    /// 3D models a game type ships, one ".json" file each.
    public const string ModelsFolder = "view3d/";

    /// Blocks and brackets a Lua file may nest.
    public const int MaxNesting = 200;
    /// Unary operators allowed in a row in Lua source.
    public const int MaxUnaryRun = 16;
    /// Operands allowed in one expression of Lua source.
    public const int MaxChainOperands = 256;
    /// Calls and field reads allowed in a row.
    public const int MaxPostfix = 64;

    /// Exact content paths that are never game-type content.
    private static bool IsForbiddenSystemFile(string path) =>
        path == "system/tuning.json" || path == "system/content.json" || path == "system/tuning.limits.json"
        || path == "system/assets.json" || path == "system/controls.json";

    public static PackageFileKind KindOf(string path)
    {
        // Validity is checked first, so every later rule can assume a well-formed lower-case path.
        if (!ContentPath.IsValidPackagePath(path)) return PackageFileKind.Forbidden;
        if (path == ManifestPath || path == ReadmePath) return PackageFileKind.Metadata;
        if (path == TuningPatchPath) return PackageFileKind.TuningPatch;
        // A .png is an image only under sprites/; anywhere else it is refused, not treated as
        // content.
        if (path.EndsWith(".png", StringComparison.Ordinal))
            return path.StartsWith(SpritesFolder, StringComparison.Ordinal) ? PackageFileKind.Image : PackageFileKind.Forbidden;
        // Other .md files and the exact system files are refused before the folder rules, which
        // would otherwise accept them under "system".
        if (path.EndsWith(".md", StringComparison.Ordinal) || IsForbiddenSystemFile(path)) return PackageFileKind.Forbidden;

        // The top folder decides the kind; most folders allow files one level deep only.
        var modelPath = path.Split('/');
        // A file at the top level, other than the manifest, readme or patch matched above, has no
        // folder to decide its kind.
        if (modelPath.Length < 2) return PackageFileKind.Forbidden;
        bool json = path.EndsWith(".json", StringComparison.Ordinal);
        bool oneLevel = modelPath.Length == 2;
        return modelPath[0] switch
        {
            "system" => oneLevel && (path == "system/fighter_base.json" || json == false) ? PackageFileKind.Content : PackageFileKind.Forbidden,
            "classes" or "statuses" or "bots" or "modes" => oneLevel ? PackageFileKind.Content : PackageFileKind.Forbidden,
            "view3d" => modelPath.Length == 3 && json && IsModelFolder(modelPath[1]) ? PackageFileKind.Model : PackageFileKind.Forbidden,
            "arenas" or "sounds" or "effects" or "huds" => oneLevel && json ? PackageFileKind.Content : PackageFileKind.Forbidden,
            "actors" => PackageFileKind.Content,
            _ => PackageFileKind.Forbidden,
        };
    }

    /// Where 3D models live: "view3d/fighters/ronin.json", "view3d/arenas/market.json". One
    /// level, .json only, and only under one of these folders — dragging a whole art
    /// library into a game type stays impossible.
    public static bool IsModelFolder(string folder) =>
        folder == "fighters" || folder == "poses" || folder == "actors"
        || folder == "statuses" || folder == "effects" || folder == "arenas";

    public static bool IsModel(string path) => KindOf(path) == PackageFileKind.Model;
    public static bool IsImage(string path) =>
        path != null && path.EndsWith(".png", StringComparison.Ordinal) && path.StartsWith(SpritesFolder, StringComparison.Ordinal);

    /// The texture key an image file supplies: "sprites/hats/cap.png" → "hats/cap".
    public static string ImageKey(string path) =>
        path[SpritesFolder.Length..^".png".Length];

    /// Why a path isn't acceptable in a game type package; null when it is.
    public static string PathProblem(string path)
    {
        if (!ContentPath.IsValidPackagePath(path))
            return $"'{path}' is not a valid package path (lower-case letters, digits, '_' and '-', at most 5 folders, .json/.lua/.png/.md, 96 characters)";
        var kind = KindOf(path);
        // Forbidden is explained by the most specific rule that fits, in this order; the first
        // match wins.
        if (kind == PackageFileKind.Forbidden)
        {
            if (path.EndsWith(".png", StringComparison.Ordinal)) return $"'{path}': images go under {PackageRules.SpritesFolder}";
            if (path.StartsWith("menus/", StringComparison.Ordinal)) return $"'{path}': menus can't be changed by a game type";
            if (path.StartsWith(PackageRules.ModelsFolder, StringComparison.Ordinal))
                return $"'{path}': 3D models go in {PackageRules.ModelsFolder}fighters, poses, actors, statuses, effects or arenas, one .json file each";
            if (IsForbiddenSystemFile(path))
                return $"'{path}' can't be replaced (change tuning numbers in {PackageRules.TuningPatchPath})";
            return $"'{path}' is not a file a game type may hold";
        }
        return null;
    }

    /// Shape problems in one script: long lines, deep nesting of blocks and brackets, long
    /// runs of unary operators, too many operands in one expression, and long chains of
    /// calls and field reads. null when the file passes. Linear, and runs before anything
    /// is compiled, so a hostile file can't make the compiler recurse too deep.
    public static string PreScanLua(string text, int maxLineChars = 4096)
    {
        if (text == null) return null;
        // One entry per open bracket; the bottom entry is the statement level and is never
        // removed.
        var levels = new List<Level> { new Level() };
        int blocks = 0;
        int line = 1;
        string Problem(string what) => $"line {line}: {what}";
        int lineStart = 0;
        int unaryRun = 0;
        Tok last = Tok.None;
        int i = 0, n = text.Length;
        while (i < n)
        {
            char ch = text[i];
            if (ch == '\n')
            {
                // A line's length excludes its newline, so exactly maxLineChars characters pass.
                if (i - lineStart > maxLineChars) return Problem($"the line is longer than {maxLineChars} characters");
                line++;
                lineStart = i + 1;
                i++;
                continue;
            }
            if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\f' || ch == '\v') { i++; continue; }

            var level = levels[^1];

            // comments: long ones are skipped whole, line ones up to the newline
            if (ch == '-' && i + 1 < n && text[i + 1] == '-')
            {
                i += 2;
                // "--[[" or "--[==[" opens a long comment that may span lines; otherwise the
                // comment ends at the newline.
                int eq = LongBracketLevel(text, i);
                if (eq >= 0)
                {
                    string why = SkipLong(text, ref i, eq, ref line, ref lineStart, maxLineChars);
                    if (why != null) return Problem(why);
                    continue;
                }
                while (i < n && text[i] != '\n') i++;
                continue;
            }

            if (ch == '"' || ch == '\'')
            {
                i++;
                // A quoted string ends at its quote or an unescaped newline; a backslash skips the
                // next char, and an escaped newline still counts as a line.
                for (; i < n && text[i] != ch && text[i] != '\n'; i++)
                {
                    if (text[i] == '\\' && i + 1 < n)
                    {
                        if (text[i + 1] == '\n') { line++; lineStart = i + 2; }
                        i++;
                    }
                }
                if (i < n && text[i] == ch) i++;
                last = Operand(level, last, Tok.String, ref unaryRun);
                if (level.Postfix > MaxPostfix) return Problem($"more than {MaxPostfix} calls or fields in a row");
                continue;
            }

            // A '[' that isn't a long bracket falls through to the bracket handling below.
            if (ch == '[')
            {
                int eq = LongBracketLevel(text, i);
                if (eq >= 0)
                {
                    string why = SkipLong(text, ref i, eq, ref line, ref lineStart, maxLineChars);
                    if (why != null) return Problem(why);
                    last = Operand(level, last, Tok.String, ref unaryRun);
                    if (level.Postfix > MaxPostfix) return Problem($"more than {MaxPostfix} calls or fields in a row");
                    continue;
                }
            }

            if (char.IsLetter(ch) || ch == '_')
            {
                int start = i;
                while (i < n && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                string word = text.Substring(start, i - start);
                switch (word)
                {
                    case "function":
                    case "do":
                    case "if":
                    case "repeat":
                        // Block keywords and open brackets share one depth budget; with 150 blocks
                        // open, a 51st open bracket exceeds 200.
                        if (++blocks + levels.Count - 1 > MaxNesting)
                            return Problem($"blocks and brackets nest deeper than {MaxNesting}");
                        ResetLevel(level);
                        unaryRun = 0;
                        last = Tok.Keyword;
                        break;
                    case "end":
                    case "until":
                        // An unmatched "end" is not counted below zero; the compiler reports it
                        // later.
                        if (blocks > 0) blocks--;
                        ResetLevel(level);
                        unaryRun = 0;
                        last = Tok.Keyword;
                        break;
                    case "not":
                        if (++unaryRun > MaxUnaryRun)
                            return Problem($"more than {MaxUnaryRun} unary operators in a row");
                        last = Tok.Operator;
                        break;
                    case "or":
                    case "and":
                        // The check is >=, so 256 operators, one short of 257 operands, already
                        // fail; a chain of 256 operands is refused.
                        if (++level.ChainOperators >= MaxChainOperands)
                            return Problem($"more than {MaxChainOperands} operands in one expression");
                        level.Postfix = 0;
                        unaryRun = 0;
                        last = Tok.Operator;
                        break;
                    case "nil":
                    case "false":
                    case "true":
                        last = Operand(level, last, Tok.Name, ref unaryRun);
                        break;
                    default:
                        if (IsKeyword(word))
                        {
                            ResetLevel(level);
                            unaryRun = 0;
                            last = Tok.Keyword;
                        }
                        else if (last == Tok.Dot || last == Tok.Colon) last = Tok.Name;
                        else last = Operand(level, last, Tok.Name, ref unaryRun);
                        break;
                }
                continue;
            }

            // A leading '.' followed by a digit is a number like ".5", not a field access.
            if (char.IsDigit(ch) || ch == '.' && i + 1 < n && char.IsDigit(text[i + 1]))
            {
                i++;
                while (i < n)
                {
                    char c = text[i];
                    bool signedExponent = (c == 'e' || c == 'E' || c == 'p' || c == 'P')
                        && i + 1 < n && (text[i + 1] == '+' || text[i + 1] == '-');
                    // A sign directly after e/E/p/P is part of the exponent, not a binary
                    // operator.
                    if (signedExponent) i += 2;
                    else if (char.IsLetterOrDigit(c) || c == '.') i++;
                    else break;
                }
                last = Operand(level, last, Tok.Number, ref unaryRun);
                continue;
            }

            if (ch == '(' || ch == '[' || ch == '{')
            {
                // A bracket right after an operand is a call or index and lengthens the postfix
                // chain; otherwise it starts a fresh group.
                if (EndsOperand(last))
                {
                    if (++level.Postfix > MaxPostfix)
                        return Problem($"more than {MaxPostfix} calls or fields in a row");
                }
                else level.Postfix = 0;
                unaryRun = 0;
                levels.Add(new Level());
                if (levels.Count - 1 + blocks > MaxNesting)
                    return Problem($"blocks and brackets nest deeper than {MaxNesting}");
                last = Tok.Open;
                i++;
                continue;
            }

            if (ch == ')' || ch == ']' || ch == '}')
            {
                // An unmatched closer never pops the statement level, so levels stays non-empty.
                if (levels.Count > 1) levels.RemoveAt(levels.Count - 1);
                unaryRun = 0;
                last = Tok.Close;
                i++;
                continue;
            }

            if (ch == '.')
            {
                if (i + 1 < n && text[i + 1] == '.')
                {
                    int length = i + 2 < n && text[i + 2] == '.' ? 3 : 2;
                    i += length;
                    // "..." is the vararg operand; ".." is concatenation and counts as a binary
                    // operator.
                    if (length == 3) last = Operand(level, last, Tok.Name, ref unaryRun);
                    else
                    {
                        if (++level.ChainOperators >= MaxChainOperands)
                            return Problem($"more than {MaxChainOperands} operands in one expression");
                        level.Postfix = 0;
                        unaryRun = 0;
                        last = Tok.Operator;
                    }
                }
                else
                {
                    if (++level.Postfix > MaxPostfix)
                        return Problem($"more than {MaxPostfix} calls or fields in a row");
                    last = Tok.Dot;
                    i++;
                }
                continue;
            }

            if (ch == ':')
            {
                // "::" surrounds goto labels and acts like a separator.
                if (i + 1 < n && text[i + 1] == ':')
                {
                    i += 2;
                    ResetLevel(level);
                    last = Tok.Separator;
                }
                else
                {
                    if (++level.Postfix > MaxPostfix)
                        return Problem($"more than {MaxPostfix} calls or fields in a row");
                    last = Tok.Colon;
                    i++;
                }
                continue;
            }

            // A lone '=' is assignment; "==" is left for OperatorLength as a comparison.
            if (ch == ',' || ch == ';' || ch == '=' && (i + 1 >= n || text[i + 1] != '='))
            {
                ResetLevel(level);
                unaryRun = 0;
                last = Tok.Separator;
                i++;
                continue;
            }

            int operatorLength = OperatorLength(text, i);
            if (operatorLength > 0)
            {
                // '-', '#' and '~' are unary only when they don't follow an operand; "a - b" is
                // binary, "- - b" is a unary run of two.
                bool unary = (ch == '-' || ch == '#' || ch == '~') && operatorLength == 1 && !EndsOperand(last);
                if (unary)
                {
                    if (++unaryRun > MaxUnaryRun)
                        return Problem($"more than {MaxUnaryRun} unary operators in a row");
                }
                else
                {
                    if (++level.ChainOperators >= MaxChainOperands)
                        return Problem($"more than {MaxChainOperands} operands in one expression");
                    level.Postfix = 0;
                    unaryRun = 0;
                }
                last = Tok.Operator;
                i += operatorLength;
            }
            else i++;
        }
        // The final line has no newline, so it is measured here.
        if (n - lineStart > maxLineChars) return Problem($"the line is longer than {maxLineChars} characters");
        return null;
    }

    /// An operand after an operand: a string is a call argument ("f 'x'"), anything else
    /// starts a new statement.
    private static Tok Operand(Level level, Tok last, Tok token, ref int unaryRun)
    {
        unaryRun = 0;
        // A string right after an operand is a call argument, so it lengthens the postfix chain
        // rather than starting over.
        if (token == Tok.String && EndsOperand(last))
        {
            level.Postfix++;
            return token;
        }
        // An operand after an operand begins a new statement, so this level's counters start
        // again.
        if (EndsOperand(last)) ResetLevel(level);
        return token;
    }

    private static bool EndsOperand(Tok t) =>
        t == Tok.Name || t == Tok.Number || t == Tok.String || t == Tok.Close;

    private static void ResetLevel(Level level)
    {
        level.ChainOperators = 0;
        level.Postfix = 0;
    }

    /// The number of '=' in a long bracket opening at `i` ("[[", "[==["); -1 when there is none.
    private static int LongBracketLevel(string text, int i)
    {
        if (i >= text.Length || text[i] != '[') return -1;
        int j = i + 1;
        int eq = 0;
        for (; j < text.Length && text[j] == '='; j++) eq++;
        if (j >= text.Length || text[j] != '[') return -1;
        return eq;
    }

    /// Skips a long string or comment, counting its lines; a problem when one is too long.
    private static string SkipLong(string text, ref int i, int eq, ref int line, ref int lineStart, int maxLineChars)
    {
        // Moves past the opening bracket, e.g. 4 characters for "[==[" with eq = 2.
        i += eq + 2;
        string close = "]" + new string('=', eq) + "]";
        while (i < text.Length)
        {
            if (text[i] == '\n')
            {
                if (i - lineStart > maxLineChars) return $"the line is longer than {maxLineChars} characters";
                line++;
                lineStart = i + 1;
            }
            else if (text[i] == ']' && string.CompareOrdinal(text, i, close, 0, close.Length) == 0)
            {
                i += close.Length;
                return null;
            }
            i++;
        }
        // An unclosed long string or comment runs to the end of the text and is not a problem
        // here.
        return null;
    }

    /// The length of the Lua operator at `i`; 0 when there is none.
    private static int OperatorLength(string text, int i)
    {
        char c = text[i];
        char next = i + 1 < text.Length ? text[i + 1] : '\0';
        switch (c)
        {
            case '<':
            case '=':
            case '>':
            case '~':
                if (next == '=') return 2;
                if (c == '<' && next == '<' || c == '>' && next == '>') return 2;
                // A lone '=' is assignment, not an operator, so it returns 0.
                return c == '=' ? 0 : 1;
            case '/':
                return next == '/' ? 2 : 1;
            case '#':
            case '%':
            case '&':
            case '*':
            case '+':
            case '-':
            case '^':
            case '|':
                return 1;
            default:
                return 0;
        }
    }

    private static bool IsKeyword(string word) => word switch
    {
        "break" or "local" or "while" or "else" or "goto" or "then" or "elseif" or "return" or "for" or "in" => true,
        _ => false,
    };

    /// Counters for one bracket level.
    private sealed class Level
    {
        public int ChainOperators;
        public int Postfix;
    }

    private enum Tok
    {
        None,
        Name,
        Keyword,
        Number,
        String,
        Open,
        Close,
        Dot,
        Colon,
        Operator,
        Separator,
    }
}
