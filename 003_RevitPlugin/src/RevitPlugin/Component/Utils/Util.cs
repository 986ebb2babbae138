/*
 * Static extension helpers for the plugin: numeric view parameters, result folder lookup,
 * coordinate conversion between Revit internal feet and a swapped-axis metre frame, vector
 * projection, wall lookup in MainApplication.Document, WPF control access, OBJ import and themed
 * ribbon icons. Several helpers build on each other. TryGetRectBoundary uses Project and
 * ProjectOnPlane. GetNormal and GetWallFromOutline use GetDirection. IsConnectedWith uses
 * GetWallInfo. The camera-ray GetWallFromPoint falls back to the bounding-box overload, and
 * UpdateThemeIcon loads its image through GetThemeIcon.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace DordaTra
{
    public static class Util
    {
        public static bool TryGetFarClipOffset(this View3D view, out double far)
        {
            return TryGetViewValue(view, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, out far);
        }

        public static bool TryGetNearClipOffset(this View3D view, out double near)
        {
            return TryGetViewValue(view, BuiltInParameter.VIEWER_BOUND_OFFSET_NEAR, out near);
        }

        /// <summary>
        /// Reads a numeric view parameter as a double, widening integer storage. val stays -1
        /// whenever false is returned: a null view, a missing or empty parameter, or string or
        /// ElementId storage.
        /// </summary>
        public static bool TryGetViewValue(this View3D view, BuiltInParameter parameterType, out double val)
        {
            val = -1;
            if (view == null)
            {
                return false;
            }

            var param = view.get_Parameter(parameterType);
            if (param == null || !param.HasValue)
            {
                return false;
            }

            if (param.StorageType == StorageType.Double)
            {
                val = param.AsDouble();
                return true;
            }
            else if (param.StorageType == StorageType.Integer)
            {
                val = param.AsInteger();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Probes the candidates in this fixed order and returns the first that exists, or an empty
        /// string when none does. Hyphenated names (inside the folder, then in its parent) win over
        /// underscored ones (parent, then inside).
        /// </summary>
        public static string GetSemanticResultFolderPath(string lccFolderPath)
        {
            List<string> paths = new List<string>();
            paths.Add(lccFolderPath + "//semantic-result");
            paths.Add(lccFolderPath + "//..//semantic-result");
            paths.Add(lccFolderPath + "//..//semantic_result");
            paths.Add(lccFolderPath + "//semantic_result");
            string result = "";
            foreach (var p in paths)
            {
                if (System.IO.Directory.Exists(p))
                {
                    result = p;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Narrows each component to float, so precision beyond about seven significant digits is
        /// lost; ToXYZ reads the same three-element layout back.
        /// </summary>
        public static float[] ToArray(this XYZ xyz)
        {
            return new float[] { (float)xyz.X, (float)xyz.Y, (float)xyz.Z };
        }

        /// <summary>
        /// Needs exactly three values; null or any other length throws ArgumentException instead of
        /// returning a default.
        /// </summary>
        public static XYZ ToXYZ(this float[] xyz)
        {
            if(xyz == null || xyz.Length != 3)
            {
                throw new ArgumentException("xyz数值非法");
            }

            return new XYZ(xyz[0], xyz[1], xyz[2]);
        }

        public static XYZ ToXYZ(this List<float> xyz)
        {
            if (xyz == null || xyz.Count != 3)
            {
                throw new ArgumentException("xyz数值非法");
            }

            return new XYZ(xyz[0], xyz[1], xyz[2]);
        }

        /// <summary>
        /// Converts feet to metres and remaps the axes to (-x, z, -y). For example, internal
        /// (1,2,3) ft becomes metres (0.3048, 0.6096, 0.9144), giving (-0.3048, 0.9144, -0.6096).
        /// </summary>
        public static XYZ InternalToUnityCoordinate(this XYZ xyz)
        {
            var x = UnitUtils.ConvertFromInternalUnits(xyz.X, UnitTypeId.Meters);
            var y = UnitUtils.ConvertFromInternalUnits(xyz.Y, UnitTypeId.Meters);
            var z = UnitUtils.ConvertFromInternalUnits(xyz.Z, UnitTypeId.Meters);
            return new XYZ ( x * -1, z, y * -1 );
        }

        /// <summary>
        /// Exact inverse of InternalToUnityCoordinate, mapping (a,b,c) to (-a,-c,b) after
        /// converting metres to feet. For example, (-0.3048, 0.9144, -0.6096) goes to feet (-1, 3,
        /// -2) and comes back as (1,2,3).
        /// </summary>
        public static XYZ UnityToInternalCoordinate(this XYZ xyz)
        {
            var x = UnitUtils.ConvertToInternalUnits(xyz.X, UnitTypeId.Meters);
            var y = UnitUtils.ConvertToInternalUnits(xyz.Y, UnitTypeId.Meters);
            var z = UnitUtils.ConvertToInternalUnits(xyz.Z, UnitTypeId.Meters);
            return new XYZ( x * -1, z * -1, y );
        }

        /// <summary>
        /// Same mapping as the XYZ overload, with the three components passed separately.
        /// </summary>
        public static XYZ UnityToInternalCoordinate(double x, double y, double z)
        {
            x = UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Meters);
            y = UnitUtils.ConvertToInternalUnits(y, UnitTypeId.Meters);
            z = UnitUtils.ConvertToInternalUnits(z, UnitTypeId.Meters);
            return new XYZ( x * -1, z * -1, y );
        }

        /// <summary>
        /// Checks run in order: the parameter exists, it is stored as a double, then it has a
        /// value. Each failure logs and returns false with value 0, and a null doorType takes the
        /// not-found path.
        /// </summary>
        public static bool TryGetDoubleParameter(this FamilySymbol doorType, BuiltInParameter parameterType, out double value)
        {
            value = 0;

            var paramThickness = doorType?.get_Parameter(parameterType);
            if (paramThickness == null)
            {
                Logger.Error($"TryGetDoubleParameter: {parameterType} not found.");
                return false;
            }

            // 参数类型判断
            if (paramThickness.StorageType != StorageType.Double)
            {
                Logger.Error($"TryGetDoubleParameter: storage type({paramThickness.StorageType}) not match.");
                return false;
            }

            // 判空操作
            if (!paramThickness.HasValue)
            {
                Logger.Error($"TryGetDoubleParameter: storage type({paramThickness.StorageType}) has no value.");
                return false;
            }

            value = paramThickness.AsDouble();
            return true;
        }

        /// <summary>
        /// 投影
        /// </summary>
        public static XYZ Project(this XYZ vector, XYZ onNormal)
        {
            // 计算投影轴（d）的模长平方，避免后续重复计算
            double normSquared = onNormal.DotProduct(onNormal);

            // 数值稳定性检查：防止d为接近零向量时出现除零错误
            const float epsilon = 1e-6f;
            // The threshold applies to the squared length, so any axis shorter than about 0.001
            // counts as zero. For example, v=(3,4,5) onto d=(0,0,2) gives dot 10, |d|² 4, scale
            // 2.5 and result (0,0,5).
            if (normSquared < epsilon)
            {
                // 当投影轴近似零向量时，直接返回零向量
                return XYZ.Zero;
            }

            // 计算点积：v·d
            double dotProduct = vector.DotProduct(onNormal);

            // 核心计算：(v·d/|d|²)·d
            double projScale = dotProduct / normSquared;

            // 返回结果
            return new XYZ(
                onNormal.X * projScale,
                onNormal.Y * projScale,
                onNormal.Z * projScale
            );
        }

        /// <summary>
        /// 投影平面（求方向）
        /// </summary>
        public static XYZ ProjectOnPlane(this XYZ vector, XYZ planeNormal)
        {
            // For example, (3,4,5) with normal (0,0,1) gives scale 5 and result (3,4,0).
            // TryGetRectBoundary uses this with BasisZ to get a horizontal span.
            double normSquared = planeNormal.DotProduct(planeNormal);
            const float epsilon = 1e-6f;

            if (normSquared < epsilon)
            {
                // 当平面法向量无效时，返回原向量
                return vector;
            }

            double dotProduct = vector.DotProduct(planeNormal);
            double projScale = dotProduct / normSquared;

            // 计算垂直分量：v - (v·n/|n|²)·n
            return new XYZ(
                vector.X - planeNormal.X * projScale,
                vector.Y - planeNormal.Y * projScale,
                vector.Z - planeNormal.Z * projScale
            );
        }

        /// <summary>
        /// Returns null when the list is empty, nothing is selected (SelectedIndex -1), or the
        /// selected item is not a T.
        /// </summary>
        public static T GetCurrentSelectedItem<T>(this System.Windows.Controls.ComboBox comboBox) where T : class
        {
            if(comboBox.Items.Count > 0 && comboBox.SelectedIndex >= 0 && comboBox.Items[comboBox.SelectedIndex] is T)
            {
                return comboBox.Items[comboBox.SelectedIndex] as T;
            }

            return null;
        }

        /// <summary>
        /// the element named <paramref name="name"/> in the item template of row <paramref name="index"/> of a list box
        /// </summary>
        public static FrameworkElement GetRowControl(ListBox listBox, int index, string name)
        {
            // ContainerFromIndex yields null for a row whose container has not been generated, and
            // the method then returns null. Otherwise the walk follows only the first visual child
            // at each level until it reaches a ContentPresenter.
            DependencyObject node = listBox?.ItemContainerGenerator.ContainerFromIndex(index);
            while (node != null && !(node is ContentPresenter))
            {
                node = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node) > 0 ? System.Windows.Media.VisualTreeHelper.GetChild(node, 0) : null;
            }
            var presenter = node as ContentPresenter;
            // FindName searches the template instance applied to this presenter, so the result is
            // that row's own control, or null if the template has no element of that name.
            return presenter?.ContentTemplate?.FindName(name, presenter) as FrameworkElement;
        }

        /// <summary>
        /// 获取指定点附近的墙元素
        /// </summary>
        public static Autodesk.Revit.DB.Wall GetWallFromPoint(this XYZ point, XYZ viewerCmrPos)
        {
            // Without an active 3D view or a camera position, no ray can be cast, so the lookup
            // falls back to the bounding-box search.
            if (MainApplication.Document?.ActiveView == null || !(MainApplication.Document.ActiveView is View3D))
            {
                return GetWallFromPoint(point);
            }

            if (viewerCmrPos == null)
            {
                return GetWallFromPoint(point);
            }

            // Casts a ray from the camera through the point, so the result is a wall seen along
            // that line of sight, not necessarily one touching the point.
            XYZ rayDir = (point - viewerCmrPos).Normalize();
            var view3d = MainApplication.Document?.ActiveView as View3D;
            if (view3d == null)
            {
                return null;
            }

            // No element filter is given, so hits of any kind come back. The loop skips non-wall
            // hits in order of Proximity, so the nearest wall wins even when other elements lie in
            // front of it.
            var refIntersector = new ReferenceIntersector(view3d);
            var references = refIntersector.Find(viewerCmrPos, rayDir);

            if (references != null)
            {
                foreach (var refWithContext in references.OrderBy(r => r.Proximity))
                {
                    var elementId = refWithContext.GetReference()?.ElementId;
                    if (elementId != null)
                    {
                        var element = MainApplication.Document?.GetElement(elementId);
                        if (element is Autodesk.Revit.DB.Wall)
                        {
                            Logger.Error("wall detected from ReferenceIntersector");
                            return element as Autodesk.Revit.DB.Wall;
                        }
                    }
                }
            }

            // Reached when the ray hits no wall; this path does not fall back to the bounding-box
            // search.
            return null;
        }

        /// <summary>
        /// 墙体连接测试
        /// </summary>
        public static bool IsConnectedWith(this Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Wall otherWall)
        {
            // Only endpoint-to-endpoint contact counts: any endpoint of one wall within 0.01
            // internal units (feet) of an endpoint of the other. A wall ending midway along
            // another is not seen as connected.
            if (wall == null || otherWall == null)
            {
                return false;
            }
            GetWallInfo(wall, out XYZ dir, out XYZ normal, out XYZ s1, out XYZ e1, out double _);
            GetWallInfo(otherWall, out dir, out normal, out XYZ s2, out XYZ e2, out double _);

            if (s1.DistanceTo(s2) < 0.01
                || s1.DistanceTo(e2) < 0.01
                || e1.DistanceTo(s2) <= 0.01
                || e1.DistanceTo(e2) <= 0.01)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 墙体信息获取
        /// </summary>
        public static bool GetWallInfo(this Autodesk.Revit.DB.Wall wall, out XYZ dir, out XYZ normal, out XYZ point0, out XYZ point1, out double length)
        {
            // Outputs are reset first, so callers get XYZ.Zero and 0 whenever false is returned
            // for a null wall or a wall without a location curve.
            dir = normal = point0 = point1 = XYZ.Zero;
            length = 0;

            if (wall == null) return false;

            var line = (wall.Location as LocationCurve)?.Curve;
            if (line == null) return false;

            // Only the endpoints are used, so for an arc wall dir and length describe the chord,
            // not the arc.
            point0 = line.GetEndPoint(0);
            point1 = line.GetEndPoint(1);
            dir = point1 - point0;
            length = dir.GetLength();
            dir = dir.Normalize();
            // Crossing with +Z turns the direction clockwise in plan: dir (1,0,0) gives normal
            // (0,-1,0).
            normal = dir.CrossProduct(XYZ.BasisZ);
            return true;
        }

        /// <summary>
        /// Returns the unnormalized start-to-end chord vector, whose length equals the chord
        /// length. It is null for a null wall or a location that is not a curve.
        /// </summary>
        public static XYZ GetDirection(this Autodesk.Revit.DB.Wall wall)
        {
            if (wall == null) return null;

            var line = (wall.Location as LocationCurve)?.Curve;
            if (line == null) return null;

            return line.GetEndPoint(1) - line.GetEndPoint(0);
        }

        /// <summary>
        /// Same clockwise plan normal as GetWallInfo; null whenever GetDirection returns null.
        /// </summary>
        public static XYZ GetNormal(this Autodesk.Revit.DB.Wall wall)
        {
            var dir = wall?.GetDirection()?.Normalize();
            if (dir == null) return null;

            return dir.CrossProduct(XYZ.BasisZ);
        }

        /// <summary>
        /// 墙体方向
        /// </summary>
        public static XYZ GetDirection(this Autodesk.Revit.DB.Wall wall, out LocationCurve locationCurve)
        {
            // Also hands back the LocationCurve so callers need no second cast; it is null
            // whenever the direction is null.
            locationCurve = null;
            if (wall == null) return null;

            locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null) return null;

            return locationCurve.Curve.GetEndPoint(1) - locationCurve.Curve.GetEndPoint(0);
        }

        /// <summary>
        /// 基于Outline与指定方向查找墙体
        /// </summary>
        public static Autodesk.Revit.DB.Wall GetWallFromOutline(this Autodesk.Revit.DB.Outline outline, XYZ dirAlign)
        {
            if (outline == null)
            {
                return null;
            }

            // The filter compares bounding boxes, so a wall matches when its box overlaps the
            // outline even if its geometry does not.
            var filter = new BoundingBoxIntersectsFilter(outline);
            return new FilteredElementCollector(MainApplication.Document)
                        .WherePasses(filter)
                        .OfClass(typeof(Autodesk.Revit.DB.Wall))
                        .Where(e => {
                            var wall = e as Autodesk.Revit.DB.Wall;
                            if (wall == null)
                            {
                                return false;
                            }

                            var dir = wall.GetDirection();
                            if (dir == null)
                            {
                                return false;
                            }
                            // dirAlign is not normalized here, so it must be unit length for 0.99
                            // to mean within about 8.1 degrees. Walls running the opposite way
                            // (dot near -1) are rejected, and the first match in collector order
                            // is returned.
                            return dir.Normalize().DotProduct(dirAlign) > 0.99f;
                        })
                        .FirstOrDefault() as Autodesk.Revit.DB.Wall;
        }


        /// <summary>
        /// Returns every wall whose bounding box passes the point test with the given tolerance,
        /// possibly an empty list. It returns null only for a null point.
        /// </summary>
        public static List<Autodesk.Revit.DB.Wall> GetAllWallFromPoint(this XYZ point, double tolerance)
        {
            if (point != null)
            {
                var filter = new BoundingBoxContainsPointFilter(point, tolerance);
                return new FilteredElementCollector(MainApplication.Document)
                    .WherePasses(filter)
                    .OfClass(typeof(Autodesk.Revit.DB.Wall))
                    ?.Cast<Autodesk.Revit.DB.Wall>()
                    .ToList();
            }

            return null;
        }

        /// <summary>
        /// 基于点查找墙体
        /// </summary>
        public static Autodesk.Revit.DB.Wall GetWallFromPoint(this XYZ point)
        {
            // Returns the first wall in collector order whose bounding box contains the point. A
            // diagonal wall's box covers empty space beside it, so a nearby point off the wall can
            // still match.
            if (point != null)
            {
                var filter = new BoundingBoxContainsPointFilter(point);
                return new FilteredElementCollector(MainApplication.Document)
                    .WherePasses(filter)
                    .OfClass(typeof(Autodesk.Revit.DB.Wall))
                    .FirstOrDefault() as Autodesk.Revit.DB.Wall;
            }

            return null;
        }

        /// <summary>
        /// 获取矩形洞口的信息
        /// </summary>
        /// <param name="center">中心</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        public static bool TryGetRectBoundary(this Opening opening, out XYZ center, out double width, out double height)
        {
            center = XYZ.Zero;
            width = 0;
            height = 0;
            // Null or non-rectangular openings are rejected, leaving center at zero and both sizes
            // 0.
            if (opening == null || opening.IsRectBoundary == false)
            {
                Logger.Error("CalculatePosition: opening == null || !opening.IsRectBoundary");
                return false;
            }
            var corners = opening.BoundaryRect;
            if (corners == null || corners.Count != 2)
            {
                Logger.Error("TryGetRectBoundary: corners == null || corners.Count != 2");
                return false;
            }

            // The two corners are opposite ones: width is their horizontal distance and height
            // their vertical one. For example, (0,0,1) and (3,4,8) differ by (3,4,7), giving width
            // 5, height 7 and center (1.5,2,4.5).
            width = (corners[1] - corners[0]).ProjectOnPlane(XYZ.BasisZ).GetLength();
            height = (corners[1] - corners[0]).Project(XYZ.BasisZ).GetLength();
            foreach (var corner in corners)
            {
                center = center + corner;
            }
            center = center / corners.Count;
            return true;
        }

        /// <summary>
        /// 导入obj模型
        /// </summary>
        public static ImportInstance ImportOBJInstance(this View _view, string _objPath, XYZ _position = null)
        {
            // The extension check ignores case, so .OBJ also passes; a missing file or another
            // extension returns null without touching the document.
            if (!System.IO.File.Exists(_objPath) || !_objPath.ToLower().EndsWith(".obj"))
            {
                // file not existed
                return null;
            }

            var doc = _view.Document;
            OBJImportOptions options = new OBJImportOptions();

            Element modelInst = null;

            // A given position becomes the import reference point; otherwise the model is placed
            // at the internal origin.
            if (_position != null)
            {
                options.ReferencePoint = _position;
            }
            else
            {
                options.Placement = ImportPlacement.Origin;
            }

            // Opens its own transaction, so this must not be called while another transaction is
            // open on the same document.
            Transaction trans = new Transaction(doc, "Import OBJ Model");
            trans.Start();
            try
            {
                var modelId = doc.Import(_objPath, options, _view);
                modelInst = doc.GetElement(modelId);
                // Unpinning lets the imported model be moved or deleted afterwards.
                modelInst.Pinned = false;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
            trans.Commit();
            return modelInst as ImportInstance;
        }

        /// <summary>
        /// 更新主题色下的主题图片
        /// </summary>
        public static void UpdateThemeIcon(this RibbonButton button, string imgName)
        {
            if(button != null)
            {
                var source = GetThemeIcon(imgName);
                if(source == null)
                {
                    return;
                }
                // Images 16 pixels wide or less go to the small Image slot, wider ones to
                // LargeImage. When the themed file is missing, the button keeps its current
                // images.
                if(source.PixelWidth <= 16)
                {
                    button.Image = source;
                }
                else
                {
                    button.LargeImage = source;
                }
            }
        }

        /// <summary>
        /// 获取主题图片
        /// </summary>
        public static BitmapImage GetThemeIcon(string imageName)
        {
            // Looks for name_Dark.png under the Dark theme and name_Light.png for any other theme,
            // in the UI folder one level above ProjectManager.AssemblePath. It returns null when
            // that file does not exist.
            var path = ProjectManager.AssemblePath;
            var theme = "Light";
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                theme = "Dark";
            }

            var pathTheme = $"{path}\\..\\UI\\{imageName}_{theme}.png";
            if(!System.IO.File.Exists(pathTheme))
            {
                return null;
            }

            return new BitmapImage(new Uri(pathTheme));
        }
    }
}
