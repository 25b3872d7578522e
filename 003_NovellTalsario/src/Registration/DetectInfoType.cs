/*
 * Internal kinds: three logical combinators, then File, OSVerion, RegistryValue and Root.
 */
namespace Novell.Talsario.Registration
{
    internal enum DetectInfoType
    {
        And,
        Or,
        Not,
        File,
        OSVerion,
        RegistryValue,
        Root
    }
}
