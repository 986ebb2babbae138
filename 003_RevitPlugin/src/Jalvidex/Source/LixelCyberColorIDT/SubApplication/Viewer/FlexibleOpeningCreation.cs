/*
 * Lets a 3D viewer request wall openings in the active Revit document and keeps a DirectShape
 * solid paired with each one. A request arrives as either a family type at a point
 * (TryDrawSingleFamilyInstance) or a flat list of AI opening boxes (TryDrawFlexibleInstances). The
 * request is stored in fields, and an ExternalEvent is raised so that Execute(UIApplication) can
 * build the elements inside API-safe transactions, choosing the path by m_createFromType.
 * Registered as a dynamic updater, Execute(UpdaterData) rebuilds the solid of every opening of
 * this subclass's type and deletes solids whose opening has gone. Viewer sync and selection
 * remapping are deferred to Idling through dirty flags.
 */
using System.Linq;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using System;
using Autodesk.Revit.DB.Structure;
using System.Diagnostics;
using Autodesk.Revit.DB.ExtensibleStorage;
namespace DordaTra
{
	/// <summary>
	/// Serves both as the ExternalEvent handler and as the updater, so the two Execute overloads
	/// are told apart only by their parameter type.
	/// </summary>
	public abstract class FlexibleOpeningCreation : SubApplication, IExternalEventHandler, IUpdater
	{
		/// <summary>
		/// Stays invalid until CreateOpeningGeometry first looks it up through GetMaterialId, then
		/// is reused for every later solid.
		/// </summary>
		protected ElementId m_materialId = ElementId.InvalidElementId;
		/// <summary>
		/// Set by TryDrawSingleFamilyInstance and reset to null after each creation, so
		/// GetCreationStatus reports Error_NeedPosition until the next request.
		/// </summary>
		private XYZ m_creationPoint;
		private XYZ m_viewerCameraPosition;
		private Wall m_currentHostWall;
		/// <summary>
		/// Point in internal units where CreateFromType places the instance; its Z is raised there
		/// by the host level's elevation.
		/// </summary>
		private XYZ m_drawCenter;
		/// <summary>
		/// Raised on document open or change and after each creation, so the next Idling pushes
		/// instance positions to the viewer once.
		/// </summary>
		private bool m_extraInfoDirty;
		private FamilySymbol m_currentCreationType;
		private Level m_level;
		private ExternalEvent m_externalEvent;
		/// <summary>
		/// Snapshot of this type's openings taken after each document change, so the updater can
		/// still reach openings that a deletion has made invalid.
		/// </summary>
		private List<CustomeOpening> m_currentFlexibleElements;
		/// <summary>
		/// Static, so the stored selection is shared by every subclass instance.
		/// </summary>
		private static ISet<ElementId> m_currentSelection;
		private bool m_selectionDirty;
		protected UpdaterId m_updaterId;
		/// <summary>
		/// Set by the updater and cleared only in OnDocumentChanged, so the updater does its work
		/// at most once per committed change.
		/// </summary>
		private bool m_updatingFlexibleElements;
		public List<FamilySymbol> CurrentCreationTypes { get; private set; }
		/// <summary>
		/// True routes the next Execute(UIApplication) to CreateFromType, false to
		/// CreateFlexibleComponent.
		/// </summary>
		private bool m_createFromType { get; set; }
		protected abstract string m_updaterGuid { get; }
		/// <summary>
		/// Each tuple holds the from point, the to point and the height, all converted to internal
		/// units by TryDrawFlexibleInstances.
		/// </summary>
		public List<(XYZ, XYZ, double)> CurrentAICreationItems = new List<(XYZ, XYZ, double)>();

		public double CurrentTypeHeight { get; private set; }
		public double CurrentTypeWidth { get; private set; }
		public abstract BuiltInCategory CreationCategory { get; }
		public abstract ECustomOpeningType CustomOpeningType { get; }
		public abstract string CreationMaterialName { get; }
		protected abstract Wall GetHostWall((XYZ, XYZ, double) item, out XYZ doorCenter, out double openingWidth);
		protected abstract void SyncInstancePositions(List<float> positions);

		protected FlexibleOpeningCreation()
		{
			// m_updaterGuid is abstract and read inside the base constructor, so the override runs
			// before the subclass constructor body and must not depend on fields that body sets.
			m_updaterId = new UpdaterId(MainApplication.AddInId, new Guid(m_updaterGuid));
		}

