using System;

namespace BraleTra.Services.Recupero;

/// <summary>Il volume tutto in memoria: gli esperimenti (sui dischi veri non si fanno) e nient'altro.</summary>
public sealed class LettoreMemoria : ILettoreVolume
{
    private readonly byte[] _dati;
    public LettoreMemoria(byte[] dati, int byteSettore = 512, string nome = "immagine di prova")
    {
        // The array is kept, not copied, so later changes to it show up in reads.
        _dati = dati ?? throw new ArgumentNullException(nameof(dati));
        ByteSettore = byteSettore > 0 ? byteSettore : 512;
        Nome = string.IsNullOrWhiteSpace(nome) ? "immagine di prova" : nome;
    }
    public string Nome { get; }
    public long Byte => _dati.LongLength;
    public int ByteSettore { get; }

    public int Leggi(long posizione, byte[] destinazione, int inizio, int quanti)
    {
        if (destinazione == null) throw new ArgumentNullException(nameof(destinazione));
        if (posizione < 0 || quanti <= 0) return 0;
        // At or past the end returns 0 without error.
        if (posizione >= _dati.Length) return 0; // oltre la fine non si legge, e non lo si segnala come rotto
        long rimasti = _dati.Length - posizione;
        // The smallest of request, bytes left and room in the destination; e.g. 100 asked, 40
        // left, gives 40.
        int n = (int)Math.Min(quanti, Math.Min(rimasti, destinazione.Length - inizio));
        if (n <= 0) return 0;
        Array.Copy(_dati, posizione, destinazione, inizio, n);
        return n;
    }
    public void Dispose() { }
}
