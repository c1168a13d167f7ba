// Remplaçant du contrôle Microsoft.Web.WebView2.WinForms.WebView2 (voir Core.cs et README) :
// en haut une ligne de saisie (l'adresse ; Entrée y fait un geste de la page), au milieu la
// source du document, une balise par ligne, en bas le dernier script exécuté.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly TextBox ligne = new() { Dock = DockStyle.Top };
    private readonly TextBox document = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    private readonly Label statut = new() { Dock = DockStyle.Bottom, Height = 22, AutoEllipsis = true, UseMnemonic = false };

    public WebView2()
    {
        Controls.Add(document);
        Controls.Add(ligne);
        Controls.Add(statut);
        ligne.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) { return; }
            e.SuppressKeyPress = true;
            Saisir(ligne.Text.Trim());
        };
    }

    /// <summary>La source entre la ligne de saisie et la ligne d'état (le Fill de Mono la laisse parfois à une ligne).</summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        document.SetBounds(0, ligne.Bottom, ClientSize.Width, Math.Max(0, statut.Top - ligne.Bottom));
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Color DefaultBackgroundColor { get => document.BackColor; set => document.BackColor = value; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment?.UserDataFolder,
            (adresse, html) => { ligne.Text = adresse; document.Text = html.Replace("<", "\r\n<").TrimStart(); },
            script => statut.Text = script);
        CoreWebView2.NavigationCompleted += (_, _) => ligne.Text = CoreWebView2.Source;
        return Task.CompletedTask;
    }

    /// <summary>Ce qu'une personne fait dans la page, tapé dans la ligne de saisie.</summary>
    public void Saisir(string texte)
    {
        if (texte.Length > 0) { CoreWebView2?.Geste(texte); }
    }
}
