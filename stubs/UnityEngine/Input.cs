// Stand-in for Unity's engine, written for this project: Input and Event, fed from input that the
// start queues (keys, mouse buttons, moves and the wheel) and applied at the start of a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static readonly bool[] buttonsHeld = new bool[3], buttonsDown = new bool[3];
        static readonly List<Action<List<Event>>> queued = new List<Action<List<Event>>>();
        static Vector2 pointer = new Vector2(-1f, -1f);

        public static Vector3 mousePosition => new Vector3(pointer.x, Screen.height - pointer.y, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetMouseButton(int button) { return button >= 0 && button < 3 && buttonsHeld[button]; }
        public static bool GetMouseButtonDown(int button) { return button >= 0 && button < 3 && buttonsDown[button]; }

        // Host API of this stand-in: input queued for the next frame, in screen pixels from the top left.
        public static void QueueKey(KeyCode key, bool pressed)
        {
            queued.Add(events =>
            {
                if (pressed && held.Add(key)) { down.Add(key); events.Add(new Event { type = EventType.KeyDown, keyCode = key, mousePosition = pointer }); }
                if (!pressed && held.Remove(key)) events.Add(new Event { type = EventType.KeyUp, keyCode = key, mousePosition = pointer });
            });
        }
        public static void QueueMove(float x, float y)
        {
            queued.Add(events =>
            {
                var delta = new Vector2(x, y) - pointer;
                pointer = new Vector2(x, y);
                int button = Array.IndexOf(buttonsHeld, true);
                events.Add(new Event { type = button >= 0 ? EventType.MouseDrag : EventType.MouseMove, button = Math.Max(0, button), mousePosition = pointer, delta = delta });
            });
        }
        public static void QueueButton(int button, bool pressed)
        {
            queued.Add(events =>
            {
                if (buttonsHeld[button] == pressed) return;
                buttonsHeld[button] = pressed;
                if (pressed) buttonsDown[button] = true;
                events.Add(new Event { type = pressed ? EventType.MouseDown : EventType.MouseUp, button = button, mousePosition = pointer });
            });
        }
        /// <summary>dy follows Event.delta: above 0 scrolls down; mouseScrollDelta has the opposite sign, as in Unity.</summary>
        public static void QueueScroll(float dy)
        {
            queued.Add(events =>
            {
                mouseScrollDelta += new Vector2(0f, -dy);
                events.Add(new Event { type = EventType.ScrollWheel, mousePosition = pointer, delta = new Vector2(0f, dy) });
            });
        }

        internal static List<Event> BeginFrame()
        {
            down.Clear();
            Array.Clear(buttonsDown, 0, 3);
            mouseScrollDelta = Vector2.zero;
            var events = new List<Event>();
            foreach (Action<List<Event>> action in queued) action(events);
            queued.Clear();
            return events;
        }
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() { type = EventType.Used; }
    }
}
