using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace CrackEmotes;

// JSON on disk: {"name":..,"fps":..,"loop":..,"frames":..,"bones":["Root","Hips",...],
// "rot":[x,y,z,w per bone per frame],"hips":[3 floats per frame for bone 0]}. Rotations are the
// bones' local rotations; only the names have to resolve, and bones the character has no
// transform for are simply skipped.
[Serializable]
internal class EmoteFile
{
    /// <summary>
    /// These field names are the JSON keys JsonUtility matches, so renaming one changes the file
    /// format.
    /// </summary>
    public string name;
    public float fps;
    public bool loop;
    public int frames;
    public string[] bones;
    public float[] rot;
    public float[] hips;
}

/// <summary>
/// A checked clip, shared by every Emoter that plays it; Sample only reads it.
/// </summary>
internal sealed class Emote
{
    public readonly string Name;
    public readonly bool Loop;
    public readonly string[] Bones;
    /// <summary>
    /// Seconds of play. 30 frames at 30 fps last 1 s when looping but 29/30 s when not, because a
    /// one-shot stops on its last frame.
    /// </summary>
    public readonly float Length;

    private readonly float _fps;
    private readonly int _frames;
    private readonly Quaternion[] _rot;      // [frame * Bones.Length + bone]
    /// <summary>
    /// One hips position per frame, applied to bone 0 only.
    /// </summary>
    private readonly Vector3[] _hips;

    /// <summary>
    /// Filled by Load in file-name order. Load appends and never clears, so loading twice gives
    /// duplicates.
    /// </summary>
    internal static readonly List<Emote> All = new List<Emote>();

    /// <summary>
    /// Expects what Load checks: frames of at least 1, and four rot floats per bone per frame.
    /// </summary>
    private Emote(EmoteFile f)
    {
        Name = f.name;
        Loop = f.loop;
        Bones = f.bones;
        _fps = f.fps;
        _frames = f.frames;
        // Stored frame by frame. With 2 frames of 3 bones there are 6 quaternions from 24 floats,
        // and bone 1 of frame 1 is _rot[4], built from floats 16 to 19.
        _rot = new Quaternion[_frames * Bones.Length];
        for (int i = 0; i < _rot.Length; i++)
            _rot[i] = new Quaternion(f.rot[i * 4], f.rot[i * 4 + 1], f.rot[i * 4 + 2], f.rot[i * 4 + 3]);
        _hips = new Vector3[_frames];
        for (int i = 0; i < _frames; i++)
            _hips[i] = new Vector3(f.hips[i * 3], f.hips[i * 3 + 1], f.hips[i * 3 + 2]);
        // A looping clip wraps from its last frame back to the first, hence the asymmetry.
        Length = (Loop ? _frames : _frames - 1) / _fps;
    }

    /// <summary>
    /// Fills rot[0..Bones.Length) with the pose at t seconds, so rot needs at least that many
    /// entries. Take 2 frames at 1 fps. Looping, t = 1.5 gives f = 1.5, a = 1, b = 0 and u = 0.5,
    /// halfway back to frame 0. As a one-shot, t = 5 clamps to a = b = 1.
    /// </summary>
    public void Sample(float t, Quaternion[] rot, out Vector3 hips)
    {
        float f = Loop ? Mathf.Repeat(t * _fps, _frames) : Mathf.Clamp(t * _fps, 0, _frames - 1);
        int a = (int)f;
        // At the clamp a one-shot gets b = a and u = 0, so no frame past the last is read. A
        // one-frame clip gets b = 0 either way.
        int b = Loop ? (a + 1) % _frames : Mathf.Min(a + 1, _frames - 1);
        float u = f - a;
        for (int i = 0, n = Bones.Length; i < n; i++)
            rot[i] = Quaternion.Slerp(_rot[a * n + i], _rot[b * n + i], u);
        hips = Vector3.Lerp(_hips[a], _hips[b], u);
    }

