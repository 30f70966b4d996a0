/*
 * Serves a disk image file as a volume to read from, so a scan works on a copy instead of the real
 * drive. Each read asks for an explicit offset through RandomAccess, so no stream position is
 * moved or shared between calls.
 */
using System;
using System.IO;

namespace BraleTra.Services.Recupero;

/// <summary>Un'immagine di disco (file .img) letta come se fosse un dispositivo: indagine senza
/// toccare il disco vero.</summary>
public sealed class LettoreImmagine : ILettoreVolume
{
    private readonly FileStream _file;

    public LettoreImmagine(string percorso, int byteSettore = 512)
    {
        if (string.IsNullOrWhiteSpace(percorso)) throw new ArgumentException("percorso vuoto", nameof(percorso));
        _file = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Nome = Path.GetFileName(percorso);
        // The sector size is not read from the image; zero or negative values fall back to 512.
        ByteSettore = byteSettore > 0 ? byteSettore : 512;
    }
    public string Nome { get; }
    /// <summary>
    /// The length is asked of the file on every call; if that fails, 0 is reported.
    /// </summary>
    public long Byte { get { try { return _file.Length; } catch { return 0; } } }
    public int ByteSettore { get; }

    public int Leggi(long posizione, byte[] destinazione, int inizio, int quanti)
    {
        if (destinazione == null) throw new ArgumentNullException(nameof(destinazione));
        if (posizione < 0 || quanti <= 0) return 0;
        try
        {
            if (posizione >= _file.Length) return 0;
            // Capped to the room left after inizio: destination 100, inizio 90, quanti 50 reads at
            // most 10.
            int voglia = Math.Min(quanti, destinazione.Length - inizio);
            int preso = 0;
            while (preso < voglia)
            {
                int n = RandomAccess.Read(_file.SafeFileHandle, destinazione.AsSpan(inizio + preso, voglia - preso), posizione + preso);
                // A zero read means end of file: the count so far is returned, possibly short, and
                // I/O or closed-file errors return 0.
                if (n <= 0) break;
                preso += n;
            }
            return preso;
        }
        catch (IOException) { return 0; }
        catch (ObjectDisposedException) { return 0; }
    }
    public void Dispose() { try { _file.Dispose(); } catch { } }
}
