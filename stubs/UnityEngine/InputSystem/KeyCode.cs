// Stand-in of the engine's key codes (the keys the game's scripts name, with the engine's values).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        KeypadEnter = 271
    }
}
