using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameCommons.CustomContent;
using NoQuarter.Model;
using NoQuarter.Server;
using NoQuarter.Scripting;

namespace NoQuarter.DedicatedServer
{
	/// <summary>
	/// The game simulation wrapped in a network, console-app shape.
	/// </summary>
	/// <remarks>
	/// This reads the command line and picks what to run: the server, a match worker (`--match-worker`), a validation child
	/// (`--validate`), an operator command, or a smoke test (`--smoke`). The match worker and the validation child run on a
	/// thread with a large stack.
	/// </remarks>
	public static class Program
	{
		public static int Main( string[] args )
		{
			NotUnity();
			// The modes are checked in this order, so when several flags appear together, --smoke
			// wins, then --match-worker, then --validate, then moderation.
			if ( args.Contains( "--smoke" ) )
			{
				return SmokeTest();
			}
			if ( args.Contains( "--match-worker" ) )
			{
				return OnBigStack( () => MatchWorkerMain( args ) );
			}
			if ( args.Contains( "--validate" ) )
			{
				return OnBigStack( () => ValidateMain( args ) );
			}
			if ( args.Contains( "--takedown" ) || args.Contains( "--ban-uploader" ) || args.Contains( "--approve" ) || args.Contains( "--reports" ) )
			{
				return Moderation( args );
			}

			return ServerMain.Run( args );
		}

		/// <summary>
		/// MoonSharp takes the engine shim's UnityEngine types for Unity and picks its Unity script loader, which fails
		/// here. Its detection runs first, then is told it is not on Unity, before anything touches Script.
		/// </summary>
		static void NotUnity()
		{
			const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
			Type detector = typeof( MoonSharp.Interpreter.Platforms.PlatformAutoDetector );
			detector.GetMethod( "AutoDetectPlatformFlags", flags ).Invoke( null, null );
			detector.GetProperty( "IsRunningOnUnity", flags ).SetValue( null, false );
		}

		/// <summary>
		/// Runs the body on a thread with a 16 MB stack and returns its exit code.
		/// </summary>
		static int OnBigStack( Func<int> body )
		{
			// This value is only returned when body throws, since an exception ends the thread
			// before it can assign code.
			var code = 1;
			var thread = new Thread( () => code = body(), 16 * 1024 * 1024 );
			thread.Start();
			thread.Join();
			return code;
		}

		/// <summary>The value after the named option, or null when there is none.</summary>
		static string? Arg( string[] args, string name )
		{
			int index = Array.IndexOf( args, name );
			if ( index < 0 || index + 1 >= args.Length )
			{
				return null;
			}
			return args[index + 1];
		}

		/// <summary>`--data`, or the `Data` folder beside the program.</summary>
		static string DataDir( string[] args )
		{
			return Arg( args, "--data" ) ?? Path.Combine( AppContext.BaseDirectory, "Data" );
		}

		/// <summary>`--match-worker`: runs matches for the parent over standard input and output.</summary>
		static int MatchWorkerMain( string[] args )
		{
			// Both streams are opened before SetOut redirects Console.Out, so the protocol keeps
			// the real standard output.
			Stream output = Console.OpenStandardOutput();
			Stream input = Console.OpenStandardInput();
			// Standard output carries the protocol, so anything else written to the console goes to standard error.
			Console.SetOut( Console.Error );
			MatchWorker.VolunteerForOom();
			LuaTypes.RegisterOnce();
			return MatchWorker.Run( input, output, ContentSources.LoadBase( DataDir( args ) ) );
		}

		/// <summary>`--validate &lt;archive&gt;`. Arguments: `--data`, `--report`, and optionally package limits.</summary>
		static int ValidateMain( string[] args )
		{
			string? archive = Arg( args, "--validate" );
			string? report = Arg( args, "--report" );
			// Without an archive or a report path there is nothing to validate and nowhere to
			// write the result, so this exits with the usage code 2, the same code used for bad
			// limits.
			if ( archive is null || report is null )
			{
				Console.Error.WriteLine( "usage: NoQuarterServer --validate <file.nqgt> --data <Data> --report <file> [package limits]" );
				return 2;
			}
			string? problem;
			if ( !ServerOptions.TryParseLimits( args, out var limits, out problem ) )
			{
				Console.Error.WriteLine( problem );
				return 2;
			}
			LuaTypes.RegisterOnce();
			return ValidatorChild.Run( archive, DataDir( args ), report, limits );
		}

