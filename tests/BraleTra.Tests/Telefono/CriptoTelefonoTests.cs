using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BraleTra.Services.Telefono;
using Xunit;

namespace BraleTra.Tests.Telefono;

public class CriptoTelefonoTests
{
    [Fact]
    public void UnaBustaSigillataSiApreEUnaToccataNo()
    {
        var chiave = RandomNumberGenerator.GetBytes(32);
        var aad = CriptoTelefono.Aad.Stato("pc1", 1, 7);
        // La busta passa per la forma che va sul filo.
        var busta = Busta.DaJson(JsonNode.Parse(CriptoTelefono.ChiudiJson(chiave, new JsonObject { ["punteggio"] = 81 }, aad).InJson().ToJsonString()))!;

        Assert.Equal(81, (int)CriptoTelefono.ApriJson(chiave, busta, aad)!["punteggio"]!);

        var dati = CriptoTelefono.DaB64u(busta.Dati);
        dati[0] ^= 1;
        Assert.Null(CriptoTelefono.Apri(chiave, new Busta { Iv = busta.Iv, Dati = CriptoTelefono.B64u(dati) }, aad));
        // La stessa busta non vale per un altro numero né con un'altra chiave.
        Assert.Null(CriptoTelefono.Apri(chiave, busta, CriptoTelefono.Aad.Stato("pc1", 1, 8)));
        Assert.Null(CriptoTelefono.Apri(RandomNumberGenerator.GetBytes(32), busta, aad));
    }

    [Fact]
    public void LAbbinamentoRegge()
    {
        // Il PC apre, il telefono si impegna, il PC manda il suo nonce, il telefono si rivela.
        using var pc = CriptoTelefono.NuovaCoppia();
        using var tel = CriptoTelefono.NuovaCoppia();
        string pubPc = CriptoTelefono.ChiavePubblica(pc), pubTel = CriptoTelefono.ChiavePubblica(tel);
        string nTel = CriptoTelefono.NuovoId(), nPc = CriptoTelefono.NuovoId();
        var impegno = CriptoTelefono.Impegno(pubTel, pubPc, nTel);

        var (kpTel, sasTel) = CriptoTelefono.DerivaAbbinamento(tel, pubPc, "abb1", pubPc, pubTel, nPc, nTel);
        var ciao = CriptoTelefono.ChiudiJson(kpTel, new JsonObject { ["etichetta"] = "Pixel" }, CriptoTelefono.Aad.Ciao("pc1", "tel1"));

        // Accettato: l'impegno torna col calcolo del PC, il codice a sei cifre è lo stesso, il saluto si apre.
        Assert.True(CriptoTelefono.Uguali(impegno, CriptoTelefono.Impegno(pubTel, pubPc, nTel)));
        var (kpPc, sasPc) = CriptoTelefono.DerivaAbbinamento(pc, pubTel, "abb1", pubPc, pubTel, nPc, nTel);
        Assert.Equal(sasTel, sasPc);
        Assert.Matches("^[0-9]{6}$", sasPc);
        Assert.Equal("Pixel", (string)CriptoTelefono.ApriJson(kpPc, ciao, CriptoTelefono.Aad.Ciao("pc1", "tel1"))!["etichetta"]!);

        // Rifiutato: una chiave messa in mezzo dopo l'impegno non torna, e il codice a sei cifre cambia.
        using var intruso = CriptoTelefono.NuovaCoppia();
        var pubIntruso = CriptoTelefono.ChiavePubblica(intruso);
        Assert.False(CriptoTelefono.Uguali(impegno, CriptoTelefono.Impegno(pubIntruso, pubPc, nTel)));
        var (kpFalsa, sasFalso) = CriptoTelefono.DerivaAbbinamento(pc, pubIntruso, "abb1", pubPc, pubIntruso, nPc, nTel);
        Assert.NotEqual(sasTel, sasFalso);
        Assert.Null(CriptoTelefono.ApriJson(kpFalsa, ciao, CriptoTelefono.Aad.Ciao("pc1", "tel1")));
    }
}
