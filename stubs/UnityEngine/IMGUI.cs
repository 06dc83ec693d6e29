// Stand-in for Unity's IMGUI (to be filled).
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public static class GUIUtility
    {
        internal static void RunOnGUI(List<MonoBehaviour> scripts, Func<MonoBehaviour, bool> runs) { }
    }
}
