using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero;

/// <summary>Apre il disco vero come se fosse un file normale, in lettura e basta, per il recupero.</summary>
public sealed class LettoreDispositivo : ILettoreVolume
{
    /// <summary>
    /// Read access only; sharing read and write lets the system keep using the mounted volume while
    /// it is read.
    /// </summary>
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_READ = 0x0001;
    private const uint FILE_SHARE_WRITE = 0x0002;
    private const uint OPEN_EXISTING = 3;
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x00070000;
    private const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
    private const int ERROR_ACCESS_DENIED = 5;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string nome, uint accesso, uint condivisione,
        IntPtr sicurezza, uint creazione, uint attributi, IntPtr modello);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle presa, uint codice,
        IntPtr dentro, uint dentroLen, IntPtr fuori, uint fuoriLen, out uint tornati, IntPtr sovrapposto);

    [StructLayout(LayoutKind.Sequential)]
    private struct DISK_GEOMETRY
    {
        public long Cylinders;
        public int MediaType;
        public int TracksPerCylinder;
        public int SectorsPerTrack;
        public int BytesPerSector;
    }

    private readonly SafeFileHandle _presa;
    private readonly FileStream _flusso; // sulla stessa presa
    private readonly object _unaAllaVolta = new();

    /// <summary>Quante prese IN PIU', accanto a quella principale, si aprono al massimo. Sono
    /// quelle a cui si chiedono piu' letture nello stesso momento; quando non bastano o non si
    /// aprono, si ricomincia a passarle una alla volta com'era prima, senza crollare.</summary>
    internal const int PreseInPiu = 3;

    private readonly string _percorso; // \\.\C:
    private readonly ConcurrentBag<SafeFileHandle> _libere = new();
    private readonly List<SafeFileHandle> _altre = new();
    private int _aperteInPiu;
    private volatile bool _chiuso;

    public LettoreDispositivo(string unita)
    {
        var lettera = Lettera(unita);
        // Only the drive named by UnitaDelBancoDalVivo is exempt from the VietaSottoProve check.
        if (!string.Equals(lettera, AccessoAiDischi.UnitaDelBancoDalVivo, StringComparison.OrdinalIgnoreCase))
            AccessoAiDischi.VietaSottoProve("apertura dell'unita' " + unita);
        Nome = lettera + ":";
        _percorso = PercorsoDispositivo(lettera);
        // Opened before anything else: without it neither geometry nor size can be read.
        _presa = ApriInSolaLettura(_percorso);
        if (_presa.IsInvalid)
        {
            var errore = Marshal.GetLastWin32Error();
            // The error code is fetched before Dispose, which could overwrite the last Win32
            // error.
            _presa.Dispose();
            if (errore == ERROR_ACCESS_DENIED)
            {
                // Set before throwing so the caller can tell a missing permission from other
                // failures.
                ServonoIPermessi = true;
                throw new UnauthorizedAccessException(Loc.T(
                    "Per analizzare l'unità {0} servono i permessi di amministratore.",
                    "Administrator permissions are required to scan drive {0}.", Nome));
            }
            if (UnitaSparita(errore))
                throw new IOException(Loc.T("L'unità {0} non è collegata. Ricollegala e ripeti la ricerca.",
                    "Drive {0} is not connected. Reconnect it and search again.", Nome));
            throw new IOException(Loc.T("Non è stato possibile accedere all'unità {0} (errore {1}).",
                "Drive {0} could not be accessed (error {1}).", Nome, errore));
        }
        ByteSettore = LeggiByteSettore(_presa);
        Byte = LeggiLunghezza(_presa);
        // Buffer size 1 leaves buffering off, so the stream holds no data of its own on the shared
        // handle.
        _flusso = new FileStream(_presa, FileAccess.Read, 1, false);
        // The main handle also goes into the free pool, so the first reader uses it without
        // opening another.
        _libere.Add(_presa);
    }

    /// <summary>Apre una presa sul disco crudo in sola lettura, cosi' com'era la principale.</summary>
    private static SafeFileHandle ApriInSolaLettura(string percorso)
        => CreateFile(percorso, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
            IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

    /// <summary>Una presa su cui leggere da un solo filo: quella di prima che resta libera, oppure
    /// una nuova da aggiungere in fondo, tenuto a mente di chiuderla.</summary>
    private SafeFileHandle PrendiUnaPresa(out bool daRendere)
    {
        daRendere = true;
        if (_libere.TryTake(out var presa)) return presa;
        // The counter grows on failed opens as well, so at most PreseInPiu attempts are ever made,
        // not PreseInPiu handles.
        if (!_chiuso && Interlocked.Increment(ref _aperteInPiu) <= PreseInPiu)
        {
            var nuova = ApriInSolaLettura(_percorso);
            if (!nuova.IsInvalid)
            {
                lock (_altre) _altre.Add(nuova);
                return nuova;
            }
            // A handle that failed to open is not kept and its slot stays used.
            nuova.Dispose();
        }
        daRendere = false;
        // daRendere false: the main handle is not put back into the pool a second time.
        return _presa; // ripiego: si legge sulla presa principale
    }

    public string Nome { get; }
    public long Byte { get; }
    public int ByteSettore { get; }
    public bool Scollegata { get; private set; }
    /// <summary>
    /// Win32 codes that mean the device is gone; used both for open errors and for the low 16 bits
    /// of an IOException HResult.
    /// </summary>
    internal static bool UnitaSparita(int codice) => codice switch
    {
        2   => true, // file not found: il disco non c'e' piu'
        3   => true, // path not found
        15  => true, // drive not ready
        21  => true, // device not ready
        55  => true, // il device e' sparito a meta' indagine
        433 => true, // no such logical device
        1006 => true, // volume gia' chiuso
        1110 => true, // disk operation failed: sganciato in malo modo
        1167 => true, // device non c'e'
        _ => false,
    };
    /// <summary>Vero se la ricerca non si e' potuta fare per mancanza dei permessi di amministratore.</summary>
    public bool ServonoIPermessi { get; private set; }

    public int Leggi(long posizione, byte[] destinazione, int inizio, int quanti)
    {
        if (destinazione == null) throw new ArgumentNullException(nameof(destinazione));
        if (posizione < 0 || quanti <= 0) return 0;
        // oltre la fine non si legge, e non lo si segnala come rotto
        if (Byte > 0 && posizione >= Byte) return 0;
        if (Scollegata) return 0; // una volta sganciato resta sganciato: niente chiamate al vuoto

        // The volume reports 512 when geometry fails, so this fallback only guards a zero value.
        int settore = ByteSettore > 0 ? ByteSettore : 512;
        long da = posizione - (posizione % settore);
        long finoA = posizione + quanti;
        // Example with 512-byte sectors: position 700 and 100 bytes read from 512 up to 1024, 512
        // bytes in all.
        long a = finoA % settore == 0 ? finoA : finoA + (settore - (finoA % settore));
        // The end is clamped to the volume size rounded up to a whole sector.
        if (Byte > 0 && a > Byte) a = Byte % settore == 0 ? Byte : Byte + (settore - (Byte % settore));
        // Il disco crudo si legge a settori interi: inizio e fine si allineano al settore.
        int e = (int)Math.Min(a - da, int.MaxValue - settore);

        byte[] buffer = new byte[e];
        int ricevuti;
        try { ricevuti = LeggiTutto(buffer, e, da); }
        catch (IOException errore)
        {
            // Once set, every later read returns 0 straight away.
            if (UnitaSparita(errore.HResult & 0xFFFF)) Scollegata = true;
            return 0;
        }
        catch (ObjectDisposedException) { return 0; }
        if (ricevuti <= 0) return 0;

        // Offset of the requested byte inside the aligned buffer: 700 − 512 = 188 in the example
        // above.
        int daCopiare = (int)(posizione - da);
        int n = Math.Min(quanti, Math.Max(0, ricevuti - daCopiare));
        // Never writes past the destination, even when quanti is larger than the room left.
        n = Math.Min(n, destinazione.Length - inizio);
        if (n <= 0) return 0;
        Array.Copy(buffer, daCopiare, destinazione, inizio, n);
        return n;
    }

    /// <summary>Legge il pezzo chiesto su una presa tutta per se', cosi' piu' fili leggono insieme
    /// senza aspettarsi. Se non si possono aprire prese in piu', si legge sulla principale.</summary>
    private int LeggiTutto(byte[] buffer, int quanti, long da)
    {
        var presa = PrendiUnaPresa(out bool daRendere);
        try
        {
            int letti = 0;
            while (letti < quanti)
            {
                // RandomAccess reads at an absolute offset without moving a shared position, so
                // several threads can use different handles at once.
                int n = RandomAccess.Read(presa, buffer.AsSpan(letti, quanti - letti), da + letti);
                if (n <= 0) break;
                letti += n;
            }
            return letti;
        }
        finally
        {
            // After Dispose the handle is not returned, so it is never reused once closed.
            if (daRendere && !_chiuso) _libere.Add(presa);
        }
    }

    public void Dispose()
    {
        lock (_unaAllaVolta)
        {
            _chiuso = true;
            // The FileStream wraps the main handle, so both are disposed; errors are swallowed so
            // closing never throws.
            try { _flusso?.Dispose(); } catch { }
            try { _presa?.Dispose(); } catch { }
            lock (_altre)
            {
                foreach (var presa in _altre) { try { presa.Dispose(); } catch { } }
                _altre.Clear();
            }
        }
    }

    /// <summary>Accetta anche la lettera da sola, che tanta gente ha come abitudine ("C:\\", "C:", "c").</summary>
    internal static string Lettera(string unita)
    {
        if (string.IsNullOrWhiteSpace(unita)) throw new ArgumentException("unita' vuota", nameof(unita));
        string x = unita.Trim();
        // la lettera seguita dai due punti, anche dentro il percorso gia' fatto ("\\.\C:")
        var m = System.Text.RegularExpressions.Regex.Match(x, @"([A-Za-z]):");
        if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        // un altro percorso (per esempio una cartella): prendiamo la lettera di partenza
        string pulito = x.Replace(@"\.\", "").Replace("\\", "");
        if (pulito.Length > 0 && char.IsLetter(pulito[0])) return pulito[..1].ToUpperInvariant();
        throw new ArgumentException("unita' non valida: " + unita, nameof(unita));
    }

    internal static string PercorsoDispositivo(string unita) => @"\\.\" + Lettera(unita) + ":";

    private static int LeggiByteSettore(SafeFileHandle presa)
    {
        int dimensione = Marshal.SizeOf<DISK_GEOMETRY>();
        IntPtr buffer = Marshal.AllocHGlobal(dimensione);
        try
        {
            // On failure or a zero sector size the result falls back to 512.
            if (DeviceIoControl(presa, IOCTL_DISK_GET_DRIVE_GEOMETRY, IntPtr.Zero, 0, buffer, (uint)dimensione, out _, IntPtr.Zero))
            {
                var g = Marshal.PtrToStructure<DISK_GEOMETRY>(buffer);
                if (g.BytesPerSector > 0) return g.BytesPerSector;
            }
        }
        catch { }
        finally { Marshal.FreeHGlobal(buffer); }
        return 512;
    }

    private static long LeggiLunghezza(SafeFileHandle presa)
    {
        // e' un intero a 64 bit
        IntPtr buffer = Marshal.AllocHGlobal(8);
        try
        {
            // Returns 0 when the call fails, which turns off the end-of-volume checks in Leggi.
            if (DeviceIoControl(presa, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, buffer, 8, out _, IntPtr.Zero))
                return Marshal.ReadInt64(buffer);
        }
        catch { }
        finally { Marshal.FreeHGlobal(buffer); }
        return 0;
    }
}
