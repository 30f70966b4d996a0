using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// I fatti letti intorno alla ricerca di Windows: quello che il PC "dice" su se stesso,
/// senza toccare nulla.
/// </summary>
public sealed class FattiRicerca
{
  // L'indice (il file dove la ricerca annota quello che trova) e lo stato della sua opzione.
  public bool IndicePresente { get; set; }
  /// <summary>
  /// Separate from IndicePresente: the index can exist yet fail to be read, and then IndiceMb and
  /// IndiceScritto keep their defaults.
  /// </summary>
  public bool IndiceLetto { get; set; }
  public long IndiceMb { get; set; }
  /// <summary>
  /// Null when the last write time is not known, not a zero date.
  /// </summary>
  public DateTime? IndiceScritto { get; set; }

  // Gli errori registrati e quando l'ultimo e stato visto.
  public int Errori { get; set; }
  /// <summary>
  /// Null both when there were no errors and when the log gave no time; Errori tells the two apart.
  /// </summary>
  public DateTime? UltimoErrore { get; set; }

  // Il valore della lavagna scritta al primo ingresso; assente = non ancora sentita.
  public int? SetupCompletato { get; set; }

  /// <summary>Quanto e salito dall'ultima accensione di Windows (null se non si e saputo).</summary>
  public TimeSpan? Acceso { get; set; }

  /// <summary>
  /// Quando questo programma ha fermato la ricerca, l'ultima volta.
  /// Null = questa ultima fermata non risulta.
  /// </summary>
  public DateTime? FermatoDaBraleTraIl { get; set; }

  /// <summary>Quando questo programma ha curato l'ultima volta (null se mai).</summary>
  public DateTime? CuraAlle { get; set; }

  /// <summary>Se i log sono leggibili.</summary>
  public bool Letti { get; set; } = true;

  /// <summary>Il servizio della ricerca e le sue condizioni.</summary>
  public InfoServizio Servizio { get; set; } = new InfoServizio { Nome = "WSearch", Esiste = false };

  /// <summary>Le date degli errori registrati.</summary>
  public List<DateTime> Date { get; set; } = new List<DateTime>();
}

/// <summary>Il risultato di una lettura della ricerca: la scheda e i fatti letti.</summary>
public sealed class DiagnosiRicerca : DiagnosiGuaio
{
  /// <summary>
  /// Starts as a fresh FattiRicerca, so Fatti is never null after construction unless a caller sets
  /// it so.
  /// </summary>
  public FattiRicerca Fatti { get; set; } = new FattiRicerca();
}

/// <summary>
/// Le operazioni sull'indice della ricerca e sul suo registro degli errori.
/// </summary>
public interface IMondoRicerca
{
  /// <summary>
  /// L'indice della ricerca di adesso: se c'e, in quanti mb e quando e stato scritto l'ultima volta.
  /// </summary>
  (bool Presente, long Mb, DateTime? Scritto) Indice();

  /// <summary>
  /// Gli errori della ricerca degli ultimi giorni nel log.
  /// </summary>
  (int Errori, DateTime? Ultimo) Errori(int giorni);

  /// <summary>Gli errori con le loro date, per capire QUANDO e partito il guaio (il tempo del degrado).</summary>
  (int Errori, DateTime? Ultimo, List<DateTime> Date) ErroriConLeDate(int giorni, DateTime dal)
  {
    // L'implementazione vecchia o leggera non tiene le date: torna la lista vuota, resta il conteggio.
    int n; DateTime? u;
    // When dal is DateTime.MinValue no cutoff was given, so only the day window applies; any other
    // value goes through ErroriDal, whose default here also ends in Errori(giorni).
    if (dal != DateTime.MinValue) (n, u) = ErroriDal(giorni, dal); else (n, u) = Errori(giorni);
    // This default never holds dates: the list is always new and empty, so callers must allow Date
    // to be empty even when the count is above zero.
    return (n, u, new List<DateTime>());
  }

  /// <summary>
  /// Gli errori della ricerca dal tagliando "dal" in poi, fino ad adesso.
  /// </summary>
  public (int Errori, DateTime? Ultimo) ErroriDal(int giorni, DateTime dal)
  {
    // Senza implementazione propria: gli errori degli ultimi giorni.
    return Errori(giorni);
  }

  /// <summary>Il valore della lavagna scritta al primo ingresso, null se non letta.</summary>
  int? SetupCompletato();

  /// <summary>Scrive la lavagna. True se ce l'ha fatta.</summary>
  bool ImpostaSetupCompletato(int valore);

  /// <summary>Metti l'Indice da parte (rinomina), un mondo solo: 1 ok, -1 serve aiuto, 0 niente.</summary>
  int MettiDaParteLIndice(string cartella);

  /// <summary>Rimetti l'Indice quando il suo mondo e pronto: 1 ok, -1 serve aiuto, 0 niente.</summary>
  int RimettiLIndice(string cartella);

  /// <summary>Un'attesa in cui il trambusto del servizio deve calare prima di dare dentro.</summary>
  void Aspetta(int millisecondi);
}
