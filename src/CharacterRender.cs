/*
 * Renders a stripped copy of the player prefab through its own camera into a RenderTexture, which
 * a RawImage shows. Tick drives the whole cycle: it spawns the doll on demand, copies the player's
 * equipment state every half second through Sync, and aims the camera and two studio lights at the
 * doll. The static camera callbacks PreRender and PostRender swap scene lights, ambient and fog
 * only around this camera's render, and Restore puts them back. With idle animation off, the
 * camera stays disabled and renders by hand a few times after showing or after Sync sees a change.
 * Destroy unsubscribes the callbacks and frees the doll, camera and texture.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// The player's own real model, in a small real-time view on the page.
/// </summary>
/// <remarks>
/// A copy of the player prefab is parked high above the world, stripped to its skeleton,
/// animators and VisEquipment, and seen only through its own small camera.
/// </remarks>
internal sealed class CharacterRender
{
    /// <summary>The doll we made live.</summary>
    internal static VisEquipment Doll;

    /// <summary>
    /// Set by Spawn; while null, each Tick tries to spawn again.
    /// </summary>
    private GameObject _doll;
    private VisEquipment _dollVis;
    private Animator[] _anims = new Animator[0];
    /// <summary>
    /// Unscaled time of the next Sync; Spawn zeroes it so the first Tick after spawning syncs at
    /// once.
    /// </summary>
    private float _nextSync;
    /// <summary>
    /// Spawn time; for three seconds after it the animators run and the view stays hidden.
    /// </summary>
    private float _born;

    private static readonly Vector3 Studio = new(0f, 6000, 0f);
    /// <summary>
    /// Instance fields ending in Item, ItemVariant or ItemQuality, plus skin colour, hair colour
    /// and model index, typed int, string or Vector3, excluding the m_current fields. Sync copies
    /// each one from player to doll and hashes it into the change signature.
    /// </summary>
    private static readonly FieldInfo[] VisState = typeof(VisEquipment).GetFields(BindingFlags.Instance
                     | BindingFlags.Public | BindingFlags.NonPublic)
               .Where(f => !f.Name.StartsWith("m_current")
                           && (f.Name.EndsWith("Item") || f.Name.EndsWith("ItemVariant")
                                || f.Name.EndsWith("ItemQuality") || f.Name is "m_skinColor" or "m_hairColor"
                                                                      or "m_modelIndex")
                           && (f.FieldType == typeof(int) || f.FieldType == typeof(string)
                                                          || f.FieldType == typeof(Vector3)))
               .ToArray();
    /// <summary>VisEquipment's private view ref, for pointing the doll's at the player's.</summary>
    private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisNView =
        AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");

    /// <summary>The shown set's hashes.</summary>
    private static readonly FieldInfo[] Shown = typeof(VisEquipment)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(f => f.Name.StartsWith("m_current") && f.Name.EndsWith("Hash")
                    && f.FieldType == typeof(int))
        .ToArray();

    private readonly RawImage _view;
    private GameObject _camGo;
    private Camera _cam;
    private RenderTexture _rt;
    private Light _key, _fill;
    private Player _p;
    private float _nextScan;
    private Light[] _scene = new Light[0];
    /// <summary>
    /// What PreRender switched off, so Restore re-enables exactly those and nothing the scene
    /// disabled itself.
    /// </summary>
    private readonly List<Light> _lights = [];
    private readonly List<Renderer> _hidden = [];
    /// <summary>
    /// Render settings saved in PreRender and written back in Restore.
    /// </summary>
    private Color _ambient;
    private AmbientMode _ambientMode;
    private bool _fog;
    /// <summary>
    /// True only between PreRender and Restore, so a Restore called from Destroy outside a render
    /// never writes unsaved settings.
    /// </summary>
    private bool _inRender;
    /// <summary>
    /// False while hidden; the first visible Tick sees it false and queues three redraws.
    /// </summary>
    private bool _shown;
    private int _redraw;
    /// <summary>
    /// Culling mask built by Sync from the layers of the doll's non-effect renderers.
    /// </summary>
    private int _mask;
    private int _sig;
    internal CharacterRender(RectTransform parent, float x, float y, float w, float h)
    {
        _view = Kit.Node(parent, "elrivia-character").gameObject.AddComponent<RawImage>();
        Kit.At(_view.rectTransform, x, y, w, h);
        _view.raycastTarget = false;
        _view.enabled = false;

        // Rendered at twice the size shown.
        _rt = new RenderTexture(Mathf.RoundToInt(w * 2), Mathf.RoundToInt(h * 2), 24, RenderTextureFormat.ARGB32)
        {
            name = "elrivia-character",
            antiAliasing = 2,
        };
        _view.texture = _rt;

        // These events fire for every camera, so both handlers first check for this camera.
        Camera.onPreCull += PreRender;
        Camera.onPostRender += PostRender;
    }

    internal void Tick(Player p, bool open)
    {
        _p = p;
        // The doll is kept here; only the camera and image are turned off.
        if (p == null || !Cfg.CharacterView.Value)
        {
            if (_cam) _cam.enabled = false;
            _view.enabled = false;
            return;
        }

        if (_doll == null && !Spawn())
        {
            return;
        }

        if (Time.unscaledTime >= _nextSync)
        {
            _nextSync = Time.unscaledTime + 0.5f;
            Sync(p);
        }

        // Speed is 1 while idle animation is on, or within three seconds of spawning, and 0
        // otherwise. With idle off, the doll animates at 2 s and freezes from 3 s on.
        var playing = Cfg.CharacterIdle.Value || Time.unscaledTime - _born < 3f ? 1f : 0f;
        foreach (var a in _anims)
            if (a != null && a.speed != playing)
                a.speed = playing;

        // Hidden while closed, and for the first seconds after spawning.
        if (!open || Time.unscaledTime - _born < 3f)
        {
            if (_cam) _cam.enabled = false;
            _view.enabled = false;
            _shown = false;
            return;
        }

        // Created lazily on the first visible Tick; StudioLight parents both lights under the
        // camera, so the camera must exist first.
        if (_cam == null)
        {
            _camGo = new GameObject("elrivia-character-camera");
            Object.DontDestroyOnLoad(_camGo);
            _cam = _camGo.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0, 0, 0, 0);
            _cam.targetTexture = _rt;
            _cam.fieldOfView = 26f;
            _cam.nearClipPlane = 0.3f;
            // The far plane of 6 covers the doll, which sits 4.2 units in front of the camera.
            _cam.farClipPlane = 6f;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;
            _cam.depth = -50f;
            _key = StudioLight("Key", new Vector3(28, 150, 0), 1.3f, new Color(1f, .96f, .9f));
            _fill = StudioLight("Fill", new Vector3(10, 230, 0), .45f, new Color(.85f, .9f, 1f));
        }

        _cam.cullingMask = _mask;

        var skel = _doll.transform;
        // The camera sits 4.2 units along the doll's forward and 0.15 above a point 0.95 over its
        // root, then looks at that point, so the doll faces the camera.
        Vector3 center = skel.position + Vector3.up * 0.95f; // mid-chest
        _camGo.transform.position = center + skel.forward * 4.2f + Vector3.up * 0.15f;
        _camGo.transform.LookAt(center);

        // Sets world rotation relative to the doll, overriding what the camera parent would give,
        // with the same angles StudioLight received.
        _key.transform.rotation = skel.rotation * Quaternion.Euler(28, 150, 0);
        _fill.transform.rotation = skel.rotation * Quaternion.Euler(10, 230, 0);

        // Scene lights, rescanned once a second.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 1f;
            // Finding all lights is costly, so the list is refreshed at most once a second.
            _scene = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        }

        _view.enabled = true;
        var live = Cfg.CharacterIdle.Value;
        // When live, the enabled camera renders on its own every frame; otherwise it stays
        // disabled and only the manual renders below happen.
        _cam.enabled = live;

        // Not idling: a few manual renders after showing or a change, then the image stands.
        if (!_shown)
            _redraw = 3;
        if (!live && _redraw > 0)
        {
            _cam.Render();
            _redraw--;
        }

        _shown = true;
    }

    private bool Spawn()
    {
        var prefab = Game.instance?.m_playerPrefab;
        if (prefab == null)
        {
            return false;
        }

        // The static flag is set only around Instantiate, and the finally clears it even if
        // Instantiate throws.
        ZNetView.m_forceDisableInit = true;
        try
        {
            _doll = Object.Instantiate(prefab, Studio, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }

        _doll.name = "elrivia-character-doll";
        // Only the root's components are filtered; Object.Destroy takes effect at the end of the
        // frame.
        foreach (var comp in _doll.GetComponents<Component>())
        {
            if (comp is Transform || comp is VisEquipment || comp is ZNetView || comp is Animator
                || comp is LODGroup)
                continue;
            Object.Destroy(comp);
        }

        // Includes colliders on inactive children.
        foreach (var c in _doll.GetComponentsInChildren<Collider>(true)) // collisions
            Object.Destroy(c);
        // Also publishes the doll through the static Doll field.
        _dollVis = Doll = _doll.GetComponent<VisEquipment>();
        _anims = _doll.GetComponentsInChildren<Animator>(true);
        foreach (var a in _anims)
        {
            a.updateMode = AnimatorUpdateMode.Normal;
            a.keepAnimatorStateOnDisable = true;
        }

        _born = Time.unscaledTime;
        _nextSync = 0f;
        // False when the prefab has no VisEquipment; the doll object still stays assigned.
        return _dollVis != null;
    }

    /// <summary>Copies the player's equipment, model and colours onto the doll.</summary>
    private void Sync(Player p)
    {
        var pv = p.GetComponent<VisEquipment>();
        if (pv == null || _dollVis == null)
            return;

        // Points the doll's view field at the player's, writing through the field reference only
        // when it differs.
        var nview = VisNView.Invoke(pv);
        if (VisNView.Invoke(_dollVis) != nview)
            VisNView.Invoke(_dollVis) = nview;

        // Rolling hash that starts at 17 and, for each value, multiplies by 31 and adds the
        // value's hash; a null adds 0. Example: hashes 5 and 9 give 17*31+5=532, then
        // 532*31+9=16501. Overflow wraps.
        var sig = 17;
        foreach (var f in VisState)
        {
            var v = f.GetValue(pv);
            sig = (sig * 31) + (v?.GetHashCode() ?? 0);
            f.SetValue(_dollVis, v);
        }

        var view = pv.GetComponent<ZNetView>();
        var zdo = view?.GetZDO();
        if (zdo is not null)
        {
            // The model index and colours come from the player's ZDO, and colours default to
            // Vector3.one when absent.
            _dollVis.SetModel(zdo.GetInt(ZDOVars.s_modelIndex));
            _dollVis.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            _dollVis.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
            sig = sig * 31 + zdo.GetInt(ZDOVars.s_modelIndex) + zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one).GetHashCode() * 7 + zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one).GetHashCode() * 13;
        }

        foreach (var f in Shown)
            sig = sig * 31 + (int)f.GetValue(_dollVis);
        // Any change restarts the three manual redraws.
        if (sig != _sig)
        {
            _sig = sig;
            _redraw = 3;
        }
        // Only the layers the doll's own pieces sit on.
        var m = 0;
        // Only active renderers count. Example: non-effect pieces on layers 9 and 12 give
        // (1<<9)|(1<<12)=4608.
        foreach (var r in _doll.GetComponentsInChildren<Renderer>(false))
            if (!IsEffect(r))
                m |= 1 << r.gameObject.layer;
        _mask = m;
    }

    /// <summary>Particles, trails and effect objects, kept out of the view.</summary>
    private static bool IsEffect(Renderer r)
    {
        // Walks from the renderer up its parents, stopping after a transform that has a Player or
        // at the top of the hierarchy.
        if (r is ParticleSystemRenderer or TrailRenderer or LineRenderer)
            return true;
        for (var t = r.transform; t != null; t = t.parent)
        {
            var n = t.name;
            if (n.StartsWith("vfx") || n.StartsWith("fx_") || n.StartsWith("sfx")
                || n.Contains("demister") || n.Contains("Wisp"))
                return true;
            if (t.GetComponent<Player>() != null)
                break; // the model's root
        }

        return false;
    }

    internal void Destroy()
    {
        // Unsubscribing first stops any further callback from touching the objects freed below.
        Camera.onPreCull -= PreRender;
        Camera.onPostRender -= PostRender;
        Restore();
        if (_camGo) Object.Destroy(_camGo);
        if (_doll) Object.Destroy(_doll);
        _doll = null;
        _dollVis = null;
        Doll = null;
        _anims = new Animator[0];
        if (_rt)
        {
            // Release frees the texture's GPU memory before the object itself is destroyed.
            _rt.Release();
            Object.Destroy(_rt);
        }

        _rt = null;
        _cam = null;
        _camGo = null;
        _scene = new Light[0];
        if (_view) Object.Destroy(_view.gameObject);
    }

    /// <summary>Only our camera: scene lights off, studio lights on, until PostRender.</summary>
    private void PreRender(Camera c)
    {
        if (c != _cam || _cam == null)
            return;

        _lights.Clear();
        _hidden.Clear();
        _inRender = true;
        // Only lights that are still enabled are switched off and recorded, so Restore leaves
        // already-disabled lights alone.
        foreach (var l in _scene)
            if (l != null && l.enabled && l != _key && l != _fill)
            {
                l.enabled = false;
                _lights.Add(l);
            }

        _key.enabled = true;
        _fill.enabled = true;

        // Flat ambient and no fog for this render only; restored afterwards.
        _ambient = RenderSettings.ambientLight;
        _ambientMode = RenderSettings.ambientMode;
        _fog = RenderSettings.fog;
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = new Color(.42f, .42f, .44f);
        RenderSettings.fog = false;

        // Effect renderers are hidden for this render only and recorded for Restore.
        if (_doll != null)
            foreach (var r in _doll.GetComponentsInChildren<Renderer>(false))
                if (r.enabled && IsEffect(r))
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
    }

    private void PostRender(Camera c)
    {
        if (c != _cam || _cam == null)
            return;

        Restore();
    }

    /// <summary>
    /// Runs after each render of this camera and from Destroy; clears both lists so no entry is
    /// re-enabled twice.
    /// </summary>
    private void Restore()
    {
        foreach (var l in _lights)
            if (l != null)
                l.enabled = true;
        foreach (var r in _hidden)
            if (r != null)
                r.enabled = true;

        if (_inRender)
        {
            RenderSettings.ambientMode = _ambientMode;
            RenderSettings.ambientLight = _ambient;
            RenderSettings.fog = _fog;
            _inRender = false;
        }

        _lights.Clear();
        _hidden.Clear();

        // Both studio lights are created together, so checking _key covers _fill. They go dark
        // between renders so they do not light the main scene.
        if (_key != null)
        {
            _key.enabled = false;
            _fill.enabled = false;
        }
    }

    /// <summary>
    /// A directional light without shadows that starts disabled; PreRender enables it for each
    /// render of this camera.
    /// </summary>
    private Light StudioLight(string name, Vector3 euler, float intensity, Color color)
    {
        var go = new GameObject("elrivia-character-" + name);
        go.transform.SetParent(_camGo.transform, false); // follows the camera
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.intensity = intensity;
        l.color = color;
        l.shadows = LightShadows.None;
        l.enabled = false;
        return l;
    }
}
