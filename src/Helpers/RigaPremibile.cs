using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace BraleTra.Helpers;

/// <summary>Una riga con Invio: la stessa cosa con tastiera e col mouse.
/// E un'azione sola che riceve Invio e' tutt'una col mouse anche per il lettore: il nome
/// lo prende da se', cioe' da cio' che ci sta dentro; niente di incollato a mano.</summary>
public class RigaPremibile : System.Windows.Controls.Border
{
    /// <summary>Le righe di un elenco si leggono come voci, e tutte insieme: col nome
    /// fermo non si capirebbe quante sono ne' a che punto si e'.</summary>
    public bool ComeVoceDiElenco { get; set; }

    /// <summary>
    /// Screen readers get this peer instead of the default Border one, so the row reports a role, a
    /// name built from its text and an Invoke action.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PeerDellaRiga(this);

    /// <summary>Il lettore sente cio' che si vede: senza un nome dato a mano, il nome
    /// della riga e' fatto dai testi che contiene, senza il simbolo dell'icona.</summary>
    private sealed class PeerDellaRiga(RigaPremibile riga) : FrameworkElementAutomationPeer(riga),
        IInvokeProvider
    {
        /// <summary>
        /// A row in a list reports itself as ListItem so readers can announce its position among
        /// the others; on its own it reports Button.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            ((RigaPremibile)Owner).ComeVoceDiElenco
                ? AutomationControlType.ListItem
                : AutomationControlType.Button;
        protected override string GetClassNameCore() => "RigaPremibile";

        protected override bool IsKeyboardFocusableCore() => Owner.Focusable;

        protected override string GetNameCore()
        {
            string data = AutomationProperties.GetName(Owner);

            // A name set by hand still wins; only an empty or blank one falls back to the visible
            // texts.
            return string.IsNullOrWhiteSpace(data) ? TestiDentro(Owner) : data;
        }

        /// <summary>
        /// Invoke is offered only when a command is attached, so a row with nothing to run never
        /// claims to be clickable.
        /// </summary>
        public override object GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Invoke && RigaDaTastiera.GetComando(Owner) is not null
                ? this
                : base.GetPattern(patternInterface);

        /// <summary>Invocata dal lettore di schermo con lo stesso comando e lo stesso
        /// parametro dell'Invio proprio: un punto solo attivabile.</summary>
        public void Invoke()
        {
            System.Windows.Input.ICommand? comando = RigaDaTastiera.GetComando(Owner);
            object? parametro = RigaDaTastiera.GetParametro(Owner);
            
            // CanExecute is checked first, as with the Enter key, so a disabled command stays
            // inert when a reader invokes it.
            if (comando is not null && comando.CanExecute(parametro))
                comando.Execute(parametro);
        }
    }

    /// <summary>I testi visibili dentro la riga, in ordine. Un simbolo da solo salta il giro
    /// (in Private Use Area: e' l'icona delle card), altrimenti verrebbe letto come testo.</summary>
    internal static string TestiDentro(DependencyObject radice)
    {
        var testi = new System.Collections.Generic.List<string>();

        Raccogli(radice, testi);

        return string.Join(", ", testi.Where(t => !string.IsNullOrWhiteSpace(t) && !SoloSimboli(t)).Select(t => t.Trim()));
    }

    /// <summary>Tutto quanto in Private Use Area: la fascia in cui stanno i simboli delle
    /// icone. Tenuto fuori dal cuore: e' una regola pura senza UI.</summary>
    internal static bool SoloSimboli(string t) =>
        t.Trim().Length > 0 && t.Trim().All(c => c >= '\uE000' && c <= '\uF8FF');

    /// <summary>I testi restano dove sono; un'icona (come quella della card) non si legge.</summary>
    private static void Raccogli(DependencyObject d, System.Collections.Generic.List<string> testi)
    {
        // Un elemento nascosto non si vede, e non entra nel nome.
        if (d is UIElement lui && lui.Visibility != Visibility.Visible)
            return;
        
        // Icon elements are skipped whole, so their glyph text never reaches the name.
        if (d is IconElement)
            return;
        
        if (d is System.Windows.Controls.TextBlock blocco)
        {
            // A TextBlock's Text already holds its whole content, so its children are not walked
            // again.
            testi.Add(blocco.Text);
            return;
        }

        int figli = d is Visual ? VisualTreeHelper.GetChildrenCount(d) : 0;
        
        // Before a template is applied there are no visual children yet; the logical tree still
        // holds the content, so the name works early too.
        if (figli == 0)
        {
            foreach (object girova in LogicalTreeHelper.GetChildren(d))
                if (girova is DependencyObject f)
                    Raccogli(f, testi);
        }
        else
            for (int annota = 0; annota < figli; annota++)
                Raccogli(VisualTreeHelper.GetChild(d, annota), testi);
    }
}
