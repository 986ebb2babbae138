// Stand-in for Autodesk Revit API (Autodesk.Revit.DB elements): levels, walls, family types and instances, openings, direct shapes, materials, views, point clouds, and the creation calls that put them into a Document.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly DB.Document m_document;

        internal Document(DB.Document document)
        {
            m_document = document;
        }

        /// <summary>
        /// The structural type argument is ignored here, while Revit uses it to place the instance
        /// as a beam, column, brace or other structural member.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            if (symbol == null || !symbol.IsActive)
            {
                throw new ArgumentException("The symbol is missing or not active.", nameof(symbol));
            }
            var instance = m_document.Add(new FamilyInstance());
            instance.Location = new LocationPoint(location);
            instance.TypeId = symbol.Id;
            instance.CategoryId = symbol.CategoryId;
            instance.Host = host;
            instance.LevelId = host?.LevelId ?? ElementId.InvalidElementId;
            return instance;
        }

        // a rectangular opening in a wall, given two opposite corners
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            if (wall == null)
            {
                throw new ArgumentNullException(nameof(wall));
            }
            var opening = m_document.Add(new Opening());
            opening.Host = wall;
            opening.IsRectBoundary = true;
            opening.BoundaryRect = new List<XYZ> { pntStart, pntEnd };
            return opening;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum WallFunction
    {
        Interior,
        Exterior,
    }

    public enum WallKind
    {
        Unknown = -1,
        Basic,
        Curtain,
        Stacked,
    }

    public enum ViewFamily
    {
        FloorPlan,
        CeilingPlan,
        ThreeDimensional,
    }

    public enum ViewType
    {
        FloorPlan,
        ThreeD,
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; } = "";
    }

    public class FamilySymbol : ElementType
    {
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Changing(() => IsActive = false);
            IsActive = true;
        }
    }

    public class WallType : ElementType
    {
        public WallFunction Function { get; internal set; }
        public WallKind Kind { get; internal set; } = WallKind.Basic;
        public double Width { get; internal set; }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class Instance : Element
    {
        /// <summary>
        /// Only the location point moves the origin and the basis stays identity here, while
        /// Revit's instance transform also carries the instance's rotation and any mirroring.
        /// </summary>
        public Transform GetTransform()
        {
            var transform = Transform.Identity;
            if (Location is LocationPoint point)
            {
                transform.Origin = point.Point;
            }
            return transform;
        }
    }

    public class FamilyInstance : Instance
    {
        public Element Host { get; internal set; }
        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
    }

    // a curtain panel
    public class Panel : FamilyInstance
    {
        public Transform Transform => GetTransform();
    }

    public class ImportInstance : Instance
    {
    }

    public class HostObject : Element
    {
    }

    public class Wall : HostObject
    {
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
        public double Width => WallType?.Width ?? 0;

        internal double BaseOffset { get; set; }
        internal bool[] JoinAllowedAtEnd { get; } = { false, false };

        /// <summary>
        /// The flip and structural arguments are ignored here, while Revit flips the wall's
        /// orientation and makes it structural from them.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(document.GetElement(wallTypeId) is WallType))
            {
                throw new ArgumentException("The wall type does not exist.", nameof(wallTypeId));
            }
            if (!(document.GetElement(levelId) is Level))
            {
                throw new ArgumentException("The level does not exist.", nameof(levelId));
            }
            var wall = document.Add(new Wall());
            wall.Location = new LocationCurve(curve);
            wall.TypeId = wallTypeId;
            wall.LevelId = levelId;
            wall.BaseOffset = offset;
            wall.SetParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            return wall;
        }

        // the box around the wall's location line, its width and its height above its level
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            Curve curve = (Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                return null;
            }
            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            XYZ side = (p1 - p0).Normalize().CrossProduct(XYZ.BasisZ) * (Width / 2);
            double bottom = ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0) + BaseOffset;
            double height = get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
            var corners = new[] { p0 + side, p0 - side, p1 + side, p1 - side };
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(Math.Min(corners[0].X, corners[1].X), Math.Min(corners[2].X, corners[3].X)),
                    Math.Min(Math.Min(corners[0].Y, corners[1].Y), Math.Min(corners[2].Y, corners[3].Y)), bottom),
                Max = new XYZ(Math.Max(Math.Max(corners[0].X, corners[1].X), Math.Max(corners[2].X, corners[3].X)),
                    Math.Max(Math.Max(corners[0].Y, corners[1].Y), Math.Max(corners[2].Y, corners[3].Y)), bottom + height),
            };
        }
    }

    public static class WallUtils
    {
        public static void AllowWallJoinAtEnd(Wall wall, int end)
        {
            wall.JoinAllowedAtEnd[end] = true;
        }
    }

    public class Level : Element
    {
        private double m_elevation;

        public double Elevation
        {
            get => m_elevation;
            set
            {
                double old = m_elevation;
                Changing(() => m_elevation = old);
                m_elevation = value;
            }
        }

        // Revit requires the names of levels to be unique
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Elements.OfType<Level>().Any(l => l != this && l.Name == value))
                {
                    throw new ArgumentException($"The name \"{value}\" is already in use by another level.", nameof(value));
                }
                base.Name = value;
            }
        }

        public static Level Create(Document document, double elevation)
        {
            var level = document.Add(new Level());
            level.Elevation = elevation;
            level.Name = "Level " + level.Id;
            return level;
        }
    }

    public class Opening : Element
    {
        public Element Host { get; internal set; }
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; }
    }

    public class DirectShape : Element
    {
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }

        /// <summary>
        /// Any category is accepted here, while Revit throws an ArgumentException for a category
        /// that DirectShape.IsValidCategoryId rejects.
        /// </summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var shape = document.Add(new DirectShape());
            shape.CategoryId = categoryId;
            return shape;
        }

        // the shape's solids bring their materials
        public void SetShape(IList<GeometryObject> shape)
        {
            List<GeometryObject> old = Shape;
            List<ElementId> oldMaterials = MaterialIds.ToList();
            Changing(() =>
            {
                Shape = old;
                MaterialIds.Clear();
                MaterialIds.AddRange(oldMaterials);
            });
            Shape = new List<GeometryObject>(shape);
            MaterialIds.Clear();
            MaterialIds.AddRange(shape.OfType<Solid>().Select(s => s.MaterialId).Where(id => id != ElementId.InvalidElementId).Distinct());
        }

        // the box around the corners of its solids
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> corners = (Shape ?? new List<GeometryObject>()).OfType<Solid>().SelectMany(s => s.Vertices).ToList();
            if (corners.Count == 0)
            {
                return null;
            }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)),
            };
        }
    }

    public class Material : Element
    {
        private Color m_color;

        public Color Color
        {
            get => m_color;
            set
            {
                Color old = m_color;
                Changing(() => m_color = old);
                m_color = value;
            }
        }

        /// <summary>
        /// Only the name and color carry over here, while Revit's duplicate copies the whole
        /// material, including its other properties and assets.
        /// </summary>
        public Material Duplicate(string name)
        {
            var copy = Document.Add(new Material());
            copy.Name = name;
            copy.Color = Color;
            return copy;
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> m_hidden = new HashSet<ElementId>();

        public virtual ViewType ViewType => ViewType.FloorPlan;
        public bool CanBePrinted { get; internal set; } = true;
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public BoundingBoxUV Outline { get; internal set; } = new BoundingBoxUV(-1, -1, 1, 1);

        internal bool IsElementHidden(ElementId id)
        {
            return m_hidden.Contains(id);
        }

        public void HideElements(ICollection<ElementId> elementIdSet)
        {
            m_hidden.UnionWith(elementIdSet);
        }

        public void UnhideElements(ICollection<ElementId> elementIdSet)
        {
            m_hidden.ExceptWith(elementIdSet);
        }
    }

    public class View3D : View
    {
        public override ViewType ViewType => ViewType.ThreeD;
        public bool IsPerspective { get; private set; }

        public bool CanToggleBetweenPerspectiveAndIsometric()
        {
            return true;
        }

        // a perspective view is a camera: it gets the offsets of its near and far clip planes from the eye (feet)
        public void ToggleToPerspective()
        {
            IsPerspective = true;
            SetParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_NEAR, 1.0);
            SetParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, 1000.0);
        }

        public ViewOrientation3D GetOrientation()
        {
            return new ViewOrientation3D(Origin, UpDirection, -ViewDirection);
        }

        // the view looks along forward; its view direction points back to the eye
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            Origin = newViewOrientation3D.EyePosition;
            UpDirection = newViewOrientation3D.UpDirection;
            ViewDirection = -newViewOrientation3D.ForwardDirection;
            RightDirection = UpDirection.CrossProduct(ViewDirection);
        }
    }

    public class ViewPlan : View
    {
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType))
            {
                throw new ArgumentException("The view family type does not exist.", nameof(viewFamilyTypeId));
            }
            var level = document.GetElement(levelId) as Level ?? throw new ArgumentException("The level does not exist.", nameof(levelId));
            var plan = document.Add(new ViewPlan());
            plan.TypeId = viewFamilyTypeId;
            plan.LevelId = levelId;
            plan.Name = level.Name;
            return plan;
        }
    }

    public class PointCloudType : ElementType
    {
        private string m_path;

        /// <summary>
        /// The engine identifier is ignored here, while Revit uses it to choose the point cloud
        /// engine that reads the file. The type's name is the identifier's file name part, so an
        /// identifier ending in scan.rcp gives the name scan.rcp.
        /// </summary>
        public static PointCloudType Create(Document document, string engineIdentifier, string typeIdentifier)
        {
            var type = document.Add(new PointCloudType());
            type.m_path = typeIdentifier;
            type.Name = System.IO.Path.GetFileName(typeIdentifier);
            return type;
        }

        public ModelPath GetPath()
        {
            return new ModelPath(m_path);
        }
    }

    public class PointCloudInstance : Instance
    {
        public SelectionFilterAction FilterAction { get; set; }

        internal PointCloudFilter SelectionFilter { get; private set; }

        /// <summary>
        /// Only the transform's origin is kept, as a location point, so any rotation is dropped,
        /// while Revit places the point cloud with the whole transform.
        /// </summary>
        public static PointCloudInstance Create(Document document, ElementId typeId, Transform transform)
        {
            if (!(document.GetElement(typeId) is PointCloudType))
            {
                throw new ArgumentException("The point cloud type does not exist.", nameof(typeId));
            }
            var instance = document.Add(new PointCloudInstance());
            instance.TypeId = typeId;
            instance.Location = new LocationPoint(transform.Origin);
            return instance;
        }

        public void SetSelectionFilter(PointCloudFilter filter)
        {
            SelectionFilter = filter;
        }

        // the stand-in has no scan behind the instance: no points
        public PointCollection GetPoints(PointCloudFilter filter, double averageDistance, int numPoints)
        {
            return new PointCollection();
        }
    }
}
