// Stand-in for the game's own classes that the mod touches: the player as its prefab builds it (character, model
// with its rig and animator, camera, item holder, input, name tag, id badge), the HUD, and the Steam lobby flows.
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized => true;
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby instance;
    public CSteamID currentLobbyID;
    public string shownMessage;                          // the last message FailConnect showed

    void Awake() => instance = this;

    public void HostLobby()
    {
        currentLobbyID = SteamMatchmaking.CreateLobby(SteamUser.GetSteamID());
        OnLobbyCreated();
        RefreshModdedLobbyData();
    }

    public void JoinLobby(CSteamID lobby)
    {
        if (HostIsInLobby(lobby)) currentLobbyID = lobby;
        else FailConnect("Error_JoinFailed");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnLobbyCreated() => Debug.Log("Lobby created: " + currentLobbyID.m_SteamID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshModdedLobbyData() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HostIsInLobby(CSteamID lobby) => SteamMatchmaking.GetLobbyOwner(lobby).IsValid();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FailConnect(string messageKey) => Debug.Log("Couldn't join: " + (shownMessage = messageKey));
}

public class PlayerController { public ulong steamId; }
public class PlayerCamera : MonoBehaviour { }
public class PlayerItemHolder : MonoBehaviour { public GameObject CurrentItem; }

public class CharacterInput : MonoBehaviour
{
    public Vector2 move;
    public bool jump, leftHandUse, rightHandUse;
}

public class PlayerHUD : MonoBehaviour { }

public class PlayerCharacter : MonoBehaviour
{
    internal PlayerCharacterModel model;
    public LayerMask CollidableLayers = Physics.DefaultRaycastLayers;
    public PlayerCharacterModel GetModel() => model;
}

public class PlayerCharacterModel : MonoBehaviour
{
    public SkinnedMeshRenderer BodyMesh;
    public Animator Animator;
    public bool SpectatorLook { get; private set; }
    internal Transform motor, view;
    float _lowerBodyYaw;

    public void SetSpectatorLook(bool on) => SpectatorLook = on;
    public Vector3 GetMotorPosition() => motor.position;

    void Update() => UpdateLowerBodyRotation();

    // The lower body turns with the view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateLowerBodyRotation()
    {
        _lowerBodyYaw = view.eulerAngles.y;
        transform.rotation = Quaternion.Euler(0, _lowerBodyYaw, 0);
    }
}

public class NameTag : MonoBehaviour
{
    internal Transform head;
    void LateUpdate() => transform.position = head.position + Vector3.up * 0.4f;
}

public class IdBadge : MonoBehaviour
{
    public enum State { Held, Pocketed }
    public State currentState = State.Pocketed;
    internal Transform hips;

    void Update()
    {
        if (currentState == State.Pocketed) ApplyPocketPose();
    }

    void ApplyPocketPose() => transform.position = hips.position + new Vector3(0.15f, -0.1f, 0.1f);
}

public class Player : MonoBehaviour
{
    public const float EyeHeight = 1.6f;
    public static Player Local;
    public bool isOwned;
    public bool IsRagdolled;
    public Component CurrentStation;
    public PlayerController playerController;
    public float lookSensitivity = 0.1f;                 // degrees per pixel of mouse travel
    PlayerCharacter playerCharacter;
    PlayerCamera playerCamera;
    PlayerItemHolder playerItemHolder;
    CharacterInput characterInput;
    float yaw, pitch;

    // Builds a player as the game's prefab does, then starts it as the network layer does.
    public static Player Spawn(bool owned, ulong steamId)
    {
        var p = new GameObject(owned ? "LocalPlayer" : "Player").AddComponent<Player>();
        p.isOwned = owned;
        p.playerController = new PlayerController { steamId = steamId };
        p.characterInput = p.gameObject.AddComponent<CharacterInput>();
        p.playerCharacter = Child<PlayerCharacter>(p.transform, "Character");
        var model = p.playerCharacter.model = Child<PlayerCharacterModel>(p.playerCharacter.transform, "Model");
        model.motor = p.transform;
        model.Animator = model.gameObject.AddComponent<Animator>();
        model.Animator.SetBool("Grounded", true);
        model.BodyMesh = model.gameObject.AddComponent<SkinnedMeshRenderer>();
        model.BodyMesh.bones = new[] { "Hips", "Spine", "Head", "LeftUpperArm", "RightUpperArm" }
            .Select(n => Child<Transform>(model.transform, n)).ToArray();
        model.BodyMesh.bones[0].position = new Vector3(0, 1, 0);
        Child<NameTag>(model.transform, "NameTag").head = model.BodyMesh.bones[2];
        Child<IdBadge>(model.transform, "IdBadge").hips = model.BodyMesh.bones[0];
        p.playerCamera = Child<PlayerCamera>(p.transform, "Camera");
        model.view = p.playerCamera.transform;
        p.playerItemHolder = Child<PlayerItemHolder>(p.transform, "ItemHolder");
        p.playerItemHolder.CurrentItem = Child<Renderer>(p.playerItemHolder.transform, "Flashlight").gameObject;
        if (owned) Child<TextMeshProUGUI>(Child<PlayerHUD>(null, "HUD").transform, "Health").font = new TMP_FontAsset { name = "HUD font" };
        p.OnStartClient();
        return p;
    }

    static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnStartClient()
    {
        if (!isOwned) return;
        Local = this;
        Cursor.lockState = CursorLockMode.Locked;
    }

    void Update()
    {
        if (!isOwned) return;
        var look = ReadLook();
        yaw += look.x;
        pitch = Mathf.Clamp(pitch - look.y, -89, 89);
        playerCamera.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector2 ReadLook() => Mouse.current == null ? Vector2.zero : Mouse.current.delta.ReadValue() * lookSensitivity;

    void LateUpdate() => playerCamera.transform.position = playerCharacter.GetModel().GetMotorPosition() + Vector3.up * EyeHeight;
}