		private void UpdateCurrentFlexibleElements()
		{
			// Collects every Opening in the document; GetFlexibleElements then narrows them to
			// this subclass's type.
			var openingIds = new FilteredElementCollector(Document).OfClass(typeof(Opening)).Select(e => e.Id)?.ToList();
			m_currentFlexibleElements = GetFlexibleElements(Document, openingIds);
		}

		/// <summary>
		/// Keeps only openings whose stored record names this CustomOpeningType and has a wall, and
		/// wraps each with CreateOpeningGeometry as its rebuild delegate; null or empty input gives
		/// an empty list.
		/// </summary>
		private List<CustomeOpening> GetFlexibleElements(Document doc, ICollection<ElementId> elementIds)
		{
			var elements = new List<CustomeOpening>();
			if (elementIds != null && elementIds.Count > 0)
			{
				for (int i = 0; i < elementIds.Count; i++)
				{
					var ele = doc.GetElement(elementIds.ElementAt(i));
					if (ele is Opening)
					{
						var opening = ele as Opening;
						if (opening != null)
						{
							ElementDB.FlexibleOpening.Get(doc, opening, out var wall, out var geo, out var type);
							if (type == CustomOpeningType && wall != null)
							{
								if (geo != null && doc.IsModifiable)
								{
									// Unpinning only happens in a modifiable document, ahead of
									// the shape possibly being deleted and replaced.
									geo.Pinned = false;
								}
								var custome = new CustomeOpening(type, opening, wall, geo, CreateOpeningGeometry);
								elements.Add(custome);
							}
						}
					}
				}
			}
			return elements;
		}

		public override void OnStartup()
		{
			base.OnStartup();
			// Openings and DirectShapes each trigger on deletion and on any change, so editing
			// either side of a pair rebuilds the pairs.
			UpdaterRegistry.RegisterUpdater(this);
			ElementClassFilter openingFilter = new ElementClassFilter(typeof(Opening));
			UpdaterRegistry.AddTrigger(GetUpdaterId(), openingFilter, Element.GetChangeTypeElementDeletion());
			UpdaterRegistry.AddTrigger(GetUpdaterId(), openingFilter, Element.GetChangeTypeAny());
			ElementClassFilter flexibleElementFilter = new ElementClassFilter(typeof(DirectShape));
			UpdaterRegistry.AddTrigger(GetUpdaterId(), flexibleElementFilter, Element.GetChangeTypeElementDeletion());
			UpdaterRegistry.AddTrigger(GetUpdaterId(), flexibleElementFilter, Autodesk.Revit.DB.Element.GetChangeTypeAny());

		}

		public override void OnExit()
		{
			base.OnExit();
			UpdaterRegistry.UnregisterUpdater(GetUpdaterId());
		}

