using BraleTra.Services.Backup;
using BraleTra.Services.Recupero.Firme;
using BraleTra.Services.Recupero.Formati;

namespace BraleTra.Services.Recupero.Integrita;

/// <summary>
/// Conclusioni della verifica su un file ripristinato.
/// </summary>
public sealed class EsitoIntegrita
{
    /// <summary>Giudizio sull’integrità del file.</summary>
    public IntegritaFile Esito { get; set; }

    /// <summary>Testo che accompagna il giudizio.</summary>
    public string Nota { get; set; } = "";
}
