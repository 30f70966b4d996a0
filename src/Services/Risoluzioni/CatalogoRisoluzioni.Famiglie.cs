/*
 * Two shared lists of cure keys: the four servizio families that take an argument, which
 * ChiaviRisoluzione.Servizio turns into full keys, and two further families.
 */
namespace BraleTra.Services.Risoluzioni;

public sealed partial class CatalogoRisoluzioni
{
    public static readonly string[] FamiglieConArgomento =
    {
        ChiaviRisoluzione.ServizioAvvia,
        ChiaviRisoluzione.ServizioRiattiva,
        ChiaviRisoluzione.ServizioRiavvia,
        ChiaviRisoluzione.ServizioDipendenza,
    };

    public static readonly string[] FamiglieDiDispositivo =
    {
        ChiaviRisoluzione.ErroriTornaDriver,
        ChiaviRisoluzione.ProgrammaAggiorna,
    };
}
