using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services.Recupero.Firme;
using BraleTra.Services.Recupero.Integrita;

namespace BraleTra.Services.Recupero
{
    /// <summary>
    /// Probabilità di successo onesta. Un file indicato come «recuperabile» il cui contenuto sul disco è già
    /// stato azzerato o sostituito da altro viene riportato a «sovrascritto».
    ///
    /// <para>Il nome e la dimensione rimasti sul disco non dicono nulla su cosa ci sia adesso nello spazio
    /// del file: quello spazio può contenere byte a zero o roba di un altro file, e lo si va a leggere.</para>
    /// </summary>
    public static class ProvaDelContenuto
    {
        /// <summary>Quanti byte leggere in ciascun punto del file per la prova.</summary>
        public const int ByteDaGuardare = 512;

        /// <summary>
        /// Cosa c’è davvero sul disco dov’era il file. <see cref="EsitoContenuto.NonVerificato"/> quando non
        /// si sa leggere, per non togliere a nessuno un file recuperabile per una prova mancata.
        /// </summary>
        public static EsitoContenuto Verifica(FileRecuperabile voce, ILettoreVolume lettore)
        {
            // Unknown, not a failure: a missing entry must never downgrade anything.
            if (voce == null) return EsitoContenuto.NonVerificato;

            // Content kept inside the file record itself has nothing on the disk that could be
            // overwritten.
            if (voce.ContenutoResidente != null && voce.ContenutoResidente.Length > 0)
                return EsitoContenuto.Presente;
            // A file of zero bytes has no space on the disk to check.
            if (voce.Dimensione <= 0) return EsitoContenuto.Presente;
            if (lettore == null || voce.Tratti == null || voce.Tratti.Count == 0)
                return EsitoContenuto.NonVerificato;

            // If even the first readable bytes can't be read, the result is unknown rather than
            // overwritten.
            byte[] testa = PrimiByte(voce, lettore);
            if (testa == null || testa.Length == 0) return EsitoContenuto.NonVerificato;

            if (TuttiZeri(testa))
            {
                // Azzerati dall’inizio alla fine: il file non c’è più. Si guardano anche il mezzo e la coda,
                // perché un file vero può cominciare con degli zeri.
                byte[] mezzo = ByteInMezzo(voce, lettore);
                byte[] coda = UltimiByte(voce, lettore);
                bool vuoto = (mezzo == null || mezzo.Length == 0 || TuttiZeri(mezzo))
                    && (coda == null || coda.Length == 0 || TuttiZeri(coda));
                // Azzerato only when the head is zeros and the middle and tail are zeros or
                // unreadable.
                if (vuoto) return EsitoContenuto.Azzerato;
            }

            string tipo = TipoDiImmagine(voce.Estensione);
            // The signature comparison runs only for image types, and only when the first
            // non-empty tratto is present. Otherwise the bytes read would not be the real start of
            // the file.
            if (tipo.Length > 0 && InizioVero(voce))
            {
                IList<FirmaFile> firme = FirmeDi(tipo);
                // Se nessuna firma del tipo corrisponde all’inizio del file, al suo posto c’è altro.
                if (firme.Count > 0 && AbbastanzaPerConfrontare(firme, testa)
                    && !QualcunaCorrisponde(firme, testa))
                {
                    return EsitoContenuto.DiQualcunAltro;
                }
            }

            return EsitoContenuto.Presente;
        }

