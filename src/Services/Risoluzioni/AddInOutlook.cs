namespace BraleTra.Services.Risoluzioni;

/// <summary>Un componente aggiuntivo registrato in Outlook, anche spento.</summary>
public sealed class AddInOutlook
{
    public string ProgId { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>Come parte con Outlook: 3 all'avvio, 0 o 2 spento.</summary>
    public int LoadBehavior { get; set; }
    /// <summary>Il ramo (HKCU, HKLM, HKLM32) e la chiave dove è registrato.</summary>
    public string Chiave { get; set; } = "";
    /// <summary>Il nome del file del componente.</summary>
    public string Dll { get; set; } = "";
    /// <summary>Parte con Outlook: il bit 1 di LoadBehavior.</summary>
    public bool Attivo => (LoadBehavior & 1) != 0;
}

/// <summary>Una chiusura anormale di Outlook, letta dall'evento 1000 del registro Application.</summary>
public sealed class ChiusuraOutlook
{
    public DateTime Quando { get; set; }
    /// <summary>Il file in cui è avvenuto l'errore, per esempio OUTLOOK.EXE o un componente.</summary>
    public string Modulo { get; set; } = "";
    public string PercorsoModulo { get; set; } = "";

    /// <summary>
    /// Dai campi dell'evento “Application Error” (0 il programma, 3 il modulo, 11 il percorso del
    /// modulo): la chiusura, se il programma caduto è Outlook; null altrimenti.
    /// </summary>
    public static ChiusuraOutlook? DaiCampi(IReadOnlyList<string> campi, DateTime quando)
    {
        string Campo(int i) => campi != null && i < campi.Count ? (campi[i] ?? "").Trim() : "";
        if (!string.Equals(Campo(0), "OUTLOOK.EXE", StringComparison.OrdinalIgnoreCase)) return null;
        return new ChiusuraOutlook { Quando = quando, Modulo = Campo(3), PercorsoModulo = Campo(11) };
    }
}

/// <summary>Un file della posta di Outlook (.ost o .pst) e quanto pesa.</summary>
public sealed class FileDatiOutlook
{
    public string Percorso { get; set; } = "";
    /// <summary>"ost" o "pst".</summary>
    public string Tipo { get; set; } = "";
    public long Byte { get; set; }
    /// <summary>Sta dentro la cartella di OneDrive.</summary>
    public bool InOneDrive { get; set; }
    public double Gb => Byte / 1073741824.0;
}
