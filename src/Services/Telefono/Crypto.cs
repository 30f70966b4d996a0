using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraleTra.Services.Telefono;

/// <summary>Crittografia del protocollo telefono v1</summary>
public static class CriptoTelefono
{
    public const int LunghezzaIv = 12;
    public const int LunghezzaTag = 16;
    public const int LunghezzaChiave = 32;

    /// <summary>Base64 normale (senza padding) trasformato perché passi nelle pagine internet</summary>
    public static string B64u(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Il contrario; se il testo non è del formato giusto lo dice chiaro</summary>
    public static byte[] DaB64u(string s)
    {
        // A null input is rejected here so the character loop below never sees null; an empty
        // string passes and decodes to an empty array.
        if (s == null) throw new FormatException("vuoto");
        foreach (char c in s)
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                throw new FormatException("carattere");
        string p = s.Replace('-', '+').Replace('_', '/');
        // Unpadded base64url leaves a remainder of 0, 2 or 3; a remainder of 1 cannot come from
        // whole bytes, e.g. 5 characters carry 30 bits, less than 4 bytes.
        switch (p.Length % 4)
        {
            case 2: p += "=="; break;
            case 3: p += "="; break;
            case 1: throw new FormatException("lunghezza");
        }
        return Convert.FromBase64String(p);
    }

    /// <summary>
    /// Sixteen random bytes give a 22-character id, since 16 bytes make 24 base64 characters and
    /// the two padding signs are trimmed.
    /// </summary>
    public static string NuovoId() => B64u(RandomNumberGenerator.GetBytes(LunghezzaTag));

    /// <summary>Sigilla il testo con la chiave e dà la busta pronta</summary>
    public static Busta Chiudi(byte[] chiave, byte[] chiaro, string aad,
                               byte[]? ivFisso = null)
    {
        // ivFisso è solo per i vettori di prova: in uso reale l'iv non si ripete mai
        byte[] iv = ivFisso ?? RandomNumberGenerator.GetBytes(LunghezzaIv);
        byte[] cifrato = new byte[chiaro.Length];
        byte[] tag     = new byte[LunghezzaTag];
        // The tag size given to AesGcm must match the 16-byte tag buffer, or Encrypt throws.
        using (var aes = new AesGcm(chiave, LunghezzaTag))
            aes.Encrypt(iv, chiaro, cifrato, tag, Encoding.UTF8.GetBytes(aad));
        // Un pezzo solo, sigillo appena dopo il cifrato
        byte[] dati = new byte[cifrato.Length + tag.Length];
        Buffer.BlockCopy(cifrato, 0, dati, 0, cifrato.Length);
        Buffer.BlockCopy(tag, 0, dati, cifrato.Length, tag.Length);
        // Only version 1 is written, and Apri accepts only version 1, so both sides must change
        // together.
        return new Busta { V = 1, Iv = B64u(iv), Dati = B64u(dati) };
    }

    public static readonly JsonSerializerOptions OpzioniJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Testo(JsonNode dati) => dati.ToJsonString(OpzioniJson);

    /// <summary>La lunghezza in byte del testo una volta cifrato — per scegliere la busta giusta</summary>
    public static int LunghezzaDati(JsonNode dati) =>
        (int)(((Encoding.UTF8.GetByteCount(Testo(dati)) + LunghezzaTag) * 4L + 2L) / 3L);

    /// <summary>Chiude il dizionario in una busta pronta da scrivere</summary>
    public static Busta ChiudiJson(byte[] chiave, JsonNode dati, string aad) =>
        Chiudi(chiave, Encoding.UTF8.GetBytes(Testo(dati)), aad);

    /// <summary>La apre se viene; se è diverso, vecchio o falso, dice di no senza gridare</summary>
    public static byte[]? Apri(byte[] chiave, Busta b, string aad)
    {
        try
        {
            // Every shape, version, key-length or decode failure returns null instead of throwing,
            // so callers handle a forged and a malformed envelope the same way.
            if (b == null || b.V != 1 || chiave == null || chiave.Length != LunghezzaChiave) return null;
            byte[] iv = DaB64u(b.Iv);
            byte[] dati = DaB64u(b.Dati);
            // The data must hold at least the tag; an empty plaintext is allowed and gives exactly
            // 16 bytes.
            if (iv.Length != LunghezzaIv || dati.Length < LunghezzaTag) return null;
            byte[] cifrato = new byte[dati.Length - LunghezzaTag];
            byte[] tag     = new byte[LunghezzaTag];
            Buffer.BlockCopy(dati, 0, cifrato, 0, cifrato.Length);
            Buffer.BlockCopy(dati, cifrato.Length, tag, 0, LunghezzaTag);
            byte[] chiaro = new byte[cifrato.Length];
            using var aes = new AesGcm(chiave, LunghezzaTag);
            // Decrypt throws if the tag, the iv or the aad differ from those used to seal; the
            // catch turns that into null, so a changed context string makes the envelope
            // unreadable.
            aes.Decrypt(iv, cifrato, tag, chiaro, Encoding.UTF8.GetBytes(aad));
            return chiaro;
        }
        catch { return null; }   // non si apre: si dice di no
    }

    /// <summary>La busta aperta fino a ridiventare dizionario, se c'è</summary>
    public static JsonObject? ApriJson(byte[] chiave, Busta b, string aad)
    {
        byte[]? t = Apri(chiave, b, aad);
        if (t == null) return null;
        // Text that is valid JSON but not an object, such as an array, also gives null through the
        // cast.
        try { return JsonNode.Parse(Encoding.UTF8.GetString(t)) as JsonObject; }
        catch (JsonException) { return null; }   // testo da aprire non valido, si dice di no
    }

    public static ECDiffieHellman NuovaCoppia() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static ECDiffieHellman CoppiaDaPrivata(byte[] d, byte[] pubblicaGrezza)
    {
        // The public point is stored with the private scalar so that ExportParameters(false) still
        // has Q to return.
        var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = d, Q = PuntoDaGrezzo(pubblicaGrezza) };
        var coppia = ECDiffieHellman.Create();
        coppia.ImportParameters(p);
        return coppia;
    }