		#region Moderation

		/// <summary>
		/// Takes a game type down (or puts one back up), with no running server involved.
		/// </summary>
		/// <remarks>
		/// <code>
		/// NoQuarterServer --gametypes &lt;dir&gt; --reports
		/// NoQuarterServer --gametypes &lt;dir&gt; --takedown &lt;hash&gt; [--reason &lt;text&gt;] [--no-ban]
		/// NoQuarterServer --gametypes &lt;dir&gt; --ban-uploader &lt;hash|key&gt;
		/// NoQuarterServer --gametypes &lt;dir&gt; --approve &lt;hash&gt;
		/// </code>
		/// </remarks>
		static int Moderation( string[] args )
		{
			string directory = Arg( args, "--gametypes" ) ?? "/opt/noquarter/gametypes";
			if ( !Directory.Exists( directory ) )
			{
				Console.Error.WriteLine( "no game type store at " + directory + " (--gametypes)" );
				return 2;
			}

			// When both --takedown and --approve are given, the takedown hash is the one used, but
			// the --approve branch below still runs and approves that hash.
			string? target = Arg( args, "--takedown" ) ?? Arg( args, "--approve" );

			// --reports and --ban-uploader are checked before the hash is parsed, because neither
			// of them needs a game type hash.
			if ( Array.Exists( args, a => a == "--reports" ) )
			{
				Console.WriteLine( DiskGameTypeStore.Reports( directory ) );
				return 0;
			}
			if ( Array.Exists( args, a => a == "--ban-uploader" ) )
			{
				Console.WriteLine( DiskGameTypeStore.BanUploader( directory, Arg( args, "--ban-uploader" ) ?? "" ) );
				return 0;
			}
			if ( !Hash32.TryParseHex( target ?? "", out var id ) )
			{
				Console.Error.WriteLine( "give the game type's full hash (64 hex digits): see --reports or the server log" );
				return 2;
			}
			if ( Array.Exists( args, a => a == "--approve" ) )
			{
				Console.WriteLine( DiskGameTypeStore.Approve( directory, id ) );
				return 0;
			}

			Console.WriteLine( DiskGameTypeStore.TakeDown( directory, id,
				Arg( args, "--reason" ) ?? "taken down by an operator",
				!Array.Exists( args, a => a == "--no-ban" ) ) );
			return 0;
		}

		#endregion

		#region Smoke

		/// <summary>
		/// Loads the game's content and runs 600 ticks of combat with no sockets involved - enough to prove this links and runs.
		/// </summary>
		static int SmokeTest()
		{
			string dataDir = Path.Combine( AppContext.BaseDirectory, "Data" );

			var database = ContentDatabase.Load( new ContentLoadOptions { Source = ContentSources.LoadBase( dataDir ) } );
			ArenaJson arena = database.Arenas.Get( "arena" );
			MatchRules rules = new MatchRules { Type = MatchType.Deathmatch };
			var config = new WorldConfig { BaseSizeMultiplier = database.BaseSizeMultiplier, Bounds = arena.Bounds };

			Simulation simulation = database.CreateSimulation( config, rules, 1 );
			simulation.Match.SpawnPoints.AddRange( arena.BuildSpawnPoints() );

			int next = 1;
			foreach ( FighterDef fighter in database.Fighters.All )
			{
				if ( !fighter.NonCombatant )
				{
					// next is incremented before the team is computed, so the first fighter gets
					// id 1 and team 2 % 7 = 2, and teams cycle through 0 to 6.
					simulation.Match.AddPlayer( next++, fighter.Id, fighter.Id, (Team) ( next % 7 ), false );
				}
			}

			for ( int tick = 0; tick < 600; tick++ )
			{
				simulation.Step();
			}

			UnityEngine.Debug.Log( $"shim smoke test: {simulation.World.Fighters.Count} fighters, tick {simulation.Tick}" );
			return 0;
		}

		#endregion
	}

