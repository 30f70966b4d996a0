/*
 * Shows a dialog where the user ticks the sites whose cookies survive cleanup. The constructor
 * builds the frame, a search box, a scrolling checkbox list and a notice for when nothing is
 * shown. _caselle maps each site key to its checkbox and is the state shared by the filter, the
 * Enter-to-add handler and Scelti. The caller opens the dialog and reads Scelti after Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Views;

public sealed class SitiDaTenereWindow:Window{
readonly Dictionary<string,CheckBox>_caselle=new(StringComparer.Ordinal);
readonly StackPanel _elenco=new();
readonly TextBlock _vuoto;

/// <summary>
/// Only ticked keys, in ordinal order, read once the dialog has closed.
/// </summary>
public List<string>Scelti=>_caselle.Where(c=>c.Value.IsChecked==true).Select(c=>c.Key).OrderBy(s=>s,StringComparer.Ordinal).ToList();

public SitiDaTenereWindow(IEnumerable<string>siti,IEnumerable<string>giaScelti){
Animazioni.AllApertura(this);WindowStartupLocation=WindowStartupLocation.CenterOwner;
var c=new CorniceFinestra(this,Loc.T("Siti da cui non uscire","Sites to stay signed in to"),Loc.T("Spazio su disco · Pulizia · Dati dei browser","Disk space · Cleanup · Browser data"),"Tf.Finestra.Icona.Info",Wpf.Ui.Controls.SymbolRegular.Globe20,larghezza:520);
c.Chiudi.Click+=(_,_)=>Chiudi(false);

c.Paragrafo(Loc.T("Quando pulisci i cookie, quelli dei siti spuntati restano: da questi siti non esci. Vale anche per le pagine dello stesso sito (posta.esempio.it per esempio.it).","When you clean cookies, those of the selected sites stay: you aren't signed out of them. It also applies to pages of the same site (mail.example.com for example.com)."),12);

var cerca=new TextBox{Margin=new Thickness(0,0,0,10)};cerca.SetResourceReference(StyleProperty,"Tf.Campo");
AutomationProperties.SetName(cerca,Loc.T("Cerca un sito o scrivine uno da aggiungere","Search for a site or type one to add"));
c.Corpo.Children.Add(Etichetta(Loc.T("Cerca un sito o scrivine uno da aggiungere","Search for a site or type one to add")));
c.Corpo.Children.Add(cerca);

var scorrimento=new ScrollViewer{MaxHeight=300,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=_elenco,Focusable=false};
c.Corpo.Children.Add(scorrimento);

_vuoto=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,0),
Text=Loc.T("Nessun sito con cookie trovato: i browser non ne hanno, oppure sono aperti. Scrivi il sito qui sopra e premi Invio per aggiungerlo.","No site with cookies found: the browsers have none, or they are open. Type the site above and press Enter to add it.")};
_vuoto.SetResourceReference(TextBlock.ForegroundProperty,"Testo3");_vuoto.SetResourceReference(TextBlock.FontSizeProperty,"CarattereDidascalia");
c.Corpo.Children.Add(_vuoto);

var giaDentro=new HashSet<string>(giaScelti??Enumerable.Empty<string>(),StringComparer.Ordinal);
// Union keeps saved sites that no browser reports now and drops duplicates: siti {a.it,b.it} with
// giaScelti {b.it,c.it} gives a.it unticked, b.it and c.it ticked.
foreach(var sito in(siti??Enumerable.Empty<string>()).Union(giaDentro).OrderBy(x=>x,StringComparer.Ordinal))
Aggiungi(sito,giaDentro.Contains(sito));
AggiornaVuoto();

cerca.TextChanged+=(_,_)=>
{
var q=CookieDelBrowser.Sito(cerca.Text);
foreach(var voce in _caselle)
voce.Value.Visibility=q.Length==0||voce.Key.Contains(q,StringComparison.Ordinal)?Visibility.Visible:Visibility.Collapsed;
AggiornaVuoto();
};
// InvioSalva marks Enter handled in PreviewKeyDown, so this handler sees Enter only because it is
// registered with handledEventsToo set to true.
cerca.AddHandler(UIElement.KeyDownEvent,new KeyEventHandler((_,e)=>
{
if(e.Key!=Key.Enter)return;
var nuovo=CookieDelBrowser.Sito(cerca.Text);
// A key without a dot is ignored: "esempio" is rejected, "esempio.it" is added.
if(nuovo.Length==0||!nuovo.Contains('.'))return;
// A site already listed is only ticked, so a key never gets a second checkbox.
if(_caselle.TryGetValue(nuovo,out var esiste))esiste.IsChecked=true;else Aggiungi(nuovo,true);
// Clearing the text fires TextChanged, which shows every checkbox again.
cerca.Text="";AggiornaVuoto();
e.Handled=true;
}),true);

var annulla=c.Pulsante(Loc.T("Annulla","Cancel"),"Tf.Pulsante.Secondario",Wpf.Ui.Controls.SymbolRegular.Empty);
annulla.IsCancel=true;annulla.Click+=(_,_)=>Chiudi(false);
var salva=c.Pulsante(Loc.T("Salva","Save"),"Tf.Pulsante.Principale",Wpf.Ui.Controls.SymbolRegular.Empty);
salva.Margin=new Thickness(10,0,0,0);
InvioSalva(salva,cerca);

Loaded+=(_,_)=>cerca.Focus();
}

static TextBlock Etichetta(string testo){var t=new TextBlock{Text=testo};t.SetResourceReference(StyleProperty,"Tf.Campo.Etichetta");return t;}

void Aggiungi(string sito,bool spuntato)
{
var casella=new CheckBox{Content=sito,IsChecked=spuntato,Margin=new Thickness(0,4,0,4)};casella.SetResourceReference(StyleProperty,"Tf.Casella");
AutomationProperties.SetName(casella,Loc.T("{0}: non uscire da questo sito","{0}: stay signed in to this site",sito));
_caselle[sito]=casella;
// Counts the leading checkboxes that sort before the new site, which keeps the list in ordinal
// order: inserting b.it into a.it, c.it gives position 1.
var posto=_elenco.Children.OfType<CheckBox>().TakeWhile(x=>string.CompareOrdinal((string)x.Content,sito)<0).Count();
_elenco.Children.Insert(posto,casella);
}

/// <summary>
/// The notice appears when the list is empty or the filter hides every entry.
/// </summary>
void AggiornaVuoto()=>_vuoto.Visibility=_caselle.Values.Any(c=>c.Visibility==Visibility.Visible)?Visibility.Collapsed:Visibility.Visible;

void InvioSalva(Button salva,TextBox cerca)
{
salva.Click+=(_,_)=>Chiudi(true);
salva.IsDefault=true;
cerca.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter)e.Handled=true;};
}

void Chiudi(bool risposta)
{
// Setting DialogResult throws InvalidOperationException when the window was not opened with
// ShowDialog, so it falls back to a plain Close.
try{DialogResult=risposta;}
catch(InvalidOperationException){Close();}
}
}
