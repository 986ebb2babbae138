/*
 * Keeps a per-document list of point cloud instance records in a JSON file outside the Revit
 * model. The file sits in an lcc_project_data folder next to the plugin assembly and is named
 * after the document's CreationGUID. LazyInitSchema here only finds that folder once. Save and
 * Remove read the whole list through Get(doc, true), change it and rewrite the whole file. SaveAll
 * replaces the file with the list it is given. Remove only sets a Removed flag, and Get hides
 * flagged records unless includeRemoved is true.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace DordaTra;

public static partial class ElementDB
{
    public static class LCCPointCloud
    {
        /// <summary>
        /// Newtonsoft serializes these public fields by name. An InstanceId of -1 means the record
        /// is matched by path alone.
        /// </summary>
        [Serializable]
        public class InstanceData
        {
            public string Name;
            public string LCCPath;
            public string RCPPath;
            public int Splats;
            public long InstanceId;
            public bool Removed;
        }

        [Serializable]
        public class InstanceDataCollection
        {
            public List<InstanceData> All;
        }

        /// <summary>
        /// Stays empty until the first call, then holds the folder path for the rest of the
        /// process.
        /// </summary>
        private static string m_dataFolder = "";

        private static void LazyInitSchema()
        {
            if (string.IsNullOrEmpty(m_dataFolder))
            {
                m_dataFolder = GetDataFolderPath();
            }
        }

        internal static string GetDataFolderPath()
        {
            // The folder is created on demand, so the first access to any document's data makes it
            // exist.
            string folderPath = Path.Combine(Path.GetDirectoryName(typeof(LCCPointCloud).Assembly.Location), "lcc_project_data");
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            return folderPath;
        }

        public static void Remove(Document doc, long instanceId, string lccPath)
        {
            LazyInitSchema();
            if (doc == null)
            {
                return;
            }
            string filePath = Path.Combine(m_dataFolder, doc.CreationGUID.ToString());
            // Removed records are read too, so the rewrite keeps them in the file.
            var all = Get(doc, true);
            if (all != null && all.Count > 0)
            {
                bool changed = false;
                for (int i = 0; i < all.Count; i++)
                {
                    var data = all[i];
                    // A record matches on an equal LCCPath or, when instanceId is not -1, an equal
                    // id. Only the first match is flagged. For example, Remove(doc, -1, "a.lcc")
                    // matches by path only. When there is no file or it has no records, nothing is
                    // written.
                    if (data.LCCPath == lccPath || (instanceId != -1 && instanceId == data.InstanceId))
                    {
                        data.Removed = true;
                        changed = true;
                        break;
                    }
                }
                if (changed)
                {
                    try
                    {
                        InstanceDataCollection collection = new InstanceDataCollection();
                        collection.All = new List<InstanceData>();
                        collection.All.AddRange(all);
                        File.WriteAllText(filePath, JsonConvert.SerializeObject(collection));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("save LCCPointCloud.InstanceData error:" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty list writes a collection with an empty All, which Get then reports as
        /// null.
        /// </summary>
        public static void SaveAll(Document doc, List<InstanceData> list)
        {
            LazyInitSchema();
            if (doc == null)
            {
                return;
            }
            string filePath = Path.Combine(m_dataFolder, doc.CreationGUID.ToString());
            try
            {
                InstanceDataCollection collection = new InstanceDataCollection();
                collection.All = new List<InstanceData>();
                if (list != null && list.Count > 0)
                {
                    collection.All.AddRange(list);
                }
                File.WriteAllText(filePath, JsonConvert.SerializeObject(collection));
            }
            catch (Exception ex)
            {
                Logger.Error("save LCCPointCloud.InstanceDataCollection error:" + ex.Message);
            }
        }

        public static void Save(Document doc, InstanceData data)
        {
            LazyInitSchema();
            if (doc == null)
            {
                return;
            }
            string filePath = Path.Combine(m_dataFolder, doc.CreationGUID.ToString());
            InstanceDataCollection collection = new InstanceDataCollection();
            collection.All = new List<InstanceData>();
            var all = Get(doc, true);
            if (all != null && all.Count > 0)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var d = all[i];
                    // Save acts as replace-or-add. The first stored record with the same path or
                    // id is dropped, and the new data is appended at the end of the list.
                    if (d.LCCPath == data.LCCPath || (data.InstanceId != -1 && data.InstanceId == d.InstanceId))
                    {
                        Logger.Error($"save lcc instance data failed, instance already exist.");
                        all.RemoveAt(i);
                        break;
                    }
                }
                collection.All.AddRange(all);
            }

            collection.All.Add(data);
            try
            {
                File.WriteAllText(filePath, JsonConvert.SerializeObject(collection));
            }
            catch (Exception ex)
            {
                Logger.Error("save LCCPointCloud.InstanceData error:" + ex.Message);
            }
        }

        public static List<InstanceData> Get(Document doc, bool includeRemoved = false)
        {
            LazyInitSchema();
            if (doc == null)
            {
                return null;
            }
            string filePath = Path.Combine(m_dataFolder, doc.CreationGUID.ToString());

            try
            {
                if (File.Exists(filePath))
                {
                    string fileText = File.ReadAllText(filePath);
                    if (!string.IsNullOrEmpty(fileText))
                    {
                        var collection = JsonConvert.DeserializeObject<InstanceDataCollection>(fileText);
                        if (collection?.All != null && collection.All.Count > 0)
                        {
                            // The non-short-circuit | keeps a record when it is not removed or
                            // when includeRemoved is set. A missing, empty, unparsable or
                            // record-less file gives null rather than an empty list. If every
                            // record is filtered out, the result is an empty list.
                            return collection.All.Where(data => !data.Removed | includeRemoved).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("LCCPointCloud.InstanceData error(read exist) " + ex.Message);
            }
            return null;
        }
    }
}
