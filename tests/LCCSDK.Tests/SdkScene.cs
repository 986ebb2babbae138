using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RensaVia;
using UnityEngine;

namespace LCCSDK.Tests
{
    /// <summary>
    /// One test's scene (LoadTests.MakeScene) with the main camera placed; Dispose resets the frame driver, which
    /// destroys the manager and so disposes its renderers (their threads stop), and puts back the SDK's
    /// process-wide settings that loads and setters change.
    /// </summary>
    internal sealed class SdkScene : IDisposable
    {
        private readonly int m_Budget = Config.PrimaryBudgetBytes;
        private readonly bool m_EditorMode = Config.ForceLowQuality;
        private readonly bool m_AecMode = Config.EnableDebugOverlay;
        private readonly float m_RaycastDelta = Config.MinWeight;
        private readonly float m_Distance = Config.FullScalePercent;
        private readonly int m_RenderQueue = Config.ServerPortPrimary;
        private readonly PlatformType m_Platform = GlobalParam.TargetPlatform;
        private readonly bool m_Mobile = GlobalParam.IsTelemetryEnabled;
        private readonly int m_Cameras = GlobalParam.MaxConcurrentLoads;

        internal readonly LCCManager Manager = LoadTests.MakeScene();

        internal SdkScene(Vector3 cameraPosition, Vector3 cameraForward)
        {
            Camera.transform.position = cameraPosition;
            Camera.transform.rotation = Quaternion.LookRotation(cameraForward);
        }

        internal Camera Camera => Camera.main;

        /// <summary>A new renderer in a container, as the viewer gets it.</summary>
        internal RensaVia.Renderer NewRenderer()
        {
            return Manager.GetRender(new GameObject("Container").transform);
        }

        public void Dispose()
        {
            FrameDriver.Reset();
            Config.PrimaryBudgetBytes = m_Budget;
            Config.ForceLowQuality = m_EditorMode;
            Config.EnableDebugOverlay = m_AecMode;
            Config.MinWeight = m_RaycastDelta;
            Config.FullScalePercent = m_Distance;
            Config.ServerPortPrimary = m_RenderQueue;
            GlobalParam.TargetPlatform = m_Platform;
            GlobalParam.IsTelemetryEnabled = m_Mobile;
            GlobalParam.MaxConcurrentLoads = m_Cameras;
        }

        /// <summary>
        /// Six cells in a row along x (keys (0,0)..(5,0)), three levels: 40, 20 and 12 splats per cell.
        /// 240 splats at level 0, so it streams under a budget of 100.
        /// </summary>
        internal static string RowScan()
        {
            TestScan scan = new TestScan(3);
            for (int x = 0; x < 6; x++)
            {
                scan.Splats(0, x, 0, TestScan.Row(x, 0, 40, 1f))
                    .Splats(1, x, 0, TestScan.Row(x, 0, 20, 1f))
                    .Splats(2, x, 0, TestScan.Row(x, 0, 12, 1f));
            }
            return scan.Write();
        }

        /// <summary>A private field of the SDK object (its state that no public member shows).</summary>
        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>The nodes in the renderer's render queue: cell key → the level each was selected at.</summary>
        internal static Dictionary<uint, int> Selection(RensaVia.Renderer renderer)
        {
            Queue<SplatRenderer> queue = Field<Queue<SplatRenderer>>(renderer, "PendingNodes");
            if (queue == null)
            {
                return new Dictionary<uint, int>();
            }
            return queue.ToDictionary(n => n.instanceId,
                n => Enumerable.Range(0, renderer.Nodes.PrimaryMeta.totalLevel).First(l => renderer.Nodes.GetLevelNodes(l)[n.instanceId] == n));
        }
    }
}
