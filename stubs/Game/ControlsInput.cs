// Stand-in for Outward's ControlsInput and its Rewired player inputs (the game and Rewired are not
// available here): the keyboard and mouse, read through Unity's Input, belong to player 0.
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

    // Rewired's inputs by player ID; the host registers its players.
    public static Dictionary<int, RewiredInputs> m_playerInputManager = new Dictionary<int, RewiredInputs>();

    public static int GetMouseOwner() => 0;

    public static bool IsLastActionGamepad(int _playerID) => false;

    public static string GetGameplayActionName(GameplayActions _action) => _action.ToString();

    // Keyboard and mouse count only for the player who owns them.
    static bool Owns(int playerID) => playerID == GetMouseOwner();

    static float Axis(int playerID, KeyCode plus, KeyCode minus) =>
        !Owns(playerID) ? 0f : (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float MoveVertical(int _playerID) => Axis(_playerID, KeyCode.W, KeyCode.S);

    public static float MoveHorizontal(int _playerID) => Axis(_playerID, KeyCode.D, KeyCode.A);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float RotateCameraHorizontal(int _playerID) => Owns(_playerID) ? Input.GetAxis("Mouse X") : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float RotateCameraVertical(int _playerID) => Owns(_playerID) ? Input.GetAxis("Mouse Y") : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1(int _playerID) => Owns(_playerID) && Input.GetMouseButtonDown(0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1Press(int _playerID) => Owns(_playerID) && Input.GetMouseButton(0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Attack1Release(int _playerID) => Owns(_playerID) && Input.GetMouseButtonUp(0);

    public static bool Attack2(int _playerID) => Owns(_playerID) && Input.GetMouseButtonDown(1);

    public static bool Interact(int _playerID) => Owns(_playerID) && Input.GetKeyDown(KeyCode.E);

    public static bool InteractHold(int _playerID) => Owns(_playerID) && Input.GetKey(KeyCode.E);

    public static bool InteractUp(int _playerID) => Owns(_playerID) && Input.GetKeyUp(KeyCode.E);

    public static bool MenuCancel(int _playerID) => Owns(_playerID) && Input.GetKeyDown(KeyCode.Escape);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ToggleInventory(int _playerID) => Owns(_playerID) && Input.GetKeyDown(KeyCode.I);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LockToggle(int _playerID) => Owns(_playerID) && Input.GetKeyDown(KeyCode.T);
}

// One player's action buttons, by action name.
public class RewiredInputs
{
    // The game's own actions read the keys they are bound to.
    static readonly Dictionary<string, KeyCode> bound = new Dictionary<string, KeyCode>
    {
        { ControlsInput.GetGameplayActionName(ControlsInput.GameplayActions.Attack2), KeyCode.Mouse1 },
    };

    // Other actions (the plugin's own) are bound to no key here and read as released.
    public bool GetButton(string _action) => bound.TryGetValue(_action, out KeyCode key) && Input.GetKey(key);

    public bool GetButtonDown(string _action) => bound.TryGetValue(_action, out KeyCode key) && Input.GetKeyDown(key);

    public bool GetButtonUp(string _action) => bound.TryGetValue(_action, out KeyCode key) && Input.GetKeyUp(key);
}
