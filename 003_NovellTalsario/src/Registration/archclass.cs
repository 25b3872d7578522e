using System;
using System.Collections;

namespace Novell.Talsario.Registration
{
    /// <summary>
    /// FromString upper-cases its input before matching, so XML values must spell these names in
    /// any case, e.g. "x86_64" gives X86_64.
    /// </summary>
    public enum Arch
    {
        I386, I486, I586, I686,
        ATHLON,				// 32bit applications
        X86_64,				// 64bit applications running on 64bit OS.
        IA32E,				// 64bit applications running on 64bit Itanium OS.
        PPC, PPC64,
        S390, S390X,
        MIPS, MIPS64,
        PARISC, PARISC64,
        Unknown				// Can run on any platforms. Eg: Bash scripts
    }

    public class ArchUtil
    {
        /**
         * This hashtable stores the architecture compatibility of different architecture
         * Eg: <I586, I486> This indicates that the running machine in I586 process but
         * supports I486 arch also.
         * It means that I586 architecture arch I486 architecture
         * This info is used while parsing the ostargets.xml to find out whether corresponding
         * ostarget entry for the running OS
         */
        private static Hashtable /* <Arch, Arch> */ archCompat = new Hashtable();

        static ArchUtil()
        {
            // Specify the architecture compatibility. Based on the architecture compatibility
            // the proper ostarget entry will be selected.
            archCompat[Arch.I486] = Arch.I386;
            archCompat[Arch.I586] = Arch.I486;
            archCompat[Arch.I686] = Arch.I586;
            archCompat[Arch.ATHLON] = Arch.I686;
            archCompat[Arch.X86_64] = Arch.ATHLON;
            archCompat[Arch.IA32E] = Arch.I686;
            archCompat[Arch.PPC64] = Arch.PPC;
            archCompat[Arch.S390X] = Arch.S390;
        }
        /**
         * @arg Given a and b
         * @return how different a is from b. Architectures are not
         *         distinguished, so 0 (equal) is always returned.
         */
        public static int GetCompatability(Arch a, Arch b)
        {
            //  We do not understand difference between ia32 archs.
            return 0;
        }

        /**
         * Parse string to arch
         */
        public static Arch FromString(String arch)
        {
            // Upper-cases with the invariant culture, so the result does not depend on the current
            // culture. An unknown name throws ArgumentException, and null throws
            // NullReferenceException.
            return (Arch)Enum.Parse(typeof(Arch), arch.ToUpperInvariant());

        }

        /**
         * Parse arch to lowercase string
         */
        public static String ToString(Arch arch)
        {
            // Because this lower-cases, FromString(ToString(a)) returns a for every member.
            return arch.ToString().ToLowerInvariant();
        }
    }
}