	/// <summary>
	/// Hosting: parses <see cref="ServerOptions"/>, starts the server and runs it until it is told to stop.
	/// </summary>
	public static class ServerMain
	{
		const string Usage =
			"usage: NoQuarterServer [--port 8088] [--bind 0.0.0.0] [--logs <dir>] [--server-name|--name <text>] [--motd <text>]\n" +
			"                       [--max-connections 128] [--drain-seconds 90] [--gametypes-policy open|curated|off]\n" +
			"                       [--chat-history 20] [--bad-words <file>]\n" +
			"                       [--data <dir>] [--gametypes <dir>] [--saves <dir>] [--max-rooms 16] [--max-script-rooms N]\n" +
			"                       [--gametype-image-kb 512] [--gametype-image-size 1024x2048] [--gametype-package-kb 4096]\n" +
			"                       [--gametype-pixels 4194304] [--gametypes-indexed-only on|off] [--gametypes-scan <command>]\n" +
			"                       [--spectator-delay <s>] [--prediction on|standard-only|off] [--lag-comp on|off]\n" +
			"                       [--hosted-rooms 64] [--relay-kbps 1024]\n" +
			"operator: NoQuarterServer --gametypes <dir> --reports | --takedown <hash> [--reason <text>] [--no-ban] | --ban-uploader <hash|key> | --approve <hash>";

		public static int Run( string[] args )
		{
			if ( !ServerOptions.TryParse( args, out ServerOptions options, out string? problem ) )
			{
				Console.Error.WriteLine( "NoQuarterServer: " + problem );
				Console.Error.WriteLine( Usage );
				return 2;
			}
			if ( options.Help )
			{
				Console.WriteLine( Usage );
				return 0;
			}

			using ( FileLog log = FileLog.Open( options.LogDir, out string? logProblem ) )
			{
				var clock = new StopwatchClock();
				ServerConfig config;
				MatchHosting hosting;
				ServerHost host;
				try
				{
					config = options.ToConfig( ServerVersion() );
					hosting = MatchHosting.Load( options, config, log );
					// The base hash and the policy are only known once content and the store are
					// loaded, so they are filled into config after ToConfig and before ServerHost
					// reads it.
					config.BaseHash = hosting.Content.BaseHash;
					config.GameTypePolicy = hosting.Store.Policy;
					host = new ServerHost( config, new ServerServices( clock, log, hosting.Content, hosting.Runners, hosting.Store, hosting.Validation, hosting.BaseSource ) );
					host.Start();
				}
				catch ( Exception e )
				{
					// Only the exception's message is logged on a startup failure, while a crash
					// in the loop logs the whole exception.
					Fatal( log, "could not start: " + e.Message );
					return 1;
				}

				using ( host )
				using ( var signals = new StopSignals() )
				{
					Announce( log, logProblem, options, config, host, hosting );
					try
					{
						ServerLoop.Run( host, clock, options.DrainSeconds, signals.Stop, signals.Abort, log );
					}
					catch ( Exception e )
					{
						Fatal( log, "crashed: " + e );
						return 1;
					}
					log.Info( "stopped" );
					Console.WriteLine( "NoQuarterServer stopped" );
				}
				return 0;
			}
		}

		static void Announce( FileLog log, string? logProblem, ServerOptions options, ServerConfig config, ServerHost host, MatchHosting matches )
		{
			string started = $"NoQuarterServer {config.ServerVersion} on UDP {config.BindAddress}:{host.Port} as '{config.ServerName}', " +
				$"max {config.MaxConnections} connections, logs in {log.Folder ?? "(console)"}";
			Console.WriteLine( started );
			log.Info( started );
			if ( logProblem is not null )
			{
				Console.WriteLine( "log folder problem, logging to the console instead: " + logProblem );
			}

			string filter = options.WordListFile is not null
				? $"word filter: {config.BadWords.Count} rules from {options.WordListFile}"
				: "word filter: none";
			Console.WriteLine( filter );
			log.Info( filter );

			Console.WriteLine( matches.Summary );
			log.Info( matches.Summary );
			if ( options.Unused.Count > 0 )
			{
				log.Info( "accepted, not used by this build yet: " + string.Join( " ", options.Unused ) );
			}
		}

		static void Fatal( IServerLog log, string message )
		{
			Console.Error.WriteLine( "NoQuarterServer: " + message );
			log.Error( message );
		}

