using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace GameCommons.CustomContent
{
	/// <summary>
	/// The one way content is written to disk. A new version is written in full under its own name before it replaces the old one,
	/// and any step that something briefly refuses is tried again after a short pause.
	/// </summary>
	/// <remarks>
	/// The sequence is: write the whole thing under a separate name, then remove the old version and move the new one into place.
	/// </remarks>
	public static class SafeFiles
	{
		/// <summary>Written first, then renamed.</summary>
		public const string PartialSuffix = ".part";

		/// <summary>
		/// How long a write is retried for when something refuses it, in pauses of these lengths.
		/// </summary>
		/// <remarks>
		/// A virus scanner can keep a file that has just been written open for a moment, and a write that lands in that moment fails while
		/// there is nothing wrong with what it is doing. The pauses are short because retrying is what makes the server look slow when
		/// something is genuinely held.
		/// </remarks>
		static readonly IReadOnlyList<int> HeldRetryDelaysMs = new [] { 10, 20, 50, 100, 200, 300, 320 };

		/// <summary>
		/// Would a moment's pause be likely to get past this, or is the answer genuinely no?
		/// </summary>
		/// <remarks>
		/// A file or folder that isn't there won't appear by waiting, so those are not retried - they are reported as the error they are.
		/// Refused access and other I/O errors are retried, since things get held and then let go.
		/// </remarks>
		static bool IsHeld( Exception e )
		{
			// FileNotFoundException and DirectoryNotFoundException both derive from IOException,
			// so they have to be excluded by name; without that, a missing file would be retried
			// through every pause before being reported.
			return e is UnauthorizedAccessException || e is IOException && e is not FileNotFoundException && e is not DirectoryNotFoundException;
		}

		#region Files

		/// <summary>
		/// Writes a file so that later reads never see a partly written one.
		/// Creates the folder when it has to - see <see cref="ReplaceFile"/>.
		/// </summary>
		public static void WriteAtomic( string file, byte[] bytes )
		{
			string target = Path.GetFullPath( file );
			Directory.CreateDirectory( Path.GetDirectoryName( target )! );

			// The partial file sits beside the target, so the final move stays in the same folder
			// and a reader sees either the old file or the new one.
			string source = target + PartialSuffix;
			bool written = false;
			try
			{
				File.WriteAllBytes( source, bytes );
				written = true;
				ReplaceFile( source, target );
			}
			catch
			{
				// A failed write or replace never leaves a stray .part file behind, unless the old
				// target is already gone and the .part file holds the only complete copy. If that
				// cleanup fails too, the original exception is still the one rethrown.
				if ( !written || File.Exists( target ) )
				{
					TryDeleteFile( source );
				}
				throw;
			}
		}

		/// <summary>
		/// Moves a file over the one that was there before.
		/// </summary>
		/// <remarks>
		/// The delete and the move are retried together as one step: a second run finds the old file already gone and only moves.
		/// </remarks>
		public static void ReplaceFile( string source, string target )
		{
			// Deleting first matters because File.Move without overwrite throws when the target
			// exists; that IOException would otherwise be retried until the pauses ran out.
			WhileHeld( () =>
			{
				if ( File.Exists( target ) )
				{
					File.Delete( target );
				}
				File.Move( source, target );
			} );
		}

		/// <summary>
		/// Moves a folder into place, removing whatever folder already has its name.
		/// </summary>
		public static void ReplaceFolder( string source, string target )
		{
			// As in ReplaceFile, the whole step is retried; the check for the target means a second run only moves.
			WhileHeld( () =>
			{
				if ( Directory.Exists( target ) )
				{
					Directory.Delete( target, true );
				}
				Directory.Move( source, target );
			} );
		}

		/// <summary>
		/// Runs a step again while what is refusing it is something that can be expected to let go, for as long as it takes and no longer.
		/// </summary>
		/// <remarks>
		/// A step has to be repeatable. Once the pauses run out, or the failure is not one that waiting gets past, the exception is passed on.
		/// </remarks>
		public static void WhileHeld( Action step )
		{
			int attempt = 0;
			for ( ;; )
			{
				try
				{
					step();
					break;
				}
				catch ( Exception e ) when ( attempt < HeldRetryDelaysMs.Count && IsHeld( e ) )
				{
					Thread.Sleep( HeldRetryDelaysMs[attempt] );
				}
				// The counter only advances after a caught failure, because a success breaks out
				// of the loop before reaching this line.
				attempt++;
			}
		}

		/// <summary>
		/// Removes the file if there is one, reporting whether it is gone. Used to clear away a `.part` file after a failed write.
		/// </summary>
		public static bool TryDeleteFile( string file )
		{
			try
			{
				// A file that is already absent counts as gone, so this returns true for a path
				// that never existed.
				if ( File.Exists( file ) )
				{
					File.Delete( file );
				}
				return true;
			}
			catch ( Exception )
			{
				return false;
			}
		}

		#endregion

		#region Folders

		/// <summary>
		/// Removes a folder, reporting whether it is gone.
		/// </summary>
		/// <remarks>
		/// By default this has no wait; with <paramref name="waitWhileHeld"/> a folder that something is still holding is retried for a moment.
		/// </remarks>
		public static bool TryDeleteFolder( string folder, bool waitWhileHeld = false )
		{
			try
			{
				if ( waitWhileHeld )
				{
					WhileHeld( () => DeleteFolder( folder ) );
				}
				else
				{
					DeleteFolder( folder );
				}
				return true;
			}
			catch ( Exception )
			{
				return false;
			}
		}

		/// <remarks>
		/// Recursive, so the folder goes with everything in it.
		/// </remarks>
		static void DeleteFolder( string folder )
		{
			if ( Directory.Exists( folder ) )
			{
				Directory.Delete( folder, true );
			}
		}

		#endregion
		#region Containing arbitrary text

		/// <summary>A conservative bound on a single path component.</summary>
		public const int MaxFileNameChars = 64;

		/// <summary>Names Windows rejects even with an extension after them.</summary>
		static readonly HashSet<string> DeviceNames = new() { "con", "prn", "aux", "nul" };

		public static string FileNameFor( string name, string extension, string fallback = "package" )
		{
			var text = new StringBuilder();
			// A null name is treated as empty, so it ends in the fallback rather than throwing.
			foreach ( char c in ( name ?? "" ).Trim() )
			{
				// Control characters below 32 and the characters in Forbidden become underscores.
				// Dots and spaces are kept here and trimmed from the ends afterwards.
				text.Append( c < 32 || Forbidden.IndexOf( c ) >= 0 ? '_' : c );
			}

			// Leading and trailing dots and spaces are removed, so "..", " " or "." collapse to
			// empty and take the fallback; a name of only dots can never become a path component.
			string safe = text.ToString().Trim( '.', ' ' );
			if ( safe.Length > MaxFileNameChars )
			{
				// Cutting at 64 characters can expose a trailing dot or space, so trimming happens
				// again after the cut. The extension is added after this and does not count toward
				// the limit.
				safe = safe.Substring( 0, MaxFileNameChars ).TrimEnd( '.', ' ' );
			}
			if ( safe.Length == 0 )
			{
				safe = fallback;
			}

			// Windows reserves these regardless of extension, so one of them must not reach the disk as a file name.
			if ( IsDeviceName( safe ) )
			{
				// For example, "con" becomes "con_" and "COM1.txt" becomes "COM1_.txt". A fallback
				// that is itself a device name is handled the same way.
				int dot = safe.IndexOf( '.' );
				safe = dot < 0 ? safe + "_" : safe.Insert( dot, "_" );
			}
			return safe + extension;
		}

		static bool IsDeviceName( string stem )
		{
			int dot = stem.IndexOf( '.' );
			// Only the part before the first dot is tested, so "nul.tar" still counts as a device
			// name.
			string name = ( dot < 0 ? stem : stem.Substring( 0, dot ) ).ToLowerInvariant();
			// COM and LPT names are reserved only as exactly three letters followed by one digit:
			// "com1" matches, while "com10" and "comx" do not.
			return DeviceNames.Contains( name ) || ( name.Length == 4 && ( name.StartsWith( "com", StringComparison.Ordinal ) || name.StartsWith( "lpt", StringComparison.Ordinal ) ) && char.IsDigit( name[3] ) );
		}

		const string Forbidden = "<>:\"/\\|?*";

		#endregion
	}
}
