using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Reads and changes the real Windows clock state: registry keys of W32Time, SNTP queries,
    /// w32tm.exe and the System event log.
    /// </summary>
    public sealed class MondoOraVero : IMondoOra
    {
        const string ChiaveParametri = @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters";

        /// <summary>
        /// Field order and sizes must match the Win32 SYSTEMTIME layout, eight 16-bit fields, or
        /// SetSystemTime reads the wrong values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEMTIME
        {
            public ushort Anno, Mese, GiornoSettimana, Giorno, Ora, Minuto, Secondo, Millisecondi;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetSystemTime(ref SYSTEMTIME st);

        /// <summary>
        /// True if managed, false if not, null if the policy key cannot be read; with no time
        /// policy the general check decides.
        /// </summary>
        public bool? PcGestito()
        {
            // Basta una chiave o un valore di criterio per dire che l'ora è gestita.
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\W32Time");
                if (k is not null && (k.SubKeyCount > 0 || k.ValueCount > 0)) return true;
            }
            catch { return null; }
            return BraleTra.Services.PcGestito.Adesso();
        }

        /// <summary>
        /// Any missing key, missing value or read failure gives an empty string, never null.
        /// </summary>
        public (string Tipo, string Server) Sincronizzazione()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(ChiaveParametri);
                return (k?.GetValue("Type")?.ToString() ?? "",
                        k?.GetValue("NtpServer")?.ToString() ?? "");
            }
            catch { return ("", ""); }
        }

        /// <summary>
        /// False if the key is missing or cannot be opened for writing, which usually means no
        /// admin rights.
        /// </summary>
        public bool ImpostaTipo(string tipo)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(ChiaveParametri, writable: true);
                if (k is null) return false;
                k.SetValue("Type", tipo, RegistryValueKind.String);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-ora", "registro: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Una risposta SNTP vale solo se: modo 4 (server),
        /// LeapIndicator diverso da 3 (allarme), stratura in 1..15 (con 0 il
        /// server risponde ma non ha orologio), e un tempo di trasmissione
        /// davvero presente.
        /// </summary>
        public static bool RispostaSntpValida(byte[] r)
        {
            // An SNTP header is 48 bytes; anything shorter cannot hold the transmit time.
            if (r is null || r.Length < 48) return false;
            // Byte 0 packs leap indicator in the top two bits and mode in the low three, e.g. 0x24
            // gives leap 0, mode 4.
            int leap = r[0] >> 6, mode = r[0] & 7;
            int stratum = r[1];
            if (leap == 3 || mode != 4 || stratum < 1 || stratum > 15) return false;
            // Bytes 40–43 are the whole seconds of the transmit time; all zero means the server
            // sent none.
            return r[40] != 0 || r[41] != 0 || r[42] != 0 || r[43] != 0;
        }

        /// <summary>
        /// Lo scarto che resta dopo aver tolto il viaggio di andata e di ritorno:
        /// positivo se l'orologio del PC è avanti rispetto a quello giusto.
        /// Esce null se il server tace o la risposta non è SNTP vera.
        /// </summary>
        public double? ScartoDalServer(string server)
        {
            try
            {
                var pacchetto = new byte[48];
                // 0b00_011_011 is 0x1B: leap 0, version 3, mode 3.
                pacchetto[0] = 0b00_011_011; // LeapIndicator 0, versione 3, modo 3 (client).

                using var udp = new System.Net.Sockets.UdpClient();
                udp.Client.ReceiveTimeout = 3000;
                udp.Client.SendTimeout = 3000;
                // Connect fixes the remote end, so Receive only accepts datagrams from this
                // server.
                udp.Connect(server, 123);
                // The send and receive times are taken right around the exchange so the round trip
                // covers only the network.
                var partenza = DateTime.UtcNow;
                udp.Send(pacchetto, pacchetto.Length);

                System.Net.IPEndPoint? da = null;
                var risposta = udp.Receive(ref da);
                var arrivo = DateTime.UtcNow;
                if (!RispostaSntpValida(risposta)) return null;

                // Il tempo del server sta ai byte 40–47, in secondi dal 1900.
                ulong sec = ((ulong)risposta[40] << 24) | ((ulong)risposta[41] << 16)
                              | ((ulong)risposta[42] << 8)  | risposta[43];
                // The low 32 bits are the fraction of a second in units of 1/2^32, e.g. 0x80000000
                // is half a second.
                ulong frazione = ((ulong)risposta[44] << 24) | ((ulong)risposta[45] << 16)
                                  | ((ulong)risposta[46] << 8)  | risposta[47];
                // Repeats the validity check on the seconds field.
                if (sec == 0) return null;

                double tempoServer = sec + frazione / 4294967296.0;
                var epoca = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var adesso = epoca.AddSeconds(tempoServer);

                // Metà del viaggio di andata e ritorno, supponendo il viaggio
                // simmetrico.
                double meta = (arrivo - partenza).TotalSeconds / 2.0;
                // Example: arrival 10.000 s, server 9.400 s, round trip 0.200 s gives 0.600 −
                // 0.100 = 0.5 s ahead.
                return (arrivo - adesso).TotalSeconds - meta;
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-ora", "sntp " + server + ": " + ex.Message);
                return null;
            }
        }

        public (string Nome, bool FusoAutomatico) Fuso()
        {
            var nome = "";
            try { nome = TimeZoneInfo.Local.DisplayName; } catch { }
            bool auto = false;
            try
            {
                // Il fuso lo aggiorna tzautoupdate, se il servizio non è disattivato.
                using var s = new System.ServiceProcess.ServiceController("tzautoupdate");
                // Any start type but Disabled counts as automatic, Manual included; a missing
                // service leaves false.
                auto = s.StartType != System.ServiceProcess.ServiceStartMode.Disabled;
            }
            catch { }
            return (nome, auto);
        }

        /// <summary>
        /// /rediscover makes w32tm look up its sources again before resyncing.
        /// </summary>
        public EsitoComando Risincronizza() => W32tm("/resync", "/rediscover");
        public EsitoComando AggiornaConfigurazione() => W32tm("/config", "/update");
        public EsitoComando Registra() => W32tm("/register");

        /// <summary>
        /// Code is -1 on timeout or exception; Avviato tells whether w32tm.exe started at all.
        /// </summary>
        static EsitoComando W32tm(params string[] argomenti)
        {
            try
            {
                var r = ProcessRunner.Run("w32tm.exe", argomenti, timeoutMs: 30000);
                return new EsitoComando
                {
                    Codice  = r.TimedOut ? -1 : r.ExitCode,
                    Uscita  = (r.StdOut + " " + r.StdErr).Trim(),
                    Avviato = !r.StartFailed,
                };
            }
            catch (Exception ex)
            {
                return new EsitoComando { Codice = -1, Uscita = ex.Message, Avviato = false };
            }
        }

        /// <summary>
        /// SetSystemTime guarda all'ora di Greenwich: gli viene passata l'UTC pura.
        /// </summary>
        public bool ImpostaOraUtc(DateTime utc)
        {
            try
            {
                // GiornoSettimana stays 0; SetSystemTime ignores that field.
                var st = new SYSTEMTIME
                {
                    Anno = (ushort)utc.Year, Mese = (ushort)utc.Month, Giorno = (ushort)utc.Day,
                    Ora = (ushort)utc.Hour, Minuto = (ushort)utc.Minute,
                    Secondo = (ushort)utc.Second, Millisecondi = (ushort)utc.Millisecond,
                };
                // Needs the privilege to change the system time; without it the call returns
                // false.
                return SetSystemTime(ref st);
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-ora", "imposta ora: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The smaller of the two limits in seconds, or null if neither value is there or the key
        /// cannot be read.
        /// </summary>
        public int? LimiteCorrezione()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\W32Time\Config");

                // Le chiavi sono DWORD (REG_DWORD): il Registro le dà come int,
                // qui lette senza segno.
                static long Valore(RegistryKey? k, string nome)
                    => k?.GetValue(nome) is object v && v is int i ? (uint)i : -1;

                // -1 marks a missing value, since any real DWORD read unsigned is 0 or more.
                var pos = Valore(k, "MaxPosPhaseCorrection");
                var neg = Valore(k, "MaxNegPhaseCorrection");
                if (pos < 0 && neg < 0) return null;
                // Example: pos 54000 and neg 3600 give 3600; only one present gives that one.
                long lim = pos < 0 ? neg : neg < 0 ? pos : Math.Min(pos, neg);
                // 0xFFFFFFFF reads as 4294967295 and is capped at int.MaxValue.
                return lim >= int.MaxValue ? int.MaxValue : (int)lim;
            }
            catch { return null; }
        }

        /// <summary>
        /// Ogni cambio d'ora (evento 1 di Kernel-General) viene segnato come
        /// avvenuto dopo un'accensione se un'accensione lo precede di venti
        /// minuti o meno.
        /// </summary>
        public List<CambioOra>? CambiDOra(int giorni)
        {
            // Left open on purpose: each query closes it with its own EventID and "]]".
            const string sistema = "*[System[Provider[@Name='Microsoft-Windows-Kernel-General']";
            try
            {
                // Le accensioni, con l'ora così come la dà il registro eventi.
                var accensioni = new List<DateTime>();
                // Boot events are not bounded by days, only by the first 300 read, so an early
                // boot can still match a change inside the window.
                EventiPerIDottori.Leggi("System",
                    sistema + " and EventID=12]]", 300, e =>
                {
                    if (e.TimeCreated is { } t) accensioni.Add(t);
                });

                var tempo = $"TimeCreated[timediff(@SystemTime) <= {EventiPerIDottori.Ms(giorni)}]";
                var lista = new List<CambioOra>();
                EventiPerIDottori.Leggi("System",
                    sistema + $" and EventID=1 and {tempo}]]", 200, e =>
                {
                    // Event 1 holds the new time in property 0 and the old time in property 1;
                    // events without both are skipped.
                    if (e.Properties is null || e.Properties.Count < 2) return;
                    if (e.Properties[0].Value is not DateTime nuovo) return;
                    if (e.Properties[1].Value is not DateTime vecchio) return;

                    // Il confronto con le accensioni si fa sull'ora locale: se
                    // l'ora vecchia arriva in UTC, viene riportata lì prima.
                    var vecchioLocale = vecchio.Kind == DateTimeKind.Utc
                        ? vecchio.ToLocalTime() : vecchio;

                    lista.Add(new CambioOra
                    {
                        Quando = e.TimeCreated ?? DateTime.MinValue,
                        Prima  = vecchio,
                        Dopo   = nuovo,
                        DopoUnAccensione = accensioni.Any(a =>
                            a <= vecchioLocale &&
                            vecchioLocale - a <= TimeSpan.FromMinutes(20)),
                    });
                });
                return lista;
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-ora", "cambi: " + ex.Message);
                return null;
            }
        }

        public void Aspetta(int millisecondi) => System.Threading.Thread.Sleep(millisecondi);
    }
}