        /// <summary>
        /// Lo mette a «sovrascritto» quando il contenuto non c’è più, lasciando il motivo sulla voce; lo
        /// mette a «sconosciuto» quando non c’è dove leggere, è un file di servizio o non si lascia aprire.
        /// </summary>
        public static void Declassa(FileRecuperabile voce, ILettoreVolume lettore)
        {
            if (voce == null) return;
            // Only recoverable or partial entries are touched. An entry already set to
            // Sovrascritto is skipped, so calling this again does not add the explanation to the
            // note twice.
            if (voce.Stato != StatoRecupero.Recuperabile && voce.Stato != StatoRecupero.Parziale) return;
            if (FiltriRisultati.SenzaDoveLeggere(voce))
            {
                voce.Stato = StatoRecupero.Sconosciuto;
                return;
            }
            if (CategorieRisultati.DiServizio(voce))
            {
                voce.Stato = StatoRecupero.Sconosciuto;
                return;
            }
            var esito = Verifica(voce, lettore);
            // Il contenuto vero si prova in questo stesso giro, sul disco, e vale più della prova per nome.
            if (esito == EsitoContenuto.Presente) TipoDalContenuto.Applica(voce, lettore);
            if (esito != EsitoContenuto.Azzerato && esito != EsitoContenuto.DiQualcunAltro)
            {
                // Anche dove qui sembra che il contenuto ci sia, dev’esserci per davvero: un file che
                // dovrebbe aprirsi e non si lascia aprire non può restare recuperabile.
                if (voce.Stato == StatoRecupero.Parziale) return;
                // Unknown, not overwritten: the content may be there but could not be proved to
                // open.
                if (!SiSaCheSiApre(voce, lettore)) voce.Stato = StatoRecupero.Sconosciuto;
                return;
            }

            voce.Stato = StatoRecupero.Sovrascritto;
            voce.ContenutoSvanito = true;
            voce.ContenutoAzzerato = esito == EsitoContenuto.Azzerato;
            // Fields are set before Tratti is cleared, and nothing after this point reads the
            // tratti again.
            voce.ByteDisponibili = 0;
            // Non ci sono più byte da mostrare o da scrivere.
            voce.Tratti.Clear();
            string spiegazione = Spiegazione(esito);
            // The explanation is added after any existing note, separated by a space.
            voce.Nota = string.IsNullOrEmpty(voce.Nota) ? spiegazione : voce.Nota + " " + spiegazione;
        }

