using System.IO;
using System.Xml;
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Start;

public class AvvioTests
{
    [Fact]
    public void LaRichiestaDiUnaCopiaSiLeggeUnaVoltaSola()
    {
        var cartella = Directory.CreateTempSubdirectory("braletra-copia-").FullName;
        try
        {
            // "--altro" does not survive, while the other options keep their values in order.
            RichiestaDaUnaCopia.Scrivi(new[] { "--apri", "PuliziaPage", "--altro", "--sistemalo", "spazio.pulizia" }, cartella);

            Assert.Equal(new[] { "--apri", "PuliziaPage", "--sistemalo", "spazio.pulizia" }, RichiestaDaUnaCopia.Leggi(cartella));
            // Reading consumes the request, so the second read finds nothing.
            Assert.Null(RichiestaDaUnaCopia.Leggi(cartella));
        }
        finally { Directory.Delete(cartella, true); }
    }

    [Fact]
    public void LAttivitaPianificataAvviaIlProgrammaConLaSentinella()
    {
        var exe = @"C:\Program Files\BraleTra\BraleTra.exe";
        var doc = new XmlDocument();
        // A fixed user and date keep the XML the same on every run.
        doc.LoadXml(SentinellaPianificata.XmlAttivita(exe, @"PC\Anna", new DateTime(2025, 3, 3, 9, 0, 0)));
        var ns = new XmlNamespaceManager(doc.NameTable);
        // The task XML uses the Task Scheduler namespace, so XPath needs the prefix to find
        // anything.
        ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");

        Assert.Equal(exe, doc.SelectSingleNode("/t:Task/t:Actions/t:Exec/t:Command", ns)?.InnerText);
        Assert.Equal(Sentinella.Argomento, doc.SelectSingleNode("/t:Task/t:Actions/t:Exec/t:Arguments", ns)?.InnerText);
    }
}