		public void Execute(UIApplication app)
		{
			if (m_createFromType)
			{
				CreateFromType();
			}
			else
			{
				Logger.Debug("ai creation raised!");
				CreateFlexibleComponent();
			}
		}
		/// <summary>
		/// Updater entry: rebuilds all matching shapes, then deletes shapes left behind by deleted
		/// openings.
		/// </summary>
		public void Execute(UpdaterData data)
		{
			if (m_updatingFlexibleElements == true) return;
			Logger.Debug("UPDATE FLEXIBLE COMPONENTS(" + GetType().ToString() + ")");
			m_updatingFlexibleElements = true;
			var doc = data.GetDocument();
			// update opening geometry
			var openingIds = new FilteredElementCollector(SubApplication.Document).OfClass(typeof(Opening)).Select(e => e.Id)?.ToList();
			// Every matching opening is rebuilt on each trigger, not only the one that changed.
			var flexibleElements = GetFlexibleElements(doc, openingIds);
			if (flexibleElements != null)
			{
				// The try wraps the whole loop, so one failing rebuild skips the rest of the
				// openings for this pass.
				try
				{
					foreach (var ele in flexibleElements)
					{
						ele.UpdateGeometry(doc);
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Opening Updater: " + ex.Message);
				}
			}

			//flexible opening update
			try
			{
				// Deleted openings no longer show up in a document query, so the snapshot taken
				// before this transaction is searched for openings that are now invalid.
				if (data.GetDeletedElementIds().Count > 0)
				{
					if (m_currentFlexibleElements != null)
					{
						foreach (var ele in m_currentFlexibleElements)
						{
							if (ele.Opening == null ||(ele.Opening!=null && !ele.Opening.IsValidObject))
							{
								ele.DeleteGeometry(doc);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message ?? "");
			}
		}

		public override void OnDocumentOpenOrCreate(object? sender, RevitAPIPostDocEventArgs e)
		{
			base.OnDocumentOpenOrCreate(sender, e);
			m_extraInfoDirty = true;
			// A fresh event is bound to this handler for each opened or created document.
			m_externalEvent = ExternalEvent.Create(this);
			UpdateCreationTypes();
			UpdateCurrentFlexibleElements();
		}

		public override void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
		{
			base.OnDocumentChanged(sender, args);
			UpdateCreationTypes();
			m_extraInfoDirty = true;
			UpdateCurrentFlexibleElements();
			// Clears the updater guard once the transaction has committed, so the next change is
			// processed.
			m_updatingFlexibleElements = false;
		}

		public override void OnIdling()
		{
			base.OnIdling();
			// Both flags defer work to Idling, where the document can be read outside event
			// callbacks; each job runs once per burst of events.
			if (m_extraInfoDirty)
			{
				SyncLCCExtraInfos();
				m_extraInfoDirty = false;
			}
			if (m_selectionDirty)
			{
				UpdateSelection();
				m_selectionDirty = false;
			}
		}


		public override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			Logger.Debug("OnSelectionChanged(" + GetType().ToString() + ")");
			var selection = e.GetSelectedElements();
			// Only stored here; UpdateSelection resolves it on the next Idling.
			m_currentSelection = selection;
			m_selectionDirty = true;
		}
		/// <summary>
		/// Swaps each selected paired DirectShape for its opening, e.g. selection {shape 10, wall
		/// 5} where shape 10 belongs to opening 7 becomes {7, 5}. It returns early without touching
		/// the selection when the document has no openings.
		/// </summary>
		private void UpdateSelection()
		{
			try
			{
				var openings = new FilteredElementCollector(SubApplication.Document).OfClass(typeof(Opening))?.Cast<Opening>()?.ToList();
				if (openings == null || openings.Count == 0) return;
				HashSet<ElementId> selectionItems = new HashSet<ElementId>();
				if (m_currentSelection != null)
				{
					foreach (var ele in m_currentSelection)
					{
						selectionItems.Add(ele);
					}
				}
				foreach (var opening in openings)
				{
					ElementDB.FlexibleOpening.Get(SubApplication.Document, opening, out var wall, out var flexible, out var type);
					if (flexible != null && opening != null && type == CustomOpeningType && selectionItems.Contains(flexible.Id))
					{
						selectionItems.Add(opening.Id);
						selectionItems.Remove(flexible.Id);
					}
				}
				var uidoc = this.UIDocument;
				if (uidoc == null)
				{
					uidoc = new UIDocument(SubApplication.Document);
				}
				uidoc.Selection.SetElementIds(selectionItems);
				m_currentSelection = selectionItems;
			}
			catch (Exception ex)
			{
				Logger.Error("FlexibleOpeningCreation::UpdateSelection:" + ex.Message);
			}
		}
		/// <summary>
		/// Checks the symbol, the wall under the point and the wall's level in turn; any missing
		/// piece logs and returns without raising the event.
		/// </summary>
		protected void TryDrawSingleFamilyInstance (ViewerEvent.DrawSingleFamilyInstanceData creationData)
		{
			if (creationData == null)
			{
				Logger.Error("TryDrawSingleFamilyInstance: creationData missing!");
				return;
			}

			m_currentCreationType = SubApplication.Document?.GetElement(new ElementId(creationData.SymbolId)) as FamilySymbol;

			if (m_currentCreationType == null)
			{
				Logger.Error("TryDrawSingleFamilyInstance: FamilySymbol Not Found!");
				return;
			}

			var p = Util.UnityToInternalCoordinate(creationData.x, creationData.y, creationData.z);
			m_drawCenter = m_creationPoint = p;
			m_currentHostWall = Util.GetWallFromPoint(m_creationPoint);
			if (m_currentHostWall == null) {
				Logger.Error("TryDrawSingleFamilyInstance: Host wall not found!");
				return;
			}
			m_level = m_currentHostWall.LevelId == null ? null : SubApplication.Document?.GetElement(m_currentHostWall.LevelId) as Level;
			if (m_level == null) {
				Logger.Error("TryDrawSingleFamilyInstance: level of wall missing!");
				return;
			}
			// Picks the single-instance path for the Execute call raised below.
			m_createFromType = true;
			if (m_externalEvent == null)
			{
				m_externalEvent = ExternalEvent.Create(this);
			}
			m_externalEvent?.Raise();
		}
		/// <summary>
		/// Places one hosted instance of m_currentCreationType in its own transaction, using the
		/// wall and level that TryDrawSingleFamilyInstance stored.
		/// </summary>
		private void CreateFromType()
		{
			try
			{
				//creation position
				using (Transaction transaction = new Transaction(SubApplication.Document, "CreateFromType" + GetType().ToString()))
				{
					transaction.Start();
					var offset_position = new XYZ(m_drawCenter.X, m_drawCenter.Y, m_drawCenter.Z + m_level.Elevation);
					//creation
					if (m_currentCreationType != null && !m_currentCreationType.IsActive)
					{
						m_currentCreationType.Activate();
					}
					var instance = MainApplication.Document?.Create?.NewFamilyInstance(offset_position, m_currentCreationType, m_currentHostWall, StructuralType.NonStructural);
					transaction.Commit();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message);
			}
			// Runs even when placement failed, so the viewer is always resynced and the stored
			// point is consumed.
			m_extraInfoDirty = true;
			m_creationPoint = null;
		}

		/// <summary>
		/// Expects a flat float list of seven values per opening: from x, y, z, to x, y, z, then
		/// height in meters; e.g. 14 values give two items.
		/// </summary>
		protected void TryDrawFlexibleInstances(ViewerEvent.DrawAIFamilyInstancesData drawData)
		{
			var creationData = drawData?.CreationData;
			if (creationData == null || creationData.Count == 0) return;
			CurrentAICreationItems.Clear();
			var data = creationData;
			try
			{
				// A trailing group shorter than seven throws on indexing; the catch below then
				// logs and the event is not raised, while earlier groups stay in
				// CurrentAICreationItems.
				for (int i = 0; i < data.Count; i += 7)
				{
					var from = Util.UnityToInternalCoordinate(data[i + 0], data[i + 1], data[i + 2]);
					var to = Util.UnityToInternalCoordinate(data[i + 3], data[i + 4], data[i + 5]);
					var height = UnitUtils.ConvertToInternalUnits(data[i + 6], UnitTypeId.Meters);
					CurrentAICreationItems.Add((from, to, height));
				}
				m_createFromType = false;
				if (m_externalEvent == null)
				{
					m_externalEvent = ExternalEvent.Create(this);
				}
				m_externalEvent.Raise();
			}
			catch (Exception ex)
			{
				Logger.Error("TryDrawFlexibleInstances: " + ex.Message);
			}

		}
		/// <summary>
		/// Creates one opening per AI item, each in its own transaction, so a failing item is
		/// logged and skipped while the others still commit. OnAICreationResult gets true only when
		/// at least one opening was made.
		/// </summary>
		private void CreateFlexibleComponent()
		{
			bool canUpdateExisted = false;
			int counter = 0;
			if (CurrentAICreationItems == null || CurrentAICreationItems.Count == 0)
			{
				canUpdateExisted = true;
			}
			if (!canUpdateExisted)
			{
				for (var i = 0; i < CurrentAICreationItems.Count; i++)
				{
					var item = CurrentAICreationItems[i];
					try
					{
						var doorCenter = item.Item1; ;
						var openingWidth = item.Item3;
						// GetHostWall overwrites the centre and width; only the height is taken
						// straight from the item.
						m_currentHostWall = GetHostWall(item, out doorCenter, out openingWidth);
						var openingHeight = item.Item3;
						if (m_currentHostWall == null)
						{
							Logger.Error($"CreateFrowOpening: wall still missing!");
							continue;
						}
						Logger.Debug($"CreateFrowOpening: wall found!");
						var curve = ((m_currentHostWall.Location) as LocationCurve).Curve;
						var direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
						// The two points are diagonal corners of the rectangle in the wall plane,
						// e.g. centre (0,0,3), direction (1,0,0), width 4, height 7 give (2,0,6.5)
						// and (-2,0,-0.5).
						var openingStart = doorCenter + direction * openingWidth / 2 + XYZ.BasisZ * openingHeight / 2;
						var openingEnd = doorCenter - direction * openingWidth / 2 - XYZ.BasisZ * openingHeight / 2;
						
						using (Transaction transaction = new Transaction(MainApplication.Document, "create custom opening and geometry"))
						{
							transaction.Start();
							var opening = MainApplication.Document?.Create?.NewOpening(m_currentHostWall, openingStart, openingEnd);
							// The solid is built inside the same transaction, so the opening and
							// its DirectShape commit or fail together.
							var custom = new CustomeOpening(CustomOpeningType, opening, m_currentHostWall,null, CreateOpeningGeometry);
							custom.UpdateGeometry(SubApplication.Document);
							counter++;
							transaction.Commit();
						}


					}
					catch (Exception ex)
					{
						Logger.Error("CreateFrowOpening:" + ex.Message);
					}
				}
			}
			if (counter <= 0)
			{
				Logger.Error("no ai elements created!");
				canUpdateExisted = true;
			}
			m_extraInfoDirty = true;
			m_creationPoint = null;
			OnAICreationResult(!canUpdateExisted);
		}
		/// <summary>
		/// Returns the material named CreationMaterialName, or else duplicates the first material
		/// under that name and colours it; an empty material list gives InvalidElementId. Duplicate
		/// edits the document, so callers must hold an open transaction.
		/// </summary>
		private ElementId GetMaterialId(Document document)
		{
			Logger.Debug("----------GetMaterialId--------------");
			IEnumerable<Material> materials = new FilteredElementCollector(SubApplication.Document).OfClass(typeof(Material))?.Cast<Material>()?.ToList();
			var brickMaterial = materials?.Where(m => m.Name == CreationMaterialName)?.FirstOrDefault();
			if (brickMaterial != null && brickMaterial.IsValidObject)
			{
				Logger.Debug($"exist material found:{brickMaterial.Name} == {CreationMaterialName}");
				return brickMaterial.Id;
			}
			var existingMaterial = materials?.FirstOrDefault();
			if (existingMaterial != null && existingMaterial.IsValidObject)
			{
				brickMaterial = existingMaterial.Duplicate(CreationMaterialName);
				brickMaterial.Color = new Color(199, 123, 30);
				if (brickMaterial != null)
				{
					Logger.Debug("dumplicate material form " + existingMaterial.Name);
					return brickMaterial.Id;
				}
			}
			return ElementId.InvalidElementId;
		}
		/// <summary>
		/// Builds a frame-like solid by sweeping a 70 mm square profile around the opening's
		/// rectangle; null wall curve or rectangle lookup failure returns null.
		/// </summary>
		protected virtual Solid CreateOpeningSolid(Wall hostWall, Opening opening)
		{
			var curve = (hostWall?.Location as LocationCurve)?.Curve;
			if (curve == null)
			{
				Logger.Error("UpdateGeometry: wall curve - location curve missing!");
				return null;
			}
			if (!Util.TryGetRectBoundary(opening, out var center, out var egdeLength1, out var egdeLength2))
			{
				Logger.Error("FlexibleWindow.UpdateGeometry: TryGetRectBoundary failed!");
				return null;
			}
			var direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
			// Horizontal wall normal; together with BasisZ it spans the plane perpendicular to the
			// wall's run, where the sweep profile lies.
			var normal = direction.CrossProduct(XYZ.BasisZ);

			// The four rectangle corners run one, two, three, four around the opening in the wall
			// plane, using the edge lengths along the wall and vertically.
			var one = center + direction * egdeLength1 / 2 + XYZ.BasisZ * egdeLength2 / 2;
			var two = center - direction * egdeLength1 / 2 + XYZ.BasisZ * egdeLength2 / 2;
			var three = center - direction * egdeLength1 / 2 - XYZ.BasisZ * egdeLength2 / 2;
			var four = center + direction * egdeLength1 / 2 - XYZ.BasisZ * egdeLength2 / 2;

			// From here the edge lengths are reused as the profile side: 70 mm, about 0.2297 ft in
			// internal units.
			egdeLength2 = egdeLength1 = UnitUtils.ConvertToInternalUnits(70, UnitTypeId.Millimeters);

			// The profile is centred on corner one and lies across the first path edge one to two,
			// as the sweep expects at the path start.
			var flexible1 = one + normal * egdeLength1 / 2 + XYZ.BasisZ * egdeLength2 / 2;
			var flexible2 = one - normal * egdeLength1 / 2 + XYZ.BasisZ * egdeLength2 / 2;
			var flexible3 = one - normal * egdeLength1 / 2 - XYZ.BasisZ * egdeLength2 / 2;
			var flexible4 = one + normal * egdeLength1 / 2 - XYZ.BasisZ * egdeLength2 / 2;

			var loop = CurveLoop.Create(new List<Curve>()
			{
				Autodesk.Revit.DB.Line.CreateBound(one,two),
				Autodesk.Revit.DB.Line.CreateBound(two,three),
				Autodesk.Revit.DB.Line.CreateBound(three,four),
				Autodesk.Revit.DB.Line.CreateBound(four,one),
			});
			var swapLoop = CurveLoop.Create(new List<Curve>()
			{
				Autodesk.Revit.DB.Line.CreateBound(flexible1,flexible2),
				Autodesk.Revit.DB.Line.CreateBound(flexible2,flexible3),
				Autodesk.Revit.DB.Line.CreateBound(flexible3,flexible4),
				Autodesk.Revit.DB.Line.CreateBound(flexible4,flexible1),
			});
			var swapLoops = new List<CurveLoop> { swapLoop };
			var solidOptions = new SolidOptions(m_materialId, ElementId.InvalidElementId);
			// Profile index 0 is placed at path parameter 0, the start of the first edge.
			return GeometryCreationUtilities.CreateSweptGeometry(loop, 0, 0, swapLoops, solidOptions);
		}
		public delegate DirectShape OpeningGeometryCreation(Wall hostWall, Opening opening);
		/// <summary>
		/// Builds the solid and wraps it in a new DirectShape of CreationCategory, which needs an
		/// open transaction; each shape gets a fresh ApplicationDataId.
		/// </summary>
		protected DirectShape CreateOpeningGeometry(Wall hostWall, Opening opening)
		{
			if (m_materialId == ElementId.InvalidElementId)
			{
				m_materialId = GetMaterialId(SubApplication.Document);
			}
			var solid = CreateOpeningSolid(hostWall, opening);
			if (solid != null)
			{
				DirectShape direct = DirectShape.CreateElement(SubApplication.Document, new ElementId(CreationCategory));
				direct.ApplicationId = MainApplication.AddInId.ToString();
				direct.ApplicationDataId = "lcc_flexible_component_" + Guid.NewGuid().ToString();
				direct.SetShape(new List<GeometryObject> { solid });
				return direct;
			}
			return null;
		}
		/// <summary>
		/// Checks type, height, width, stored point and host wall in that order and returns the
		/// first failure. On OK it caches the wall and draw centre and converts sizes to
		/// millimetres, e.g. width 3 ft becomes 914.4.
		/// </summary>
		public EBuildElementCreationStatus GetCreationStatus(FamilySymbol type, BuiltInParameter builtInWidthParameterType, BuiltInParameter builtInHeightParameterType)
		{
			if (type == null)
			{
				return EBuildElementCreationStatus.Error_TypeMissing;
			}
			if (!Util.TryGetDoubleParameter(type, builtInHeightParameterType, out var height))
			{
				return EBuildElementCreationStatus.Error_HeightParameterError;
			}
			if (!Util.TryGetDoubleParameter(type, builtInWidthParameterType, out var width))
			{
				return EBuildElementCreationStatus.Error_WidthParameterError;
			}
			if (m_creationPoint == null)
			{
				return EBuildElementCreationStatus.Error_NeedPosition;
			}
			var wall = Util.GetWallFromPoint(m_creationPoint, m_viewerCameraPosition);
			if (wall == null)
			{
				return EBuildElementCreationStatus.Error_HostWallMissing;
			}
			m_currentHostWall = wall;
			m_drawCenter = new XYZ(m_creationPoint.X, m_creationPoint.Y, m_creationPoint.Z);
			CurrentTypeWidth = UnitUtils.ConvertFromInternalUnits(width, UnitTypeId.Millimeters);
			CurrentTypeHeight = UnitUtils.ConvertFromInternalUnits(height, UnitTypeId.Millimeters);
			return EBuildElementCreationStatus.OK;
		}
		protected void UpdateCreationTypes()
		{
			// Refreshes the family types of CreationCategory that the viewer can offer for
			// placement.
			CurrentCreationTypes = new FilteredElementCollector(SubApplication.Document).OfClass(typeof(FamilySymbol))?.OfCategory(CreationCategory)?.Cast<FamilySymbol>()?.ToList();
		}
		/// <summary>
		/// Sends x, y, z in viewer coordinates for every instance of CreationCategory that has a
		/// point location, three floats per instance; if an exception stops the loop, the positions
		/// gathered so far are still sent.
		/// </summary>
		private void SyncLCCExtraInfos()
		{
			if (SubApplication.Document == null) return;
			var instances = new FilteredElementCollector(SubApplication.Document).OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))?.OfCategory(CreationCategory)?.Cast<Autodesk.Revit.DB.FamilyInstance>();
			if (instances == null) return;
			Logger.Debug($"sync instances count:{instances.Count()}");
			List<float> data = new List<float>();
			try
			{
				foreach (var instance in instances)
				{
					var center = (instance.Location as LocationPoint)?.Point;
					if (center != null)
					{
						center = Util.InternalToUnityCoordinate(center);
						data.Add((float)center.X);
						data.Add((float)center.Y);
						data.Add((float)center.Z);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message);
			}
			SyncInstancePositions(data);
		}
		public UpdaterId GetUpdaterId()
		{
			return m_updaterId;
		}
		public ChangePriority GetChangePriority()
		{
			// Places this updater in the doors, openings and windows stage of updater ordering.
			return ChangePriority.DoorsOpeningsWindows;
		}

		public string GetUpdaterName()
		{
			return "Flexible Opening Updater(" + GetType().ToString() + ")";
		}
		public string GetAdditionalInformation()
		{
			return "maintance opening and directshape to act like a window/door(" + GetType().ToString() + ").";
		}
		public abstract string GetName();
		/// <summary>
		/// Pairs an opening with its host wall and DirectShape and holds the delegate that
		/// regenerates the shape.
		/// </summary>
		protected class CustomeOpening
		{
			public Opening Opening { get; private set; }
			public Wall HostWall { get; private set; }
			public DirectShape Geometry { get; private set; }
			private OpeningGeometryCreation m_solidCreation { get; }
			private ECustomOpeningType m_customType { get; }

			public CustomeOpening(
				ECustomOpeningType customType, 
				Opening opening, Wall hostWall, 
				DirectShape geometry = null, 
				OpeningGeometryCreation solidCreation = null)
			{
				this.HostWall = hostWall;
				this.Opening = opening;
				this.Geometry = geometry;
				this.m_solidCreation = solidCreation;
				this.m_customType = customType;
			}
			/// <summary>
			/// Deletes the known shape, or else the one found through the opening's stored record;
			/// Geometry is cleared afterwards even if deletion failed.
			/// </summary>
			public void DeleteGeometry(Document doc)
			{
				if (Opening == null) return;
				try
				{
					if (Geometry != null)
					{
						doc.Delete(Geometry.Id);
					}
					else
					{
						//when can't find peresister data, find in document
						DirectShape geo = null;
						ElementDB.FlexibleOpening.Get(doc, Opening, out var validhost, out geo, out var type);
						if (geo != null)
						{
							doc.Delete(geo.Id);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Error("get element data error:" + ex.Message);
				}
				Geometry = null;
			}
			/// <summary>
			/// The new shape is built before the old one is deleted, so a null result from the
			/// delegate leaves the existing shape in place; the new link is then saved against the
			/// opening.
			/// </summary>
			public void UpdateGeometry(Document doc)
			{
				if (HostWall == null)
				{
					Logger.Error("UpdateGeometry: wall missing!");
					return;
				}
				if (Opening == null)
				{
					Logger.Error("UpdateGeometry: opening missing!");
					return;
				}
				var geo = m_solidCreation?.Invoke(HostWall, Opening);
				if (geo != null)
				{
					this.DeleteGeometry(doc);
					try
					{
						ElementDB.FlexibleOpening.Save(Opening, HostWall, geo, m_customType);
						this.Geometry = geo;
					}
					catch (Exception ex)
					{
						Logger.Error("save element data error:" + ex.Message);
					}

				}
			}
		}

		/// <summary>
		/// Hook for subclasses; true means at least one AI opening was created.
		/// </summary>
		protected virtual void OnAICreationResult(bool success)
        {
        }
    }
}
