/*
 * Matches a user's normalised phrase against a fixed table of common Windows symptoms. It returns
 * the first entry whose trigger phrase appears in the text, so the chat can explain the likely
 * cause and list steps the user can undo. Voci builds the table; Riconosci scans it in declaration
 * order and stops at the first substring hit. When phrases from different entries overlap, the
 * entry listed earlier wins. Matching is ordinal and exact, so the input must already be lowercase
 * and free of accents and apostrophes, like the stored phrases ("non c e piu la barra").
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// I piccoli guasti di Windows che si raccontano con le parole di chi li vede ("è sparita la
/// barra", "lo schermo è girato") e che hanno una risposta sicura, fatta di prove prima e di
/// azioni che si annullano poi. Vince la prima voce che ha una frase dentro la domanda.
/// </summary>
internal static class SintomiDiWindows
{
    /// <summary>
    /// The expression-bodied property builds a new array with new entries on every read. Entries
    /// are listed in priority order. For example, "e sparito il menu start e non vedo piu le icone"
    /// contains "sparito il menu start" and so resolves to shell-sparita, even though it also
    /// contains an icone-sparite phrase.
    /// </summary>
    public static VoceSintomoWindows[] Voci =>
    [
        new("shell-sparita",
            ["sparito il menu start", "sparita la barra", "non c e piu la barra", "la barra delle applicazioni e sparita",
             "desktop nero senza icone", "spariti il menu start e la barra"],
            Loc.T("Quando spariscono insieme menu Start e barra delle applicazioni di solito si è chiuso Esplora file, il programma che li disegna: i tuoi file sono al loro posto.",
                  "When the Start menu and the taskbar disappear together, File Explorer, the program that draws them, has usually closed: your files are where they were."),
            [Loc.T("Premi Ctrl + Maiusc + Esc, poi \"Esegui nuova attività\", scrivi explorer e premi Invio: la barra torna.",
                   "Press Ctrl + Shift + Esc, then \"Run new task\", type explorer and press Enter: the taskbar comes back."),
             Loc.T("Se ricapita spesso, un riavvio completo rimette a posto quello che l'ha fatto chiudere.",
                   "If it keeps happening, a full restart fixes what made it close.")]),
        new("schermo-girato",
            ["schermo girato", "schermo capovolto", "schermo e girato", "schermo al contrario", "schermo sottosopra", "schermo in verticale"],
            Loc.T("Lo schermo girato è un'impostazione dello schermo, non un guasto: di solito l'ha cambiata una combinazione di tasti premuta per sbaglio.",
                  "A rotated screen is a display setting, not a fault: usually a key combination pressed by mistake changed it."),
            [Loc.T("Clic destro sul desktop, Impostazioni schermo, Orientamento: scegli Orizzontale.",
                   "Right-click the desktop, Display settings, Orientation: choose Landscape.")]),
        new("icone-sparite",
            ["sparite le icone", "spariti le icone", "non vedo piu le icone", "icone del desktop sparite", "desktop vuoto"],
            Loc.T("Se il desktop è vuoto ma la barra c'è, di solito le icone sono solo nascoste: i file sono ancora lì.",
                  "If the desktop is empty but the taskbar is there, the icons are usually just hidden: the files are still there."),
            [Loc.T("Clic destro sul desktop, Visualizza, e spunta \"Mostra icone del desktop\".",
                   "Right-click the desktop, View, and tick \"Show desktop icons\".")]),
        new("tastiera-sbagliata",
            ["scrive lettere sbagliate", "tastiera scrive simboli", "tastiera scrive caratteri sbagliati", "tastiera in inglese",
             "non trovo piu la chiocciola", "le accentate non escono"],
            Loc.T("Quando la tastiera scrive simboli al posto sbagliato di solito è cambiata la lingua della tastiera: capita premendo Alt + Maiusc insieme.",
                  "When the keyboard types symbols in the wrong place the keyboard language has usually changed: it happens by pressing Alt + Shift together."),
            [Loc.T("Guarda in basso a destra, vicino all'orologio: se c'è scritto ENG o un'altra lingua, cliccaci e scegli ITA.",
                   "Look at the bottom right, next to the clock: if it says ENG or another language, click it and choose your own.")]),
        new("puntatore-sparito",
            ["sparito il puntatore", "sparito il cursore", "non vedo il puntatore", "non vedo piu il mouse", "touchpad non va"],
            Loc.T("Sui portatili il puntatore che sparisce è quasi sempre il touchpad spento da un tasto funzione, non un guasto.",
                  "On laptops a pointer that disappears is almost always the touchpad turned off by a function key, not a fault."),
            [Loc.T("Cerca sui tasti F1-F12 il disegno del touchpad e premilo, da solo o insieme al tasto Fn.",
                   "Look on the F1-F12 keys for the touchpad picture and press it, alone or together with the Fn key."),
             Loc.T("Se hai un mouse esterno, scollegalo e ricollegalo a un'altra presa USB.",
                   "If you have an external mouse, unplug it and plug it into another USB port.")]),
    ];

    /// <summary>Il sintomo che la frase normalizzata racconta; null se non ne racconta nessuno.</summary>
    public static VoceSintomoWindows? Riconosci(string fraseNormalizzata)
    {
        // Null, empty or blank input returns before any scanning, so callers never get a symptom
        // for an empty message.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
        // The foreach reads Voci once per call, then checks each entry's phrases in the order they
        // are listed. The first phrase found anywhere in the sentence decides the answer.
        foreach (var v in Voci)
            foreach (var p in v.Parole)
                if (p.Length > 0 && fraseNormalizzata.Contains(p, StringComparison.Ordinal)) return v;
        // No phrase matched, so the caller falls through to its other ways of understanding the
        // question.
        return null;
    }
}
