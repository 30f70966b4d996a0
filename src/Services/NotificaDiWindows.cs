using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BraleTra.Services;

/// <summary>
/// La notifica di Windows "moderna", con il bottone "Sistemalo ora": quella del centro notifiche e del
/// banner. Si parla con WinRT senza librerie aggiuntive, attraverso le vtable dei componenti WinRT.
///
/// L'indice delle vtable è l'ordine degli slot di ciascuna interfaccia: non va cambiato. Prima di
/// mostrare la notifica si legge se l'utente ha spento le notifiche dell'app.
/// </summary>
public static partial class NotificaDiWindows
{
    /// <summary>Il gruppo con cui BraleTra mette in coda le proprie notifiche.</summary>
    public const string Gruppo = "sentinella";

    /// <summary>L'argomento del bottone che lancia la risoluzione (nel testo resta "Sistemalo ora").</summary>
    public const string ArgomentoSistemalo = "sistemalo";
    /// <summary>Il clic sul resto della notifica: si apre BraleTra sulla sezione.</summary>
    public const string ArgomentoApri = "apri";

    // Il primo slot di un'interfaccia WinRT dopo quelli di IUnknown e IInspectable.
    private const int Primo = 6;

    /// <summary>
    /// Quanti gestori delle notifiche si trattengono al massimo: il centro notifiche li chiama da fuori
    /// del processo, e non devono essere già raccolti quando arriva il clic.
    /// </summary>
    internal const int TettoGestori = 16;

