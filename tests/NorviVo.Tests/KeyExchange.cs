using System.IO;
using System.Xml;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// The contract dialog's key exchange steps as its handlers (FormEbicsContract1) run them,
    /// against the bank stand-in (bank "98", host CSEBICS). Each step stores its state on success.
    /// </summary>
    static class KeyExchange
    {
        internal const string Ok = "000000 [EBICS_OK] 000000";

        internal static ClassClientConfiguration NewContract(string dbDir, Bank bank, string partnerId, string userId)
        {
            var config = new ClassClientConfiguration(Path.Combine(dbDir, "SELLAZA.Ebics.001"));
            config.LoadConfigData();
            config.SaveDataTableInstitute("98", "http", "localhost", "EBICS.aspx", bank.Port, "CSEBICS", partnerId, userId, "EBICS Testbank", "localhost", "H004");
            return config;
        }

        /// <summary>Validates and posts the request, returns header return code, report text code and body return code.</summary>
        internal static string Post(Bank bank, string xml, out string response)
        {
            new ClassTestEbicsMessage1(xml).AnalyseMessage();
            new ClassHttp().Post("http", "localhost", bank.Port, "EBICS.aspx", xml, out response);
            new ClassTestEbicsMessage1(response).AnalyseMessage();
            var doc = new XmlDocument();
            doc.LoadXml(response);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("e", ClassEbicsNameSpaces1.GetEbicsXmlns("H004"));
            string report = doc.SelectSingleNode("//e:header//e:ReportText", ns).InnerText;
            return doc.SelectSingleNode("//e:header//e:ReturnCode", ns).InnerText + " "
                + report.Substring(0, report.IndexOf(']') + 1) + " "
                + doc.SelectSingleNode("//e:body/e:ReturnCode", ns).InnerText;
        }

        static string Step(ClassClientConfiguration config, Bank bank, ClassOrderTypeBaseData msg, int state)
        {
            string xml, response;
            msg.CreateXml(out xml);
            string codes = Post(bank, xml, out response);
            if (codes == Ok)
            {
                config.SaveInitstate(ref state);
            }
            return codes;
        }

        internal static string Ini(ClassClientConfiguration c, Bank bank, string p, string u)
        {
            return Step(c, bank, new ClassOrderTypeIniData("CSEBICS", p, u, c, "H004"), 1);
        }

        internal static string Hia(ClassClientConfiguration c, Bank bank, string p, string u)
        {
            return Step(c, bank, new ClassOrderTypeHiaData("CSEBICS", p, u, c, "H004"), 2);
        }

        internal static void KeyLetter(ClassClientConfiguration c, string p, string u, string htmlFile)
        {
            new ClassKeyLetter(c.keysIni, c.keysHiaAuth, c.keysHiaCryp).CreateHtmlLetter(p, u, htmlFile);
            int state = 3;
            c.SaveInitstate(ref state);
        }

        internal static string Hpb(ClassClientConfiguration c, Bank bank, string p, string u)
        {
            string xml, response;
            new ClassOrderTypeHpbData("CSEBICS", p, u, c, "H004").CreateXml(out xml);
            new ClassXmlSigning(c.keysIni, c.keysHiaAuth, c.keysHiaCryp, "H004").SignHpbRequest(xml, out xml);
            string codes = Post(bank, xml, out response);
            if (codes == Ok)
            {
                new ClassResponseTypeHpbData(response, c, "H004").ParseResponse();
                int state = 4;
                c.SaveInitstate(ref state);
            }
            return codes;
        }

        /// <summary>FormBankKeys' accept button, then the dialog's state 5.</summary>
        internal static void AcceptKeys(ClassClientConfiguration c)
        {
            c.AcceptKey();
            bool accepted;
            c.GetSchluesselDaten4TextBox(out accepted);
            int state = 5;
            if (accepted)
            {
                c.SaveInitstate(ref state);
            }
        }

        internal static ClassClientConfiguration ToState5(string dbDir, Bank bank, string partnerId = "PARTNER1", string userId = "USER1")
        {
            ClassClientConfiguration c = NewContract(dbDir, bank, partnerId, userId);
            Assert.Equal(Ok, Ini(c, bank, partnerId, userId));
            Assert.Equal(Ok, Hia(c, bank, partnerId, userId));
            KeyLetter(c, partnerId, userId, Path.Combine(dbDir, "letter.html"));
            Assert.Equal(Ok, Hpb(c, bank, partnerId, userId));
            AcceptKeys(c);
            return c;
        }

        /// <summary>The init state stored in the contract file.</summary>
        internal static int State(string dbDir)
        {
            var c = new ClassClientConfiguration(Path.Combine(dbDir, "SELLAZA.Ebics.001"));
            c.LoadConfigData();
            string s;
            int port, state;
            c.GetContractParameters(out s, out s, out s, out s, out port, out s, out s, out s, out state, out s);
            return state;
        }
    }
}
