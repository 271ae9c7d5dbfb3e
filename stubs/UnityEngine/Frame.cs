// Stand-in for Unity's frame loop, Time, Input, coroutines and IMGUI (draws are recorded, not rendered).
using System.Collections;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    // The player loop of the stand-in: the host runs one frame at a time.
    public static class Frame
    {
        // What the last frame drew, in order: textures and label texts.
        public static readonly List<string> Drawn = new List<string>();

        public static void Run(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Input.down = keysDown;
            foreach (MonoBehaviour b in Behaviours()) MonoBehaviour.Send(b, "Update");
            foreach (Coroutine c in Coroutine.running.ToArray())
            {
                // Coroutines whose owner's GameObject is inactive still step here; Unity stops all
                // coroutines of a GameObject when it is deactivated.
                if (c.owner == null || c.Ready() && c.Step()) Coroutine.running.Remove(c);
            }
            Drawn.Clear();
            List<MonoBehaviour> drawing = Behaviours();
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                foreach (MonoBehaviour b in drawing) MonoBehaviour.Send(b, "OnGUI");
            }
            Input.down = new KeyCode[0];
        }

        private static List<MonoBehaviour> Behaviours() =>
            Object.live.OfType<MonoBehaviour>().Where(b => b.gameObject.InScene(false)).ToList();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode { N = 110, Y = 121, Z = 122, F9 = 290, F10 = 291 }

    public static class Input
    {
        internal static KeyCode[] down = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal bool done;
        private float resumeAt;
        private Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready() => Time.time >= resumeAt && (waitFor == null || waitFor.done);

        // Runs the routine to its next yield; true once it has ended.
        internal bool Step()
        {
            try { done = !routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("[Unity] " + e); done = true; }
            if (done) return true;
            waitFor = routine.Current as Coroutine;
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
            return false;
        }
    }

    public enum EventType { Repaint = 7, Layout = 8 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920x1080 in this stub, while Unity reports the size of the
        /// actual window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleCenter = 4 }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static int depth { get; set; }

        public static void DrawTexture(Rect position, Texture image) =>
            Frame.Drawn.Add($"Textur {position}: {image.width}x{image.height} {image.pixels[0]}");

        public static void Label(Rect position, string text, GUIStyle style) =>
            Frame.Drawn.Add("Label " + position + ": " + (style.richText ? Regex.Replace(text, "<[^>]*>", "") : text));
    }
}
