// Stand-in for Unity's Input System: the keyboard and mouse that the host sets and drives. A key stays pressed until
// it is released; the mouse delta is the current frame's motion.
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

public record KeyControl(bool isPressed);

public class Keyboard
{
    public static Keyboard current { get; set; }
    readonly HashSet<Key> pressed = new();
    public KeyControl this[Key key] => new(pressed.Contains(key));
    public void Press(Key key) => pressed.Add(key);
    public void Release(Key key) => pressed.Remove(key);
}

public class Vector2Control
{
    Vector2 value;
    public Vector2 ReadValue() => value;
    public void Set(Vector2 v) => value = v;
}

public class Mouse
{
    public static Mouse current { get; set; }
    public readonly Vector2Control delta = new();
    public void Move(Vector2 motion) => delta.Set(delta.ReadValue() + motion);
}
