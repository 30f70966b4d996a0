namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// NonLetto marks a state not yet read, kept apart from any real reading.
/// </summary>
public enum ModalitaDefender { NonLetto, Attivo, Passivo, Spento, Sconosciuto = NonLetto }

/// <summary>Semplice is the name some callers use for Esegue: the entry runs a cure itself.</summary>
public enum ModoRisoluzione { Esegue, Porta, ApreWindows, Semplice = Esegue }

public enum StatoCifratura { NonLetto, NonCifrato, Cifrato, InCifratura, InAttesa }

/// <summary>
/// Annullata and Aperta are outcomes apart from success or failure, so callers need not treat them
/// as either. The other names are the words some callers use for the same outcomes: nothing ran
/// (Nessuna, Annullato, Rifiutata, GiaInCorso), repaired (Risolto), not repaired (Rifiutato), a
/// Windows screen opened (Avviata).
/// </summary>
public enum StatoEsito
{
    Annullata, Riuscita, NonRiuscita, Aperta,
    Nessuna = Annullata, Annullato = Annullata, Rifiutata = Annullata, GiaInCorso = Annullata,
    Risolto = Riuscita, Rifiutato = NonRiuscita, Avviata = Aperta,
}

public enum StatoIntegrita { NonLetto, NessunDannoAnnotato, DannoRiparabile, DannoNonRiparabile }

/// <summary>
/// Records what a setting was before an action, so an undo can restore it.
/// </summary>
public enum StatoPrimaDellAnnulla { NonCePiu, GiaSpento, Acceso }

public enum StatoServizio { NonLetto, InEsecuzione, Fermo, InTransizione }

public enum TipoAvvio { NonLetto, Automatico, Manuale, Disabilitato, Sconosciuto = NonLetto }

/// <summary>
/// How serious a finding is, from least to worst: the order matters, since the worst signal of a
/// list is its largest value. The other names are the words some doctors use for the same three
/// steps.
/// </summary>
public enum GravitaGuaio
{
    Nessuna, DaGuardare, InDifficolta,
    Nessuno = Nessuna, Niente = Nessuna, Ok = Nessuna, OK = Nessuna, Sano = Nessuna,
    Tranquilla = Nessuna, Tranquillo = Nessuna, DaSapere = Nessuna,
    DaControllare = DaGuardare, Sospetto = DaGuardare, Attenzione = DaGuardare,
    Urgente = InDifficolta, Critica = InDifficolta, DaSistemare = InDifficolta,
}
