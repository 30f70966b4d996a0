using System;

namespace BraleTra.Services.Recupero;

/// <summary>Dove sta l'area dati del volume e quali cluster sono occupati. Serve a scartare
/// le intestazioni trovate su cluster che NON sono liberi, e a dare all'indagine la parte di
/// disco che conta.</summary>
public sealed class MappaSpazio
{
    private readonly Func<long, bool>? _occupato;

    public MappaSpazio(long byteCluster, long quantiCluster, Func<long, bool>? occupato)
    {
        // A cluster size of zero or less becomes 4096.
        ByteCluster = byteCluster > 0 ? byteCluster : 4096;
        // Zero clusters means the layout is unknown; Conosciuta is then false even with a
        // function.
        QuantiCluster = quantiCluster > 0 ? quantiCluster : 0;
        _occupato = occupato;
    }

    /// <summary>Byte in un cluster.</summary>
    public long ByteCluster { get; }
    public long QuantiCluster { get; }

    /// <summary>Primo byte dell'area dati del volume: da qui conta il cluster numero zero.</summary>
    public long InizioDati { get; set; }

    /// <summary>Vero se sappiamo sul serio quali cluster sono liberi.</summary>
    public bool Conosciuta => _occupato != null && QuantiCluster > 0;

    /// <summary>Il pezzo e' libero? Senza la mappa si dice di si': meglio un falso positivo
    /// che perdere file solo perche' non siamo riusciti a leggere il disco. Se invece la
    /// domanda alla mappa fallisce, il cluster si considera occupato.</summary>
    public bool Libero(long cluster)
    {
        if (_occupato == null) return true;
        // An exception from the lookup counts as occupied, the opposite of having no map at all.
        try { return !_occupato(cluster); }
        catch { return false; }
    }

    /// <summary>Posizione assoluta del cluster sul volume.</summary>
    public long PosizioneCluster(long cluster) => InizioDati + (cluster * ByteCluster);

    public static MappaSpazio Tutta(long byteTotali, long byteCluster = 4096)
    {
        if (byteCluster <= 0) byteCluster = 4096;
        // Integer division drops a partial last cluster: 10,000 bytes with 4096-byte clusters
        // gives 2.
        return new MappaSpazio(byteCluster, byteTotali > 0 ? byteTotali / byteCluster : 0, null);
    }
}