		/// <summary>The informational version without any build metadata after a `+`.</summary>
		static string ServerVersion()
		{
			Assembly assembly = typeof( ServerMain ).Assembly;
			string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
				?? assembly.GetName().Version?.ToString() ?? "0";
			int plus = version.IndexOf( '+' );
			// For example, "1.4.2+abc123" becomes "1.4.2". A version with no plus sign is returned
			// unchanged.
			return plus < 0 ? version : version.Substring( 0, plus );
		}
	}

	#region MatchHosting

	/// <summary>
	/// What turns <see cref="ServerOptions"/> into the collaborators a server runs on.
	/// </summary>
	sealed class MatchHosting
	{
		MatchHosting( StandardContent content, IMatchRunnerFactory runners, IGameTypeStore store, IValidationService validation, IContentSource baseSource, string summary )
		{
			Content = content;
			Runners = runners;
			Store = store;
			Validation = validation;
			BaseSource = baseSource;
			Summary = summary;
		}

		public StandardContent Content { get; }
		public IMatchRunnerFactory Runners { get; }
		public IGameTypeStore Store { get; }
		public IValidationService Validation { get; }
		public IContentSource BaseSource { get; }
		public string Summary { get; }

		/// <summary>Loads the base game and wires the collaborators.</summary>
		public static MatchHosting Load( ServerOptions options, ServerConfig config, IServerLog log )
		{
			if ( !Directory.Exists( options.DataDir ) )
			{
				throw new DirectoryNotFoundException( "no game content at " + options.DataDir + " (--data)" );
			}

			LuaTypes.RegisterOnce();

			// The data preloaded into memory, read once here and shared by every in-process runner.
			MemorySource baseSource = ContentSources.LoadBase( options.DataDir );

			StandardContent content = StandardContent.Load( baseSource, new ServerLuaLog( log, deferred: false ) );
			// This runs before any runner or store is built, so bad content stops startup without
			// leaving worker processes or a store on disk behind.
			CheckPlayable( content, options.DataDir );

			var runnerOptions = new MatchRunnerOptions
			{
				LagComp = options.LagComp,
				AllowPrediction = config.PredictsIn( false ),
				LoadOnThread = true,
				Log = log
			};
			var scriptedRunnerOptions = new MatchRunnerOptions
			{
				LagComp = options.LagComp,
				AllowPrediction = config.PredictsIn( true ),
				LoadOnThread = true,
				Log = log
			};

			// Standard matches run in this process; scripted ones in child processes started with `--match-worker`.
			string dataDir = Path.GetFullPath( options.DataDir );
			var runners = new WorkerRunnerFactory( () => new MatchRunner( baseSource, runnerOptions ),
				() => SelfCommand( "--match-worker", "--data", dataDir ), scriptedRunnerOptions,
				content.BaseHash, options.MaxScriptRooms );

			// On disk when a folder is given, otherwise in memory.
			IGameTypeStore store;
			string validationTmp;
			if ( options.GameTypesDir is not null )
			{
				var disk = new DiskGameTypeStore( options.GameTypesDir, options.Policy, options.GameTypeLimits, content.BaseHash, config.ServerVersion, log );
				store = disk;
				validationTmp = disk.TmpDir;
			}
			else
			{
				store = new MemoryGameTypeStore( options.Policy, options.GameTypeLimits );
				// The in-memory store has no folder of its own, so validation uses a fixed folder
				// under the system temp path.
				validationTmp = Path.Combine( Path.GetTempPath(), "noquarter-gametypes" );
			}
			int bundled = AddBundledExamples( store, log );

			// The limit arguments are computed once here and appended to every validation command,
			// so the child checks packages against the same limits as this server.
			List<string> limitArgs = options.LimitArguments();
			var validation = new ValidationRunner( ( archive, report ) =>
			{
				ProcessStartInfo info = SelfCommand( "--validate", archive, "--data", dataDir, "--report", report );
				foreach ( string limit in limitArgs )
				{
					info.ArgumentList.Add( limit );
				}
				return info;
			}, validationTmp, options.ScanCommand, log );

			PackageLimits limits = options.GameTypeLimits;
			string summary = $"rooms: up to {config.MaxRooms}; base content hash {content.BaseHash.Short} from {dataDir} " +
				$"({content.PlayableClasses.Count} classes; clients need the same hash); at most {MatchLoads.DefaultCap} match loads at once; " +
				$"lag compensation {( options.LagComp ? "on" : "off" )}, prediction {PredictionText( options.Prediction )}; game types: policy {store.Policy.ToString().ToLowerInvariant()}, " +
				$"store {( options.GameTypesDir is null ? "in memory" : Path.GetFullPath( options.GameTypesDir ) )}, scripted matches in up to {runners.MaxWorkers} worker processes, " +
				$"images ≤ {limits.MaxImageWidth}×{limits.MaxImageHeight} and {limits.MaxImageBytes / 1024} KB, packages ≤ {limits.MaxArchiveBytes / 1024} KB and {limits.MaxTotalPixels / 1_000_000.0:0.#}M pixels" +
				( limits.IndexedColorOnly ? ", indexed colour only" : "" ) + ( options.ScanCommand is not null ? ", image scan on" : "" ) + $"; {bundled} example type(s) bundled; saves {( config.Saves is not null ? "in " + config.Saves.Root : "off" )}";

			return new MatchHosting( content, runners, store, validation, baseSource, summary );
		}

