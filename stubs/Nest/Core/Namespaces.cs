// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
// Namespaces the battle core imports but uses nothing from.

namespace Nest.Core.Domain.Grid { internal class P { } }
namespace Nest.Core.Loading { internal class P { } }
namespace Nest.Core.Rendering.GUIElements { internal class P { } }
namespace Nest.Core.Factories { internal class P { } }
namespace Nest.Core.Compliance { internal class P { } }
namespace Nest.Core.Compliance.Data { internal class P { } }
namespace Nest.Containers.Grids.Model { internal class P { } }
namespace Nest.Core.Domain.Data.Selectors { internal class P { } }
namespace Nest.Core.Domain.Data.Attributes { internal class P { } }
