/*
 * Records, on a Revit opening element, which wall hosts it, which DirectShape holds its geometry
 * and whether it is a custom window or door, using Revit extensible storage. Get and Save both
 * call LazyInitSchema first. That method builds or looks up the schema once and caches it and its
 * three Field handles in static fields that every later call reuses. Save writes all three values
 * as one entity. Get turns the stored element ids back into elements of the given document and
 * leaves default outputs for anything missing.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;

namespace DordaTra;

public static partial class ElementDB
{
    public static class FlexibleOpening
    {
        /// <summary>
        /// The schema is found by this GUID, so data saved under one GUID is not visible to
        /// GetEntity calls that use a schema with a different GUID.
        /// </summary>
        private static string m_schamaId = "CB66729C-8DE7-2B5B-D320-3B451E1B4B19";
        private static string m_schemaName = "FlexibleOpeningInformations";
        private static string m_geometryFieldId = "FlexibleOpeningGeometry";
        private static string m_hostWallFieldId = "FlexibleOpeningHostWall";
        private static string m_customOpeningTypeFieldId = "FlexibleOpeningCustomType";

        private static Schema m_schema;
        private static Field m_geometryField;
        private static Field m_hostWallField;
        private static Field m_customOpeningTypeField;

        /// <summary>
        /// The builder is filled in every time, but a schema already registered under the GUID wins
        /// through Schema.Lookup, and Finish runs only when none exists.
        /// </summary>
        private static void LazyInitSchema()
        {
            if (m_schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(m_schamaId));
                // Vendor access limits reading and writing to add-ins that declare the same vendor
                // id as the one set just below.
                schemaBuilder.SetReadAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId(Constants.VendorId);
                schemaBuilder.SetSchemaName(m_schemaName);
                schemaBuilder.AddSimpleField(m_geometryFieldId, typeof(ElementId));
                schemaBuilder.AddSimpleField(m_hostWallFieldId, typeof(ElementId));
                schemaBuilder.AddSimpleField(m_customOpeningTypeFieldId, typeof(int));
                m_schema = Schema.Lookup(new Guid(m_schamaId)) ?? schemaBuilder.Finish();
                m_hostWallField = m_schema.GetField(m_hostWallFieldId);
                m_geometryField = m_schema.GetField(m_geometryFieldId);
                m_customOpeningTypeField = m_schema.GetField(m_customOpeningTypeFieldId);
            }
        }

        /// <summary>
        /// All outputs are set before the null checks, so each early return still leaves hostWall
        /// and geometry null and customType Error.
        /// </summary>
        public static void Get(Document doc, Opening opening, out Wall hostWall, out DirectShape geometry, out ECustomOpeningType customType)
        {
            hostWall = null;
            geometry = null;
            customType = ECustomOpeningType.Error;
            if (opening == null || doc == null)
            {
                return;
            }
            LazyInitSchema();
            Entity entity = opening.GetEntity(m_schema);
            if (entity != null && entity.IsValid())
            {
                if (entity.RecognizedField(m_hostWallField))
                {
                    ElementId wallId = entity.Get<ElementId>(m_hostWallField);
                    if (wallId != null)
                    {
                        // The as cast gives null when the stored id now resolves to no element or
                        // to an element that is not a Wall.
                        hostWall = doc.GetElement(wallId) as Wall;
                    }
                }

                if (entity.RecognizedField(m_geometryField))
                {
                    ElementId geoId = entity.Get<ElementId>(m_geometryField);
                    if (geoId != null)
                    {
                        geometry = doc.GetElement(geoId) as DirectShape;
                    }
                }

                if (entity.RecognizedField(m_customOpeningTypeField))
                {
                    // The cast keeps whatever int was stored, so a value other than 0, 1 or 2
                    // comes back as an unnamed ECustomOpeningType value.
                    int val = entity.Get<int>(m_customOpeningTypeField);
                    customType = (ECustomOpeningType)val;
                }
            }
        }

        /// <summary>
        /// Nothing is written unless opening, wall and geometry are all non-null. SetEntity
        /// replaces any earlier entity of this schema on the opening and, as with any Revit model
        /// change, needs an open transaction.
        /// </summary>
        public static void Save(Opening opening, Wall hostWall, DirectShape geometry, ECustomOpeningType customType)
        {
            LazyInitSchema();
            if (opening == null || hostWall == null || geometry == null)
            {
                return;
            }
            Entity entity = new Entity(m_schema);
            entity.Set(m_hostWallField, hostWall.Id);
            entity.Set(m_geometryField, geometry.Id);
            entity.Set(m_customOpeningTypeField, (int)customType);
            opening.SetEntity(entity);
        }
    }
}
