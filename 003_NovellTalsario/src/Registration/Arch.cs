/*
 * Processor architectures by value: None is 0, Unknown is -1, and the named ones run from 1 to 12.
 */
namespace Novell.Talsario.Registration
{
    public enum Arch
    {
        Unknown = -1,
        None = 0,
        I386 = 1,
        I486 = 2,
        I586 = 3,
        I686 = 4,
        X86_64 = 5,
        IA32E = 6,
        ATHLON = 7,
        PPC = 8,
        PPC64 = 9,
        S390 = 10,
        S390X = 11,
        IA64 = 12
    }
}
