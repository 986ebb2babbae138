// Namespaces some SDK files import; nothing is used from them.
namespace LCCUtility { }
namespace LCCBase { }
namespace GARNOTIX { }
