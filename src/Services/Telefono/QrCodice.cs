using QRCoder;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Il codice QR dell'indirizzo di abbinamento, fatto dalla libreria QRCoder: la matrice dei moduli,
/// vero per quelli scuri, senza il bordo (lo aggiunge chi lo disegna).
/// </summary>
public static class QrCodice
{
    /// <summary>Il bordo che QRCoder mette attorno alla matrice.</summary>
    private const int BordoDellaLibreria = 4;

    public static bool[,] Genera(string testo)
    {
        using var generatore = new QRCodeGenerator();
        var righe = generatore.CreateQrCode(testo ?? "", QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        int n = righe.Count - 2 * BordoDellaLibreria;
        var m = new bool[n, n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                m[y, x] = righe[y + BordoDellaLibreria][x + BordoDellaLibreria];
        return m;
    }
}
