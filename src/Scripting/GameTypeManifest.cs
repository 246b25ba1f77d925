/*
 * Reads, validates and writes a game-type package's manifest. Parse works in two strict stages:
 * ParseObject accepts exactly one JSON object, then the typed readers Str, Int, Bool and StrList
 * throw on any wrong type, and that failure becomes one problem with a null result. Check is a
 * separate pass that validates the values and collects errors and warnings. Lock problems found
 * while parsing are kept on the instance and only reach the caller through Check, so callers need
 * to run Parse before Check. ToJson writes the canonical form through StableJson, Clone
 * round-trips through it, and GameTypeDefaults and GameTypeMapRef handle the nested objects with
 * their own From, Check and ToJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GameCommons.CustomContent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting
{
	// A game-type package's gametype.json. Standard is the built-in game type's name.
	public sealed class GameTypeManifest
	{
		/// <summary>
		/// Check rejects a higher Format as needing a newer reader and rejects a lower one
		/// outright, so only this exact value passes.
		/// </summary>
		public const int SupportedFormat = 1;

		public const int MaxNameChars = 32;
		public const int MaxAuthorChars = 24;
		public const int MaxDescriptionChars = 500;
		public const int MaxTags = 5;
		public const int MaxTagChars = 16;
		public const string ReservedName = "Standard";

		/// <summary>
		/// One letter or digit followed by 2 to 47 more characters gives ids of 3 to 48 characters,
		/// which matches the 48 in Check's message; "ab" fails and "abc" passes.
		/// </summary>
		static readonly Regex IdPattern = new Regex( "^[a-z0-9][a-z0-9_-]{2,47}$", RegexOptions.CultureInvariant );
		static readonly Regex VersionPattern = new Regex( "^[0-9A-Za-z._-]{1,16}$", RegexOptions.CultureInvariant );

		public int Format = SupportedFormat;
		public string Id = "";
		public string Name = "";
		public string Author = "";
		public string Version = "1";
		public string Description = "";
		public int TargetBase = 1;
		public int LuaApi = 1;
		public string ParentId = "standard";
		public string ParentHash = "";
		// Content files this game type hides (package paths).
		public List<string> Remove = new List<string>();
		public GameTypeDefaults Defaults = new GameTypeDefaults();
		public SettingLocks Locks = new SettingLocks();
		/// <summary>
		/// SettingLocks.Parse fills this during Parse and Check copies it into its errors; a
		/// manifest built in code rather than parsed starts with none.
		/// </summary>
		readonly List<string> lockProblems = new List<string>();
		public List<string> Tags = new List<string>();
		// The views the game type is built for: "2d", "3d", both (the default) or one alone.
		public List<string> Views = new List<string>();
		/// <summary>
		/// ToJson writes bots and saves only when they differ from these defaults, so leaving the
		/// keys out and parsing back gives the same values.
		/// </summary>
		public bool Bots = true;
		public bool Saves = false;
		/// <summary>
		/// Map stays null when the file has no "map" object, and Check and ToJson then skip it.
		/// </summary>
		public GameTypeMapRef Map;

		public static bool IsKnownView( string viewId ) { return viewId == "2d" || viewId == "3d"; }
		/// <summary>
		/// An empty list allows every view; with Views = ["3d"], AllowsView("2d") is false.
		/// </summary>
		public bool AllowsView( string viewId ) { return Views.Count == 0 || Views.Contains( viewId ); }
		/// <summary>
		/// A single view gives a label such as "2D only"; no views or both views give null.
		/// </summary>
		public string ViewsLabel { get { return Views.Count == 1 ? Views[ 0 ].ToUpperInvariant() + " only" : null; } }

		// Strict: anything malformed is a problem, not a type.
		public static GameTypeManifest Parse( string json, List<string> problems, int maxDepth = 32 )
		{
			JObject o;

			try
			{
				// Syntax errors, nesting beyond maxDepth, trailing text and a top level that is
				// not an object all land in the "not valid JSON" problem below.
				o = ParseObject( json, maxDepth );
			}
			catch( Exception e )
			{
				if( problems != null )
					problems.Add( "gametype.json is not valid JSON: " + e.Message );
				return null;
			}

			try
			{
				// Missing or null keys keep their fallbacks. A wrong type throws
				// InvalidDataException, which the catch below turns into the single problem.
				// Remove paths are normalized and views are trimmed and lower-cased, so " 3D "
				// reaches Check as "3d".
				var m = new GameTypeManifest
				{
					Format = Int( o, "format", SupportedFormat ),
					Id = Str( o, "id" ),
					Name = Str( o, "name" ),
					Author = Str( o, "author" ),
					Version = Str( o, "version", "1" ),
					Description = Str( o, "description" ),
					TargetBase = Int( o, "targetBase", 1 ),
					LuaApi = Int( o, "luaApi", 1 ),
					Tags = StrList( o, "tags" ),
					Remove = StrList( o, "remove" ).Select( ContentPath.Normalize ).ToList(),
					Views = StrList( o, "views" ).Select( v => ( v ?? "" ).Trim().ToLowerInvariant() ).ToList(),
					Saves = Bool( o, "saves", false ),
					Bots = Bool( o, "bots", true )
				};
				// Only an object is read here; any other value leaves ParentId as "standard" and
				// ParentHash empty.
				var parent = o["parent"] as JObject;
				if( parent != null )
				{
					m.ParentId = Str( parent, "id", "standard" );
					m.ParentHash = Str( parent, "hash" );
				}
				var defaults = o["defaults"] as JObject;
				if( defaults != null )
					m.Defaults = GameTypeDefaults.From( defaults );
				// Parsing of a lock object defers its problems to Check. A missing or null lock
				// leaves Locks empty, and any other type aborts the parse.
				var locks = o["lock"] as JObject;
				if( locks != null )
					m.Locks = SettingLocks.Parse( locks, "gametype.json", m.lockProblems );
				else if( o["lock"] != null && o["lock"].Type != JTokenType.Null )
					throw new InvalidDataException( "'lock' must be an object of settings" );
				// A "map" value that is not an object is ignored, unlike "lock", which throws.
				var map = o["map"] as JObject;
				if( map != null )
					m.Map = GameTypeMapRef.From( map );
				return m;
			}
			catch( Exception e )
			{
				// The first bad key stops the whole object initializer, so at most one type
				// problem is reported per parse.
				if( problems != null )
					problems.Add( "gametype.json: " + e.Message );
				return null;
			}
		}

		public static JObject ParseObject( string json, int maxDepth )
		{
			// DateParseHandling.None keeps date-like text as strings, so Str still accepts it;
			// MaxDepth limits nesting to the caller's maxDepth.
			using( var reader = new JsonTextReader( new StringReader( json ) ) { MaxDepth = maxDepth, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double } )
			{
				var token = JToken.ReadFrom( reader );
				// Reading goes on to the end of the input after the first value; only comments may
				// follow it.
				while( reader.Read() )
				{
					if( reader.TokenType != JsonToken.Comment ) // comments after the object are allowed
						throw new JsonReaderException( "additional text after the JSON object" );
				}
				// A top level such as an array or a bare number is valid JSON but is still
				// rejected here.
				return token as JObject ?? throw new JsonReaderException( "the file must hold one JSON object" );
			}
		}

		static string Str( JObject o, string key, string fallback = "" )
		{
			var t = o[ key ];
			if( t == null || t.Type == JTokenType.Null ) return fallback;
			if( t.Type != JTokenType.String ) throw new InvalidDataException( "'" + key + "' must be text" );
			// The key must hold a JSON string; a number such as 2 for "version" throws rather than
			// being converted.
			return t.Value<string>();
		}

		static int Int( JObject o, string key, int fallback )
		{
			var t = o[ key ];
			if( t == null || t.Type == JTokenType.Null ) return fallback;
			// A value like 1.0 is read as a Float token and is rejected even though it is whole.
			if( t.Type != JTokenType.Integer ) throw new InvalidDataException( "'" + key + "' must be a whole number" );
			long v = t.Value<long>();
			// The value is read as long before narrowing, so 3000000000 is reported as out of
			// range instead of wrapping.
			if( v < int.MinValue || v > int.MaxValue ) throw new InvalidDataException( "'" + key + "' is out of range" );
			return (int)v;
		}

		static bool Bool( JObject o, string key, bool fallback )
		{
			var t = o[ key ];
			if( t == null || t.Type == JTokenType.Null ) return fallback;
			if( t.Type != JTokenType.Boolean ) throw new InvalidDataException( "'" + key + "' must be true or false" );
			return t.Value<bool>();
		}

		/// <summary>
		/// The list comes back empty for a missing or null key. A non-array or a single non-string
		/// item, as in ["a", 1], rejects the whole list.
		/// </summary>
		static List<string> StrList( JObject o, string key )
		{
			var t = o[ key ];
			if( t == null || t.Type == JTokenType.Null ) return new List<string>();
			var arr = t as JArray;
			if( arr == null ) throw new InvalidDataException( "'" + key + "' must be a list of text" );
			var list = new List<string>();
			foreach( var item in arr )
			{
				if( item.Type != JTokenType.String ) throw new InvalidDataException( "'" + key + "' must be a list of text" );
				list.Add( item.Value<string>() );
			}
			return list;
		}

		/// <summary>
		/// Every section runs without an early return, so one call reports all problems; a
		/// duplicate in 'remove' is the only warning.
		/// </summary>
		public void Check( int luaApi, List<string> errors, List<string> warnings )
		{
			const string PackageFile = "gametype.json";

			if( Format > SupportedFormat )
				errors.Add( PackageFile + ": package format " + Format + " needs a newer No Quarter (this one reads " + SupportedFormat + ")" );
			else if( Format < SupportedFormat )
				errors.Add( PackageFile + ": 'format' must be " + SupportedFormat );

			if( !IsValidId( Id ) )
				errors.Add( PackageFile + ": 'id' must be 3-" + 48 + " lower-case letters, digits, '_' or '-', starting with a letter or digit" );

			// The name is trimmed for the empty and reserved checks, so " standard " is rejected
			// as the built-in name, while the length and control checks use Name untrimmed.
			string name = ( Name ?? "" ).Trim();
			if( name.Length == 0 )
				errors.Add( PackageFile + ": the game type needs a name" );
			else if( Name.Length > MaxNameChars )
				errors.Add( PackageFile + ": the name is longer than " + MaxNameChars + " characters" );
			else if( string.Equals( name, ReservedName, StringComparison.OrdinalIgnoreCase ) )
				errors.Add( PackageFile + ": '" + ReservedName + "' is the built-in game type's name" );
			else if( HasControlChars( Name ) )
				errors.Add( PackageFile + ": the name has control characters" );

			if( ( Author ?? "" ).Length > MaxAuthorChars )
				errors.Add( PackageFile + ": the author is longer than " + MaxAuthorChars + " characters" );
			else if( HasControlChars( Author ) )
				errors.Add( PackageFile + ": the author has control characters" );

			if( !VersionPattern.IsMatch( Version ?? "" ) )
				errors.Add( PackageFile + ": 'version' must be 1-16 letters, digits, '.', '_' or '-'" );

			if( ( Description ?? "" ).Length > MaxDescriptionChars )
				errors.Add( PackageFile + ": the description is longer than " + MaxDescriptionChars + " characters" );

			// luaApi is the API level of the running build; a manifest asking for more, or for
			// less than 1, is an error.
			if( LuaApi > luaApi )
				errors.Add( PackageFile + ": the game type needs Lua API " + LuaApi + "; this No Quarter has " + luaApi + ". Update No Quarter." );
			else if( LuaApi < 1 )
				errors.Add( PackageFile + ": 'luaApi' must be 1 or more" );

			if( Tags.Count > MaxTags )
				errors.Add( PackageFile + ": at most " + MaxTags + " tags" );
			// Each tag is checked by itself in addition to the count, so six bad tags give one
			// count error plus six tag errors.
			foreach( string tag in Tags )
				if( tag.Length == 0 || tag.Length > MaxTagChars || HasControlChars( tag ) )
					errors.Add( PackageFile + ": the tag '" + tag + "' must be 1-" + MaxTagChars + " characters" );

			// Each entry must be a valid package path that PackageRules classifies as content.
			foreach( string p in Remove )
				if( !ContentPath.IsValidPackagePath( p ) || PackageRules.KindOf( p ) != PackageFileKind.Content )
					errors.Add( PackageFile + ": 'remove' names '" + p + "', which is not a content file a game type may hide" );
			if( Remove.Distinct( StringComparer.Ordinal ).Count() != Remove.Count )
				warnings.Add( PackageFile + ": 'remove' names a file twice" );

			foreach( string v in Views )
				if( !IsKnownView( v ) )
					errors.Add( PackageFile + ": 'views' may name \"2d\" and \"3d\", not '" + v + "'" );
			if( Views.Distinct( StringComparer.Ordinal ).Count() != Views.Count )
				errors.Add( PackageFile + ": 'views' names a view twice" );

			Defaults.Check( errors );
			errors.AddRange( lockProblems );
			// A lock that lists settings and also names a built-in mode is contradictory, because
			// those settings belong to a content mode.
			if( Locks.Settings.Count > 0 && Locks.Mode != null && SettingLocks.BuiltInMode( Locks.Mode ).HasValue )
				errors.Add( PackageFile + ": lock 'settings' are a content mode's own, and the lock names a built-in mode" );

			if( Map != null ) Map.Check( errors );
		}

		public static bool IsValidId( string id )
		{
			// The id must also form a valid package path as "<id>.json", on top of the pattern.
			return !string.IsNullOrEmpty( id ) && IdPattern.IsMatch( id ) && ContentPath.IsValidPackagePath( id + ".json" );
		}

		static bool HasControlChars( string text )
		{
			if( string.IsNullOrEmpty( text ) ) return false;
			foreach( char c in text )
				if( char.IsControl( c ) ) return true;
			return false;
		}

		// The canonical form (StableJson).
		public string ToJson()
		{
			// parent, remove, defaults and tags are always written, even when empty; the optional
			// keys below appear only when set or non-default.
			var parent = new JObject { [ "id" ] = ParentId ?? "standard", [ "hash" ] = ParentHash ?? "" };
			var json = new JObject
			{
				[ "format" ] = Format,
				[ "id" ] = Id ?? "",
				[ "name" ] = Name ?? "",
				[ "author" ] = Author ?? "",
				[ "version" ] = Version ?? "1",
				[ "description" ] = Description ?? "",
				[ "targetBase" ] = TargetBase,
				[ "luaApi" ] = LuaApi,
				[ "parent" ] = parent,
				[ "remove" ] = new JArray( Remove.Cast<object>().ToArray() ),
				[ "defaults" ] = Defaults.ToJson(),
				[ "tags" ] = new JArray( Tags.Cast<object>().ToArray() )
			};
			if( Map != null ) json[ "map" ] = Map.ToJson();
			if( Views.Count > 0 ) json[ "views" ] = new JArray( Views.Cast<object>().ToArray() );
			if( Saves ) json[ "saves" ] = true;
			if( !Bots ) json[ "bots" ] = false;
			if( !Locks.IsEmpty ) json[ "lock" ] = Locks.ToJson();
			return StableJson.Write( json );
		}

		// A fresh id for "New game type": name-derived where the name has letters or digits, plus a random suffix.
		public static string NewId( string name, Random random )
		{
			// Lower-cased ASCII letters and digits are kept, and any run of other characters,
			// including accented letters, becomes one '-'. "Capture the Flag!" gives
			// "capture-the-flag-", which is trimmed to "capture-the-flag".
			var sb = new StringBuilder();
			foreach( char c in ( name ?? "" ).ToLowerInvariant() )
			{
				if( ( c >= 'a' && c <= 'z' ) || ( c >= '0' && c <= '9' ) )
					sb.Append( c );
				else if( sb.Length > 0 && sb[ sb.Length - 1 ] != '-' )
					sb.Append( '-' );
				// The base is capped at 32 characters, so with the 7-character suffix the id stays
				// within the pattern's 48.
				if( sb.Length >= MaxNameChars ) break;
			}
			string baseId = sb.ToString().Trim( '-' );
			// A name with no ASCII letters or digits, such as "!!!", falls back to "type".
			if( baseId.Length == 0 ) baseId = "type";
			// Next(0x1000000) returns 0 to 16777215, and "x6" pads it to exactly six hex digits,
			// e.g. "capture-the-flag-00a3f1".
			return baseId + "-" + random.Next( 0x1000000 ).ToString( "x6", CultureInfo.InvariantCulture );
		}

		public GameTypeManifest Clone()
		{
			// Round-tripping through ToJson and Parse makes a copy that shares no lists with this
			// one; Parse returns null if the output fails to parse.
			return Parse( ToJson(), null, maxDepth: MaxNameChars ); // canonical form
		}
	}

	// A game type's default match settings. Each field is optional: an absent field is left out.
	public sealed class GameTypeDefaults
	{
		public string MatchType;
		public int? ScoreToWin;
		public int? Lives;
		public int? RespawnSeconds;
		public string Arena;

		// The id of one of the type's modes/<id>.json.
		public string Mode;

		/// <summary>
		/// Text fields of the wrong type become null without an error, while the numeric fields go
		/// through the strict IntOrNull.
		/// </summary>
		internal static GameTypeDefaults From( JObject o )
		{
			return new GameTypeDefaults
			{
				MatchType = o[ "matchType" ]?.Type == JTokenType.String ? o.Value<string>( "matchType" ) : null,
				ScoreToWin = IntOrNull( o, "scoreToWin" ),
				Lives = IntOrNull( o, "lives" ),
				RespawnSeconds = IntOrNull( o, "respawnSeconds" ),
				Arena = o[ "arena" ]?.Type == JTokenType.String ? o.Value<string>( "arena" ) : null,
				Mode = o[ "mode" ]?.Type == JTokenType.String ? o.Value<string>( "mode" ) : null
			};
		}

		// Mod modes are the ids: a legacy MatchType travels as its id.
		public string ModeId { get { return string.IsNullOrEmpty( Mode ) ? NoQuarter.Model.MatchModes.LegacyModeId( MatchType ) : Mode; } }

		public NoQuarter.Model.MatchType? TypeOf()
		{
			// A non-null ModeId takes priority and always means Custom.
			if( ModeId != null ) return NoQuarter.Model.MatchType.Custom;
			NoQuarter.Model.MatchType legacy;
			// TryParse is case-sensitive, and the name must also equal the parsed member's
			// ToString, so only an exact member name yields a legacy type.
			if( MatchType != null && System.Enum.TryParse( MatchType, false, out legacy ) && MatchType == legacy.ToString() )
				return legacy;
			return null;
		}

		static int? IntOrNull( JObject o, string key )
		{
			var t = o[ key ];
			if( t == null || t.Type == JTokenType.Null ) return null;
			if( t.Type != JTokenType.Integer ) throw new InvalidDataException( "defaults." + key + " must be a whole number" );
			// The value is clamped rather than rejected, so 5000000000 becomes int.MaxValue and
			// Check then reports it as out of range.
			return (int)Math.Max( int.MinValue, Math.Min( int.MaxValue, t.Value<long>() ) );
		}

		internal void Check( List<string> errors )
		{
			// A MatchType that maps to a legacy mode id skips the enum check; otherwise it must be
			// an exact defined member other than Free.
			bool modeDefault = NoQuarter.Model.MatchModes.LegacyModeId( MatchType ) != null;
			NoQuarter.Model.MatchType kind;
			if( MatchType != null && !modeDefault && ( !System.Enum.TryParse( MatchType, false, out kind ) || kind == NoQuarter.Model.MatchType.Free || !System.Enum.IsDefined( typeof( NoQuarter.Model.MatchType ), kind ) || MatchType != kind.ToString() ) )
				errors.Add( "gametype.json: defaults.matchType must be Rounds, Stock, Deathmatch, CaptureTheFlag, KingOfTheHill, Domination, Payload, Bomb or Custom" );
			// Custom alone names no mode, so it needs defaults.mode as well.
			if( MatchType == "Custom" && string.IsNullOrEmpty( Mode ) )
				errors.Add( "gametype.json: defaults.matchType Custom needs defaults.mode (one of the type's modes/<id>.json)" );
			// A mode id must be 1 to 24 characters and form a valid path under modes/.
			if( Mode != null && ( Mode.Length == 0 || Mode.Length > 24 || !ContentPath.IsValidPackagePath( "modes/" + Mode + ".json" ) ) )
				errors.Add( "gametype.json: defaults.mode must be the id of one of the type's modes/<id>.json" );
			// Setting both mode and a non-Custom matchType is contradictory.
			if( Mode != null && MatchType != null && MatchType != "Custom" )
				errors.Add( "gametype.json: defaults.mode is a mod's mode: leave out defaults.matchType, or make it Custom" );
			if( ScoreToWin.HasValue && ( ScoreToWin.Value < 1 || ScoreToWin.Value > 3000 ) )
				errors.Add( "gametype.json: defaults.scoreToWin must be 1-3000" );
			if( Lives.HasValue && ( Lives.Value < 1 || Lives.Value > 10 ) )
				errors.Add( "gametype.json: defaults.lives must be 1-10" );
			if( RespawnSeconds.HasValue && ( RespawnSeconds.Value < 1 || RespawnSeconds.Value > 30 ) )
				errors.Add( "gametype.json: defaults.respawnSeconds must be 1-30" );
			if( Arena != null && ( Arena.Length == 0 || Arena.Length > 32 ) )
				errors.Add( "gametype.json: defaults.arena must be an arena id" );
		}

		internal JObject ToJson()
		{
			var json = new JObject();
			// Only fields that are set are written, so From on the output gives back the same
			// values.
			if( MatchType != null ) json[ "matchType" ] = MatchType;
			if( ScoreToWin.HasValue ) json[ "scoreToWin" ] = ScoreToWin.Value;
			if( Lives.HasValue ) json[ "lives" ] = Lives.Value;
			if( RespawnSeconds.HasValue ) json[ "respawnSeconds" ] = RespawnSeconds.Value;
			if( Arena != null ) json[ "arena" ] = Arena;
			if( Mode != null ) json[ "mode" ] = Mode;
			return json;
		}
	}

	// A package's reference to its own map folder: its identity, hash and files.
	public sealed class GameTypeMapRef
	{
		public string Name = "";
		public string Author = "";
		public string Version = "1";
		public string Description = "";
		public string Hash = "";
		public List<string> Files = new List<string>();

		/// <summary>
		/// Unlike the manifest's own reader, this one never throws: wrong types take defaults,
		/// non-string file entries are dropped, and the remaining paths are normalized.
		/// </summary>
		internal static GameTypeMapRef From( JObject o )
		{
			var files = o[ "files" ] as JArray;
			return new GameTypeMapRef
			{
				Name = o[ "name" ]?.Type == JTokenType.String ? o.Value<string>( "name" ) : "",
				Author = o[ "author" ]?.Type == JTokenType.String ? o.Value<string>( "author" ) : "",
				Version = o[ "version" ]?.Type == JTokenType.String ? o.Value<string>( "version" ) : "1",
				Description = o[ "description" ]?.Type == JTokenType.String ? o.Value<string>( "description" ) : "",
				Hash = o[ "hash" ]?.Type == JTokenType.String ? o.Value<string>( "hash" ) : "",
				Files = files == null ? new List<string>() : files.Where( t => t.Type == JTokenType.String ).Select( t => ContentPath.Normalize( t.Value<string>() ) ).ToList()
			};
		}

		internal void Check( List<string> errors )
		{
			// A whitespace-only name counts as empty.
			if( string.IsNullOrWhiteSpace( Name ) || Name.Length > 32 )
				errors.Add( "gametype.json: map.name must be 1-32 characters" );
			if( ( Author ?? "" ).Length > GameTypeManifest.MaxAuthorChars )
				errors.Add( "gametype.json: map.author is longer than " + GameTypeManifest.MaxAuthorChars + " characters" );
			if( ( Description ?? "" ).Length > GameTypeManifest.MaxDescriptionChars )
				errors.Add( "gametype.json: map.description is longer than " + GameTypeManifest.MaxDescriptionChars + " characters" );
			Hash32 h;
			// TryParseHex must accept the text; the error message asks for 64 hex digits.
			if( !Hash32.TryParseHex( Hash, out h ) )
				errors.Add( "gametype.json: map.hash must be 64 hex digits" );
			// Every file must pass MapLibrary.IsMapContentPath, and each one that fails is
			// reported separately.
			foreach( string f in Files )
				if( !MapLibrary.IsMapContentPath( f ) )
					errors.Add( "gametype.json: map.files names '" + f + "', which is not a map file (arenas/*.json, sprites/**.png)" );
		}

		internal JObject ToJson()
		{
			// All keys are always written, with the same fallbacks From uses for missing values.
			return new JObject { [ "name" ] = Name ?? "", [ "author" ] = Author ?? "", [ "version" ] = Version ?? "1", [ "description" ] = Description ?? "", [ "hash" ] = Hash ?? "", [ "files" ] = new JArray( Files.Cast<object>().ToArray() ) };
		}
	}
}