        public static string Spiegazione(EsitoContenuto esito)
        {
            switch (esito)
            {
                case EsitoContenuto.Azzerato:
                    return Loc.T(
                        "Il nome di questo file c’è ancora, ma al suo posto sul disco ci sono solo zeri: il contenuto è già stato cancellato.",
                        "The name of this file is still there, but its place on the disk holds only zeros: the content has already been deleted.");
                case EsitoContenuto.DiQualcunAltro:
                    return Loc.T(
                        "Il nome di questo file c’è ancora, ma nel suo posto sul disco adesso c’è altro.",
                        "The name of this file is still there, but its place on the disk now holds something else.");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Con quale tipo di firma confrontare il contenuto: soltanto per i formati di immagine, altrimenti
        /// nessuno.
        /// </summary>
        private static string TipoDiImmagine(string estensione)
        {
            switch ((estensione ?? "").ToLowerInvariant())
            {
                case "jpg": case "jpeg": return "jpg";
                case "tif": case "tiff": return "tif";
                case "png": return "png";
                case "gif": return "gif";
                case "bmp": return "bmp";
                default: return "";
            }
        }

        /// <summary>
        /// Il primo tratto non vuoto del file è leggibile davvero? Se manca, l’inizio del file non è sul
        /// disco e il confronto con la firma non avrebbe senso.
        /// </summary>
        private static bool InizioVero(FileRecuperabile voce)
        {
            foreach (TrattoDati t in voce.Tratti)
            {
                // Only the first tratto with a length counts. If it is missing, the start of the
                // file is not on the disk.
                if (t.Lunghezza > 0) return !t.Mancante;
            }
            return false;
        }

        /// <summary>Legge i byte a metà del contenuto leggibile del file.</summary>
        private static byte[] ByteInMezzo(FileRecuperabile voce, ILettoreVolume lettore)
        {
            long lunghezzaTotale = 0;
            foreach (TrattoDati t in voce.Tratti)
            {
                if (t.Mancante || t.Lunghezza <= 0) continue;
                lunghezzaTotale += t.Lunghezza;
            }
            if (lunghezzaTotale <= 0) return null;
            // Offsets count only readable tratti. For example, with readable tratti of 1000 and
            // 3000 bytes, the total is 4000 and the middle is 2000. That lands 1000 bytes into the
            // second tratto, and min(512, 2000) bytes are read there.
            long quanto = lunghezzaTotale / 2;

            long cumulato = 0;
            foreach (TrattoDati t in voce.Tratti)
            {
                if (t.Mancante || t.Lunghezza <= 0) continue;
                if (cumulato + t.Lunghezza > quanto)
                {
                    long avanti = quanto - cumulato;
                    // Never reads past the end of the tratto, so the result can be shorter than
                    // ByteDaGuardare.
                    int ancora = (int)Math.Min(ByteDaGuardare, t.Lunghezza - avanti);
                    return Leggi(lettore, t.Posizione + avanti, ancora);
                }
                cumulato += t.Lunghezza;
            }
            return null;
        }

        private static bool TuttiZeri(byte[] dati)
        {
            foreach (byte b in dati)
            {
                if (b != 0) return false;
            }
            return true;
        }

        private static byte[] PrimiByte(FileRecuperabile voce, ILettoreVolume lettore)
        {
            foreach (TrattoDati t in voce.Tratti)
            {
                if (t.Mancante || t.Lunghezza <= 0) continue;
                return Leggi(lettore, t.Posizione, (int)Math.Min(ByteDaGuardare, t.Lunghezza));
            }
            return null;
        }

        private static byte[] UltimiByte(FileRecuperabile voce, ILettoreVolume lettore)
        {
            // Dal fondo: l’ultimo tratto leggibile è dove finisce il file.
            for (int i = voce.Tratti.Count - 1; i >= 0; i--)
            {
                TrattoDati t = voce.Tratti[i];
                if (t.Mancante || t.Lunghezza <= 0) continue;
                int quanti = (int)Math.Min(ByteDaGuardare, t.Lunghezza);
                // Reads the last ByteDaGuardare bytes, or the whole tratto if it is shorter,
                // ending exactly at the end of the tratto.
                return Leggi(lettore, t.Posizione + t.Lunghezza - quanti, quanti);
            }
            return null;
        }

        private static byte[] Leggi(ILettoreVolume lettore, long posizione, int quanti)
        {
            // Null for any failed, empty or out-of-range read, so callers treat "unreadable" in a
            // single way.
            if (quanti <= 0 || posizione < 0) return null;
            try
            {
                var dati = new byte[quanti];
                int fatti = lettore.Leggi(posizione, dati, 0, quanti);
                if (fatti <= 0) return null;
                // A short read returns only the bytes actually read, so checks for zeros or
                // signatures never see the unfilled part of the buffer.
                if (fatti == quanti) return dati;
                var accorciato = new byte[fatti];
                Array.Copy(dati, accorciato, fatti);
                return accorciato;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Nel catalogo più di una firma può essere dello stesso tipo: si prendono tutte quelle con
        /// l’estensione indicata.
        /// </summary>
        private static IList<FirmaFile> FirmeDi(string estensione)
        {
            var tutte = new List<FirmaFile>();
            if (string.IsNullOrWhiteSpace(estensione)) return tutte;
            foreach (FirmaFile f in CatalogoFirme.Tutte)
            {
                if (string.Equals(f.Estensione, estensione, StringComparison.OrdinalIgnoreCase))
                    tutte.Add(f);
            }
            return tutte;
        }

        /// <summary>Dice se i byte letti bastano per confrontare almeno una delle firme.</summary>
        private static bool AbbastanzaPerConfrontare(IList<FirmaFile> firme, byte[] testa)
        {
            foreach (FirmaFile f in firme)
            {
                if (f.Inizio == null || f.Inizio.Length == 0) continue;
                // Counts only signatures whose offset plus length fits in the bytes read.
                if (f.SpostamentoFirma + f.Inizio.Length <= testa.Length) return true;
            }
            return false;
        }

        private static bool QualcunaCorrisponde(IList<FirmaFile> firme, byte[] testa)
        {
            foreach (FirmaFile f in firme)
            {
                if (f.Inizio == null || f.Inizio.Length == 0) continue;
                int pos = f.SpostamentoFirma;
                // A negative offset can't be checked, so that signature is skipped.
                if (pos < 0) continue;
                if (pos + f.Inizio.Length > testa.Length) continue;
                bool uguali = true;
                for (int i = 0; i < f.Inizio.Length; i++)
                {
                    if (testa[pos + i] != f.Inizio[i]) { uguali = false; break; }
                }
                if (uguali) return true;
            }
            return false;
        }

        /// <summary>
        /// Dice se sul disco c’è davvero quanto basta per tenerlo «recuperabile»: un file da cui si legge
        /// qualcosa che si lascia aprire, oppure uno di dimensione zero.
        /// </summary>
        private static bool SiSaCheSiApre(FileRecuperabile voce, ILettoreVolume lettore)
        {
            if (voce == null) return false;
            if (voce.ContenutoResidente != null && voce.ContenutoResidente.Length > 0) return true;
            if (voce.Dimensione <= 0) return true;
            if (lettore == null || voce.Tratti == null || voce.Tratti.Count == 0) return false;
            try
            {
                var esito = ControlloIntegrita.Verifica(voce.Estensione, voce.Dimensione,
                    new LettoreByte((posizione, quanti) => LeggiDalFile(voce, lettore, posizione, quanti)));
                if (esito == null) return false;
                if (esito.Esito == IntegritaFile.Integro) return true;
                // Only Troncato and Illeggibile count as failing; every other integrity result
                // keeps the file openable.
                if (esito.Esito == IntegritaFile.Troncato || esito.Esito == IntegritaFile.Illeggibile) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Legge il file a partire da una posizione nel suo contenuto, seguendo i tratti: si ferma al primo
        /// punto che non si riesce a leggere e restituisce i byte letti fino a lì.
        /// </summary>
        internal static byte[] LeggiDalFile(FileRecuperabile voce, ILettoreVolume lettore, long posizione, int quanti)
        {
            if (quanti <= 0 || posizione < 0) return new byte[0];

            var fuori = new byte[quanti];
            int letti = 0;
            long inizioTratto = 0;
            foreach (TrattoDati t in voce.Tratti)
            {
                // Offsets inside the file add up the lengths of every tratto, missing ones
                // included, so positions stay aligned with the file.
                if (t.Lunghezza <= 0) continue;
                long fineTratto = inizioTratto + t.Lunghezza;
                if (posizione + letti < fineTratto && t.Mancante) break;
                if (posizione + letti < fineTratto && !t.Mancante)
                {
                    long dallo = posizione + letti - inizioTratto;
                    // Clamped to zero when the position wanted lies before this tratto. Reading
                    // then continues from the start of the tratto.
                    if (dallo < 0) dallo = 0;
                    int quantiOra = (int)Math.Min(quanti - letti, t.Lunghezza - dallo);
                    if (quantiOra > 0)
                    {
                        byte[] dato = Leggi(lettore, t.Posizione + dallo, quantiOra);
                        // A failed read ends the loop, and only the bytes gathered so far are
                        // returned.
                        if (dato == null) break;
                        if (dato.Length == 0) break;
                        Array.Copy(dato, 0, fuori, letti, dato.Length);
                        letti += dato.Length;
                        if (letti >= quanti) break;
                    }
                }
                inizioTratto = fineTratto;
            }
            // The result is shorter than requested whenever the end of the tratti or a failed read
            // came first.
            if (letti == quanti) return fuori;
            var ridotto = new byte[letti];
            Array.Copy(fuori, ridotto, letti);
            return ridotto;
        }
    }
}
