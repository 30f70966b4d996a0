using System;
using System.IO;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero.Anteprima;

/// <summary>
/// Prepara l'anteprima di un file trovato leggendone il contenuto da dove sta: il file nel
/// Cestino, la scheda della tabella dei file o i suoi tratti sul volume. Solo lettura.
/// </summary>
public sealed class ServizioAnteprima
{
    /// <summary>Le immagini più grandi non si caricano per l'anteprima.</summary>
    public const int ByteMassimiImmagine = 16 * 1024 * 1024;
    /// <summary>Dei testi si mostra solo l'inizio.</summary>
    public const int ByteMassimiTesto = 16 * 1024;

    public AnteprimaFile Genera(FileRecuperabile file, ILettoreVolume? lettore)
    {
        if (file == null) return Messaggio(Loc.T("Scegli un file per l’anteprima.", "Choose a file for a preview."));
        if (file.Cartella) return Messaggio(Loc.T("È una cartella: non ha un’anteprima.", "It's a folder: it has no preview."));
        if (file.Stato == StatoRecupero.Sovrascritto || file.ContenutoSvanito)
            return Messaggio(Loc.T("Il contenuto di questo file non c’è più: non c’è niente da mostrare.", "This file's content is gone: there is nothing to show."));
        if (file.ContenutoNonInterpretabile)
            return Messaggio(Loc.T("Il contenuto di questo file non si può leggere: l’anteprima non è possibile.", "This file's content can't be read: no preview is possible."));

        bool immagine = TipiFile.Categoria("x." + file.Estensione) == TipiFile.Immagini;
        bool testo = !immagine && ETesto(file.Estensione);
        if (!immagine && !testo)
            return Messaggio(Loc.T("Per questo tipo di file l’anteprima non c’è: lo vedrai aprendolo dopo il recupero.", "There is no preview for this type of file: you'll see it by opening it after recovery."));

        long lunghezza = file.ByteDisponibili > 0 ? file.ByteDisponibili : file.Dimensione;
        if (immagine && lunghezza > ByteMassimiImmagine)
            return Messaggio(Loc.T("Immagine troppo grande per l’anteprima.", "Image too large for a preview."));
        byte[]? dati = Leggi(file, lettore, (int)Math.Min(lunghezza, immagine ? ByteMassimiImmagine : ByteMassimiTesto));
        if (dati == null || dati.Length == 0)
            return Messaggio(Loc.T("Non è possibile leggere questo file per l’anteprima.", "This file can't be read for a preview."));

        if (immagine) return new AnteprimaFile { Tipo = TipoAnteprima.Immagine, Immagine = dati };
        return new AnteprimaFile { Tipo = TipoAnteprima.Testo, Testo = Decodifica(dati) };
    }

    private static bool ETesto(string estensione) => (estensione ?? "").ToLowerInvariant() switch
    {
        "txt" or "csv" or "log" or "md" or "xml" or "json" or "htm" or "html" or "ini" or "rtf" => true,
        _ => false,
    };

    /// <summary>I primi byte del file, da dove si trovano; null se non si leggono.</summary>
    private static byte[]? Leggi(FileRecuperabile file, ILettoreVolume? lettore, int quanti)
    {
        if (quanti <= 0) return null;
        if (file.ContenutoResidente is { Length: > 0 } dentro)
            return dentro.AsSpan(0, Math.Min(quanti, dentro.Length)).ToArray();
        if (!string.IsNullOrEmpty(file.FileSorgente))
        {
            try
            {
                using var flusso = new FileStream(file.FileSorgente, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var buffer = new byte[quanti];
                int letti = flusso.ReadAtLeast(buffer, quanti, throwOnEndOfStream: false);
                return buffer.AsSpan(0, letti).ToArray();
            }
            catch { return null; }
        }
        if (lettore == null || file.Tratti.Count == 0) return null;
        return ProvaDelContenuto.LeggiDalFile(file, lettore, 0, quanti);
    }

    private static string Decodifica(byte[] dati)
    {
        if (dati.Length >= 2 && dati[0] == 0xFF && dati[1] == 0xFE) return Encoding.Unicode.GetString(dati, 2, dati.Length - 2);
        if (dati.Length >= 2 && dati[0] == 0xFE && dati[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(dati, 2, dati.Length - 2);
        return Encoding.UTF8.GetString(dati).TrimStart('\uFEFF');
    }

    private static AnteprimaFile Messaggio(string testo) => new() { Messaggio = testo };
}
