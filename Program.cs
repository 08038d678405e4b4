using System;
using System.Linq;
using Listen;
using NorviVo;

/// <summary>
/// The start: the first argument that is not the language (-1=xx) picks the part. None runs the
/// host's EBICS jobs; "listen" the code-list job; "finnova" and "sellaza" extract the e-documents
/// of the file that follows.
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string[] words = args.Where(a => !a.StartsWith("-1=")).ToArray();
        switch (words.Length == 0 ? string.Empty : words[0].ToLower())
        {
            case "listen":
                new ClassElStreichliste1().RunJob();
                break;
            case "finnova":
                new ClassFinnovaEDocs(words[1]).RunJob();
                break;
            case "sellaza":
                new ClassSellazaEBankingEDocs(words[1]).RunJob();
                break;
            default:
                new ClassEbicsClientAppl().run();
                break;
        }
    }
}
