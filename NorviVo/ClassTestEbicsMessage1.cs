/*
 * Checks a message string only by parsing it and matching its root element's local name and
 * namespace against two fixed lists. It keeps a one-line verdict, which DisplayDebugResult logs
 * together with the title and the full message.
 */
using System;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// Checks a message before it is sent or after it arrives: well-formed XML with a known EBICS
    /// root element in a known EBICS namespace (no schema files). The result goes to the debug log.
    /// </summary>
    class ClassTestEbicsMessage1
    {
        /// <summary>
        /// Matched exactly and case-sensitively by Array.IndexOf against the root's local name.
        /// </summary>
        private static readonly string[] knownRootElements = {
            "ebicsRequest", "ebicsUnsecuredRequest", "ebicsUnsignedRequest", "ebicsNoPubKeyDigestsRequest",
            "ebicsResponse", "ebicsKeyManagementResponse", "ebicsHEVRequest", "ebicsHEVResponse" };
        private static readonly string[] knownNamespaces = {
            "http://www.ebics.org/H000", "http://www.ebics.org/H003", "urn:org:ebics:H004" };

        private string message;
        /// <summary>
        /// Stays at this text until AnalyseMessage runs, so logging first shows that no check took
        /// place.
        /// </summary>
        private string result = "Not analysed.";

        public ClassTestEbicsMessage1(string message)
        {
            this.message = message;
        }

        public void AnalyseMessage()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(message);
                XmlElement root = doc.DocumentElement;
                // The name is tested before the namespace, so a root that fails both is reported
                // only for its name.
                if (Array.IndexOf(knownRootElements, root.LocalName) < 0)
                {
                    result = string.Format("Error: unknown root element '{0}'.", root.LocalName);
                }
                else if (Array.IndexOf(knownNamespaces, root.NamespaceURI) < 0)
                {
                    result = string.Format("Error: unknown namespace '{0}' of '{1}'.", root.NamespaceURI, root.LocalName);
                }
                else
                {
                    result = string.Format("OK: '{0}' in '{1}'.", root.LocalName, root.NamespaceURI);
                }
            }
            catch (Exception ex)
            {
                // Exceptions here come from LoadXml or from reading its root, so all of them are
                // reported as not well-formed.
                result = string.Format("Error: not well-formed XML: {0}", ex.Message);
            }
        }

        public void DisplayDebugResult(string title)
        {
            ClassLogger.DebugLog(string.Format("{0}\r\n{1}\r\n{2}", title, result, message));
        }
    }
}
