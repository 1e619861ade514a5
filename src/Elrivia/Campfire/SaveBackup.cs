/*
 * Copies a save into a timestamped folder under the data directory before the game deletes, moves
 * or restores it. When that copy fails, the three SaveSystem methods are skipped with a failure
 * result and a toast. Copy looks for each of the save's paths as given, then under the data
 * directory, then in Steam userdata folders. A cloud save not found on disk is pulled out through
 * the game's cloud helper. Copy returns true only when every path was copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace Elrivia.Campfire;

// Before any of these the save is copied to a folder of its own, where it can be read by hand.
// If that fails, what would have gone is refused.

internal static class SaveBackup
{
  /// <summary>
  /// Must be set before any copy, since Root and Resolve build paths from it.
  /// </summary>
  internal static string DataDir;

  internal static string Root => Path.Combine( DataDir, "campfire-backups" );

  internal static bool Copy( string why, SaveFile file )
  {
    if ( file == null )
    {
      // No file means nothing to lose, so the guarded action goes ahead.
      return true;
    }

    try
    {
      // The folder name joins a millisecond timestamp, the reason and the save's name, so repeated
      // backups don't share a folder.
      string dest = Path.Combine( Root, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{why}-{Safe( file.Name )}" );

      int done = 0;

      // A chunked save is one directory; others list their files.
      string[] paths = file.IsChunked ? new[] { file.ChunkedDirectory } : file.AllPaths;

      foreach ( string p in paths )
      {
        string source = Resolve( p );

        // Cloud saves missing on disk are pulled out through the game instead. Only if that also
        // fails is the path logged and skipped.
        if ( source == null && file.m_source == FileHelpers.FileSource.Cloud && FromCloud( p, file.IsChunked, dest ) )
        {
          done++;

          continue;
        }

        if ( source == null )
        {
          Log.Warn( $"backup: can't find {p} ({file.m_source})" );

          continue;
        }

        Directory.CreateDirectory( dest );

        string name = Path.GetFileName( source.TrimEnd( '/', '\\' ) );

        string into = Path.Combine( dest, name );

        if ( Directory.Exists( source ) )
        {
          CopyDir( source, into );
        }
        else
        {
          File.Copy( source, into, overwrite: true );
        }

        done++;
      }

      Log.Info( $"backup before {why}: {done}/{paths.Length} of '{file.Name}' -> {dest}" );

      // Two paths with one missing gives 1/2 and false, and zero paths gives false too.
      return done > 0 && done == paths.Length;
    }
    catch ( Exception e )
    {
      Log.Warn( $"backup before {why} of '{file.Name}' failed: {e}" );

      return false; // a backup we could not make is a delete refused, same as any other failure
    }
  }

  // FileCopyOutFromCloud is the game's own way of taking one out to a local file.

  private static bool FromCloud( string path, bool folder, string dest )
  {
    try
    {
      string name = Path.GetFileName( path.TrimEnd( '/', '\\' ) );

      if ( folder )
      {
        // Folders are passed with forward slashes and one trailing slash.
        path = path.Replace( '\\', '/' ).TrimEnd( '/' ) + "/";

        FileHelpers.FileCopyOutFromCloud( new List<string> { path }, new List<string> { Path.Combine( dest, name ) + "/" }, false );
      }
      else
      {
        Directory.CreateDirectory( dest );

        FileHelpers.FileCopyOutFromCloud( path, Path.Combine( dest, name ), false );
      }

      // Success is judged by whether the copy now exists at the destination.
      return File.Exists( Path.Combine( dest, name ) ) || Directory.Exists( Path.Combine( dest, name ) );
    }
    catch ( Exception e )
    {
      Log.Warn( $"backup: can't read {path} from the cloud: {e.Message}" );

      return false;
    }
  }

  /// <summary>
  /// Invalid file-name characters become underscores, and a null name becomes "save".
  /// </summary>
  private static string Safe( string s ) => string.Join( "_", ( s ?? "save" ).Split( Path.GetInvalidFileNameChars() ) );

  private static string Resolve( string path )
  {
    if ( string.IsNullOrEmpty( path ) )
    {
      return null;
    }

    string rel = path.Replace( '\\', '/' ).TrimStart( '/' );

    // Candidates are tried in order, and the first that exists wins, returned without its trailing
    // slash.
    var candidates = new List<string> { path, Path.Combine( DataDir, rel ) };

    candidates.AddRange( SteamUserdata().Select( r => Path.Combine( r, rel ) ) );

    return candidates.FirstOrDefault( t => File.Exists( t ) || Directory.Exists( t.TrimEnd( '/' ) ) )?.TrimEnd( '/' );
  }

  private static IEnumerable<string> SteamUserdata()
  {
    string home = Environment.GetEnvironmentVariable( "HOME" ) ?? "";

    foreach ( string root in new[] { Path.Combine( home, ".local/share/Steam/userdata" ), Path.Combine( home, ".steam/steam/userdata" ), @"C:\Program Files (x86)\Steam\userdata" } )
    {
      if ( !Directory.Exists( root ) )
      {
        continue;
      }

      foreach ( string u in Directory.GetDirectories( root ) )
      {
        string r = Path.Combine( u, "892970", "remote" );

        if ( Directory.Exists( r ) )
        {
          yield return r;
        }
      }
    }
  }

  /// <summary>
  /// Copies recursively, overwriting files already in the destination.
  /// </summary>
  private static void CopyDir( string from, string to )
  {
    Directory.CreateDirectory( to );

    foreach ( string f in Directory.GetFiles( from ) )
    {
      File.Copy( f, Path.Combine( to, Path.GetFileName( f ) ), overwrite: true );
    }

    foreach ( string d in Directory.GetDirectories( from ) )
    {
      CopyDir( d, Path.Combine( to, Path.GetFileName( d ) ) );
    }
  }
}

[HarmonyPatch( typeof( SaveSystem ), "Delete" )]
internal static class GuardDelete
{
  /// <summary>
  /// Set when a delete was refused for lack of a backup. Fejd clears it before each delete it
  /// starts.
  /// </summary>
  internal static bool Refused;

  /// <summary>
  /// Returning false skips SaveSystem.Delete and reports failure through __result.
  /// </summary>
  private static bool Prefix( SaveFile file, ref bool __result )
  {
    if ( SaveBackup.Copy( "delete", file ) )
    {
      return true;
    }

    Refused = true;

    CharScreen.Toast( $"Could not back up {file?.Name}: NOT deleted" );

    __result = false;

    return false;
  }
}

[HarmonyPatch( typeof( SaveSystem ), "MoveSource" )]
internal static class GuardMove
{
  private static bool Prefix( SaveFile file, ref bool __result, ref bool cloudQuotaExceeded )
  {
    if ( SaveBackup.Copy( "move", file ) )
    {
      return true;
    }

    CharScreen.Toast( $"Could not back up {file?.Name}: NOT moved" );

    // A refused move reports plain failure, not a full cloud quota.
    cloudQuotaExceeded = false;

    __result = false;

    return false;
  }
}

[HarmonyPatch( typeof( SaveSystem ), "RestoreBackup" )]
internal static class GuardRestore
{
  private static bool Prefix( SaveFile backup, ref SaveSystem.RestoreBackupResult __result )
  {
    SaveWithBackups save = backup?.ParentSaveWithBackups;

    // When there is no parent save, or it is already deleted, there is nothing to back up and the
    // restore goes ahead. Otherwise the current primary file is copied first.
    if ( save == null || save.IsDeleted || SaveBackup.Copy( "restore", save.PrimaryFile ) )
    {
      return true;
    }

    CharScreen.Toast( $"Could not back up {save.Name}: NOT restored" );

    __result = SaveSystem.RestoreBackupResult.UnknownError;

    return false;
  }
}
