/*
 * Describes the displays for the screen troubleshooter. It lists monitor areas in use through the
 * Win32 EnumDisplayMonitors and GetMonitorInfo calls. It also reads the names of connected
 * monitors from WMI WmiMonitorID under a time limit. The main video card comes from MondoVideoVero
 * and DottoreVideo.SchedaPrincipale. The machine counts as a laptop when a battery is present.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>La parte vera dello schermo: GetMonitorInfo (i rettangoli), WmiMonitorID
    /// (i nomi) e Win32_VideoController (Code 43/10).</summary>
    public sealed class MondoSchermiVero : IMondoSchermi
    {
        /// <summary>
        /// Four ints in the same order as the Win32 RECT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            /// <summary>
            /// Must hold the struct size before GetMonitorInfo is called, which is set when the
            /// struct is created.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            /// <summary>
            /// Fixed 32-character buffer, matching the MONITORINFOEX layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data);

        [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX info);

        public List<SchermoInUso> SchermiInUso()
        {
            var lista = new List<SchermoInUso>();
            // The callback runs once per monitor, and returning true continues the enumeration.
            // Names count from the list, so a monitor whose info failed leaves no gap: Screen 1,
            // Screen 2.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr a, ref RECT r, IntPtr __) =>
            {
                var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (GetMonitorInfo(h, ref mi))
                    lista.Add(new SchermoInUso
                    {
                        Nome = Loc.T("Schermo {0}", "Screen {0}", lista.Count + 1),
                        Larghezza = mi.rcMonitor.Right - mi.rcMonitor.Left,
                        Altezza = mi.rcMonitor.Bottom - mi.rcMonitor.Top,
                        Principale = (mi.dwFlags & 1) != 0,
                    });
                return true;
            }, IntPtr.Zero);
            return lista;
        }

        public List<MonitorCollegato> MonitorCollegati()
        {
            var lista = new List<MonitorCollegato>();
            try
            {
                // Results go into a separate list first. If the read throws, AddRange is skipped
                // and an empty list is returned.
                var letti = new List<MonitorCollegato>();
                // Con un tetto e un tempo: un monitor fermo davanti a root\wmi non può
                // bloccare il giro.
                WmiATempo.Leggi(@"root\wmi", "SELECT UserFriendlyName, ManufacturerName, Active FROM WmiMonitorID", WmiATempo.TettoDispositivi, o =>
                {
                    var nome = Testo(o["UserFriendlyName"] as ushort[]);
                    if (nome.Length == 0) nome = Testo(o["ManufacturerName"] as ushort[]);   // virtuali
                    if (nome.Length == 0) nome = Loc.T("Monitor senza nome", "Unnamed monitor");
                    // A missing or non-bool Active value counts as active.
                    bool attivo = o["Active"] is bool b ? b : true;
                    letti.Add(new MonitorCollegato { Nome = nome, Attivo = attivo });
                });
                lista.AddRange(letti);
            }
            catch (Exception ex) { Log.Warn("dottore-schermi", "WmiMonitorID: " + ex.Message); }
            return lista;
        }

        /// <summary>
        /// Converts a zero-padded array of UTF-16 codes into text. It stops at the first 0 and
        /// trims. For example, the codes for 'A', 'B', 0, 0 give "AB". A null array gives "".
        /// </summary>
        private static string Testo(ushort[] codici)
        {
            if (codici == null) return "";
            var sb = new StringBuilder();
            foreach (var c in codici) { if (c == 0) break; sb.Append((char)c); }
            return sb.ToString().Trim();
        }

        public (string nome, int codiceErrore, DateTime? data) SchedaVideo()
        {
            try
            {
                // A new MondoVideoVero is created on each call.
                var tutte = new MondoVideoVero().Schede();
                var p = DottoreVideo.SchedaPrincipale(tutte);
                if (p != null) return (p.Nome, p.CodiceErrore, p.DataDriver);
            }
            catch (Exception ex) { Log.Warn("dottore-schermi", "Win32_VideoController: " + ex.Message); }
            // When no main card is found or the read throws, the result is an empty name, code 0
            // and no date.
            return ("", 0, null);
        }

        /// <summary>Portatile se il computer ha una batteria.</summary>
        public bool Portatile() => BatteryWearService.BatteriaDelComputerPresente();
    }
}
