namespace BraleTra.Services;

/// <summary>Lo stato di costruzione di un'istruzione, così come il coach lo
/// conosce senza avere ancora dal personale le parole precise.
///
/// Vive qui, nello strato Win32, e non accanto al coach perché il ponte è un
/// pezzo a sé (ModalitaSonda.ProcedureScrivibili) e sa prepararsene una di
/// finta: la stessa statica del messaggio di partenza, senza il processo del
/// leggi-formato e senza innescare il caricamento del provider di Windows.
///
/// Per questo tutto quello che lo copre — la Sonda legge da file e scrive con
/// un'operazione atomica, le procedure vengono dal formato a parti — compila e
/// si prova qui, senza portarsi dietro Windows. Solo il coach resta toccato
/// dal difetto di Win32, e tocca i dati che ho detto.</summary>
public readonly record struct StatoPerIlCoach(int Cartelle, bool DoveFatto, string Destinazione, string ProblemaDestinazione, bool Automatico, bool OrarioValido, string Orario, bool QuandoFatto, bool DaSalvare, string DiscoSuggerito = "");
