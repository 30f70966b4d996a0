using System;

namespace BraleTra.Services.Recupero;

/// <summary>Un volume da cui leggere byte a una posizione: disco vero, immagine o memoria.</summary>
public interface ILettoreVolume : IDisposable
{
    /// <summary>
    /// Byte is the total size; readers report 0 when it is unknown.
    /// </summary>
    string Nome { get; }
    long Byte { get; }
    int ByteSettore { get; }

    /// <summary>
    /// Returns how many bytes were stored at destinazione[inizio..]; 0 means nothing more can be
    /// read, and callers loop on shorter results.
    /// </summary>
    int Leggi(long posizione, byte[] destinazione, int inizio, int quanti);

    /// <summary>Vero se il volume si e' staccato durante la lettura.</summary>
    public bool Scollegata => false;
}