    /// <summary>La chiave pubblica grezza, da mettere in un record — la privata non ci entra mai</summary>
    public static string ChiavePubblica(ECDiffieHellman e)
    {
        var p = e.ExportParameters(false);
        // Il formato di un punto su una curva: 0x04 e le due coordinate da 32 byte ciascuna
        var grezza = new byte[1 + LunghezzaChiave + LunghezzaChiave];
        grezza[0] = 0x04;
        // Copying exactly 32 bytes relies on P-256 coordinates being exported at full length.
        Buffer.BlockCopy(p.Q.X!, 0, grezza, 1, LunghezzaChiave);
        Buffer.BlockCopy(p.Q.Y!, 0, grezza, 1 + LunghezzaChiave, LunghezzaChiave);
        return B64u(grezza);
    }

    private static ECPoint PuntoDaGrezzo(byte[] b)
    {
        // Only the 65-byte uncompressed form, first byte 0x04, is accepted; compressed points are
        // rejected.
        if (b == null || b.Length != 1 + LunghezzaChiave + LunghezzaChiave || b[0] != 0x04)
            throw new CryptographicException("chiave pubblica non valida");
        return new ECPoint
        {
            X = b[1..(1 + LunghezzaChiave)],
            Y = b[(1 + LunghezzaChiave)..]
        };
    }

    /// <summary>
    /// Dalla chiave segreta della coppia e dalla pubblica altrui ricava la chiave di abbinamento e il SAS.
    /// </summary>
    public static (byte[] ChiaveAbbinamento, string Sas) DerivaAbbinamento(
        ECDiffieHellman mia, string pubAltruiB64u, string idAbbinamento, string pubPc, string pubTel,
        string nPc, string nTel)
    {
        // Both public keys and both nonces go into the SAS info in a fixed PC-then-phone order, so
        // the PC and the phone reach the same six digits only if they saw the same values.
        var infoSas = "tf1|sas|" + pubPc + "|" + pubTel + "|" + nPc + "|" + nTel;
        return DerivaAbbinamento(mia, pubAltruiB64u, idAbbinamento, infoSas);
    }

