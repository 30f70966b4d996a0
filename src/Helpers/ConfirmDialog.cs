// ConfirmDialog.cs — Conferma per le azioni irreversibili.
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
namespace BraleTra.Helpers;
/// <summary>
/// Finestra di conferma. Per le azioni più pesanti occorre scrivere la parola
/// di conferma prima che il pulsante si abiliti.
/// </summary>
public sealed class ConfirmDialog : Window
{
    /// <summary>
    /// The word is picked once per process by the language active when the class is first used.
    /// </summary>
    private static readonly string ConfirmWord = Loc.T("CONFERMA", "CONFIRM");
    /// <summary>Vero quando la conferma è un'azione pericolosa.</summary>
    public bool Pericolosa { get; }
    /// <summary>Vero quando l'utente ha scelto il terzo pulsante.</summary>
    public bool TerzaScelta { get; private set; }
    /// <param name="annullabile">
    /// Se <c>false</c> (e non è un solo avviso), per confermare occorre
    /// scrivere la parola di conferma.
    /// </param>
    /// <param name="soloAvviso">
    /// Quando non c'è nulla da scegliere: un solo pulsante, senza Annulla.
    /// </param>
    /// <param name="testoSi">Testo del pulsante di conferma; vuoto usa quello predefinito.</param>
    /// <param name="testoNo">Testo del pulsante di annullamento; vuoto mostra Annulla.</param>
    /// <param name="testoTerzo">
    /// Testo del terzo pulsante, che chiude senza confermare; vuoto non lo aggiunge.
    /// </param>
    public ConfirmDialog(string title, string message, bool annullabile,
                         bool soloAvviso = false,
                         string testoSi = "", string testoNo = "",
                         string testoTerzo = "", bool nienteAllarme = false,
                         bool pericolo = false,
                         string sottotitolo = "",
                         string avvertenza = "",
                         string nota = "",
                         SymbolRegular icona = default,
                         string testoASinistra = "",
                         SymbolRegular iconaASinistra = default,
                         Action? alClicASinistra = null)
    {
        Animazioni.AllApertura(this);
        // The typed word is required only for non-cancellable dialogs that offer a real choice.
        bool serveParola = !annullabile && !soloAvviso;
        // && binds tighter than ||: dangerous when pericolo is set on a non-notice, or whenever
        // the typed word is required.
        Pericolosa = !soloAvviso && pericolo || !annullabile && !soloAvviso;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        string kindIconKey = Pericolosa ? "Tf.Finestra.Icona.Pericolo"
                                        : "Tf.Finestra.Icona.Info";
        var icon = icona != default ? icona
            : Pericolosa ? SymbolRegular.Warning24
            : soloAvviso || nienteAllarme ? SymbolRegular.Info24
            : SymbolRegular.QuestionCircle24;
        var f = new CorniceFinestra(this, title, sottotitolo,
                                    kindIconKey, icon, larghezza: 480);
        f.Chiudi.Click += (_, _) => Chiudi(false);
        // Spacing under the message is only needed when something follows it in the body.
        bool conseguenze = serveParola || avvertenza.Length > 0 || nota.Length > 0;
        f.Paragrafo(message, sotto: conseguenze ? 14 : 0);
        if (avvertenza.Length > 0)
        {
            var riquadro = new ContentControl
            {
                Content = avvertenza,
                Margin = new Thickness(0, 0, 0, serveParola || nota.Length > 0 ? 14 : 0)
            };
            riquadro.SetResourceReference(StyleProperty, "Tf.Messaggio.Guarda");
            f.Corpo.Children.Add(riquadro);
        }
        if (nota.Length > 0)
        {
            var n = new ContentControl
            {
                Content = nota, Margin = new Thickness(0, 0, 0, serveParola ? 14 : 0)
            };
            n.SetResourceReference(StyleProperty, "Tf.Nota");
            f.Corpo.Children.Add(n);
        }
        var confirmButton = f.Pulsante("",
            Pericolosa ? "Tf.Pulsante.PericolosoPieno" : "Tf.Pulsante.Principale");
        confirmButton.Content = testoSi.Length > 0 ? testoSi
                : soloAvviso ? Loc.T("Ho capito", "Got it") : Loc.T("Conferma", "Confirm");
        confirmButton.IsEnabled = !serveParola;
        // A dangerous dialog without the typed word is not the default button, so Enter cannot
        // confirm it; with the word, the button stays disabled until it matches.
        confirmButton.IsDefault = !Pericolosa || serveParola;
        confirmButton.Click += (_, _) => Chiudi(true);
        TextBox? typedBox = null;
        if (serveParola)
        {
            var etichetta = new TextBlock
            {
                Text = Loc.T("Per confermare, scrivi {0} qui sotto.",
                             "To confirm, type {0} below.", ConfirmWord)
            };
            etichetta.SetResourceReference(StyleProperty, "Tf.Campo.Etichetta");
            f.Corpo.Children.Add(etichetta);
            typedBox = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
            typedBox.SetResourceReference(StyleProperty, "Tf.Campo");
            AutomationProperties.SetName(typedBox, Loc.T("Parola di conferma", "Confirmation word"));
            // Comparison ignores surrounding spaces and letter case, so " confirm " matches
            // CONFIRM.
            typedBox.TextChanged += (_, _) => confirmButton.IsEnabled =
                string.Equals(typedBox.Text.Trim(), ConfirmWord, StringComparison.OrdinalIgnoreCase);
            f.Corpo.Children.Add(typedBox);
        }
        // Il pulsante di conferma va in fondo al piede, dopo gli altri.
        f.PiedeDestra.Children.Remove(confirmButton);
        Button? cancelButton = null;
        if (!soloAvviso)
        {
            cancelButton = f.Pulsante(testoNo.Length > 0 ? testoNo : Loc.T("Annulla", "Cancel"),
                                      "Tf.Pulsante.Secondario");
            cancelButton.IsCancel = true;
            cancelButton.Click += (_, _) => Chiudi(false);
        }
        if (testoTerzo.Length > 0)
        {
            var terza = f.Pulsante(testoTerzo, "Tf.Pulsante.Secondario");
            terza.Click += (_, _) =>
            {
                TerzaScelta = true;
                Chiudi(false);
            };
        }
        // Left margin only when other buttons precede it; alone it sits flush.
        confirmButton.Margin = f.PiedeDestra.Children.Count > 0
            ? new Thickness(10, 0, 0, 0) : new Thickness(0);
        f.PiedeDestra.Children.Add(confirmButton);
        // With a single button, Esc closes as acknowledgment and yields true.
        if (soloAvviso) confirmButton.IsCancel = true; // Esc conta come presa visione
        if (testoASinistra.Length > 0 && alClicASinistra is not null)
        {
            var azione = f.AzioneASinistra(testoASinistra, iconaASinistra);
            azione.Click += (_, _) =>
            {
                // Exceptions from the caller's action are logged and swallowed so the dialog stays
                // open and usable.
                try { alClicASinistra(); }
                catch (Exception ex) { BraleTra.Services.Log.Warn("finestra", "azione a sinistra: " + ex.Message); }
            };
        }
        Loaded += (_, _) =>
        {
            if (typedBox is not null) typedBox.Focus();
            else if (Pericolosa && cancelButton is not null)
            {
                // Non lasciamo il fuoco sul pulsante pericoloso: un Invio
                // distratto confermerebbe l'azione distruttiva.
                cancelButton.Focus();
                // Keyboard.Focus also sets keyboard focus explicitly, besides the logical focus
                // set by Focus.
                System.Windows.Input.Keyboard.Focus(cancelButton);
            }
            else confirmButton.Focus();
        };
    }
    /// <summary>
    /// Chiude impostando DialogResult; se la finestra non è modale, la chiude
    /// e basta.
    /// </summary>
    private void Chiudi(bool risposta)
    {
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog; then it is simply closed with no result.
        try { DialogResult = risposta; }
        catch (InvalidOperationException) { Close(); }
    }
}