    // Sorted so what gets loaded doesn't depend on the order the file system happens to hand
    // entries back in.
    internal static void Load(string dir)
    {
        // Creates the folder if it is missing, so a first run loads nothing instead of throwing.
        Directory.CreateDirectory(dir);
        // Ordinal and ignoring case, so A.json sorts before b.json.
        foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // Each file fails on its own: a bad one is logged and skipped, and the rest still
            // load.
            try
            {
                var f = JsonUtility.FromJson<EmoteFile>(File.ReadAllText(path));
                // f?.bones covers both an empty parse and a missing bone list. Four floats per
                // bone per frame, so 1 frame of 2 bones needs 8.
                if (f?.bones == null || f.frames < 1 || f.rot.Length != f.frames * f.bones.Length * 4)
                    throw new InvalidDataException("frame data doesn't match its bone list");
                All.Add(new Emote(f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Skipped emote '" + Path.GetFileName(path) + "': " + e.Message); }
        }
    }

    /// <summary>
    /// Exact, case-sensitive match. For duplicate names the first one loaded wins. Returns null
    /// when nothing matches, which PollRemote treats as a stop.
    /// </summary>
    internal static Emote Find(string name) => All.FirstOrDefault(e => e.Name == name);
}

// The thing that actually does the emoting, on every player — local and remote. Remote players are
// followed through the lobby — the owner advertises the current emote as cme_emote in their
// member data, and everyone else reads it ten times a second.
internal sealed class Emoter : MonoBehaviour
{
    /// <summary>
    /// Every live Emoter, local and remote. Each one leaves in OnDestroy.
    /// </summary>
    internal static readonly List<Emoter> All = new List<Emoter>();
    /// <summary>
    /// Lets Frozen find the Emoter from a model alone; Resolve fills it.
    /// </summary>
    private static readonly Dictionary<PlayerCharacterModel, Emoter> byModel = new Dictionary<PlayerCharacterModel, Emoter>();
    /// <summary>
    /// Holds "&lt;seq&gt;|&lt;name&gt;", e.g. "3|Dance", or an empty string when not emoting.
    /// </summary>
    private const string LobbyKey = "cme_emote";
    /// <summary>
    /// Seconds for a full blend in or out. The weight moves by 1/BlendTime per second.
    /// </summary>
    private const float BlendTime = 0.25f;
    /// <summary>
    /// Seconds a remote clip must run before the animator's Speed can stop it.
    /// </summary>
    private const float RemoteSpeedGrace = 0.5f;

    /// <summary>
    /// Bumped on every publish, so replaying the same emote still changes the lobby value and
    /// remotes notice.
    /// </summary>
    private static int _seq;

    /// <summary>
    /// These read private game fields by name, so the strings must match the game's field names.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, PlayerCharacter> CharacterRef = AccessTools.FieldRefAccess<Player, PlayerCharacter>("playerCharacter");
    private static readonly AccessTools.FieldRef<Player, PlayerCamera> CameraRef = AccessTools.FieldRefAccess<Player, PlayerCamera>("playerCamera");
    private static readonly AccessTools.FieldRef<Player, PlayerItemHolder> HolderRef = AccessTools.FieldRefAccess<Player, PlayerItemHolder>("playerItemHolder");
    private static readonly AccessTools.FieldRef<Player, CharacterInput> InputRef = AccessTools.FieldRefAccess<Player, CharacterInput>("characterInput");
    private static readonly int Speed = Animator.StringToHash("Speed");
    private static readonly int Grounded = Animator.StringToHash("Grounded");
    private static readonly int Ladder = Animator.StringToHash("Climb_Ladder");
    private static readonly int Sitting = Animator.StringToHash("Sitting");
    private static readonly int Crouching = Animator.StringToHash("Crouching");
    private static readonly int UsingStation = Animator.StringToHash("UsingStation");
    /// <summary>
    /// The game's own follow methods, run again after the pose has been written.
    /// </summary>
    private static readonly Action<NameTag> NameTagFollow = AccessTools.MethodDelegate<Action<NameTag>>(AccessTools.Method(typeof(NameTag), "LateUpdate"));
    private static readonly Action<IdBadge> BadgeFollow = AccessTools.MethodDelegate<Action<IdBadge>>(AccessTools.Method(typeof(IdBadge), "ApplyPocketPose"));
    /// <summary>
    /// Read through reflection and compared by its name, "Pocketed".
    /// </summary>
    private static readonly FieldInfo BadgeState = AccessTools.Field(typeof(IdBadge), "currentState");

    /// <summary>
    /// Turns false as soon as a blend-out starts, although the pose keeps being applied until End.
    /// </summary>
    internal bool Emoting { get { return _current != null && !_stopping; } }

    private Player _player;
    private PlayerCharacterModel _model;
    private Transform[] _bones;
    private Quaternion[] _pose;
    private Emote _current;
    private float _time, _weight, _yaw;
    private float _poll;
    private bool _stopping;
    private bool _spectatorLook;
    private bool _cleared;
    /// <summary>
    /// The last lobby value acted on, with its sequence number included.
    /// </summary>
    private string _seen;
    /// <summary>
    /// Only the renderers that were enabled at hide time, so End re-enables just those.
    /// </summary>
    private Renderer[] _hiddenItem;

    // SmoothStep(0,1,w), which is what w*w*(3-2w) is.
    internal static float Smooth(float w) { return w * w * (3f - 2f * w); }

    // Whether the model is playing an emote, and the facing it had when the emote began.
    internal static bool Frozen(PlayerCharacterModel model, out float yaw)
    {
        yaw = 0;
        Emoter e;
        // Still true during a blend-out, because only End clears _current. The facing therefore
        // stays held until the pose is fully gone.
        if (model == null || !byModel.TryGetValue(model, out e) || e._current == null) return false;
        yaw = e._yaw;
        return true;
    }

    private void Awake()
    {
        _player = GetComponent<Player>();
        All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        if (_model != null) byModel.Remove(_model);
    }

    /// <summary>
    /// Caches the model once it and its body mesh exist; until then Update and Play do nothing.
    /// Also registers the model for Frozen.
    /// </summary>
    private bool Resolve()
    {
        if (_model != null) return true;
        var pc = _player != null ? CharacterRef(_player) : null;
        _model = pc != null ? pc.GetModel() : null;
        if (_model == null || _model.BodyMesh == null) return false;
        byModel[_model] = this;
        return true;
    }

    // --- control ---------------------------------------------------------------------------

    internal void PlayLocal(Emote emote)
    {
        Play(emote);
        Publish(emote.Name);
    }

    private void StopLocal()
    {
        Stop();
        Publish("");
    }

    /// <summary>
    /// Does nothing without Steam or a valid lobby. An empty name clears this member's entry.
    /// </summary>
    private static void Publish(string name)
    {
        var lobby = SteamLobby.instance != null ? SteamLobby.instance.currentLobbyID : CSteamID.Nil;
        if (!SteamManager.Initialized || !lobby.IsValid()) return;
        SteamMatchmaking.SetLobbyMemberData(lobby, LobbyKey, name.Length == 0 ? "" : (++_seq) + "|" + name);
    }

    private void Play(Emote emote)
    {
        if (!Resolve()) return;
        // Grouping by name makes duplicate bone names take the first one without a key clash. Null
        // slots in the rig are dropped.
        var byName = _model.BodyMesh.bones.Where(b => b != null).GroupBy(b => b.name).ToDictionary(g => g.Key, g => g.First());
        // Names the rig lacks stay null, and ApplyPose skips them.
        _bones = emote.Bones.Select(n => byName.TryGetValue(n, out var b) ? b : null).ToArray();
        _pose = new Quaternion[_bones.Length];
        // Set only when nothing is playing, blend-outs included, so switching emotes keeps the
        // first facing.
        if (_current == null) _yaw = _model.transform.eulerAngles.y;
        // The weight is kept, so an emote started during another, or during a blend-out, blends on
        // from the current weight instead of snapping.
        _current = emote; _time = 0; _stopping = false;
        HideItem();
        // Runs once per run of emotes, and only for the owner with third person on; End undoes it.
        if (_player.isOwned && Plugin.ThirdPerson.Value && !_spectatorLook)
        {
            _model.SetSpectatorLook(true);
            _spectatorLook = true;
        }
    }

    // A held item is hidden rather than dropped while emoting, and shown again when the emote ends.
    private void HideItem()
    {
        // Keeping the first list while the item is hidden lets End restore the original state.
        if (_hiddenItem != null) return;
        var holder = HolderRef(_player);
        var item = holder != null ? holder.CurrentItem : null;
        if (item == null) return;
        _hiddenItem = item.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
        foreach (var r in _hiddenItem) r.enabled = false;
    }

    /// <summary>
    /// Only marks a blend-out; Update calls End once the weight reaches zero. Does nothing when no
    /// emote is playing.
    /// </summary>
    private void Stop() { _stopping = _current != null; }

    private void End()
    {
        _current = null; _weight = 0;
        // Skips a renderer that was destroyed while hidden.
        if (_hiddenItem != null) foreach (var r in _hiddenItem) if (r != null) r.enabled = true;
        _hiddenItem = null;
        if (_spectatorLook && _model != null) _model.SetSpectatorLook(false);
        _spectatorLook = false;
    }

    // Ragdolling, stations and the animator's movement states end an emote for everyone. Locally
    // any movement or hand use ends it too; remotely Speed only counts once the clip has run for a
    // moment, so the animator can settle first.
    private bool ShouldStop(bool local)
    {
        if (_player.IsRagdolled || _player.CurrentStation != null) return true;
        var anim = _model.Animator;
        if (anim != null)
        {
            if (!anim.GetBool(Grounded) || anim.GetBool(Ladder) || anim.GetBool(Sitting)
                || anim.GetBool(Crouching) || anim.GetBool(UsingStation)
                || (!local && _time > RemoteSpeedGrace && anim.GetFloat(Speed) > 0.5f)) return true;
        }
        if (!local) return false;
        var input = InputRef(_player);
        // A sqrMagnitude above 0.04 means a move input longer than 0.2.
        return input.move.sqrMagnitude > 0.04f || input.jump || input.leftHandUse || input.rightHandUse;
    }

    // --- lobby follow ------------------------------------------------------------------------

    private void PollRemote()
    {
        // Ten reads a second.
        if ((_poll -= Time.deltaTime) > 0) return;
        // Counts down frame time and reads again 0.1 s after the last read.
        _poll = 0.1f;
        var lobby = SteamLobby.instance != null ? SteamLobby.instance.currentLobbyID : CSteamID.Nil;
        var id = _player.playerController != null ? _player.playerController.steamId : 0;
        if (!SteamManager.Initialized || !lobby.IsValid() || id == 0) return;
        var data = SteamMatchmaking.GetLobbyMemberData(lobby, new CSteamID(id), LobbyKey) ?? "";
        if (data == _seen) return; // count included, so play/stop and re-plays all register
        _seen = data;
        // bar > 0 requires a sequence before the '|'. An empty value, a missing '|' or a name not
        // loaded here all stop the emote.
        int bar = data.IndexOf('|');
        var emote = bar > 0 ? Emote.Find(data.Substring(bar + 1)) : null;
        if (emote != null) Play(emote);
        else Stop();
    }

    private void Update()
    {
        if (_player == null || !Resolve()) return;
        bool local = _player.isOwned;
        // Clears this owner's lobby entry once, so others don't follow a value set before this
        // player existed.
        if (local && !_cleared) { _cleared = true; Publish(""); }
        if (!local) PollRemote();
        if (_current == null) return;

        _time += Time.deltaTime;
        // One-shot clips start blending out BlendTime before they end.
        bool done = !_current.Loop && _time >= _current.Length - BlendTime;
        // The owner publishes its stop so remotes follow it; a remote stops without publishing
        // anything.
        if (!_stopping && (done || ShouldStop(local))) { if (local) StopLocal(); else Stop(); }
        // A full fade takes 0.25 s. A 1 s one-shot starts fading at 0.75 s and reaches zero at 1
        // s.
        _weight = Mathf.MoveTowards(_weight, _stopping ? 0 : 1, Time.deltaTime / BlendTime);
        if (_stopping && _weight <= 0) End();
    }

    // --- pose ------------------------------------------------------------------------------

    private void ApplyPose()
    {
        if (_current == null || _weight <= 0 || _bones == null) return;
        _current.Sample(_time, _pose, out var hips);
        float w = Smooth(_weight);
        for (int i = 0; i < _bones.Length; i++)
            if (_bones[i] != null) _bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, _pose[i], w);
        // Bone 0 is taken as the hips and also gets the clip's position, but only if the rig has
        // it.
        if (_bones[0] != null)
            _bones[0].localPosition = Vector3.Lerp(_bones[0].localPosition, hips, w);
    }

    // Writes the pose, then lets the name tag and a pocketed badge follow it, and moves the
    // owner's camera.
    internal void LateApply()
    {
        if (_current == null || _weight <= 0) return;
        ApplyPose();
        // Looked up once each, inactive children included.
        if (_nameTag == null) _nameTag = GetComponentInChildren<NameTag>(true);
        if (_badge == null) _badge = GetComponentInChildren<IdBadge>(true);
        // Run after the pose so the tag and badge track the posed bones.
        if (_nameTag != null) NameTagFollow(_nameTag);
        if (_badge != null && BadgeState.GetValue(_badge).ToString() == "Pocketed") BadgeFollow(_badge);
        if (_player.isOwned) MoveCamera();
    }

    // --- third-person camera -------------------------------------------------------------------

    private NameTag _nameTag;
    private IdBadge _badge;

    /// <summary>
    /// Static, because only the owner's camera is moved and RestoreCamera needs no instance.
    /// </summary>
    private static Transform _movedCamera;
    private static Vector3 _savedCamera;

    // Pulls the owner's camera back from a point above the model, against its view direction,
    // blended in and out with the emote. RestoreCamera puts it back so the offset never
    // accumulates.
    private void MoveCamera()
    {
        if (!Plugin.ThirdPerson.Value || _current == null || _weight <= 0) return;
        var cam = CameraRef(_player);
        if (cam == null) return;
        // The pivot is 1.3 above the motor. With the motor at the origin, the view along +z and a
        // distance of 2.5, the camera goes to (0, 1.3, -2.5). A wall at z = -1 stops the 0.2
        // sphere after 0.8, leaving z = -0.75.
        var target = _model.GetMotorPosition() + Vector3.up * 1.3f;
        var offset = -cam.transform.forward;
        var distance = Plugin.CameraDistance.Value;
        // A wall between the pivot and the pulled-back camera brings it forward, short of the surface.
        var layers = CharacterRef(_player) != null ? CharacterRef(_player).CollidableLayers : (LayerMask)Physics.DefaultRaycastLayers;
        if (Physics.SphereCast(target, 0.2f, offset, out var hit, distance, layers, QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(0.3f, hit.distance - 0.05f);
        _movedCamera = cam.transform;
        // Saved before the move, so RestoreCamera returns the camera to the game's own position.
        _savedCamera = cam.transform.position;
        cam.transform.position = Vector3.Lerp(_savedCamera, target + offset * distance, Smooth(_weight));
    }

    internal static void RestoreCamera()
    {
        // Does nothing when no camera was moved. Clearing the reference means a second call can't
        // restore a stale position.
        if (_movedCamera == null) return;
        _movedCamera.position = _savedCamera;
        _movedCamera = null;
    }
}
