using System;
using System.Runtime.InteropServices;

namespace BraleTra.Services
{
    // I passi dell'istantanea: crearla per un disco e lasciarla andare.
    public static partial class IstantaneaDelDisco
    {
        // VSS_SNAPSHOT_PROP: where the device of the snapshot and its attributes sit (64-bit layout).
        const int DoveIlDispositivo = 40, DoveGliAttributi = 104, GrandezzaProprieta = 128;

        [DllImport("vssapi.dll", ExactSpelling = true, EntryPoint = "VssFreeSnapshotPropertiesInternal")]
        private static extern void LiberaProprieta(IntPtr proprieta);

        private static unsafe IntPtr* Tabella(IntPtr oggetto) => *(IntPtr**)oggetto;

        private static unsafe int Chiama(IntPtr o, int slot)
            => ((delegate* unmanaged[Stdcall]<IntPtr, int>)Tabella(o)[slot])(o);

        private static unsafe int Chiama(IntPtr o, int slot, IntPtr a)
            => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Tabella(o)[slot])(o, a);

        private static unsafe int Chiama(IntPtr o, int slot, int a)
            => ((delegate* unmanaged[Stdcall]<IntPtr, int, int>)Tabella(o)[slot])(o, a);

        /// <summary>Un'operazione che risponde con un IVssAsync: la si aspetta e se ne legge l'esito.</summary>
        private static unsafe int Aspetta(IntPtr o, int slot, string cosa)
        {
            IntPtr asincrona = IntPtr.Zero;
            int hr = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Tabella(o)[slot])(o, &asincrona);
            if (hr < 0) throw new InvalidOperationException($"{cosa}: 0x{hr:X8}");
            try
            {
                hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)Tabella(asincrona)[AsyncWait])(asincrona, uint.MaxValue);
                if (hr < 0) throw new InvalidOperationException($"{cosa} (attesa): 0x{hr:X8}");
                int esito = 0;
                hr = ((delegate* unmanaged[Stdcall]<IntPtr, int*, IntPtr, int>)Tabella(asincrona)[AsyncQueryStatus])(asincrona, &esito, IntPtr.Zero);
                if (hr < 0 || esito < 0) throw new InvalidOperationException($"{cosa}: 0x{(hr < 0 ? hr : esito):X8}");
                return esito;
            }
            finally { Chiama(asincrona, Release); }
        }

        private static void Verifica(int hr, string cosa)
        {
            if (hr < 0) throw new InvalidOperationException($"{cosa}: 0x{hr:X8}");
        }

        /// <summary>
        /// Crea l'istantanea del disco (una copia "di copia", che non tocca la cronologia dei
        /// backup degli altri programmi) e ne dà la radice da cui leggere i file; vuoto se non
        /// riesce, col motivo annotato. I componenti tornano comunque, per <see cref="Rilascia"/>.
        /// </summary>
        static unsafe string Crea(string lettera, out IntPtr componenti)
        {
            componenti = IntPtr.Zero;
            try
            {
                Verifica(CreateVssBackupComponentsInternal(out componenti), "componenti dell'istantanea");
                Verifica(Chiama(componenti, InitializeForBackup, IntPtr.Zero), "InitializeForBackup");
                Verifica(Chiama(componenti, SetContext, ContestoBackup), "SetContext");
                Verifica(((delegate* unmanaged[Stdcall]<IntPtr, byte, byte, int, byte, int>)Tabella(componenti)[SetBackupState])(componenti, 0, 0, CopiaDiBackup, 0), "SetBackupState");
                Aspetta(componenti, GatherWriterMetadata, "GatherWriterMetadata");

                Guid insieme = Guid.Empty, istantanea = Guid.Empty, fornitore = Guid.Empty;
                Verifica(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int>)Tabella(componenti)[StartSnapshotSet])(componenti, &insieme), "StartSnapshotSet");
                IntPtr volume = Marshal.StringToCoTaskMemUni(lettera);
                try
                {
                    Verifica(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, Guid, Guid*, int>)Tabella(componenti)[AddToSnapshotSet])(componenti, volume, fornitore, &istantanea), "AddToSnapshotSet");
                }
                finally { Marshal.FreeCoTaskMem(volume); }
                Aspetta(componenti, PrepareForBackup, "PrepareForBackup");
                Aspetta(componenti, DoSnapshotSet, "DoSnapshotSet");

                IntPtr proprieta = Marshal.AllocCoTaskMem(GrandezzaProprieta);
                try
                {
                    new Span<byte>((void*)proprieta, GrandezzaProprieta).Clear();
                    Verifica(((delegate* unmanaged[Stdcall]<IntPtr, Guid, IntPtr, int>)Tabella(componenti)[GetSnapshotProperties])(componenti, istantanea, proprieta), "GetSnapshotProperties");
                    UltimiAttributi = Marshal.ReadInt32(proprieta, DoveGliAttributi);
                    string radice = Marshal.PtrToStringUni(Marshal.ReadIntPtr(proprieta, DoveIlDispositivo)) ?? "";
                    LiberaProprieta(proprieta);
                    // A snapshot that stays on the disk after the copy is not the kind asked for.
                    if ((UltimiAttributi & (Persistente | SenzaRilascioAutomatico)) != 0)
                        Annota("istantanea del disco con attributi inattesi: " + UltimiAttributi);
                    return radice.TrimEnd('\\');
                }
                finally { Marshal.FreeCoTaskMem(proprieta); }
            }
            catch (Exception ex)
            {
                Annota($"istantanea del disco non creata: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Lascia andare l'istantanea: a copia finita si dice a Windows che il backup è completo,
        /// altrimenti lo si annulla; i componenti si rilasciano e l'istantanea sparisce con loro.
        /// </summary>
        static void Rilascia(IntPtr componenti, bool confermata)
        {
            if (componenti == IntPtr.Zero) return;
            try
            {
                if (confermata) Aspetta(componenti, BackupComplete, "BackupComplete");
                else Chiama(componenti, AbortBackup);
            }
            catch (Exception ex) { Annota($"istantanea del disco: chiusura non pulita ({ex.Message})"); }
            finally { Chiama(componenti, Release); }
        }
    }
}
