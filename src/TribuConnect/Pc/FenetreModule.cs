namespace TribuConnect.Pc;

/// <summary>Fenêtre d'un module</summary>
public sealed class FenetreModule : Form
{
	private readonly Microsoft.Web.WebView2.WinForms.WebView2 vue = new() { Dock = DockStyle.Fill };

	public FenetreModule(Microsoft.Web.WebView2.Core.CoreWebView2Environment env, string url,
		Action<string> ouvrirLien, Size taille)
	{
		Text = "Tribu Connect";
		Icon = Logo.Icone(64);
		BackColor = System.Drawing.ColorTranslator.FromHtml("#0b1220");
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = taille;
		MinimumSize = new Size(420, 360);
		Controls.Add(vue);
		Shown += async (_, _) =>
		{
			await vue.EnsureCoreWebView2Async(env);
			var w = vue.CoreWebView2;
			w.Settings.AreDevToolsEnabled = false;
			w.Settings.IsStatusBarEnabled = false;
			w.Settings.AreBrowserAcceleratorKeysEnabled = false;
			w.DocumentTitleChanged += (_, _) => Text = w.DocumentTitle;
			// Les liens ouvrent le navigateur, pas une fenêtre vide
			w.NewWindowRequested += (_, a) => { a.Handled = true; ouvrirLien(a.Uri); };
			// Le plein écran demandé par la page occupe tout l'écran
			w.ContainsFullScreenElementChanged += (_, _) =>
			{
				FormBorderStyle = w.ContainsFullScreenElement ? FormBorderStyle.None : FormBorderStyle.Sizable;
				WindowState = w.ContainsFullScreenElement ? FormWindowState.Maximized : FormWindowState.Normal;
			};
			w.Navigate(url);
		};
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		vue.Dispose();
		base.OnFormClosed(e);
	}
}
