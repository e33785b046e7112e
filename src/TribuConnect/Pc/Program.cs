/*
 * Starts the tray program. It builds Etat with the receive folder in the user's Downloads and the
 * data under local application data, starts Serveur and opens its PC page in the default browser.
 * Application.Run then keeps the process alive while the tray menu reopens that page, opens a
 * window per relay module, changes the receive folder or quits. Quitter stops the server before it
 * ends the message loop.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace TribuConnect.Pc;

static class Program
{
	[STAThread]
	static void Main()
	{
		ApplicationConfiguration.Initialize();
		var donnees = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TribuConnect");
		var etat = new Etat(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Tribu Connect"), donnees);
		// Le presse-papiers ne s'utilise que depuis le fil de l'interface
		var ui = new WindowsFormsSynchronizationContext();
		SynchronizationContext.SetSynchronizationContext(ui);
		var serveur = new Serveur(etat);
		serveur.CopierPressePapier = texte =>
		{
			var copie = false;
			// Send waits for the callback to finish, so copie is set before it is returned; a
			// clipboard that can't be opened throws ExternalException, which the server sees as
			// false.
			ui.Send(_ => { try { Clipboard.SetText(texte); copie = true; } catch (ExternalException) { } }, null);
			return copie;
		};
		// Waits synchronously for the server to start before UrlPc is opened and used by the menu.
		serveur.DemarrerAsync().GetAwaiter().GetResult();
		Outils.Ouvrir(serveur.UrlPc);

		var menu = new ContextMenuStrip();
		var icone = new NotifyIcon { Icon = Logo.Icone(32), Text = "Tribu Connect", ContextMenuStrip = menu, Visible = true };
		menu.Items.Add(new ToolStripMenuItem("Ouvrir Tribu Connect", null, (_, _) => Outils.Ouvrir(serveur.UrlPc)));
		foreach (var module in Relais.Modules)
			menu.Items.Add(new ToolStripMenuItem("Module " + module, null, async (_, _) =>
			{
				var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(donnees, "WebView2"));
				new FenetreModule(env, serveur.UrlPc + module, Outils.Ouvrir, new Size(960, 640)).Show();
			}));
		menu.Items.Add(new ToolStripMenuItem("Changer le dossier de réception…", null, (_, _) =>
		{
			using var choix = new FolderBrowserDialog { SelectedPath = etat.Recus };
			if (choix.ShowDialog() == DialogResult.OK) etat.ChangerRecus(choix.SelectedPath);
		}));
		menu.Items.Add(new ToolStripMenuItem("Quitter", null, async (_, _) =>
		{
			await serveur.ArreterAsync();
			icone.Visible = false;
			Application.Exit();
		}));
		Application.Run();
	}
}