		/// <summary>
		/// Offers the example game types as curated: on the menu and selectable from the first tick, without an upload.
		/// </summary>
		static int AddBundledExamples( IGameTypeStore store, IServerLog log )
		{
			string directory = Path.Combine( AppContext.BaseDirectory, "Examples" );
			if ( !Directory.Exists( directory ) )
			{
				return 0;
			}

			int added = 0;
			// Example folders are sorted ordinally so they are added in the same order on every
			// platform.
			foreach ( string folder in Directory.GetDirectories( directory ).OrderBy( f => f, StringComparer.Ordinal ) )
			{
				var problems = new List<string>();
				PackageSnapshot? snapshot = PackageSnapshot.FromFolder( folder, PackageLimits.Protocol, problems );
				if ( snapshot is null )
				{
					// Only the first three problems are logged. A broken example is skipped and
					// does not stop startup.
					log.Error( "the bundled example " + Path.GetFileName( folder ) + " isn't a game type: " + string.Join( "; ", problems.Take( 3 ) ) );
				}
				else if ( store is DiskGameTypeStore disk )
				{
					disk.AddBundled( snapshot );
					added++;
				}
				else if ( store is MemoryGameTypeStore memory )
				{
					memory.AddCurated( snapshot );
					// A store that is neither the disk nor the memory kind silently adds nothing,
					// so the returned count only covers examples that were actually stored.
					added++;
				}
			}
			return added;
		}

		static string PredictionText( PredictionPolicy policy ) =>
			policy == PredictionPolicy.StandardOnly ? "in Standard rooms only" :
			policy == PredictionPolicy.On ? "on" : "off";

		/// <summary>A process command that runs this server: `dotnet lib.dll` under the dotnet host, the executable itself when self-contained.</summary>
		public static ProcessStartInfo SelfCommand( params string[] args )
		{
			string executable = Environment.ProcessPath ?? "dotnet";
			var info = new ProcessStartInfo { FileName = executable };
			// Under the dotnet host, ProcessPath is dotnet itself, so the assembly path has to
			// come first for the child to run this program.
			if ( string.Equals( Path.GetFileNameWithoutExtension( executable ), "dotnet", StringComparison.OrdinalIgnoreCase ) )
			{
				info.ArgumentList.Add( typeof( Program ).Assembly.Location );
			}
			foreach ( string argument in args )
			{
				info.ArgumentList.Add( argument );
			}
			return info;
		}

		/// <summary>Refuses content it can't play Standard matches from, before any client connects.</summary>
		static void CheckPlayable( StandardContent content, string dataDir )
		{
			// Only the first error is reported, and warnings never stop startup.
			ContentIssue? error = content.Database.Report.Issues.FirstOrDefault( i => i.Severity == IssueSeverity.Error );
			if ( error is not null )
			{
				throw new InvalidDataException( $"the game content in {dataDir} has errors: {error.Path}: {error.Message}" );
			}
			if ( content.PlayableClasses.Count == 0 )
			{
				throw new InvalidDataException( "the game content in " + dataDir + " has no playable class" );
			}
			if ( !content.Database.Arenas.All.Any( a => a.selectable ) )
			{
				throw new InvalidDataException( "the game content in " + dataDir + " has no selectable arena" );
			}
		}
	}

	#endregion

}
