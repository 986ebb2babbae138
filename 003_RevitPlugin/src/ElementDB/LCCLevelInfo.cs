/*
 * Attaches one point, the LCC symbol position, to a Revit level through extensible storage and
 * reads it back. The schema and its single field are built or looked up on first use and then
 * cached in static fields. Save and Get both convert the point in meters, so it comes back in the
 * same units it went in.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;

namespace DordaTra;

public static partial class ElementDB
{
    public static class LCCLevelInfo
    {
        private static string m_schamaId = "4717279E-B738-414E-94A6-DB47D686003B";

        private static string m_schemaName = "LCCLevelInfo";

        private static Schema m_schema;

        private static Field m_symbolPositionField;

        private static void LazyInitSchema()
        {
            if (m_schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(m_schamaId));
                schemaBuilder.SetReadAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId(Constants.VendorId);
                schemaBuilder.SetSchemaName(m_schemaName);
                // Declaring the field as a length makes Set and Get require a unit. Because both
                // use meters, saving (1, 2, 0) returns (1, 2, 0).
                schemaBuilder.AddSimpleField("LCCSymbolPosition", typeof(XYZ)).SetSpec(SpecTypeId.Length);
                m_schema = Schema.Lookup(new Guid(m_schamaId)) ?? schemaBuilder.Finish();
                m_symbolPositionField = m_schema.GetField("LCCSymbolPosition");
            }
        }

        /// <summary>
        /// There is no null check, so a null level throws. The call needs an open transaction.
        /// </summary>
        public static void Save(Level level, XYZ pos)
        {
            LazyInitSchema();
            Entity entity = new Entity(m_schema);
            entity.Set(m_symbolPositionField, pos, UnitTypeId.Meters);
            level.SetEntity(entity);
        }

        /// <summary>
        /// Returns true only when the level has a valid entity with the field. Any exception,
        /// including a null level, is logged and gives false with pos null.
        /// </summary>
        public static bool Get(Document doc, Level level, out XYZ pos)
        {
            pos = null;
            if (doc == null)
            {
                return false;
            }
            try
            {
                LazyInitSchema();
                Entity entity = level.GetEntity(m_schema);
                if (entity == null || !entity.IsValid())
                {
                    return false;
                }

                if (!entity.RecognizedField(m_symbolPositionField))
                {
                    return false;
                }

                pos = entity.Get<XYZ>(m_symbolPositionField, UnitTypeId.Meters);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            return false;
        }
    }
}
