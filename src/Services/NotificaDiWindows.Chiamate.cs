namespace BraleTra.Services;

/// <summary>
/// Le chiamate per indice della tabella d'interfaccia (vtable) che <see cref="NotificaDiWindows"/>
/// fa ai componenti WinRT: il primo argomento è sempre l'oggetto stesso, il risultato lo HRESULT.
/// </summary>
public static partial class NotificaDiWindows
{
    private static unsafe int Chiama(nint o, int slot, nint a)
        => ((delegate* unmanaged[Stdcall]<nint, nint, int>)Tabella(o)[slot])(o, a);

    private static unsafe int Chiama(nint o, int slot, nint a, nint b)
        => ((delegate* unmanaged[Stdcall]<nint, nint, nint, int>)Tabella(o)[slot])(o, a, b);

    private static unsafe int Chiama(nint o, int slot, out nint risultato)
    {
        nint r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Tabella(o)[slot])(o, &r);
        risultato = r;
        return hr;
    }

    private static unsafe int Chiama(nint o, int slot, out int risultato)
    {
        int r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, int*, int>)Tabella(o)[slot])(o, &r);
        risultato = r;
        return hr;
    }

    private static unsafe int Chiama(nint o, int slot, nint a, out nint risultato)
    {
        nint r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Tabella(o)[slot])(o, a, &r);
        risultato = r;
        return hr;
    }

    private static unsafe int Chiama(nint o, int slot, nint a, out long risultato)
    {
        long r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, long*, int>)Tabella(o)[slot])(o, a, &r);
        risultato = r;
        return hr;
    }

    /// <summary>Il computer visto dalle notifiche: l'identità con cui BraleTra le manda (<see cref="IdentitaWindows"/>).</summary>
    private static class Computer
    {
        public static string IdApplicazioneNotifiche => IdentitaWindows.AppId;
    }
}
