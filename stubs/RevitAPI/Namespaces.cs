// Stand-in for Autodesk Revit API: namespaces the add-in imports but takes nothing from.
namespace Autodesk.Revit.DB.Architecture { internal static class _NsArchitecture { } }

namespace Autodesk.Revit.DB.Mechanical { internal static class _NsMechanical { } }
