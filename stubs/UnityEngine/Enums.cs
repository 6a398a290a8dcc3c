// Stand-in for the Unity engine (UnityEngine.CoreModule): the enums the plugin and the stand-ins name.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each enum holds only a few of Unity's members, at the numbers Unity gives them.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32,
        A = 97, D = 100, S = 115, W = 119,
        F4 = 285, F6 = 287, F7 = 288, F8 = 289, F9 = 290,
        LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }
    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum CursorLockMode { None, Locked }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum HideFlags { HideAndDontSave = 61 }
}
