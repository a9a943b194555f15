// Stand-in for Outward's ControlsInput and its Rewired player inputs (the game and Rewired are not
// available here): the keyboard and mouse, read through Unity's Input, belong to player 0; every
// player's bound buttons, and a gamepad player's right stick, count for that player too.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ControlsInput
{
    // Only the action the plugin asks for by name.
    public enum GameplayActions
    {
        Attack2,
    }

    // The game's names for the other actions a player binds.
    public const string Attack1Action = "Attack1";
    public const string InteractAction = "Interact";
    public const string MenuCancelAction = "Cancel";

    // Rewired's inputs by player ID; the host registers its players.
    public static Dictionary<int, RewiredInputs> m_playerInputManager = new Dictionary<int, RewiredInputs>();

    public static int GetMouseOwner() => 0;

    public static bool IsLastActionGamepad(int _playerID) => Inputs(_playerID)?.Gamepad ?? false;

    public static string GetGameplayActionName(GameplayActions _action) => _action.ToString();

    // Keyboard and mouse count only for the player who owns them.
    static bool Owns(int playerID) => playerID == GetMouseOwner();

    static RewiredInputs Inputs(int playerID) =>
        m_playerInputManager.TryGetValue(playerID, out RewiredInputs inputs) ? inputs : null;

    static bool Held(int playerID, string action) => Inputs(playerID)?.GetButton(action) ?? false;

    static bool Down(int playerID, string action) => Inputs(playerID)?.GetButtonDown(action) ?? false;

    static bool Up(int playerID, string action) => Inputs(playerID)?.GetButtonUp(action) ?? false;

    // A gamepad player turns the camera with the right stick, the mouse owner with the mouse.
    static float CameraAxis(int playerID, string stick, string mouse) =>
        IsLastActionGamepad(playerID) ? Input.GetAxis(stick) : Owns(playerID) ? Input.GetAxis(mouse) : 0f;

    static float Axis(int playerID, KeyCode plus, KeyCode minus) =>
        !Owns(playerID) ? 0f : (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float MoveVertical(int _playerID) => Axis(_playerID, KeyCode.W, KeyCode.S);

    public static float MoveHorizontal(int _playerID) => Axis(_playerID, KeyCode.D, KeyCode.A);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float RotateCameraHorizontal(int _playerID) => CameraAxis(_playerID, "Right Stick X", "Mouse X");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float RotateCameraVertical(int _playerID) => CameraAxis(_playerID, "Right Stick Y", "Mouse Y");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1(int _playerID) =>
        (Owns(_playerID) && Input.GetMouseButtonDown(0)) || Down(_playerID, Attack1Action);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1Press(int _playerID) =>
        (Owns(_playerID) && Input.GetMouseButton(0)) || Held(_playerID, Attack1Action);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1Release(int _playerID) =>
        (Owns(_playerID) && Input.GetMouseButtonUp(0)) || Up(_playerID, Attack1Action);

    public static bool Attack2(int _playerID) => Down(_playerID, GetGameplayActionName(GameplayActions.Attack2));

    public static bool Interact(int _playerID) =>
        (Owns(_playerID) && Input.GetKeyDown(KeyCode.E)) || Down(_playerID, InteractAction);

    public static bool InteractHold(int _playerID) =>
        (Owns(_playerID) && Input.GetKey(KeyCode.E)) || Held(_playerID, InteractAction);

    public static bool InteractUp(int _playerID) =>
        (Owns(_playerID) && Input.GetKeyUp(KeyCode.E)) || Up(_playerID, InteractAction);

    public static bool MenuCancel(int _playerID) =>
        (Owns(_playerID) && Input.GetKeyDown(KeyCode.Escape)) || Down(_playerID, MenuCancelAction);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ToggleInventory(int _playerID) => Owns(_playerID) && Input.GetKeyDown(KeyCode.I);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LockToggle(int _playerID) => Owns(_playerID) && Input.GetKeyDown(KeyCode.T);
}

// One player's action buttons, by action name: the host binds them to keys, mouse buttons or
// gamepad buttons the way a player does in the game's Controls menu. Unbound actions read as
// released.
public class RewiredInputs
{
    readonly Dictionary<string, KeyCode> bound = new Dictionary<string, KeyCode>();

    // Host-only: the player plays on a gamepad.
    public bool Gamepad { get; set; }

    // Host-only.
    public void Bind(string _action, KeyCode _key) => bound[_action] = _key;

    public bool GetButton(string _action) => bound.TryGetValue(_action, out KeyCode key) && Input.GetKey(key);

    public bool GetButtonDown(string _action) => bound.TryGetValue(_action, out KeyCode key) && Input.GetKeyDown(key);

    public bool GetButtonUp(string _action) => bound.TryGetValue(_action, out KeyCode key) && Input.GetKeyUp(key);
}
