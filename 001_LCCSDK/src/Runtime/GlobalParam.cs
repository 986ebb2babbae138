/*
 * Holds process-wide static runtime settings, plus two memory-pressure checks comparing tracked
 * graphics usage and the profiler's allocated total against the device's reported memory sizes.
 */
namespace RensaVia
{
    using UnityEngine;
    using UnityEngine.Profiling;
    using UnityEngine.Rendering;

    public class GlobalParam
    {

  
        

        //平台类型
        internal static PlatformType TargetPlatform = PlatformType.PC;
        internal static bool IsDebugOverlayEnabled = false;

        internal static bool IsAutoCleanupEnabled = true;

        //数据类型
        internal static DataType StorageDataType = DataType.None;

        internal static GraphicsDeviceType GraphicsDevice, FallbackGraphicsDevice;

        internal static bool IsTelemetryEnabled = false;

        internal static bool IsCacheEnabled = true;
        internal static int MaxConcurrentLoads = 1;

        internal static float GraphicsMemoryUsage = 0f;
        internal static bool IsGraphicsMemoryFull()
        {

            // True above 80%; the divisor is in megabytes, so GraphicsMemoryUsage is read as
            // megabytes too, e.g. 900 of 1024 gives 0.88.
            if (GraphicsMemoryUsage / SystemInfo.graphicsMemorySize > 0.8f)
            {

                return true;
            }
            return false;
        }
        internal static bool IsSystemMemoryUsageHigh()
        {

            // Allocated bytes divided by 1,048,576 become megabytes, matching systemMemorySize;
            // e.g. 5120 MB of 8192 MB is 0.625, above 0.6, so true.
            if (Profiler.GetTotalAllocatedMemoryLong() / 1.048576E+06f / SystemInfo.systemMemorySize > 0.6f)
            {

                return true;
            }
            return false;
        }


    }

}
