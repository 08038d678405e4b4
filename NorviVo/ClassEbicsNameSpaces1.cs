namespace NorviVo
{
    using System;
    using System.Windows.Forms;
 
    /// <summary>
    /// ebicsXmlns for the namespaces used by EbicsClientAPP (depends on 
    /// the ebics protocol version).
    /// </summary>
    static class ClassEbicsNameSpaces1
    {
        /// <summary>
        /// Maps a protocol version such as "H004" to its XML namespace; the match is exact and
        /// case-sensitive.
        /// </summary>
        public static string GetEbicsXmlns(string ebicsVersion)
        {
            switch (ebicsVersion)
            {
                case "H003":
                    return "http://www.ebics.org/H003";
                case "H004":
                    return "urn:org:ebics:H004";
               // Any other version, null included, throws rather than returning a default.
               default:
                    throw new Exception(string.Format("Unknown ebicsVersion '{0}'.", ebicsVersion));
            }
        }
    }
}
