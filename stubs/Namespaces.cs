// Stand-in: the namespaces of the agent framework and of the agent's other parts that the
// project's files import but use nothing from. Compiled into each assembly whose files import them.
namespace Novell.Talsario.Common { }
namespace Novell.Talsario.Common.TALSARIO_22_8 { }
namespace Novell.Talsario.Common.ZCM_11_4_0 { }
namespace Novell.Talsario.Xplat.Aei.Core { }
namespace Novell.Talsario.Resolver.Config { }
namespace Novell.Talsario.SystemUpdate.Shared { }
namespace Novell.Talsario.SystemUpdate.Sqlite.Services { }
namespace Novell.Talsario.SystemUpdate.Core { }
namespace Novell.Talsario.SystemUpdate.ZenUpdater.Utility { }
namespace SystemUpdate.Logger { }
namespace Debug { }
namespace Novell.Talsario.Zmd { }
namespace Novell.Talsario.SystemUpdate.VO.V1 { }
namespace Novell.Talsario.SystemUpdate.BC { }
namespace Novell.Talsario.SystemUpdate.NormalizedConfigDB { }
namespace Novell.Talsario.SystemUpdate.UpdateTransfer { }
namespace Novell.Talsario.SystemUpdateService.Channel { }
namespace Novell.Talsario.SystemUpdateService.ClientApp { }
namespace Novell.Talsario.SatelliteRoles { }
