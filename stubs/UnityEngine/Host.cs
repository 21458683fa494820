// Stand-in for the Unity engine (UnityEngine): the host that boots the game, runs its frames and feeds its input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();
        static bool endOfFrame;
        static string dataPath;

        /// <summary>Raised at the start of Reset; types with static state clear it here.</summary>
        public static event Action Resetting;

        /// <summary>The exit code given to Application.Quit; no frame runs once it is set.</summary>
        public static int? QuitCode { get; internal set; }
        public static bool Quitting => QuitCode.HasValue;

        public static string PersistentDataPath
        {
            get
            {
                dataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".aldemex");
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
            set => dataPath = value;
        }

        /// <summary>The root GameObjects alive, in creation order.</summary>
        public static List<GameObject> Roots => objects.Where(go => !go.destroyed && go.transform.parent is null).ToList();

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the game.</summary>
        public static void Boot(Assembly game)
        {
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null);
            foreach (MethodInfo m in methods.ToList())
            {
                try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, end-of-frame coroutines, then the Destroys.</summary>
        public static void Frame()
        {
            if (Quitting) return;
            Time.Advance();
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour mb in live)
                if (!mb.destroyed && !mb.started && mb.isActiveAndEnabled) { mb.started = true; mb.Send(Message.Start); }
            foreach (MonoBehaviour mb in live)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) mb.Send(Message.Update);
            Resume();
            foreach (MonoBehaviour mb in live)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) mb.Send(Message.LateUpdate);
            endOfFrame = true;
            Resume();
            endOfFrame = false;
            for (int i = 0; i < doomed.Count; i++) doomed[i].Kill();
            doomed.Clear();
            objects.RemoveAll(go => go.destroyed);
            behaviours.RemoveAll(mb => mb.destroyed);
            coroutines.RemoveAll(c => c.done);
            Input.EndFrame();
        }

        /// <summary>Runs frames for that many seconds of unscaled time.</summary>
        public static void Seconds(float s)
        {
            float end = Time.unscaledTime + s;
            while (Time.unscaledTime + 1e-4f < end && !Quitting) Frame();
        }

        public static void KeyDown(KeyCode key) => Input.Press(key);
        public static void KeyUp(KeyCode key) => Input.Release(key);
        public static void MouseDown(int button) => Input.Press(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => Input.Release(KeyCode.Mouse0 + button);

        /// <summary>Destroys every object at once and clears the loop, input, time and the quit code.</summary>
        public static void Reset()
        {
            Resetting?.Invoke();
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent is null) go.Kill();
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            doomed.Clear();
            Time.Reset();
            Input.Reset();
            Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
            QuitCode = null;
        }

        internal static void Defer(Object obj) => doomed.Add(obj);

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines)
                if (c.owner == (object)owner) c.done = true;
        }

        /// <summary>Resumes the coroutines whose wait is over: WaitForEndOfFrame ones at the end of the frame, the rest after Update.</summary>
        static void Resume()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || (c.wait is WaitForEndOfFrame) != endOfFrame) continue;
                bool ready = c.wait switch
                {
                    WaitForEndOfFrame _ => Time.frameCount >= c.frame,
                    WaitForSeconds _ => Time.frameCount > c.frame && Time.now + 1e-5 >= c.until,
                    _ => Time.frameCount > c.frame,
                };
                if (ready) Step(c);
            }
        }

        /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs inline as a nested step.</summary>
        static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); break; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                if (e.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = e.Current;
                c.frame = Time.frameCount + (endOfFrame && c.wait is WaitForEndOfFrame ? 1 : 0);
                if (c.wait is WaitForSeconds w) c.until = Time.now + w.seconds;
                return;
            }
            c.done = true;
        }
    }
}
