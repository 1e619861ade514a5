/*
 * Wraps FejdStartup, the game's start-up menu, and reaches its non-public fields and methods
 * through Harmony Traverse. The rest of the campfire screens act through these calls and never
 * touch the menu directly. Profile and world lists can be narrowed by ShowOnly, while ProfileIndex
 * and FullIndex refer to the game's unfiltered m_profiles list. TitleTick switches the title
 * preview between the party lineup and the single vanilla character, at most once per half second.
 * Start, join, delete and create actions write the game's fields and controls first, then call the
 * game's own handler, and some return an error text or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PriteVel;

namespace Elrivia.Campfire;

// The only file that talks to FejdStartup. Everything funnels through these few calls.

internal static class Fejd
{
  /// <summary>
  /// Null means no filter. Otherwise only profiles and worlds whose lowercased names are in the set
  /// are listed, so entries must be lowercase to match.
  /// </summary>
  internal static HashSet<string> ShowOnly;

  /// <summary>
  /// When set, Shown returns this instead of the real host text.
  /// </summary>
  internal static string ServerAlias;

  internal static FejdStartup F => FejdStartup.instance;

  /// <summary>
  /// A fresh Traverse over the current instance on each use, giving access to FejdStartup's
  /// non-public members by name.
  /// </summary>
  private static Traverse T => Traverse.Create( F );

  internal static List<PlayerProfile> Profiles
  {
    get
    {
      List<PlayerProfile> all = T.Field( "m_profiles" ).GetValue<List<PlayerProfile>>();

      // When the game has not filled its list, it is loaded from disk and stored back, so the game
      // and this class share one list.
      if ( all == null )
      {
        all = SaveSystem.GetAllPlayerProfiles();

        T.Field( "m_profiles" ).SetValue( all );
      }

      // Filtering returns a new list whose indexes differ from the game's, so use FullIndex to
      // translate.
      return ShowOnly == null ? all : all.Where( pr => ShowOnly.Contains( pr.GetName().ToLowerInvariant() ) ).ToList();
    }
  }

  internal static int ProfileIndex
  {
    get => T.Field( "m_profileIndex" ).GetValue<int>();

    set => T.Field( "m_profileIndex" ).SetValue( value );
  }

  /// <summary>
  /// A null world list becomes empty, so callers can iterate without checks.
  /// </summary>
  internal static List<World> Worlds =>
    ShowOnly == null ? SaveSystem.GetWorldList() ?? new List<World>() :
                       ( SaveSystem.GetWorldList() ?? new List<World>() ).Where( w => ShowOnly.Contains( w.m_name.ToLowerInvariant() ) ).ToList();

  internal static string Shown( string host ) => ServerAlias ?? host;

  internal static World World
  {
    get => T.Field( "m_world" ).GetValue<World>();

    set => T.Field( "m_world" ).SetValue( value );
  }

  internal static Transform PreviewPoint => F.m_characterPreviewPoint;

  internal static GameObject PlayerPrefab => F.m_playerPrefab;

  /// <summary>
  /// Falls back to Camera.main when the menu has no camera object of its own.
  /// </summary>
  internal static Camera Camera => F.m_mainCamera == null ? Camera.main : F.m_mainCamera.GetComponentInChildren<Camera>();

  internal static Transform CameraMarker => F.m_cameraMarkerCharacter;

  internal static void HideVanillaPreview()
  {
    // The game's own preview character is hidden rather than destroyed, so ShowVanillaPreview can
    // bring it back.
    GameObject gone = T.Field( "m_playerInstance" ).GetValue<GameObject>();

    if ( gone != null )
    {
      gone.SetActive( false );
    }
  }

  /// <summary>
  /// Zeroing the next-run time makes the following TitleTick run at once instead of waiting out the
  /// half-second throttle.
  /// </summary>
  internal static void TitleNow() => _titleAt = 0f;

  private static float _titleAt;

  internal static void TitleTick()
  {
    if ( Time.unscaledTime < _titleAt )
    {
      return;
    }

    // A tick at 10.2 s sets the next allowed run to 10.7 s.
    _titleAt = Time.unscaledTime + 0.5f;

    // Acts only on the title menu (or while the config page is open), with no character or
    // new-character screen up, and only once the preview point exists.
    if ( F == null || F.m_mainMenu == null || ( !F.m_mainMenu.activeInHierarchy && ConfigPage.Open == null ) || CharScreen.Visible || NewCharView.Visible || PreviewPoint == null )
    {
      return;
    }

    List<PlayerProfile> all = Profiles;

    if ( all == null || all.Count == 0 )
    {
      return;
    }

    // the preview point only shows the selected one, so with party on the lineup goes in its place

    if ( Module.TitleParty.Value )
    {
      // Picked gives the game's current pick, or null when the filter hides it.
      Party.Show( Party.Chosen( all, Picked( all ) ) );

      Party.Select( null );

      HideVanillaPreview();
    }
    else
    {
      // With party off, a lineup still standing is removed and the vanilla preview restored once,
      // not on every tick.
      if ( Party.Members.Count > 0 )
      {
        Party.Clear();

        ShowVanillaPreview( Picked( all ) );
      }
    }
  }

  internal static void ShowVanillaPreview( PlayerProfile picked )
  {
    if ( F == null )
    {
      return;
    }

    // the vanilla one reads the index, not what we point at, so the picked one has to be the vanilla list slot or it shows the wrong character

    if ( picked != null && Profiles.Contains( picked ) )
    {
      // FullIndex is the position in the unfiltered list, which is what the game's index counts.
      ProfileIndex = FullIndex( picked );

      T.Method( "SetupCharacterPreview", new Type[] { typeof( PlayerProfile ) } ).GetValue( new object[] { picked } );
    }

    // Runs even with a null pick, so a hidden preview is shown again.
    GameObject go = T.Field( "m_playerInstance" ).GetValue<GameObject>();

    if ( go != null )
    {
      go.SetActive( true );
    }
  }

  private static void Select( PlayerProfile p )
  {
    // The game's index is set before SelectCharacter so both point at the same profile.
    ProfileIndex = FullIndex( p );

    T.Method( "SelectCharacter", new Type[] { typeof( string ), typeof( FileHelpers.FileSource ) } ).GetValue( new object[] { p.GetFilename(), p.m_fileSource } );
  }

  internal static int FullIndex( PlayerProfile p )
  {
    // Reading Profiles fills m_profiles when it is null, so the lookup below has a list. The
    // result is -1 when p is not in it.
    _ = Profiles;

    return T.Field( "m_profiles" ).GetValue<List<PlayerProfile>>().IndexOf( p );
  }

  // The game's index counts its full list, so its pick is read there; null when the filter hides it.
  private static PlayerProfile Picked( List<PlayerProfile> shown )
  {
    // ElementAtOrDefault turns an index out of range, including -1, into null instead of throwing.
    PlayerProfile p = T.Field( "m_profiles" ).GetValue<List<PlayerProfile>>().ElementAtOrDefault( ProfileIndex );

    return shown.Contains( p ) ? p : null;
  }

  /// <summary>
  /// Returns null once the world is starting, or a message for the user. Toggles, password and
  /// World are written into the game's menu before the game's own password checks are asked.
  /// </summary>
  internal static string StartWorld( PlayerProfile p, World w, bool host, bool community, bool crossplay, string password )
  {
    if ( p == null )
    {
      return "Pick a character first";
    }

    if ( w == null )
    {
      return "Pick a world first";
    }

    F.m_openServerToggle.isOn = host;

    // Community listing only applies when hosting, so host false clears both toggles.
    F.m_publicServerToggle.isOn = host && community;

    // The crossplay toggle is left alone when the game has it locked.
    if ( F.m_crossplayServerToggle.IsInteractable() )
    {
      F.m_crossplayServerToggle.isOn = host && crossplay;
    }

    F.m_serverPassword.text = password ?? "";

    World = w;

    // When the game says a password is needed and rejects the one given, the message returns
    // before any character is selected or anything loads.
    if ( T.Method( "NeedPassword" ).GetValue<bool>() && !T.Method( "IsPublicPasswordValid", new Type[] { typeof( string ), typeof( World ) } ).GetValue<bool>( new object[] { password ?? "", w } ) )
    {
      return $"A public server needs a password of {F.m_minimumPasswordLength}+ characters that isn't part of the world name or seed";
    }

    // The order is: select the character, reset stored passwords, hide this screen, start the load
    // bar, then hand off to OnWorldStart.
    Select( p );

    Passwords.Reset();

    CharScreen.Hide();

    LoadBar.Begin( w.m_name, true );

    F.OnWorldStart();

    return null;
  }

  internal static string JoinServer( PlayerProfile p, ServerJoinData server )
  {
    if ( p == null )
    {
      return "Pick a character first";
    }

    // An invalid server returns before anything is selected or hidden.
    if ( !server.IsValid )
    {
      return "Pick a server first";
    }

    Select( p );

    CharScreen.Hide();

    F.m_characterSelectScreen.SetActive( false );

    F.SetServerToJoin( server );

    // Passwords and the load bar are keyed by the server's text form, the same form Name uses.
    Passwords.BeforeJoin( server.ToString() );

    LoadBar.Begin( server.ToString(), false );

    F.JoinServer();

    return null;
  }

  internal static void NewCharacter()
  {
    // our screen over the game's would leave two selectors up with the preview showing the one in back, so this one goes first

    CharScreen.Hide();

    F.OnCharacterNew();

    NewCharView.Show();
  }

  /// <summary>
  /// Returns false when the profile still exists after the game's delete, as when GuardDelete
  /// refused it for lack of a backup.
  /// </summary>
  internal static bool DeleteCharacter( PlayerProfile p )
  {
    // done the way the game does it

    T.Field( "m_tempRemoveCharacterName" ).SetValue( p.GetFilename() );

    T.Field( "m_tempRemoveCharacterSource" ).SetValue( p.m_fileSource );

    // This is the index into the game's unfiltered list, not the filtered one.
    T.Field( "m_tempRemoveCharacterIndex" ).SetValue( FullIndex( p ) );

    // Cleared so a refusal left from an earlier delete isn't carried into this one.
    GuardDelete.Refused = false;

    F.OnButtonRemoveCharacterYes();

    // Success is judged by whether the file still exists, not by the game's handler.
    if ( PlayerProfile.HaveProfile( p.GetFilename() ) )
    {
      // Reloading keeps the cached list matching what is on disk.
      T.Field( "m_profiles" ).SetValue( SaveSystem.GetAllPlayerProfiles() ); // something declined, so nothing was removed

      return false;
    }

    return true;
  }

  internal static void NewWorld( string name, string seed )
  {
    F.m_newWorldName.text = name;

    // An empty seed gets a generated one.
    F.m_newWorldSeed.text = string.IsNullOrEmpty( seed ) ? World.GenerateSeed() : seed;

    F.OnNewWorldDone( false );
  }

  // done the way the game does it

  internal static bool DeleteWorld( World w )
  {
    World = w;

    GuardDelete.Refused = false;

    F.OnButtonRemoveWorldYes();

    // Counts as deleted when the save can no longer be found or is marked deleted. A refused
    // delete leaves it found and not deleted.
    return !SaveSystem.TryGetSaveByName( w.m_worldName, SaveDataType.World, out SaveWithBackups save ) || save.IsDeleted;
  }

  internal static void Modifiers( World w )
  {
    World = w;

    CharScreen.Hide();

    F.m_characterSelectScreen.SetActive( false );

    F.m_startGamePanel.SetActive( true );

    F.OnServerOptions();
  }

  internal static void ManageSaves( bool worlds )
  {
    CharScreen.Hide();

    // Worlds map to tab 0 and characters to tab 1.
    F.OnManageSaves( worlds ? 0 : 1 );
  }

  internal static void ServerBrowser()
  {
    Elrivia.Campfire.ServerBrowser.Opening();

    CharScreen.Hide();

    F.m_characterSelectScreen.SetActive( false );

    F.m_startGamePanel.SetActive( true );

    F.OnServerListTab();
  }

  internal static void Back()
  {
    CharScreen.Hide();

    // RestoreForeign runs after hiding and before the game's back handler.
    CharScreen.RestoreForeign();

    F.OnSelelectCharacterBack();
  }

  internal static void Reload()
  {
    // the game caches these, so a save made outside the game would otherwise not show

    T.Field( "m_profiles" ).SetValue( SaveSystem.GetAllPlayerProfiles() );

    SaveSystem.ClearWorldListCache( true );
  }

  internal static void AddFavorite( string text, Action<string> done )
  {
    // Only the host is checked; the port is discarded.
    ServerJoinDataUtils.GetAddressAndPortFromString( text, out string host, out ushort _ );

    if ( string.IsNullOrEmpty( host ) )
    {
      done( "Use host:port, e.g. valheim.example.com:2456" );

      return;
    }

    ServerJoinDataDedicated entry = new ServerJoinDataDedicated( text );

    // Resolved asynchronously: done runs from the callback with null on success or a message. The
    // favourite is only saved once the address resolves.
    MultiBackendMatchmaking.GetServerIPAsync( entry, ( ok, address ) =>
    {
      if ( !ok || !address.HasValue )
      {
        done( "Could not find " + text );

        return;
      }

      EditFavorites( list =>
      {
        ServerJoinData server = new ServerJoinData( entry );

        // Duplicates are skipped, so adding the same server twice keeps one entry.
        if ( !list.Contains( server ) )
        {
          list.Add( server );
        }
      } );

      done( null );
    } );
  }

  internal static void RemoveFavorite( ServerJoinData server )
  {
    EditFavorites( list => list.Remove( server ) );
  }

  /// <summary>
  /// Opens the favourites list, lets the caller change it, saves it and logs the save result, then
  /// disposes it.
  /// </summary>
  private static void EditFavorites( Action<LocalServerList> edit )
  {
    LocalServerList list = new LocalServerList( "favorite", ServerListGui.GetServerListLocations( "favorite" ) );

    edit( list );

    Log.Info( $"favourite servers saved: {list.Save( true )}" );

    list.Dispose();
  }

  /// <summary>
  /// Maps server text to a display name and is rebuilt by FavoriteServers. Name falls back to the
  /// text for servers without an entry.
  /// </summary>
  private static readonly Dictionary<string, string> _names = new Dictionary<string, string>();

  internal static string Name( ServerJoinData s ) => _names.TryGetValue( s.ToString(), out string name ) ? name : s.ToString();

  internal static List<ServerJoinData> FavoriteServers()
  {
    List<ServerJoinData> servers = new List<ServerJoinData>();

    try
    {
      LocalServerList list = new LocalServerList( "favorite", ServerListGui.GetServerListLocations( "favorite" ) );

      // Cleared and rebuilt on each read, so removed favourites lose their names.
      _names.Clear();

      for ( int i = 0; i < list.Count; i++ )
      {
        servers.Add( list[ i ] );

        // Only servers the matchmaking layer already has a non-empty name for are entered.
        if ( MultiBackendMatchmaking.TryGetServerName( list[ i ], out string name ) && !string.IsNullOrEmpty( name ) )
        {
          _names[ list[ i ].ToString() ] = name;
        }
      }

      list.Dispose();
    }
    catch ( Exception e )
    {
      // On failure, the servers read so far are returned and the error is logged.
      Log.Warn( $"favourite servers: {e.Message}" );
    }

    return servers;
  }
}
