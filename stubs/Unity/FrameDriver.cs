// Stand-in for the Unity engine (UnityEngine player loop): FrameDriver, the stand-in-only frame loop, with coroutines and yield instructions.
//
// FrameDriver plays the engine's player loop, which the stand-in has not got on its own:
//   FrameDriver.Step()            runs one frame;
//   FrameDriver.Run(maxFrames)    runs frames until Application.Quit() is called or maxFrames are run
//                                 (returns the number of frames run);
//   FrameDriver.Reset()           destroys every object (OnDisable/OnDestroy run), clears the clock, input,
//                                 screen size, global shader state and the quit request (for tests).
// One frame: Time advances by FrameDriver.DeltaTime (fixed step, settable); Start runs once for each new
// active and enabled behaviour; then Update; then the coroutines (yield null, WaitForSeconds on this clock,
// WaitUntil, nested IEnumerators, AsyncOperations); then LateUpdate; then the render step
// (RenderPipelineManager.endCameraRendering for each enabled camera); then the Destroy calls of the frame
// take effect, and the one-frame input (button/key down and up, scroll) is cleared. OnGUI is not run.
// Input is set by the caller between frames: SetMousePosition, PressMouseButton/ReleaseMouseButton,
// PressKey/ReleaseKey, SetScroll. The screen size is set with SetScreenSize (default 1920x1080).
// An exception thrown by a message or a coroutine is written to the console and counted (ExceptionCount);
// the frame goes on, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class FrameDriver
    {
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_PendingDestroys = new List<Object>();

        /// <summary>Seconds each frame advances the clock (Time.deltaTime).</summary>
        public static float DeltaTime { get; set; } = 1f / 60f;

        /// <summary>True once Application.Quit was called; Run returns.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>True while a frame is running (Destroy then waits for the frame's end).</summary>
        internal static bool InFrame { get; private set; }

        /// <summary>Exceptions thrown by messages and coroutines since the last Reset.</summary>
        public static int ExceptionCount { get; private set; }

        /// <summary>Runs frames until Application.Quit or maxFrames; returns the number of frames run.</summary>
        public static int Run(int maxFrames)
        {
            int frames = 0;
            while (!QuitRequested && frames < maxFrames)
            {
                Step();
                frames++;
            }
            return frames;
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            Time.Advance(DeltaTime);
            Input.BeginFrame();
            InFrame = true;
            try
            {
                List<MonoBehaviour> behaviours = Lifecycle.Snapshot();
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (!mb.m_Started && mb.m_Awoken && !mb.m_Destroyed && mb.isActiveAndEnabled)
                    {
                        mb.m_Started = true;
                        Lifecycle.Send(mb, "Start");
                    }
                }
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled)
                    {
                        Lifecycle.Send(mb, "Update");
                    }
                }
                StepCoroutines();
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled)
                    {
                        Lifecycle.Send(mb, "LateUpdate");
                    }
                }
                RenderCameras();
            }
            finally
            {
                InFrame = false;
            }
            FlushDestroys();
            Input.EndFrame();
        }

        private static void RenderCameras()
        {
            foreach (Camera cam in Camera.EnabledCameras())
            {
                try
                {
                    RenderPipelineManager.RaiseEndCameraRendering(new ScriptableRenderContext(), cam);
                }
                catch (Exception e)
                {
                    ReportException(e);
                }
            }
        }

        /// <summary>Destroys everything and puts clock, input, screen and global state back to the start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in ObjectRegistry.GameObjectsSnapshot())
            {
                if (!go.m_Destroyed && go.transform.parent == null)
                {
                    Object.DestroyNow(go);
                }
            }
            ObjectRegistry.Clear();
            Lifecycle.Clear();
            s_Coroutines.Clear();
            s_PendingDestroys.Clear();
            QuitRequested = false;
            ExceptionCount = 0;
            DeltaTime = 1f / 60f;
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Cursor.Reset();
            Shader.ResetGlobals();
            Graphics.ResetCounters();
            RenderPipelineManager.Reset();
            Resources.ResetCache();
        }

        // ----- input set by the caller -----

        public static void SetMousePosition(Vector3 position)
        {
            Input.s_MousePosition = position;
        }

        /// <summary>Holds a mouse button down; GetMouseButtonDown is true during the next frame.</summary>
        public static void PressMouseButton(int button)
        {
            Input.Press(Input.MouseKey(button));
        }

        /// <summary>Lets a mouse button go; GetMouseButtonUp is true during the next frame.</summary>
        public static void ReleaseMouseButton(int button)
        {
            Input.Release(Input.MouseKey(button));
        }

        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        public static void ReleaseKey(KeyCode key)
        {
            Input.Release(key);
        }

        /// <summary>"Mouse ScrollWheel" axis value for the next frame.</summary>
        public static void SetScroll(float value)
        {
            Input.s_Scroll = value;
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.s_Width = width;
            Screen.s_Height = height;
        }

        // ----- exceptions -----

        internal static void ReportException(Exception e)
        {
            ExceptionCount++;
            Console.WriteLine(e.ToString());
        }

        // ----- destroy at the end of the frame -----

        internal static void ScheduleDestroy(Object obj)
        {
            s_PendingDestroys.Add(obj);
        }

        private static void FlushDestroys()
        {
            List<Object> due = new List<Object>(s_PendingDestroys);
            s_PendingDestroys.Clear();
            foreach (Object obj in due)
            {
                try
                {
                    Object.DestroyNow(obj);
                }
                catch (Exception e)
                {
                    ReportException(e);
                }
            }
        }

        // ----- coroutines -----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            // runs at once up to its first yield, as the engine does
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null)
            {
                co.m_Done = true;
                s_Coroutines.Remove(co);
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines.FindAll(c => c.m_Owner == owner))
            {
                co.m_Done = true;
                s_Coroutines.Remove(co);
            }
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine co in new List<Coroutine>(s_Coroutines))
            {
                if (co.m_Done || co.m_LastStepFrame == Time.frameCount)
                {
                    continue;
                }
                if (co.m_Owner.m_Destroyed)
                {
                    StopCoroutine(co);
                    continue;
                }
                if (co.IsWaiting())
                {
                    continue;
                }
                Advance(co);
            }
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Advance(Coroutine co)
        {
            co.m_LastStepFrame = Time.frameCount;
            co.m_Wait = null;
            while (co.m_Stack.Count > 0)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    ReportException(e);
                    more = false;
                    co.m_Stack.Clear();
                    break;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wfs)
                {
                    co.m_ResumeTime = Time.time + wfs.m_Seconds;
                }
                co.m_Wait = current;
                return;
            }
            co.m_Done = true;
            s_Coroutines.Remove(co);
        }
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside their caller).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeTime;
        internal int m_LastStepFrame = -1;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal bool IsWaiting()
        {
            switch (m_Wait)
            {
                case WaitForSeconds _:
                    return Time.time < m_ResumeTime;
                case CustomYieldInstruction custom:
                    return custom.keepWaiting;
                case Coroutine other:
                    return !other.m_Done;
                case AsyncOperation op:
                    return !op.isDone;
                default:
                    return false;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction
    {
        internal abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        internal override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool isDone { get; set; }
    }
}
