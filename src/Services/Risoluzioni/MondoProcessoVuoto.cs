namespace BraleTra.Services.Risoluzioni
{
    public sealed class MondoProcessoVuoto : IMondoProcesso
    {
        public FattiProcesso Misura() => new() { Letti = false };
        public bool FermaServizio(string nome, out string messaggio)
        { messaggio = "mondo vuoto"; return false; }
        public bool AvviaServizio(string nome, out string messaggio)
        { messaggio = "mondo vuoto"; return false; }
        public bool ChiudiProcesso(int pid, out string messaggio)
        { messaggio = "mondo vuoto"; return false; }
        /// <summary>
        /// No process identity is reported for any pid.
        /// </summary>
        public IdentitaProcesso Identita(int pid) => IdentitaProcesso.Nessuno;
        /// <summary>
        /// Returns at once, so callers that pause between steps run without delay.
        /// </summary>
        public void Aspetta(int millisecondi) { }
    }

    public sealed class MondoBatteriaVuoto : IMondoBatteria
    {
        public FattiBatteria Leggi() => new() { Letti = false };
        public bool SalvaRapporto(string file, out string messaggio)
        { messaggio = "mondo vuoto"; return false; }
        /// <summary>
        /// Opening a report file does nothing.
        /// </summary>
        public void Apri(string file) { }
    }
}
