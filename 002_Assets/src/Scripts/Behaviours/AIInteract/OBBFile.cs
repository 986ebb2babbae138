/*
 * Loads the AI box list from a JSON file, returning null when the file is absent or empty.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DordaTra.AIInteract
{
    /// <summary>
    /// The AI's list of oriented boxes: {"objects":[OBBData...]}
    /// </summary>
    [System.Serializable]
    public class OBBFile
    {
        [JsonProperty("objects")]
        public List<OBBData> objects;

        public static OBBFile Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            string json = File.ReadAllText(path);
            // An empty file reads as no data rather than an empty list.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // Parsing errors from Json.NET propagate to the caller.
            return JsonConvert.DeserializeObject<OBBFile>(json);
        }
    }
}
