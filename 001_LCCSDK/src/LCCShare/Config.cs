/*
 * Holds numeric limits, ratios, sizes, ports, a colour table, a public key, endpoint strings and
 * an encoded data string as members of one static class that has no logic of its own. Members
 * declared const are fixed at compile time and copied into every place that reads them, so
 * changing one means rebuilding all code that uses it. Members declared static are ordinary fields
 * read at runtime, so any code in the assembly can reassign them, and later reads see the new
 * value.
 */
namespace RensaVia
{
    /// <summary>
    /// Every member is internal, so although the class is public, code outside this assembly, and
    /// outside any assembly it grants access to, cannot read them.
    /// </summary>
    public static class Config
    {
        internal const float ShortDelay = 0.05f;
        internal const float TimeoutSeconds = 10f;
        internal const int RetryCount = 3;
        internal const int ChunkLength = 32;
        /// <summary>
        /// LowWaterRatio sits below HighWaterRatio. Applied to 1,000,000, they give 600,000 and
        /// 800,000.
        /// </summary>
        internal const float LowWaterRatio = 0.6f;
        internal const float HighWaterRatio = 0.8f;
        /// <summary>
        /// 0.333f is slightly under one third, so 300 times it gives 99.9, not 100.
        /// </summary>
        internal const float OneThirdRatio = 0.333f;
        internal const int MaxParallelLoads = 6;
        internal const int MaxQueuedItems = 20;
        internal const int DefaultPoolSize = 10;
        internal const int MaxLevelCount = 21;
        internal const int QuadChannelCount = 4;
        /// <summary>
        /// ItemRecordLength and SmallBatchSize both hold 19 but are separate constants, so changing
        /// one leaves the other as it is.
        /// </summary>
        internal const int ItemRecordLength = 19;
        internal const int SettingsVersion = 41;
        internal const int GridCellSize = 9;
        internal const int SmallBatchSize = 19;
        internal const float MaxWaitMs = 300f;
        internal const float SpeedLimit = 100f;
        /// <summary>
        /// 2147483648 is 2^31, the top bit of a 32-bit uint and one more than int.MaxValue, so any
        /// uint at or above it does not fit in an int.
        /// </summary>
        internal const uint Int32OverflowMask = 2147483648u;
        internal const float MaxDistance = 150f;
        internal const float DefaultSensitivity = 100f;
        /// <summary>
        /// An RSA public key in the XML layout read by RSA.FromXmlString, with base64 Modulus and
        /// Exponent elements; the Modulus text has a CR LF before its closing tag.
        /// </summary>
        internal const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>s6TB3p7vFT5FmbTFXf/RBD9izBfPpXwOyRUrMQ1ZXc5AsI0arl4ezkW36e2PJ0/RqaUWhvj2mi9vMKlS6G47mQ==\r\n</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// The three authentication endpoints share one path and differ only in host name.
        /// </summary>
        internal const string AuthUrlCloudDev = "https://api-gw.cloud.example/front-api/dev/sdk/authentication";
        internal const string AuthUrlProd = "https://api-gw.example/front-api/dev/sdk/authentication";
        internal const string AuthUrlStaging = "https://stg-api-gw.cloud.example/front-api/dev/sdk/authentication";
        /// <summary>
        /// Byte figures are written in decimal millions, not powers of two: 15,000,000 is about
        /// 14.3 MiB, and 1,000,000 about 0.95 MiB.
        /// </summary>
        internal static int PrimaryBudgetBytes = 15000000;
        internal static int SecondaryBudgetBytes = 10000000;
        internal static int SmallBufferBytes = 1000000;
        internal static int TextureBudgetBytes = 1000000;
        internal static int MeshBudgetBytes = 2000000;
        internal static int StreamBudgetBytes = 2500000;
        internal static int ReserveBytes = 900000;
        /// <summary>
        /// MaxConcurrentTasks (10) is a mutable field, while MaxParallelLoads (6) and
        /// DefaultPoolSize (10) above are constants, so only this one can be changed without
        /// recompiling.
        /// </summary>
        internal static int MaxConcurrentTasks = 10;
        internal static float MinWeight = 0.1f;
        internal static float MaxPercent = 100f;
        internal static float FullScalePercent = 100f;
        /// <summary>
        /// QuarterScale (25) is a quarter of the 100 held by both MaxPercent and FullScalePercent.
        /// </summary>
        internal static float QuarterScale = 25f;
        internal static float TargetFrameRate = 30f;
        internal static float ShadowDistance = 20f;
        internal static float LodBias = 20f;
        internal static float FadeDuration = 20f;
        internal static float QualityThreshold = 80f;
        internal static int TileSize = 64;
        internal static int MinLodLevel = 2;
        /// <summary>
        /// ForceLowQuality and EnableDebugOverlay both start false and stay false until some code
        /// assigns them.
        /// </summary>
        internal static bool ForceLowQuality = false;
        /// <summary>
        /// ServerPortPrimary and DefaultPort are separate fields that both start at 3001, with
        /// AltPort one higher; reassigning one does not change the other.
        /// </summary>
        internal static int ServerPortPrimary = 3001;
        internal static int ReconnectDelayMs = 1500;
        internal static int DefaultPort = 3001;
        internal static int AltPort = 3002;
        /// <summary>
        /// 0xff is 255, the largest value an unsigned 8-bit byte can hold.
        /// </summary>
        internal static int MaxByteValue = 0xff;
        /// <summary>
        /// Vector2 is a struct held in a non-readonly static field, so its x and y can be assigned
        /// in place, and later reads see the change.
        /// </summary>
        internal static UnityEngine.Vector2 ViewOffset = new UnityEngine.Vector2(-203, 197);
        internal static float Epsilon = 1e-05f;
        internal static float SmoothFactor = 0.2f;
        /// <summary>
        /// MaxSpeed (200) is a mutable field holding twice the constant SpeedLimit (100); neither
        /// is derived from the other.
        /// </summary>
        internal static float MaxSpeed = 200f;
        internal static float FieldOfView = 40f;
        internal static float MinDistance = 10f;
        internal static int FrameBufferDepth = 24;
        internal static bool EnableDebugOverlay = false;
        /// <summary>
        /// Each entry is RGBA with every channel between 0 and 1, and alpha is 1 in all 100
        /// entries. The channels are multiples of 0.25 except for one 0.3. Entries are read by
        /// index, and some colours appear at more than one index. Neither the field nor the array
        /// is readonly, so the whole array or any single entry can be replaced at runtime.
        /// </summary>
        internal static UnityEngine.Vector4[] PaletteColors = new UnityEngine.Vector4[]{
                new UnityEngine.Vector4(0.0f, 0.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.0f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.25f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.5f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.75f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.0f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.25f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.25f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.5f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.5f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.5f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.25f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.75f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.25f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.5f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 1.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.25f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.5f, 1.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.5f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.25f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.25f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.75f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.0f, 1.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.25f, 1.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 1.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.5f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.5f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 1.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.25f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.75f, 1.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.75f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.5f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.5f, 1.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.25f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.5f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.25f, 1.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.5f, 0.3f, 1.0f),
                new UnityEngine.Vector4(0.75f, 1.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.75f, 0.5f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.5f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.75f, 1.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.0f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.5f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.5f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.75f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.75f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.75f, 1.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.75f, 0.25f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.75f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(1.0f, 0.75f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.0f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.75f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.75f, 1.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.75f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.5f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.25f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.5f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.75f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.5f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.25f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.5f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.25f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.5f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.5f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.25f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.25f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.0f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.0f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.25f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.5f, 0.5f, 1.0f),
                new UnityEngine.Vector4(0.0f, 0.5f, 0.25f, 1.0f),
                new UnityEngine.Vector4(0.75f, 0.0f, 0.75f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.5f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.5f, 0.25f, 0.0f, 1.0f),
                new UnityEngine.Vector4(0.25f, 0.25f, 0.0f, 1.0f),
            };
        /// <summary>
        /// The + joins const literals, so the whole string is still a compile-time constant. Each
        /// piece ends in CR LF, which is part of the value; Convert.FromBase64String skips such
        /// whitespace when decoding.
        /// </summary>
        internal const string EncodedImageData = "iVBORw0KGgoAAAANSUhEUgAAAE4AAAANCAYAAAAHZljfAAAAAXNSR0IArs4c6QAAAARzQklUCAgICHwIZIgAAAL6SURBVEiJ3Zetk+JAEMV/vbUCGRmJj\r\n"
        + "FyJjEQikciVJ+/PWLkyEolEIpFI5MrIyLh3YnqWYUhCrm7VvaqpgqR7uvtNf0yQVEsqmAFJW0lvc2T/d5iTtgX2ZtYBSKqALzPr/fcSOAEF0Ee5n8DIofVm1s+Q+0buk6RFuoekBbCYsjHgW65z03WBFVADjZm1km\r\n"
        + "qgAvYuuHNDnxNGVsAK+BwIuvQ9GjNr/VkFrAmHkePLzJpEvyIc7hT2ZnZ1+Tdglfor6TePJPTA2cxOmb8LYEPgYAj9K4CZnV14J6kxs5OkZQzW105SFZ0bwJVAXNyjdyciadeEtOjYxfVy5Bm98GeHEdtb7kkpeCR\r\n"
        + "pARyBNvlfAivPzmMiW/u7ZsReIA7AyQIPnJBt79wy5WNkk6jfud4u2aPgRloadOU6R/4CZvY19FzSZMklaLM9rpKuwLuk1swu/nwJXMbsAby44UpS6Sl7IQRbcGN851kyCe8zDeE0dwyTFvHQw9I1ZUfSwuVKbysF\r\n"
        + "w5n7FF4FV+7LsgXeJC3H/HpNBN8lHc3sGMuWQMInoRTWjJdK6kgn6eD63Qhpd/Dg6+zZIcmAHGsgne7HZ43+CVpClkWcuB38HSR1QBN7XCfpBGwkFWZ2kLRxxU8za7z5P4WfysadKSRtZpB3JmR6xI7hoRFx4hZo8\r\n"
        + "wNTfknSV32/j5HMXwPbl0T47A7VklYe7JVQpoW/n4Qb2hHKsPFV+SGk6Emat5n1ZtbFlcgMImkJANs5bWTC5xLvaUN28uVy5asrvxN6URwQa2+W35nnk3L0ZHPSvHTaODAk1cnYb4GFpDWPvWlJyLaWCQwNoxnlWn\r\n"
        + "p8ERWh5O8GgccylvE18BV73IlwcnG69oSybTLyHu5oCWIp71MZvxc2rn81szbpg+tEL6IDDtlE6xnIwIy8Eog6HY9Xmt7t5bYe7nGEnl4ORhl09hbvZn5vq+PF0/9/l4438Py+88/I+8hYVudfAnPfpTLM/HKY/GK\r\n"
        + "IOpJ+eZ0/haTVXNn/HX8AWSQLzxm37JIAAAAASUVORK5CYII=";
    }
}