    // =====================================================================================
    // Le poche funzioni da combase.dll che servono per parlare di WinRT.
    // =====================================================================================

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);

    /// <summary>
    /// Frees an HSTRING made by WindowsCreateString, or one that a WinRT getter returned to the
    /// caller.
    /// </summary>
    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    /// <summary>
    /// Returns a pointer into the HSTRING's own buffer and its length. The pointer is valid only
    /// while the HSTRING is alive, so it must be copied before the delete.
    /// </summary>
    [DllImport("combase.dll")]
    private static unsafe extern char* WindowsGetStringRawBuffer(nint hstring, out uint length);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("combase.dll")]
    private static extern int RoActivateInstance(nint activatableClassId, out nint instance);

    // =====================================================================================
    // Gli IID delle interfacce WinRT usate.
    // =====================================================================================
    private static readonly Guid IID_IToastNotificationManagerStatics = new("50ac103f-d235-4598-bbef-98fe4d1a3ad4");
    private static readonly Guid IID_IToastNotificationManagerStatics2 = new("7ab93c52-0e48-4750-ba9d-1a4113981847");
    private static readonly Guid IID_IToastNotificationFactory = new("04124b20-82c6-4229-b109-fd9ed4662b53");
    private static readonly Guid IID_IToastNotification2 = new("9dfb9fd1-143a-490e-90bf-b9fba7132de7");
    private static readonly Guid IID_IToastActivatedEventArgs = new("e3bf92f3-c197-436f-8265-0625824f8dac");
    private static readonly Guid IID_IXmlDocument = new("f7f3a506-1e87-42d6-bcfb-b8c809fa5494");
    private static readonly Guid IID_IXmlDocumentIO = new("6cd0e74e-ee65-4489-9ebf-ca43e87ba637");

    // =====================================================================================
    // Le stringhe di WinRT, create e liberate a mano.
    // =====================================================================================
    private readonly struct HString : IDisposable
    {
        public nint Handle { get; }

        /// <summary>
        /// A null string is made into an empty HSTRING, so the constructor never passes null to
        /// combase. A failing HRESULT throws, and then Handle is never set.
        /// </summary>
        public HString(string s)
        {
            int hr = WindowsCreateString(s ?? "", (s ?? "").Length, out nint h);
            Verifica(hr);
            Handle = h;
        }

        public void Dispose()
        {
            // Zero is the empty HSTRING, and it has nothing to free.
            if (Handle != nint.Zero) WindowsDeleteString(Handle);
        }
    }

    // I gestori vivi (la notifica resta nel centro notifiche, e il clic può arrivare in ritardo).
    private static readonly List<GestoreDelClic> _vivi = new();
    internal static int GestoriVivi { get { lock (_vivi) return _vivi.Count; } }

    /// <summary>
    /// Keeps the handler reachable from managed code. WinRT holds it only through a COM pointer and
    /// may call it long after Mostra has returned. Above TettoGestori the oldest entry is dropped.
    /// For example, a 17th notification evicts the first, whose click may then find its handler
    /// already collected.
    /// </summary>
    internal static void Trattieni(GestoreDelClic gestore)
    {
        lock (_vivi)
        {
            _vivi.Add(gestore);
            while (_vivi.Count > TettoGestori) _vivi.RemoveAt(0);
        }
    }

    /// <summary>
    /// Called on the first click, so a handler that has fired does not keep its slot in the cap.
    /// </summary>
    private static void Rilascia(GestoreDelClic gestore)
    {
        lock (_vivi) _vivi.Remove(gestore);
    }

    // =====================================================================================
    // Mostrare e togliere
    // =====================================================================================

    /// <summary>
    /// Mostra la notifica. Il gestore di clic viene invocato su un thread di WinRT, non su quello
    /// dell'interfaccia: chi lo passa deve poterlo gestire da fuori.
    /// </summary>
    public static Esito Mostra(string titolo, string testo, bool conSistemalo, Action<string>? alClic)
    {
        // Prima di Windows 10 la notifica non esiste e il chiamante ripiega sul fumetto.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240)) return Esito.NonDisponibile;

        // Each pointer starts at zero so the finally block releases only what was actually
        // obtained, whichever step throws.
        nint statics = nint.Zero, statics2 = nint.Zero, xmlDoc = nint.Zero, xmlDocIO = nint.Zero,
             doc = nint.Zero, toastIface = nint.Zero, toast2 = nint.Zero, factory = nint.Zero;
        try
        {
            string classe = "Windows.UI.Notifications.ToastNotificationManager";
            statics = Fabbrica(classe, IID_IToastNotificationManagerStatics);
            {
                using var appId = new HString(IdentitaDelleNotifiche.IdApplicazioneNotifiche);
                // Slot 7 of IToastNotificationManagerStatics is the notifier for the given app id.
                // Every later call goes through statics2.
                Verifica(Chiama(statics, 7, appId.Handle, out statics2));
            }

            // Se l'utente ha spento le notifiche di questa app il sistema non mostra nulla: si controlla prima.
            if (Chiama(statics2, 8, out int azione) == 0 && azione != 0)
                return Esito.Spente;

            // Il documento XML: IXmlDocumentIO per caricarlo, IXmlDocument per creare la notifica.
            {
                using var classeXml = new HString("Windows.Data.Xml.Dom.XmlDocument");
                Verifica(RoActivateInstance(classeXml.Handle, out xmlDoc));
            }
            // LoadXml lives on IXmlDocumentIO, while the notification factory wants IXmlDocument,
            // so the same object is queried twice.
            xmlDocIO = Chiedi(xmlDoc, IID_IXmlDocumentIO);
            {
                using var contenuto = new HString(Xml(titolo, testo, conSistemalo));
                Verifica(Chiama(xmlDocIO, 6, contenuto.Handle)); // IXmlDocumentIO.LoadXml
            }
            doc = Chiedi(xmlDoc, IID_IXmlDocument);

            factory = Fabbrica("Windows.UI.Notifications.ToastNotification", IID_IToastNotificationFactory);
            // The toast is created only after the XML has loaded. A malformed document fails at
            // LoadXml and falls through to the catch.
            Verifica(Chiama(factory, 6, doc, out toastIface)); // IToastNotificationFactory.CreateToastNotification
            toast2 = Chiedi(toastIface, IID_IToastNotification2);

            using var gruppo = new HString(Gruppo);
            // The Group and Tag setters are not checked, so a failure there does not stop the
            // notification from showing.
            Chiama(toast2, 8, gruppo.Handle); // IToastNotification2.Group
            {
                // Un tag diverso per ogni notifica, così una non sostituisce l'altra.
                using var tag = new HString(Guid.NewGuid().ToString("N")[..16]);
                Chiama(toast2, 6, tag.Handle); // IToastNotification2.Tag

                if (alClic != null)
                {
                    var gestore = new GestoreDelClic(alClic);
                    // The handler is retained before it is registered, so it cannot be collected
                    // between add_Activated and the click.
                    Trattieni(gestore);
                    // Il gestore si passa a WinRT come puntatore COM alla sua interfaccia.
                    nint handler = Marshal.GetComInterfaceForObject(gestore, typeof(ITypedEventHandlerAttivazione));
                    try
                    {
                        // Activated is slot 11 of IToastNotification. The event token is discarded
                        // because the handler is never removed. Releasing handler afterwards is
                        // balanced by the reference WinRT takes for itself.
                        Verifica(Chiama(toastIface, 11, handler, out long _)); // add_Activated
                    }
                    finally { Marshal.Release(handler); }
                }

                // Show is slot 6 of IToastNotifier. It comes last so that the handler is attached
                // before the user can click.
                Verifica(Chiama(statics2, 6, toastIface)); // Show
                return Esito.Mostrata;
            }
        }
        catch (Exception ex)
        {
            // Una notifica che non riesce non deve buttar giù nulla: il chiamante ripiega sul fumetto.
            try { Log.Warn("notifiche", "notifica moderna non mostrata, si usa il fumetto: " + ex.Message); } catch { }
            // Any failure maps to NonDisponibile rather than Spente, so the caller falls back to
            // the balloon.
            return Esito.NonDisponibile;
        }
        finally
        {
            // Release order is the reverse of acquisition. Each pointer holds its own reference,
            // so freeing them in any order would still be balanced.
            foreach (var h in new[] { toast2, toastIface, factory, doc, xmlDocIO, xmlDoc, statics2, statics })
            {
                if (h != nint.Zero) Marshal.Release(h);
            }
        }
    }

    /// <summary>
    /// Toglie dal centro notifiche le notifiche del gruppo di BraleTra.
    /// </summary>
    public static void TogliDalCentroNotifiche()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240)) return;

        nint statics = nint.Zero, history = nint.Zero;
        try
        {
            string classe = "Windows.UI.Notifications.ToastNotificationManager";
            statics = Fabbrica(classe, IID_IToastNotificationManagerStatics2);
            // Slot 6 of IToastNotificationManagerStatics2 is get_History. Only this factory is
            // needed here, not the one Mostra uses.
            Verifica(Chiama(statics, 6, out history)); // get_History
            using var gruppo = new HString(Gruppo);
            using var appId = new HString(IdentitaDelleNotifiche.IdApplicazioneNotifiche);
            // Clears only the sentinella group for this app id, leaving any other notification of
            // the app in place.
            Chiama(history, 7, gruppo.Handle, appId.Handle); // IToastNotificationHistory.Clear(group, applicationId)
        }
        catch (Exception ex)
        {
            try { Log.Warn("notifiche", "notifiche non tolte dal centro: " + ex.Message); } catch { }
        }
        finally
        {
            if (history != nint.Zero) Marshal.Release(history);
            if (statics != nint.Zero) Marshal.Release(statics);
        }
    }

    /// <summary>
    /// Il documento di una notifica: titolo, testo e i bottoni, ciascuno col proprio argomento.
    /// </summary>
    internal static string Xml(string titolo, string testo, bool conSistemalo)
    {
        // "Sistemalo ora" comes first and only when conSistemalo is set. "Apri BraleTra" is always
        // present, so every notification has at least one button.
        string azioni =
            (conSistemalo ? "<action content=\"" + Esc(Helpers.Loc.T("Sistemalo ora", "Fix it now")) +
            "\" arguments=\"" + ArgomentoSistemalo + "\" activationType=\"foreground\"/>" : "") +
            "<action content=\"" + Esc(Helpers.Loc.T("Apri BraleTra", "Open BraleTra")) +
            "\" arguments=\"" + ArgomentoApri + "\" activationType=\"foreground\"/>";

        // launch carries ArgomentoApri, so a click on the body of the notification is read the
        // same as the Open button.
        return "<toast launch=\"" + ArgomentoApri + "\" activationType=\"foreground\" duration=\"long\">" +
               "<visual><binding template=\"ToastGeneric\">" +
               "<text>" + Esc(titolo) + "</text>" +
               "<text>" + Esc(testo) + "</text>" +
               "<text placement=\"attribution\">" + Esc(Helpers.Loc.T("Sentinella di BraleTra", "BraleTra Sentinel")) + "</text>" +
               "</binding></visual>" +
               "<actions>" + azioni + "</actions></toast>";
    }

    // Per il testo di una notifica basta l'escape di SecurityElement.
    private static string Esc(string s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";

    // =====================================================================================
    // Primitive: fabbriche WinRT, chiamate per indice della tabella d'interfaccia (vtable).
    // =====================================================================================
    private static nint Fabbrica(string classe, Guid iid)
    {
        using var h = new HString(classe);
        // RoGetActivationFactory takes the IID by ref, and the readonly parameter is passed
        // through without a copy.
        int hr = RoGetActivationFactory(h.Handle, ref Unsafe.AsRef(in iid), out nint f);
        Verifica(hr);
        return f;
    }

    private static nint Chiedi(nint oggetto, Guid iid)
    {
        // The resulting pointer carries its own reference, which the caller must release.
        int hr = Marshal.QueryInterface(oggetto, in iid, out nint y);
        Verifica(hr);
        return y;
    }

    private static void Verifica(int hr)
    {
        // Only negative HRESULTs are failures. S_FALSE and other success codes pass through.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    // Legge il puntatore alla vtable di un oggetto COM.
    private static unsafe nint* Tabella(nint oggetto) => *(nint**)oggetto;

    /// <summary>Il testo di una HSTRING, contato dalla lunghezza e non da uno zero finale.</summary>
    internal static string Leggi(nint hstring)
    {
        // A zero handle is the valid empty HSTRING.
        if (hstring == nint.Zero) return "";
        unsafe
        {
            char* p = WindowsGetStringRawBuffer(hstring, out uint n);
            // The length comes from the HSTRING, so embedded zero characters are kept and no
            // terminator is needed.
            return p != null ? new string(p, 0, (int)n) : "";
        }
    }

    // =====================================================================================
    // Il gestore dell'evento Activated, come lo vuole WinRT: un'interfaccia col suo GUID che restituisce
    // un HRESULT.
    // =====================================================================================

    /// <summary>
    /// La firma del gestore di Activated: il GUID dell'interfaccia, e lo HRESULT che PreserveSig conserva tal quale.
    /// </summary>
    [ComVisible(true)]
    [Guid("ab54de2d-97d9-5528-b6ad-105afe156530")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITypedEventHandlerAttivazione
    {
        /// <summary>
        /// Without PreserveSig, the int would be turned into an exception or a hidden return value,
        /// breaking the ABI that WinRT expects.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Invoke(nint mittente, nint argomenti);
    }

    /// <summary>
    /// Il clic sulla notifica. L'argomento scelto si legge da IToastActivatedEventArgs (una HSTRING, da
    /// liberare); senza argomento vale l'apertura. Viene invocato fuori dal thread dell'interfaccia, una
    /// volta sola.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class GestoreDelClic : ITypedEventHandlerAttivazione
    {
        private readonly Action<string> _alClic;
        private bool _usato;

        public GestoreDelClic(Action<string> alClic) => _alClic = alClic;

        /// <summary>
        /// The default is ArgomentoApri, so a missing, unreadable or empty argument still opens the
        /// app on its page.
        /// </summary>
        public int Invoke(nint mittente, nint argomenti)
        {
            string azione = ArgomentoApri;
            try
            {
                if (argomenti != nint.Zero)
                {
                    Guid iid = IID_IToastActivatedEventArgs;
                    int hr = Marshal.QueryInterface(argomenti, in iid, out nint ridotti);
                    if (hr >= 0)
                    {
                        try
                        {
                            // Slot 6 of IToastActivatedEventArgs is get_Arguments. The returned
                            // HSTRING belongs to this method and is freed just after it is read.
                            if (Chiama(ridotti, 6, out nint hs) >= 0) // get_Arguments
                            {
                                string letto = Leggi(hs);
                                WindowsDeleteString(hs);
                                if (letto.Length > 0) azione = letto;
                            }
                        }
                        finally { Marshal.Release(ridotti); }
                    }
                }
            }
            catch { }

            // WinRT may call on any thread and could activate twice. The flag is checked and set
            // under the lock, so only the first call goes through.
            lock (this)
            {
                if (_usato) return 0;
                _usato = true;
            }
            // Released before the callback runs, so an exception in the callback cannot leave the
            // handler retained.
            Rilascia(this);
            try { _alClic?.Invoke(azione); }
            catch (Exception ex) { try { Log.Warn("notifiche", "clic sulla notifica: " + ex.Message); } catch { } }
            // Always S_OK, so that errors in the app do not go back to WinRT.
            return 0;
        }
    }

    /// <summary>Il risultato di <see cref="Mostra"/>.</summary>
    public enum Esito
    {
        /// <summary>La notifica è nel centro notifiche.</summary>
        Mostrata,
        /// <summary>Le notifiche di BraleTra sono spente nelle Impostazioni di Windows.</summary>
        Spente,
        /// <summary>Windows non dà accesso all'interfaccia: il chiamante mette il fumetto.</summary>
        NonDisponibile,
    }
}
