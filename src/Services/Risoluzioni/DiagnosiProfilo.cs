using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Fatti raccolti sul profilo utente per la diagnosi del guaio profilo.
/// </summary>
public sealed class FattiProfilo
{
    public string Utente { get; set; } = "";
    public string CartellaProfilo { get; set; } = "";
    /// <summary>
    /// Stays -1 when the registry entry was not read.
    /// </summary>
    public int StatoProfilo { get; set; } = -1;     // -1 = non letto
    public bool Letti { get; set; } = true;
    public bool Temporaneo { get; set; }
    /// <summary>
    /// -1 means the size was not measured, so it is distinct from a real zero.
    /// </summary>
    public double CartellaGb { get; set; } = -1;    // dimensioni profilo
    public int ElementiDesktop { get; set; } = -1;
    public int ElementiDocumenti { get; set; } = -1;
    public int ErroriProfilo { get; set; }
    public List<DateTime> DateErrori { get; set; } = new();
    public DateTime? UltimoErrore { get; set; }
    public bool VoceBak { get; set; }
    public StatoProfileList? Voci { get; set; }

    public PianoProfilo? Piano { get; set; }
    public LavoroProfilo? InAttesa { get; set; }
    public EsitoLavoroProfilo? EsitoInAttesa { get; set; }
    public EsitoLavoroProfilo? UltimoEsito { get; set; }

    /// <summary>
    /// Empty unless the plan has a non-empty CartellaVera and its Esito is not NonSicuro, so
    /// callers never receive a folder from a plan judged unsafe.
    /// </summary>
    public string CartellaVera =>
        Piano is { CartellaVera.Length: > 0 } p
        && p.Esito != EsitoPianoProfilo.NonSicuro
            ? p.CartellaVera : "";
}

public sealed class DiagnosiProfilo : DiagnosiGuaio
{
    public FattiProfilo Fatti { get; set; } = new();
}

public interface IMondoProfilo
{
    (string Utente, string Cartella) ProfiloCorrente();
    (bool Presente, int Stato) VoceDelRegistro();
    (int Conta, DateTime? Ultimo) Errori(int giorni);
    (int Conta, DateTime? Ultimo,
     List<DateTime> Date) ErroriConLeDate(int giorni)
    {
        // Default for worlds that can only count errors: keeps the count and last date but returns
        // an empty date list, so an empty Date does not mean zero errors.
        var (n, ultimo) = Errori(giorni);
        return (n, ultimo, new List<DateTime>());
    }
    double CartellaGb(string cartella);
    bool EsportaProfileList(string file);
    StatoProfileList LeggiVoci();
    (int Desktop, int Documents) ContaElementi(string cartella);
}
