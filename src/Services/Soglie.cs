using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// LE SOGLIE DI TUTTA L'APP IN UN POSTO SOLO.
///
/// Tre misure diverse per la stessa cosa, in stanze diverse, e' il massimo dell'«uguale, due
/// volte»: da qui si entra, e da qui si leggono.
/// </summary>
public static class Soglie
{
    /// <summary>
    /// Percentages used on the disk: 90 and 80 are used space, 10 and 20 are the free space that
    /// matches them (100 − 90, 100 − 80).
    /// </summary>
    public const double DiscoQuasiPieno  = 90;
    public const double DiscoSiRiempie   = 80;
    public const double LiberoQuasiPieno = 10;
    public const double LiberoSiRiempie  = 20;
    /// <summary>
    /// A plain amount in GB, not a percentage.
    /// </summary>
    public const double GbLiberiMinimi   = 10;

    /// <summary>Memoria quasi esaurita.</summary>
    public const double MemoriaPiena = 90;

    /// <summary>Sotto questa la memoria si legge "ok"; da qui in su, "da guardare".</summary>
    public const double MemoriaCarica = 75;

    /// <summary>
    /// Backup troppo vecchi: il fatto e' la data dell'ultimo salvataggio riuscito.
    /// </summary>
    public const int BackupGiorniMax = 14;

    /// <summary>
    /// Temperatura del processore: da qui si guarda, e da qui va sistemata.
    /// </summary>
    public const double TemperaturaAttenzione = 85;
    /// <summary>
    /// Both temperature limits are inclusive: 85 → "da-guardare", 95 → "da-sistemare".
    /// </summary>
    public const double TemperaturaProtezione = 95;
    /// <summary>
    /// Days, kept apart from BackupGiorniMax (14), which is the only limit BackupVecchio applies.
    /// </summary>
    public const int    BackupGiorniAutomatico = 3;

    /// Processore stabilmente carico.
    public const double ProcessoreOccupato = 85;
    /// <summary>
    /// Only ProcessoreOccupato (85) is used in LivelloProcessore; 84.9 is still "ok".
    /// </summary>
    public const double ProcessoreAlLavoro = 60;

    /// Batteria: salute sotto cui si guarda, e sotto cui va sostituita.
    public const double BatteriaConsumata  = 80;
    /// <summary>
    /// Battery health limits are exclusive: 60 gives "da-guardare", 79.9 also gives "da-guardare",
    /// 80 gives "ok".
    /// </summary>
    public const double BatteriaDaSostituire = 60;

    /// <summary>
    /// Per il backup fermo da tanto: se la macchina e' in piedi da meno di
    /// un'ora, il backup programmato non e' ancora ripartito — aspettare.
    /// </summary>
    public static readonly TimeSpan AccensioneMinimaPerBackupFermo = TimeSpan.FromHours(1);

    /// <summary>Backup troppo vecchio? Sempre di piu' nel tempo.</summary>
    public static bool BackupVecchio(int giorniDallUltimoRiuscito)
        => giorniDallUltimoRiuscito >= BackupGiorniMax;

    /// <summary>
    /// Le parole dello spazio libero: la spina sa SOLO DIRE la parola, la soglia sta nel
    /// servizio del voto.
    /// </summary>
    public static string LivelloDisco(double liberiGb, double totaleGb)
    {
        // Zero or negative total size, or negative free space, means the reading is not valid;
        // this also keeps the check from dividing by zero.
        if (totaleGb <= 0 || liberiGb < 0) return "sconosciuto";
        return HealthScoreService.LivelloDelDisco(liberiGb, totaleGb);
    }

    /// <summary>Le parole della memoria.</summary>
    public static string LivelloMemoria(double percento)
    {
        if (percento < 0) return "sconosciuto";
        // 75 and above gives "da-guardare"; MemoriaPiena (90) adds no third level here.
        return percento >= MemoriaCarica ? "da-guardare" : "ok";
    }

    /// <summary>Le parole della temperatura.</summary>
    public static string LivelloTemperatura(double gradi)
    {
        // Zero or below means the sensor gave no reading, so it is never read as cold.
        if (gradi <= 0)                          return "sconosciuto";
        if (gradi >= TemperaturaProtezione)      return "da-sistemare";
        if (gradi >= TemperaturaAttenzione)      return "da-guardare";
        return "ok";
    }

    /// <summary>Le parole della batteria.</summary>
    public static string LivelloBatteria(double salute)
    {
        if (salute < 0)                               return "sconosciuto";
        if (salute < BatteriaDaSostituire)            return "da-sistemare";
        if (salute < BatteriaConsumata)               return "da-guardare";
        return "ok";
    }

    /// <summary>Le parole del processore.</summary>
    public static string LivelloProcessore(double percento)
    {
        if (percento < 0) return "sconosciuto";
        return percento >= ProcessoreOccupato ? "da-guardare" : "ok";
    }

}
