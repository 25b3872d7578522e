/*
 * Decides whether a host name matches a certificate common name, ignoring case and comparing
 * dot-separated labels. A leading '*' in the common name enables wildcard matching. Otherwise the
 * names must match exactly, except that a single label may match the first label of a multi-label
 * name.
 */
using System;

namespace Novell.Talsario.SystemUpdate
{
    public class HostNameValidator
    {
        public static Boolean Matches(String hostName, String commonName)
        {
            hostName = hostName.ToLower();
            commonName = commonName.ToLower();
            Char[] delimiters = new Char[] { '.' };
            String[] hostNames = hostName.Split(delimiters);
            String[] commonNames = commonName.Split(delimiters);

            // Only a '*' at position 0 turns on wildcards, so "host.*.com" falls to the exact
            // comparison below. With a leading '*' the first labels are never compared.
            // "a.example.com" matches "*.example.com", but "a.b.example.com" does not, because the
            // label counts differ.
            int first = commonName.IndexOf("*");
            if (first == 0)
            {
                if (hostNames.Length != commonNames.Length)
                {
                    return false;
                }
                for (int i = 1; i < hostNames.Length; i++)
                {
                    if (!MatchWildCards(hostNames[i], commonNames[i]))
                    {
                        return false;
                    }
                }
            }
            else if ((commonNames.Length > 1 && hostNames.Length > 1) || commonNames.Length == hostNames.Length)
            {
                return hostName.Equals(commonName);
            }
            else
            {
                // One side is a single label and the other has several. The single label must
                // equal the first label of the other, so "host" matches "host.example.com".
                if (!commonNames[0].Equals(hostNames[0]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each '*' splits the template. The first fragment must start the name, later fragments
        /// are searched forward, and the text after the last '*' must end what remains. For "web01"
        /// and "web*1", "web" is found at 0 and leaves "01", which ends with "1", so it matches.
        /// </summary>
        private static Boolean MatchWildCards(String name, String template)
        {
            Int32 first = template.IndexOf("*");

            if (first == -1)
            {
                return name.Equals(template);
            }

            Boolean anchorAtBeginning = true;
            String start = "";
            String template2 = template;

            while (first != -1)
            {
                start = template2.Substring(0, first);

                template2 = template2.Substring(first + 1);

                Int32 index = name.IndexOf(start);

                if (index == -1 || (anchorAtBeginning && index != 0))
                    return false;

                anchorAtBeginning = false;

                name = name.Substring(index + start.Length);

                first = template2.IndexOf("*");
            }

            return name.EndsWith(template2);
        }
    }
}
