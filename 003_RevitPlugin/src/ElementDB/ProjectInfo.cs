/*
 * Stores a JSON string with an integer sequence number as extensible storage on views and reads
 * back the copy with the highest sequence. Save writes only to the active view, so different views
 * can hold different versions. Get scans all printable views and picks the newest by seq. The
 * schema and its two fields are built or looked up on first use and then cached.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace DordaTra;

public static partial class ElementDB
{
    public static class ProjectInfo
    {
        private static string m_schamaId = "60B66E4E-0893-624D-6640-653CA28B2A76";
        private static string m_schemaName = "LCC";
        private static string m_lccProjectInfoFieldId = "LCCProjectInfo";
        private static string m_lccProjectInfoSeqFieldId = "LCCProjectInfoSeq";

        private static Schema m_schema;
        private static Field m_lccProjectInfoField;
        private static Field m_lccProjectInfoSeqField;

        private static void LazyInitSchema()
        {
            if (m_schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(m_schamaId));
                schemaBuilder.SetReadAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId(Constants.VendorId);
                schemaBuilder.SetSchemaName(m_schemaName);
                schemaBuilder.AddSimpleField(m_lccProjectInfoFieldId, typeof(string));
                schemaBuilder.AddSimpleField(m_lccProjectInfoSeqFieldId, typeof(int));
                m_schema = Schema.Lookup(new Guid(m_schamaId)) ?? schemaBuilder.Finish();
                m_lccProjectInfoField = m_schema.GetField(m_lccProjectInfoFieldId);
                m_lccProjectInfoSeqField = m_schema.GetField(m_lccProjectInfoSeqFieldId);
            }
        }

        /// <summary>
        /// Returns seq -1 and an empty string when doc is null, when no view holds a valid entity
        /// with both fields, or when an exception is logged.
        /// </summary>
        public static void Get(Document doc, out int seq, out string jsonData)
        {
            seq = -1;
            jsonData = "";
            if (doc == null)
            {
                return;
            }
            try
            {
                LazyInitSchema();
                // Only views reporting CanBePrinted are searched, so data saved by Save on a
                // non-printable active view is never found here.
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.CanBePrinted);
                Entity entity = null;
                foreach (View v in views)
                {
                    Entity tempEntity = v.GetEntity(m_schema);
                    if (tempEntity != null && tempEntity.IsValid() &&
                        tempEntity.RecognizedField(m_lccProjectInfoSeqField) && tempEntity.RecognizedField(m_lccProjectInfoField))
                    {
                        if (entity == null || !entity.IsValid())
                        {
                            entity = tempEntity;
                        }
                        else if (entity.Get<int>(m_lccProjectInfoSeqField) < tempEntity.Get<int>(m_lccProjectInfoSeqField))
                        {
                            entity = tempEntity;
                        }
                    }
                }
                if (entity != null && entity.IsValid())
                {
                    jsonData = entity.Get<string>(m_lccProjectInfoField);
                    seq = entity.Get<int>(m_lccProjectInfoSeqField);
                    if (!string.IsNullOrEmpty(jsonData))
                    {
                        Logger.Debug("project info found:");
                        Logger.Debug($"-------seq = {seq}");
                        Logger.Debug("-------json:" + jsonData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message??"");
            }
        }

        /// <summary>
        /// doc is not null-checked. When there is no active view, nothing is stored and no error is
        /// raised. The write needs an open transaction.
        /// </summary>
        public static void Save(Document doc, int seq, string jsonData)
        {
            LazyInitSchema();
            Entity entity = new Entity(m_schema);
            entity.Set(m_lccProjectInfoSeqField, seq);
            entity.Set(m_lccProjectInfoField, jsonData);
            doc.ActiveView?.SetEntity(entity);
        }
    }
}
