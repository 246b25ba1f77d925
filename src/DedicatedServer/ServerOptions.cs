/*
 * Turns the headless server's command line into option fields, then into a ServerConfig. TryParse
 * walks the arguments in pairs, and Set handles each name, writing its field through the Int,
 * Switch or SetLimit check and returning an error message or null. The first error ends the parse.
 * The gametype limit flags go through SetLimit against PackageLimits.Protocol, and LimitArguments
 * writes them back out in the form TryParseLimits reads, so another process can apply the same
 * limits. ToConfig should only be called after TryParse returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;

namespace NoQuarter.DedicatedServer
{
    /// <summary>
    /// Command line for the headless server. Everything has a default that
    /// works: giving it no options listens on port 8088. Flags are
    /// <c>--name value</c>; a flag with no value fails, and a flag it does not
    /// know fails too, so a typo is never silently taken.
    /// </summary>
    internal sealed class ServerOptions
    {
        /// <summary>
        /// The defaults shown for port, connections, drain, chat history, rooms and relay match the
        /// field initialisers below.
        /// </summary>
        public const string Usage =
            "usage: NoQuarterServer [--port 8088] [--bind 0.0.0.0] [--logs <dir>] [--server-name|--name <text>] [--motd <text>]\n" +
            "                       [--max-connections 128] [--drain-seconds 90] [--gametypes-policy open|curated|off]\n" +
            "                       [--chat-history 20] [--bad-words <file>]\n" +
            "                       [--data <dir>] [--gametypes <dir>] [--saves <dir>] [--max-rooms 16] [--max-script-rooms N]\n" +
            "                       [--gametype-image-kb 512] [--gametype-image-size 1024x2048] [--gametype-package-kb 4096]\n" +
            "                       [--gametype-pixels 4194304] [--gametypes-indexed-only on|off] [--gametypes-scan <command>]\n" +
            "                       [--spectator-delay <s>] [--prediction on|standard-only|off] [--lag-comp on|off]\n" +
            "                       [--hosted-rooms 64] [--relay-kbps 1024]\n" +
            "operator: NoQuarterServer --gametypes <dir> --reports | --takedown <hash> [--reason <text>] [--no-ban] | --ban-uploader <hash|key> | --approve <hash>";

        public int Port = 8088;
        public IPAddress Bind = IPAddress.Any;
        /// <summary>
        /// Relative to the executable's folder rather than the working directory, so the default
        /// does not depend on where the server is started from.
        /// </summary>
        public string LogDir = Path.Combine(AppContext.BaseDirectory, "logs");
        public string ServerName = "No Quarter";
        public string Motd = "";
        public int MaxConnections = 128;
        public int DrainSeconds = 90;
        public int ChatHistory = 20;
        /// <summary>
        /// Keeps the enum's default value unless --gametypes-policy is given.
        /// </summary>
        public GameTypePolicy Policy;
        public string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");
        /// <summary>
        /// Null unless --gametypes is given, which also leaves SavesFolder null when --saves is
        /// absent.
        /// </summary>
        public string GameTypesDir;
        public string SavesDir;
        public int MaxRooms = 16;
        public int HostedRooms = 64;
        /// <summary>
        /// Kilobytes; ToConfig multiplies by 1024, so the default 1024 becomes 1,048,576 bytes per
        /// second.
        /// </summary>
        public int RelayKbps = 1024;
        /// <summary>
        /// The default comes from the worker factory, while --max-script-rooms only accepts 1 to
        /// 64.
        /// </summary>
        public int MaxScriptRooms = WorkerRunnerFactory.DefaultMaxWorkers;
        /// <summary>The command used to scan uploaded gametypes.</summary>
        public string ScanCommand;
        /// <summary>Only the help flag was given; don't build a server.</summary>
        public bool Help;
        /// <summary>
        /// Flags that are parsed and kept but have no effect. They are
        /// accepted so that a configuration using them still starts.
        /// </summary>
        public readonly List<string> Unused = new();
        /// <summary>
        /// False unless --lag-comp is given a value the shared switch parser reads as on.
        /// </summary>
        public bool LagComp;
        /// <summary>Script-driven client-side prediction. On means every room
        /// is allowed to ask; StandardOnly keeps it for standard rooms;
        /// Off forbids it everywhere.</summary>
        public PredictionPolicy Prediction;
        /// <summary>
        /// Limit flags write into this object, and SetLimit never lets a value go past the Protocol
        /// ceiling.
        /// </summary>
        public PackageLimits GameTypeLimits = PackageLimits.ServerDefault;
        /// <summary>
        /// --saves wins; otherwise a saves folder inside the gametypes folder, e.g. --gametypes
        /// /srv/gt gives /srv/gt/saves; with neither flag it is null and ToConfig builds no
        /// SaveStore.
        /// </summary>
        public string SavesFolder => SavesDir ?? (GameTypesDir == null ? null : Path.Combine(GameTypesDir, "saves"));
        /// <summary>The word list shipped with the build. It is used only when
        /// --bad-words is not given.</summary>
        public static string ShippedBadWords =>
            Path.Combine(AppContext.BaseDirectory, "Data", "System", "badWords.xml");
        /// <summary>The file the word list is loaded from: the --bad-words file
        /// when given, otherwise the shipped one if it exists.</summary>
        public string WordListFile => BadWordsFile ?? (File.Exists(ShippedBadWords) ? ShippedBadWords : null);
        /// <summary>
        /// Null unless --bad-words is given; its path is used as is, with no existence check,
        /// unlike the shipped fallback.
        /// </summary>
        public string BadWordsFile;

        /// <summary>
        /// Names the default branch of Set accepts and records in Unused instead of rejecting.
        /// </summary>
        private static readonly HashSet<string> Later = new() { "--spectator-delay" };

        /// <summary>
        /// Every flag except help takes the next argument as its value, even one starting with
        /// "--": "--port --bind" fails as "--port: '--bind' is not a number from 1 to 65535".
        /// </summary>
        public static bool TryParse(string[] args, out ServerOptions options, out string error)
        {
            // Created even on failure, holding whatever was set before the error.
            options = new ServerOptions();
            error = null;

            for (var index = 0; index < args.Length && error == null; index++)
            {
                var name = args[index];
                // Help takes no value and parsing goes on, so an error later in the line is still
                // reported.
                if (name is "--help" or "-h")
                {
                    options.Help = true;
                    continue;
                }

                // Only the last argument can lack a value: "--port" alone gives "--port needs a
                // value", a bare word gives unexpected argument, and a bare word earlier in the
                // line is read as a name and fails in Set as unknown.
                if (index + 1 >= args.Length)
                {
                    error = name.StartsWith("--") ? name + " needs a value" : "unexpected argument '" + name + "'";
                    break;
                }

                // The pre-increment consumes the value so the loop resumes at the next name.
                error = options.Set(name, args[++index]);
            }

            return error == null;
        }

        /// <summary>
        /// Writes the field straight through its out parameter, so a failed flag can leave the
        /// rejected value behind: "--port 70000" stores 70000 before the range check fails.
        /// </summary>
        private string Set(string name, string value)
        {
            switch (name)
            {
                case "--port":
                    return Int(name, value, 1, 65535, out Port);
                case "--bind":
                    // "::" parses but is not InterNetwork, so only IPv4 addresses pass.
                    if (!IPAddress.TryParse(value, out Bind) || Bind.AddressFamily != AddressFamily.InterNetwork)
                        return name + ": '" + value + "' is not an IPv4 address";
                    return null;
                case "--logs":
                    LogDir = value;
                    return null;
                case "--name":
                case "--server-name":
                    ServerName = value;
                    return null;
                case "--motd":
                    Motd = value;
                    return null;
                case "--max-connections":
                    return Int(name, value, 1, 4096, out MaxConnections);
                case "--drain-seconds":
                    // Zero is allowed.
                    return Int(name, value, 0, 3600, out DrainSeconds);
                case "--chat-history":
                    return Int(name, value, 0, 100, out ChatHistory);
                case "--bad-words":
                    BadWordsFile = value;
                    return null;
                case "--data":
                    DataDir = value;
                    return null;
                case "--max-rooms":
                    return Int(name, value, 0, 1000, out MaxRooms);
                case "--hosted-rooms":
                    return Int(name, value, 0, 1000, out HostedRooms);
                case "--relay-kbps":
                    // The ceiling times 1024 in ToConfig is 1,024,000,000, which still fits in an
                    // int.
                    return Int(name, value, 0, 1000000, out RelayKbps);
                case "--lag-comp":
                    return Switch(name, value, out LagComp);
                case "--prediction":
                    // Trimmed and lower-cased, so " ON " selects On.
                    switch ((value ?? "").Trim().ToLowerInvariant())
                    {
                        case "on": Prediction = PredictionPolicy.On; return null;
                        case "standard-only": Prediction = PredictionPolicy.StandardOnly; return null;
                        case "off": Prediction = PredictionPolicy.Off; return null;
                        default: return "--prediction takes on, standard-only or off, not '" + value + "'";
                    }
                case "--gametypes-policy":
                    // Enum.TryParse also accepts numbers, so IsDefined is what rejects one like
                    // "7" that names no member; case is ignored.
                    if (!Enum.TryParse<GameTypePolicy>(value, true, out Policy) || !Enum.IsDefined(typeof(GameTypePolicy), Policy))
                        return name + ": '" + value + "' is not open, curated or off";
                    return null;
                case "--gametypes":
                    GameTypesDir = value;
                    return null;
                case "--saves":
                    SavesDir = value;
                    return null;
                case "--max-script-rooms":
                    return Int(name, value, 1, 64, out MaxScriptRooms);
                case "--gametypes-scan":
                    ScanCommand = value;
                    return null;
                case "--gametype-pixels":
                case "--gametype-image-kb":
                case "--gametype-image-size":
                case "--gametype-package-kb":
                case "--gametypes-indexed-only":
                    // The whole group shares SetLimit with TryParseLimits, so the checks are the
                    // same in both places.
                    return SetLimit(GameTypeLimits, name, value);

                default:
                    // Any name not handled above and not in Later is an error, so a mistyped flag
                    // stops startup.
                    if (!Later.Contains(name))
                        return "unknown option '" + name + "'";
                    Unused.Add(name + " " + value);
                    return null;
            }
        }

        /// <summary>
        /// A yes or no flag; returns the parse problem, or null when it was read.
        /// </summary>
        private static string Switch(string name, string value, out bool result)
        {
            // Set first so the out parameter has a value on the exception path too.
            result = false;
            try
            {
                result = MatchRunnerOptions.ParseSwitch(name, value);
                return null;
            }
            catch (ArgumentException problem)
            {
                // A value ParseSwitch rejects with ArgumentException becomes the returned message.
                return problem.Message;
            }
        }

        private static string Int(string name, string value, int min, int max, out int result)
        {
            // Invariant culture with NumberStyles.Integer: "+80" and " 80 " are read, "8,088" is
            // not, and both bounds are inclusive.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) && result >= min && result <= max)
                return null;
            return $"{name}: '{value}' is not a number from {min} to {max}";
        }

        /// <summary>
        /// The gametype limit flags as command line arguments, ready to be
        /// handed to another process so it applies the same limits.
        /// </summary>
        public List<string> LimitArguments()
        {
            // Bytes become kilobytes by integer division: 524288 gives "512". A value set by a
            // flag is a whole number of kilobytes, so it comes back exactly.
            var limits = GameTypeLimits;
            return new List<string>
            {
                "--gametype-image-kb", (limits.MaxImageBytes / 1024).ToString(CultureInfo.InvariantCulture),
                "--gametype-image-size", $"{limits.MaxImageWidth}x{limits.MaxImageHeight}",
                "--gametype-package-kb", (limits.MaxArchiveBytes / 1024).ToString(CultureInfo.InvariantCulture),
                "--gametype-pixels", limits.MaxTotalPixels.ToString(CultureInfo.InvariantCulture),
                "--gametypes-indexed-only", limits.IndexedColorOnly ? "on" : "off"
            };
        }

        /// <summary>
        /// Every argument starting with --gametype is handed to SetLimit with the argument after
        /// it, and other tokens are skipped one at a time.
        /// </summary>
        public static bool TryParseLimits(string[] args, out PackageLimits limits, out string error)
        {
            // Starts from the server defaults, so a limit that is not given keeps its default.
            limits = PackageLimits.ServerDefault;
            error = null;
            // index + 1 < Length means a trailing name with no value is ignored rather than
            // reported.
            for (var index = 0; index + 1 < args.Length && error == null; index++)
            {
                if (!args[index].StartsWith("--gametype"))
                    continue;
                error = SetLimit(limits, args[index], args[index + 1]);
                index++;
            }
            return error == null;
        }

        private static string SetLimit(PackageLimits limits, string name, string value)
        {
            // The protocol limits are the hard ceiling: a flag can only tighten them.
            var ceiling = PackageLimits.Protocol;
            switch (name)
            {
                case "--gametype-image-kb":
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var imageKb) ||
                        imageKb < 16 || imageKb * 1024 > ceiling.MaxImageBytes)
                        return $"{name}: 16..{ceiling.MaxImageBytes / 1024}";
                    limits.MaxImageBytes = imageKb * 1024;
                    return null;
                case "--gametype-image-size":
                    // Split on a lower-case x after lowering, so "1024X2048" gives width 1024 and
                    // height 2048, and "1024" alone fails the length check.
                    var size = value.ToLowerInvariant().Split('x');
                    if (size.Length != 2 || !int.TryParse(size[0], out var width) || !int.TryParse(size[1], out var height)
                        || width < 16 || height < 16 || width > ceiling.MaxImageWidth || height > ceiling.MaxImageHeight)
                        return $"{name}: WIDTHxHEIGHT up to {ceiling.MaxImageWidth}x{ceiling.MaxImageHeight}";
                    limits.MaxImageWidth = width;
                    limits.MaxImageHeight = height;
                    return null;
                case "--gametype-package-kb":
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var packageKb) ||
                        packageKb < 64 || packageKb * 1024 > ceiling.MaxArchiveBytes)
                        return $"{name}: 64..{ceiling.MaxArchiveBytes / 1024}";
                    limits.MaxArchiveBytes = packageKb * 1024;
                    // One flag sets both the archive limit and the total limit to the same number
                    // of bytes.
                    limits.MaxTotalBytes = packageKb * 1024;
                    return null;
                case "--gametype-pixels":
                    if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pixels)
                        || pixels < 4096 || pixels > ceiling.MaxTotalPixels)
                        return $"{name}: 4096..{ceiling.MaxTotalPixels}";
                    limits.MaxTotalPixels = pixels;
                    return null;
                case "--gametypes-indexed-only":
                    // An exact, case-sensitive match, unlike --prediction.
                    if (value != "on" && value != "off")
                        return name + " takes on or off";
                    limits.IndexedColorOnly = value == "on";
                    return null;
                default:
                    return "unknown option '" + name + "'";
            }
        }

        /// <summary>
        /// Prediction maps to two settings: On allows prediction in scripted rooms too,
        /// StandardOnly allows it but not for scripted rooms, and Off allows neither.
        /// </summary>
        public ServerConfig ToConfig(string version)
        {
            return new ServerConfig
            {
                Kind = ServerKind.Dedicated,
                Port = Port,
                BindAddress = Bind,
                MaxConnections = MaxConnections,
                ServerName = ServerName,
                Motd = Motd,
                ServerVersion = version,
                GameTypePolicy = Policy,
                MaxRooms = MaxRooms,
                MaxHostedRooms = HostedRooms,
                RelayServerBytesPerSecond = RelayKbps * 1024,
                ChatHistoryLines = ChatHistory,
                BadWords = WordListFile == null ? BadWords.None : BadWords.Load(WordListFile),
                AllowPrediction = Prediction != PredictionPolicy.Off,
                PredictScriptedRooms = Prediction == PredictionPolicy.On,
                Saves = SavesFolder != null ? new SaveStore(SavesFolder) : null
            };
        }
    }
}
