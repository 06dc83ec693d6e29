// Stand-in for Unity's Input System package (to be filled).
namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static void RunUpdate() { }
    }
}
