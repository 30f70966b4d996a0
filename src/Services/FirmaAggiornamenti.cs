using System.IO;
using System.Security.Cryptography;

namespace BraleTra.Services;

/// <summary>
/// Verifica della firma degli aggiornamenti: l'app contiene la chiave pubblica RSA con cui si
/// firmano le release e accetta i dati solo se una delle chiavi fidate conferma la firma
/// (SHA-256, PKCS#1 v1.5).
/// </summary>
public static class FirmaAggiornamenti
{
    // Chiave pubblica RSA con cui si firma ciascuna release.
    private const string PublicKeyAggiornamenti = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAnseww3sMeAHyPnikNWwJ\r\nv01YgJkmnP6kz5AmcvVZ55J5E08Khor5zm+PsAjGKLGOGnl9RL6BxJPkHmgR6Yh8\r\nfPjZJ8TcI1OvNqZpcYEsetqeWJdDoeN8pp5+Vuia6eR8+oFh4YgHX44oAvy3gnXg\r\nl9EujWm1/u8J6/Kb1qiuywoL82iEWoPyR2y2w7Iz6p9gVmAf7uaaGkBFxZGiIaP1\r\nDexCt1/4yC9hpB8SN9NiRAtVx9IKL6qxSj5tDpFxWqrd50GMjqG8+5v4kQ+pnSdG\r\nMQD3/rat2kTc5SJfAiQI6ILIugvbwDQZda6xorlxGV9uS4UPsZhSJTW1KsE7aPCr\r\nfwIDAQAB\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Exposes the same key that verification uses, so both always agree.
    /// </summary>
    internal static string ChiaveAggiornamentiPubblica => ChiaveAggiornamentiInUso;

    static string ChiaveAggiornamentiInUso => PublicKeyAggiornamenti;

    /// <summary>
    /// Returns true as soon as one trusted key verifies; the order of keys does not change the
    /// result.
    /// </summary>
    public static bool VerifySignature(byte[] data, byte[] signature)
    {
        // Passa su ogni chiave fidata; basta che una sola quadri.
        foreach (var pem in ChiaviAggiornamento.Fidate(ChiaveAggiornamentiInUso))
            if (VerificaConChiave(data, signature, pem)) return true;
        // No key, or no key that verifies, means rejection.
        return false;
    }

    static bool VerificaConChiave(byte[] data, byte[] firma, string pem)
    {
        try
        {
            using var rsa = RSA.Create();
            // A malformed PEM, a wrong key type or a signature of the wrong length throws here and
            // counts as not verified instead of escaping to the caller.
            rsa.ImportFromPem(pem.AsSpan());
            return rsa.VerifyData(data, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
