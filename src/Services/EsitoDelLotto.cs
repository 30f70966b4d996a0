/*
 * Wraps one batch item and its outcome, deriving the item's name and sentence from them.
 */
namespace BraleTra.Services
{
    public sealed class EsitoDelLotto
    {
        public VoceDelLotto Voce { get; init; } = new VoceDelLotto();
        public EsitoVoceDelLotto Esito { get; init; }
        /// <summary>
        /// Both moved and already-fixed outcomes count as success.
        /// </summary>
        public bool Riuscita { get => Esito == EsitoVoceDelLotto.Spostato || Esito == EsitoVoceDelLotto.GiaSistemato; }
        public string Nome { get { return Voce.Nome; } }
        public string Frase { get { return LottoDaEliminare.FraseDellaVoce(this); } }
    }
}
