using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Loc = BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>Uno dei tre passi: scarica, verifica, installa e riapre.</summary>
public sealed record PassoDellAggiornamento(int Numero, string Nome, string Stato)
{
    /// <summary>“fatto”, “adesso” o “dopo”.</summary>
    public string Stato { get; init; } = Stato;

    /// <summary>
    /// Stato is compared as plain text, so only the exact strings "fatto" and "adesso" count.
    /// </summary>
    public bool Fatto => Stato == "fatto";
    public bool Adesso => Stato == "adesso";
    public bool Primo => Numero == 1;
}

public static class PassiDellAggiornamento
{
    /// <summary>Quale passo accendere, dalle fasi del controllore.</summary>
    public static int PassoDi(FaseAggiornamento fase) => fase switch
    {
        FaseAggiornamento.Verifica => 2,
        FaseAggiornamento.Installazione or FaseAggiornamento.Fatto => 3,
        _ => 1
    };

    /// <summary>
    /// I tre passi col loro stato.
    /// </summary>
    public static IReadOnlyList<PassoDellAggiornamento> Passi(int inCorso)
    {
        // Step n gets name nomi[n-1]; with inCorso 2, step 1 is "fatto", step 2 "adesso" and step
        // 3 "dopo". An inCorso of 0 makes every step "dopo".
        var nomi = new[] { Loc.T("Download", "Download"), Loc.T("Verifica dell'autenticità", "Authenticity check"), Loc.T("Installazione e riapertura", "Install and reopen") };
        var passi = new List<PassoDellAggiornamento>();
        for (var n = 1; n <= 3; n++)
        {
            var stato = n < inCorso ? "fatto" : n == inCorso ? "adesso" : "dopo";
            passi.Add(new PassoDellAggiornamento(n, nomi[n - 1], stato));
        }
        return passi;
    }

    /// <summary>
    /// Quanti MB sono arrivati, arrotondati, e il totale quando si conosce.
    /// Vuota se il numero manca.
    /// </summary>
    public static string RigaScaricati(long scaricati, long totale)
    {
        if (scaricati < 0) return "";
        // Rounds to the nearest MB by adding half a MB first: 1.5 MB (1572864 bytes) gives 2 and
        // 0.4 MB gives 0.
        var fatti = (scaricati + 512 * 1024) / (1024 * 1024);
        return totale > 0
            ? Loc.T("Scaricati {0} di {1}\u00A0MB", "Downloaded {0} of {1}\u00A0MB", fatti, (totale + 512 * 1024) / (1024 * 1024))
            : Loc.T("Scaricati {0}\u00A0MB", "Downloaded {0}\u00A0MB", fatti);
    }

    /// <summary>
    /// La percentuale della barra su tutto il lavoro, non solo sul passo: fino a 90 mentre si scarica,
    /// 93 mentre si verifica, 96 durante l'installazione, mai oltre 99.
    /// -1 quando il numero manca o farebbe tornare indietro la barra.
    /// </summary>
    public static int BarraDiTuttoIlLavoro(int finora, FaseAggiornamento fase, int percentuale)
    {
        // While downloading, the bar is scaled to 0–90: 50% gives 45; values above 100 are capped
        // to 90.
        var su = fase switch
        {
            FaseAggiornamento.Verifica => 93,
            FaseAggiornamento.Installazione or FaseAggiornamento.Fatto => 96,
            _ => percentuale < 0 ? -1 : Math.Min(percentuale, 100) * 90 / 100
        };
        if (su < 0) return -1;
        // Returns -1 rather than a lower value, so the bar never moves backwards; 99 is the
        // ceiling even when the update is done.
        return su < finora ? -1 : Math.Min(su, 99);
    }

    /// <summary>La frase senza il numero del passo: la riga dei passi lo scrive da sola.</summary>
    public static string SenzaNumeroDelPasso(string frase)
        => Regex.Replace(frase ?? "", @"^(Passo \d di \d|Step \d of \d):\s*", "");
}
