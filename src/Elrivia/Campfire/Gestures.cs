using HarmonyLib;
using UnityEngine;

namespace Elrivia.Campfire;

[HarmonyPatch( typeof( FejdStartup ), "ShowCharacterSelection" )]
internal static class ShowOurs
{
  private static void Postfix( FejdStartup __instance )
  {
    // With the screen off but the module on, any party lineup is cleared and the vanilla preview
    // restored.
    if ( !Module.Screen )
    {
      if ( Module.On )
      {
        Party.Clear();

        Fejd.ShowVanillaPreview( null );
      }

      return;
    }

    // With no characters the vanilla flow is left alone, which leads to character creation.
    if ( SaveSystem.GetAllPlayerProfiles().Count == 0 )
    {
      return;
    }

    // built and shown this frame, so the vanilla panel would be visible for one at full size

    __instance.m_selectCharacterPanel.SetActive( false );

    CharScreen.Show();
  }
}

[HarmonyPatch( typeof( FejdStartup ), "OnNewCharacterDone" )]
internal static class AfterNewCharacter
{
  private static void Postfix( FejdStartup __instance )
  {
    // Only acts when the vanilla panel came back up, which marks a successful creation.
    if ( !Module.Screen || !__instance.m_selectCharacterPanel.activeSelf )
    {
      return;
    }

    NewCharView.Hide();

    __instance.m_selectCharacterPanel.SetActive( false );

    CharScreen.Show();
  }
}

[HarmonyPatch( typeof( FejdStartup ), "OnNewCharacterCancel" )]
internal static class AfterNewCharacterCancel
{
  // puts our screen back the way the vanilla one does

  private static void Postfix( FejdStartup __instance )
  {
    if ( !Module.Screen )
    {
      return;
    }

    NewCharView.Hide();

    // With no characters (the very first one cancelled) the vanilla flow is left alone, as in
    // ShowOurs.
    if ( SaveSystem.GetAllPlayerProfiles().Count == 0 )
    {
      return;
    }

    __instance.m_selectCharacterPanel.SetActive( false );

    CharScreen.Show();
  }
}

[HarmonyPatch( typeof( FejdStartup ), "ShowStartGame" )]
internal static class StartGameComesHome
{
  private static void Postfix( FejdStartup __instance )
  {
    // While a world is starting the game's own start panel is needed, so it is left alone.
    if ( !Module.Screen || Traverse.Create( __instance ).Field( "m_startingWorld" ).GetValue<bool>() )
    {
      return;
    }

    __instance.m_startGamePanel.SetActive( false );

    Traverse.Create( __instance ).Method( "ShowCharacterSelection" ).GetValue();
  }
}

[HarmonyPatch( typeof( FejdStartup ), "OnStartGameBack" )]
internal static class StartGameBack
{
  /// <summary>
  /// Returning false skips the game's back handler and sends the player to our screen instead.
  /// </summary>
  private static bool Prefix( FejdStartup __instance )
  {
    if ( !Module.Screen )
    {
      return true;
    }

    __instance.m_startGamePanel.SetActive( false );

    Traverse.Create( __instance ).Method( "ShowCharacterSelection" ).GetValue();

    return false;
  }
}

[HarmonyPatch( typeof( FejdStartup ), "SetupCharacterPreview" )]
internal static class HideVanillaPreview
{
  private static void Postfix()
  {
    // The game rebuilds its preview on its own, so it is hidden again whenever our screen is up.
    if ( CharScreen.Visible )
    {
      Fejd.HideVanillaPreview();
    }
  }
}

[HarmonyPatch( typeof( FejdStartup ), "UpdateCamera" )]
internal static class CameraToSelected
{
  private static Vector3 _vel, _lookVel;

  private static Vector3 _look;

  private static bool Prefix( FejdStartup __instance, float dt )
  {
    Party.Member m = CharScreen.Visible ? Party.Focus() : null;

    if ( m == null || __instance.m_mainCamera == null )
    {
      // Zeroing the look point makes the next takeover start from where the camera currently
      // faces.
      _look = Vector3.zero;

      return true;
    }

    Transform camera = __instance.m_mainCamera.transform;

    Vector3 at = m.Go.transform.position;

    Transform marker = __instance.m_cameraMarkerCharacter;

    // the marker is read where it is and the one being shown is straightened onto the camera's line from it.
    // The distance scales with how far back it is so the nearer over the shoulder ones stay in frame.

    Vector3 flat = Vector3.ProjectOnPlane( marker.position - __instance.m_characterPreviewPoint.position, Vector3.up ).normalized;

    float reach = Vector3.ProjectOnPlane( marker.position - __instance.m_characterPreviewPoint.position, Vector3.up ).magnitude;

    float up = marker.position.y - __instance.m_characterPreviewPoint.position.y;

    // Example: a reach of 4 with CamDistance 1.5 gives 6; results are held between 2 and 12.
    Vector3 want = at + flat * Mathf.Clamp( reach * Module.CamDistance.Value, 2f, 12f ) + Vector3.up * up;

    // Aims one unit above the character's feet.
    Vector3 lookAt = at + Vector3.up;

    if ( _look == Vector3.zero )
    {
      // A point five units ahead seeds the look so the turn starts from the current view.
      _look = camera.position + camera.forward * 5f;
    }

    camera.position = Vector3.SmoothDamp( camera.position, want, ref _vel, 0.55f, 1000f, dt );

    // slower than where the camera sits, so the view does not snap to the middle of the party the moment it comes on

    _look = Vector3.SmoothDamp( _look, lookAt, ref _lookVel, 0.45f, 1000f, dt );

    camera.rotation = Quaternion.LookRotation( _look - camera.position );

    return false;
  }
}
