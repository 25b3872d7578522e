namespace Novell.Talsario
{
    using Novell.Talsario.SystemUpdate;
    using Novell.Talsario.SystemUpdate.BC;
    using Novell.Talsario.SystemUpdate.NormalizedConfigDB;
    using Novell.Talsario.SystemUpdate.ZenUpdater;
    using Registration;
}
