using System.IO;
using UnityEngine;

namespace DordaTra.AIInteract
{
    /// <summary>
    /// The AI results beside a scan: storey heights, wall lines and object boxes, in the folder
    /// semantic_result (or semantic-result) next to the scan folder or inside it.
    /// </summary>
    public static class AIInteractManager
    {
        public static bool AIDataValid { get; private set; }
        public static LimitZ HeightInfo { get; private set; }

        /// <summary>
        /// Reads the AI data of the scan in folder: wall_seg/limit_z.json (heights, required),
        /// wall_seg/line_result_list.json (walls) and wall_seg/window_door_candidate_list.json (boxes).
        /// </summary>
        public static void LoadAIData(string folder)
        {
            AIDataValid = false;
            HeightInfo = null;
            HoverableInstance.All.Clear();

            string aiFolder = null;
            foreach (var candidate in new[] { Path.Combine(folder, "..", "semantic_result"), Path.Combine(folder, "..", "semantic-result"),
                                              Path.Combine(folder, "semantic_result"), Path.Combine(folder, "semantic-result") })
            {
                if (Directory.Exists(candidate))
                {
                    aiFolder = Path.GetFullPath(candidate);
                    break;
                }
            }
            if (aiFolder == null)
            {
                Debug.Log("ai data folder not found!");
                return;
            }

            string segFolder = Path.Combine(aiFolder, "wall_seg");
            HeightInfo = LimitZ.Read(Path.Combine(segFolder, "limit_z.json"));
            if (HeightInfo == null)
            {
                Debug.Log("limit_z.json not found!");
                return;
            }
            LevelInstance.BuildAll(HeightInfo);

            var lines = LineData.ReadAll(Path.Combine(segFolder, "line_result_list.json"));
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    new WallInstance(Main.Local2WorldMatrix.MultiplyPoint(line.Start), Main.Local2WorldMatrix.MultiplyPoint(line.End), HeightInfo);
                }
            }

            var boxes = OBBFile.Read(Path.Combine(segFolder, "window_door_candidate_list.json"));
            if (boxes?.objects != null)
            {
                foreach (var box in boxes.objects)
                {
                    new OBBInstance(box);
                }
            }

            AIDataValid = true;
        }
    }
}
