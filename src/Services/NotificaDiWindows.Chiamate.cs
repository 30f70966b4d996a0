namespace BraleTra.Services;

public static partial class NotificaDiWindows
{
    /// <summary>L'identità con cui il programma manda le sue notifiche: quella che dà al processo <see cref="IdentitaWindows"/>.</summary>
    private static class IdentitaDelleNotifiche
    {
        public static string IdApplicazioneNotifiche => IdentitaWindows.AppId;
    }

    // =====================================================================================
    // Le chiamate per indice della tabella d'interfaccia: il primo argomento è sempre l'oggetto,
    // e ognuna restituisce lo HRESULT così com'è.
    // =====================================================================================

    private static unsafe int Chiama(nint oggetto, int slot, nint a)
        => ((delegate* unmanaged[Stdcall]<nint, nint, int>)Tabella(oggetto)[slot])(oggetto, a);

    private static unsafe int Chiama(nint oggetto, int slot, nint a, nint b)
        => ((delegate* unmanaged[Stdcall]<nint, nint, nint, int>)Tabella(oggetto)[slot])(oggetto, a, b);

    private static unsafe int Chiama(nint oggetto, int slot, out nint risultato)
    {
        nint r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Tabella(oggetto)[slot])(oggetto, &r);
        risultato = r;
        return hr;
    }

    private static unsafe int Chiama(nint oggetto, int slot, out int risultato)
    {
        int r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, int*, int>)Tabella(oggetto)[slot])(oggetto, &r);
        risultato = r;
        return hr;
    }

    private static unsafe int Chiama(nint oggetto, int slot, nint a, out nint risultato)
    {
        nint r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Tabella(oggetto)[slot])(oggetto, a, &r);
        risultato = r;
        return hr;
    }

    private static unsafe int Chiama(nint oggetto, int slot, nint a, out long risultato)
    {
        long r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, long*, int>)Tabella(oggetto)[slot])(oggetto, a, &r);
        risultato = r;
        return hr;
    }
}