    public static class Aad
    {
        /// <summary>
        /// Each context string starts with a distinct label, so an envelope sealed for one message
        /// type fails to open as another even under the same key.
        /// </summary>
        public static string Stato(string pc, int g, long seq) => "tf1|stato|" + pc + "|" + g + "|" + seq;
        public static string Chiave(string pc, string tel, int g) => "tf1|chiave|" + pc + "|" + tel + "|" + g;
        public static string Ciao(string pc, string tel) => "tf1|ciao|" + pc + "|" + tel;
        public static string Comando(string pc, string tel, string cid) => "tf1|comando|" + pc + "|" + tel + "|" + cid;
        public static string Esito(string pc, string tel, string cid, string fase) =>
            "tf1|esito|" + pc + "|" + tel + "|" + cid + "|" + fase;
        public static string Avviso(string pc, string tel, string aid) => "tf1|avviso|" + pc + "|" + tel + "|" + aid;
    }

    /// <summary>L'impegno che il telefono manda col nonce per far uscire la chiave del PC</summary>
    public static string Impegno(string pubTel, string pubPc, string nTel)
    {
        // The hash binds the phone key, the PC key and the phone nonce, so the phone is fixed to
        // its nonce before it sees the PC key.
        var sha = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("tf1|impegno|" + pubTel + "|" + pubPc + "|" + nTel));
        return B64u(sha);
    }

    /// <summary>L'impronta del PC, corta</summary>
    public static string ImprontaPc(string pubPc)
    {
        var sha = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("tf1|pc|" + pubPc));
        // The fingerprint keeps the first 16 bytes of the hash, which makes 22 characters.
        return B64u(sha[..LunghezzaTag]);
    }

    /// <summary>Confronto di due testi a tempo costante</summary>
    public static bool Uguali(string? a, string? b)
    {
        // A null on either side is always unequal, even when both are null.
        return a != null && b != null &&
               CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    private static (byte[], string) DerivaAbbinamento(ECDiffieHellman mia, string pubAltruiB64u, string idAbbinamento, string infoSas)
    {
        byte[] pubAltrui;
        try { pubAltrui = DaB64u(pubAltruiB64u); }
        catch (FormatException) { throw new CryptographicException("chiave pubblica non valida"); }
        var parametri = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = PuntoDaGrezzo(pubAltrui) };
        var altra = ECDiffieHellman.Create();
        byte[] segreto;
        try
        {
            try
            {
                altra.ImportParameters(parametri);
                segreto = mia.DeriveRawSecretAgreement(altra.PublicKey);
            }
            catch (CryptographicException) { throw; }
            catch (Exception e) { throw new CryptographicException("chiave pubblica non valida", e); }
            try
            {
                var info = Encoding.UTF8.GetBytes(idAbbinamento ?? "");
                // The same secret and info with separate salts give independent outputs, so the
                // SAS digits reveal nothing about the pairing key.
                var k = HKDF.DeriveKey(HashAlgorithmName.SHA256, segreto, LunghezzaChiave, info, Encoding.UTF8.GetBytes("tf1|kp"));
                var h = HKDF.DeriveKey(HashAlgorithmName.SHA256, segreto, 4, info, Encoding.UTF8.GetBytes(infoSas));
                // Four bytes read big-endian and reduced mod 1000000; e.g. 0x00 0x01 0x86 0xA0 is
                // 100000, shown as "100000", and 42 is shown as "000042".
                var n = ((uint)h[0] << 24 | (uint)h[1] << 16 | (uint)h[2] << 8 | h[3]) % 1000000;
                return (k, n.ToString("D6"));
            }
            finally { CryptographicOperations.ZeroMemory(segreto); }
        }
        finally { altra?.Dispose(); }
    }
}

/// <summary>Un abbinamento aperto dal PC, in attesa del telefono</summary>
public sealed class AbbinamentoAperto
{
    public string Id { get; set; } = "";
    public string Codice { get; set; } = "";
    public string Indirizzo { get; set; } = "";
    internal string Tel { get; set; } = "";
    internal string PubPc { get; set; } = "";
    internal string NPc { get; set; } = "";
    public string Sas { get; set; } = "";
    public string Etichetta { get; set; } = "";
    public string Piattaforma { get; set; } = "";
    public long Scade { get; set; }
    /// <summary>La coppia di chiavi del PC — serve a ricavare la condivisa quando il telefono dice quella sua</summary>
    internal ECDiffieHellman Coppia { get; set; } = null!;       // valorizzato alla creazione
    internal byte[] Kp { get; set; } = null!;
    /// <summary>Il codice come va letto o ricopiato — con il trattino a metà quando è di otto caratteri</summary>
    public string CodiceDaLeggere => Codice.Length == 8 ? Codice[..4] + "-" + Codice[4..] : Codice;
}
