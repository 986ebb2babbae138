// Names the SDK uses for its own types, joined to the types that define them (one alias each).
// An alias here wins over "using System.Threading;" (System.Threading.Barrier) in the files that use Barrier.
global using PathNode = SplatRenderer;
global using GaussianSplatRenderer = SplatRenderer;
global using Candidate = WeightedNode;
global using FrameContext = EditFlags;
global using Barrier = Plane3;
global using NodeLevel = SplatNodeLevel;
global using SplatAttributeRanges = SplatParamRanges;
global using ShaderProps = ShaderPropertyIds;
global using ClipData = ShapeInstance;
global using ColliderConfig = OctreeNode;
global using IRenderHandler = UsageFlags;
global using BvhNode2 = BoundingNode;
global using StructOperationType = RensaVia.OperationMode;
