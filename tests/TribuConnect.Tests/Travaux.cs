/*
 * Each test exercises one feature end to end through the real server, checking HTTP answers, files
 * written in the bench folders, and lines that appear in the opening journal. The first test
 * instead runs the built program as a separate dotnet process and drives the text tray menu of the
 * WinForms stub through its standard input and output. Restart tests dispose the first Banc by
 * hand and pass it back to Demarrer so the new server reuses the same folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using TribuConnect.Pc;
using static TribuConnect.Tests.Banc;

namespace TribuConnect.Tests;

/// <summary>Un test par travail, au travers du vrai serveur</summary>
public class Travaux
{
	[Fact]
	public async Task Demarrage_le_menu_de_la_barre_des_taches()
	{
		var dll = Path.Combine(AppContext.BaseDirectory, "TribuConnect.dll");
		var nouveau = Path.Combine(Racine, "ailleurs");
		// Standard input and output are redirected because the stubbed Application.Run prints the
		// menu as numbered lines and reads the chosen number from input.
		using var p = Process.Start(new ProcessStartInfo("dotnet", [dll]) { RedirectStandardInput = true, RedirectStandardOutput = true });
		var sortie = new StringBuilder();
		// Output lines arrive on another thread, so sortie is locked both here and in Vu.
		p.OutputDataReceived += (_, l) => { lock (sortie) sortie.AppendLine(l.Data); };
		p.BeginOutputReadLine();
		async Task<bool> Vu(string texte)
		{
			// Up to 100 checks 100 ms apart, about ten seconds.
			for (int i = 0; i < 100; i++, await Task.Delay(100)) lock (sortie) if (sortie.ToString().Contains(texte)) return true;
			return false;
		}
		// With one module the menu has four items: open, Module camera, change folder and Quitter,
		// so Quitter is number 4.
		Assert.True(await Vu("4. Quitter"));
		// On Linux UseShellExecute goes through xdg-open, found first on the bench's PATH, and the
		// test expects the startup opening of the PC page to show up in the journal.
		Assert.True(await Ouvert("xdg-open http://127.0.0.1:87"));
		// Item 2 opens the camera window, whose title the WebView2 stub takes from the page's
		// title tag and the Form stub prints.
		p.StandardInput.WriteLine("2");
		Assert.True(await Vu("[fenêtre] Caméra du téléphone"));
		// Item 3 prints the dialog prompt; the next input line then becomes the chosen folder.
		p.StandardInput.WriteLine("3");
		Assert.True(await Vu("Dossier ("));
		p.StandardInput.WriteLine(nouveau);
		// Quitter stops the server and Exit ends Run, so the process must end within ten seconds.
		p.StandardInput.WriteLine("4");
		Assert.True(p.WaitForExit(10_000));
		// HOME is the bench root and LocalApplicationData maps to ~/.local/share on Linux, so the
		// chosen folder must be saved in dossier.txt there.
		Assert.Equal(nouveau, File.ReadAllText(Path.Combine(Racine, ".local", "share", "TribuConnect", "dossier.txt")));
	}

	[Fact]
	public async Task Onglet_du_PC()
	{
		await using var b = await Demarrer();
		var page = await b.Pc.GetStringAsync("/");
		Assert.Contains(b.Serveur.JetonPc, page);
		// The token must replace the placeholder in the page served to the PC.
		Assert.DoesNotContain("__JETON_PC__", page);
		var e = await Lire(b.Pc, "/api/pc/etat?depuis=0");
		// No phone has called yet, so tel_vu is null.
		Assert.Equal(System.Text.Json.JsonValueKind.Null, e.GetProperty("tel_vu").ValueKind);
		Assert.StartsWith("<svg", e.GetProperty("qr").GetString());
		Assert.EndsWith("/m#k=" + b.Etat.Cle, e.GetProperty("url").GetString());
		Assert.Equal(b.Etat.Recus, e.GetProperty("dossier").GetString());
		// After one phone request tel_vu must be between 0 and 5, and the Android user agent must
		// be summarised as Android (navigateur).
		b.Tel.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Linux; Android 14)");
		await b.Tel.GetAsync("/api/m/etat");
		e = await Lire(b.Pc, "/api/pc/etat");
		Assert.InRange(e.GetProperty("tel_vu").GetInt32(), 0, 5);
		Assert.Equal("Android (navigateur)", e.GetProperty("tel_agent").GetString());
	}

	[Fact]
	public async Task Page_du_telephone()
	{
		await using var b = await Demarrer();
		Assert.Contains("X-Tribu-Cle", await b.Tel.GetStringAsync("/"));
		// The device name sent in this header must end up in Etat.TelNom.
		b.Tel.DefaultRequestHeaders.Add("X-Tribu-Appareil", "Pixel de Lea");
		var pc = (await Lire(b.Tel, "/api/m/etat")).GetProperty("pc");
		// Battery and network come from the machine running the tests, so only their ranges are
		// checked.
		Assert.InRange(pc.GetProperty("batterie").GetInt32(), -1, 100);
		Assert.Contains(pc.GetProperty("reseau").GetString(), new[] { "wifi", "cable", "aucun", "inconnu" });
		Assert.Equal("Pixel de Lea", b.Etat.TelNom);
	}

	[Fact]
	public async Task Fichier_du_telephone_vers_le_PC()
	{
		await using var b = await Demarrer();
		// The server must keep only the part after the last slash or backslash and turn the colon
		// into _, giving rapport_1.txt, then rapport_1 (2).txt for the second upload of the same
		// name.
		var nom = Uri.EscapeDataString(@"..\x/rapport:1.txt");
		var un = await Envoyer(b.Tel, "/api/m/envoi?nom=" + nom, "un");
		var deux = await Envoyer(b.Tel, "/api/m/envoi?nom=" + nom, "deux");
		Assert.Equal("rapport_1.txt", un.GetProperty("nom").GetString());
		Assert.Equal("rapport_1 (2).txt", deux.GetProperty("nom").GetString());
		var chemin = Path.Combine(b.Etat.Recus, "rapport_1 (2).txt");
		Assert.Equal("deux", File.ReadAllText(chemin));
		await Poster(b.Pc, "/api/pc/ouvrir", new { id = deux.GetProperty("id").GetInt32() });
		Assert.True(await Ouvert("xdg-open " + chemin));
		await Poster(b.Pc, "/api/pc/ouvrir", new { id = deux.GetProperty("id").GetInt32(), afficher = true });
		// With afficher the file is expected to be shown selected in its folder through
		// explorer.exe rather than opened.
		Assert.True(await Ouvert("explorer.exe /select," + chemin));
		await Poster(b.Pc, "/api/pc/ouvrir", new { dossier = true });
		// The trailing newline requires the folder alone on a line, so the earlier xdg-open line
		// of a file inside that folder doesn't count.
		Assert.True(await Ouvert("xdg-open " + b.Etat.Recus + "\n"));
	}

	[Fact]
	public async Task Fichier_du_PC_vers_le_telephone()
	{
		await using var b = await Demarrer();
		var id = (await Envoyer(b.Pc, "/api/pc/envoi?nom=chiffres.txt", "0123456789")).GetProperty("id").GetInt32();
		Assert.Equal("0123456789", await b.Tel.GetStringAsync($"/api/m/fichier/{id}"));
		// The key is also given as the k query parameter; the Range 2 to 4 is inclusive, so bytes
		// 2, 3 and 4 come back as 234 with 206.
		var plage = new HttpRequestMessage(HttpMethod.Get, $"/api/m/fichier/{id}?k={b.Etat.Cle}");
		plage.Headers.Range = new(2, 4);
		var r = await b.Tel.SendAsync(plage);
		Assert.Equal(HttpStatusCode.PartialContent, r.StatusCode);
		Assert.Equal("234", await r.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Texte_du_telephone_vers_le_presse_papiers()
	{
		await using var b = await Demarrer();
		string copie = null;
		// Replacing the callback keeps the real clipboard untouched and records what the server
		// hands it.
		b.Serveur.CopierPressePapier = t => { copie = t; return true; };
		var e = await Poster(b.Tel, "/api/m/texte", new { texte = "bonjour" });
		Assert.True(e.GetProperty("copie").GetBoolean());
		Assert.Equal("bonjour", copie);
		Assert.Equal("bonjour", (await Lire(b.Pc, "/api/pc/etat")).GetProperty("elements")[0].GetProperty("texte").GetString());
	}

	[Fact]
	public async Task Texte_du_PC_vers_le_telephone()
	{
		await using var b = await Demarrer();
		var id = (await Poster(b.Pc, "/api/pc/texte", new { texte = "salut" })).GetProperty("id").GetInt32();
		// Asking from id - 1 onward makes the first element the text just posted; it must carry
		// sens tel.
		var e = (await Lire(b.Tel, $"/api/m/etat?depuis={id - 1}")).GetProperty("elements")[0];
		Assert.Equal(("tel", "salut"), (e.GetProperty("sens").GetString(), e.GetProperty("texte").GetString()));
	}

	[Fact]
	public async Task Effacer_un_element_ou_tous()
	{
		await using var b = await Demarrer();
		var id = (await Envoyer(b.Pc, "/api/pc/envoi?nom=a.txt", "a")).GetProperty("id").GetInt32();
		await Poster(b.Pc, "/api/pc/texte", new { texte = "t" });
		var chemin = b.Etat.Trouver(id).Chemin;
		// Deleting the PC's file item from the phone must remove its file from disk as well.
		Assert.Equal(1, (await Poster(b.Tel, "/api/m/effacer", new { id })).GetProperty("effaces").GetInt32());
		Assert.False(File.Exists(chemin));
		// An empty body deletes everything: only the text is left, so effaces is 1, and gen
		// reaches 2 after two deletions that each removed something.
		var e = await Poster(b.Pc, "/api/pc/effacer", new { });
		Assert.Equal((1, 2), (e.GetProperty("effaces").GetInt32(), e.GetProperty("gen").GetInt32()));
		Assert.Equal(0, (await Lire(b.Tel, "/api/m/etat")).GetProperty("elements").GetArrayLength());
	}

	[Fact]
	public async Task Nouvelle_cle()
	{
		await using var b = await Demarrer();
		var qr = (await Lire(b.Pc, "/api/pc/etat")).GetProperty("qr").GetString();
		// A new key must lock out the old one with 401 and change the QR code; the new key is read
		// back from the url after #k=.
		await b.Pc.PostAsync("/api/pc/nouvelle-cle", null);
		Assert.Equal(HttpStatusCode.Unauthorized, (await b.Tel.GetAsync("/api/m/etat")).StatusCode);
		var e = await Lire(b.Pc, "/api/pc/etat");
		Assert.NotEqual(qr, e.GetProperty("qr").GetString());
		var cle = e.GetProperty("url").GetString().Split("#k=")[1];
		Assert.Equal(HttpStatusCode.OK, (await Telephone(b, cle).GetAsync("/api/m/etat")).StatusCode);
	}

	/// <summary>La bibliothèque de user32 lit l'environnement du processus, que SetEnvironmentVariable ne touche pas</summary>
	[DllImport("libc")] static extern int setenv(string nom, string valeur, int remplacer);

	[Fact]
	public async Task Verrouiller_le_PC()
	{
		await using var b = await Demarrer();
		var fait = Path.Combine(b.Dossier, "verrouille");
		// TRIBU_VERROU holds the command the lock is expected to run: touch proves it ran, while
		// false exits with an error, so the second call must answer 500.
		setenv("TRIBU_VERROU", $"touch '{fait}'", 1);
		Assert.True((await Poster(b.Tel, "/api/m/verrouiller", new { })).GetProperty("ok").GetBoolean());
		Assert.True(File.Exists(fait));
		setenv("TRIBU_VERROU", "false", 1);
		Assert.Equal(HttpStatusCode.InternalServerError, (await b.Tel.PostAsync("/api/m/verrouiller", null)).StatusCode);
	}

	[Fact]
	public async Task Fond_d_ecran()
	{
		await using var b = await Demarrer();
		// The wallpaper is looked up under XDG_CONFIG_HOME, set by the bench, at the Windows
		// themes path.
		var fond = Path.Combine(Racine, ".config", "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
		Directory.CreateDirectory(Path.GetDirectoryName(fond));
		// Racine is shared by the whole test process, so the file is removed first to get the 404
		// when it is absent.
		File.Delete(fond);
		Assert.Equal(HttpStatusCode.NotFound, (await b.Tel.GetAsync("/api/m/fond")).StatusCode);
		using (var image = new Bitmap(1920, 1080)) image.Save(fond, System.Drawing.Imaging.ImageFormat.Png);
		foreach (var (client, url) in new[] { (b.Pc, "/api/pc/fond"), (b.Tel, "/api/m/fond") })
		{
			var r = await client.GetAsync(url);
			Assert.Equal("image/jpeg", r.Content.Headers.ContentType.MediaType);
			using var jpeg = Image.FromStream(await r.Content.ReadAsStreamAsync());
			// Both routes must send a JPEG scaled from 1920 by 1080 to 640 by 360, a third of each
			// side with the 16:9 shape kept.
			Assert.Equal((640, 360), (jpeg.Width, jpeg.Height));
		}
	}

	[Fact]
	public async Task Relais_camera_dans_les_deux_sens()
	{
		await using var b = await Demarrer();
		Assert.Contains(b.Serveur.JetonPc, await b.Pc.GetStringAsync("/camera"));
		var base_ = b.Serveur.UrlPc.Replace("http", "ws");
		using var tel = new ClientWebSocket();
		await tel.ConnectAsync(new Uri($"{base_}ws/m/camera?k={b.Etat.Cle}"), default);
		using var pc = new ClientWebSocket();
		await pc.ConnectAsync(new Uri($"{base_}ws/pc/camera?j={b.Serveur.JetonPc}"), default);
		var e = await Lire(b.Pc, "/api/pc/etat");
		Assert.True(e.GetProperty("modules").GetProperty("camera").GetBoolean());
		// tel_vu is 0 right after the phone socket connected.
		Assert.Equal(0, e.GetProperty("tel_vu").GetInt32());
		async Task Passe(WebSocket de, WebSocket vers, WebSocketMessageType type)
		{
			await de.SendAsync(new byte[] { 1, 2, 3 }, type, true, default);
			var tampon = new byte[16];
			var r = await vers.ReceiveAsync(tampon, default);
			// Type, length 3 and third byte 3 must arrive unchanged, binary from phone to PC and
			// text the other way.
			Assert.Equal((type, 3, (byte)3), (r.MessageType, r.Count, tampon[2]));
		}
		await Passe(tel, pc, WebSocketMessageType.Binary);
		await Passe(pc, tel, WebSocketMessageType.Text);
		await tel.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
		// The pause lets the relay loop end and drop the phone socket before the state is read.
		await Task.Delay(200);
		Assert.False((await Lire(b.Pc, "/api/pc/etat")).GetProperty("modules").GetProperty("camera").GetBoolean());
	}

	[Fact]
	public async Task Enregistrement_video()
	{
		await using var b = await Demarrer();
		var e = await Envoyer(b.Pc, "/api/pc/enregistrement?nom=essai.webm", "video");
		// The file is stored under DossierVideos with the name the server answers, which may
		// differ from the one asked.
		var chemin = Path.Combine(b.Serveur.DossierVideos, e.GetProperty("nom").GetString());
		Assert.Equal("video", File.ReadAllText(chemin));
		Assert.True(await Ouvert("explorer.exe /select," + chemin));
	}

	[Fact]
	public async Task Fenetre_du_module()
	{
		await using var b = await Demarrer();
		var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync();
		// The opener callback is ignored here, since the test only checks the title.
		using var f = new FenetreModule(env, b.Serveur.UrlPc + "camera", _ => { }, new Size(800, 600));
		f.Show();
		// The stubbed Navigate runs without being awaited, so the title is polled for up to five
		// seconds.
		for (int i = 0; i < 50 && f.Text != "Caméra du téléphone"; i++) await Task.Delay(100);
		Assert.Equal("Caméra du téléphone", f.Text);
	}

	[Fact]
	public async Task Changer_le_dossier_de_reception()
	{
		// Not under await using, because the bench is disposed by hand before the restart.
		var b = await Demarrer();
		var nouveau = Path.Combine(b.Dossier, "nouveau");
		b.Etat.ChangerRecus(nouveau);
		await Envoyer(b.Tel, "/api/m/envoi?nom=a.txt", "a");
		Assert.True(File.Exists(Path.Combine(nouveau, "a.txt")));
		await b.DisposeAsync();
		await using var apres = await Demarrer(b);
		// The changed folder must survive a restart on the same data folder.
		Assert.Equal(nouveau, apres.Etat.Recus);
	}

	[Fact]
	public async Task Etat_apres_redemarrage()
	{
		var b = await Demarrer();
		var cle = b.Etat.Cle;
		var garde = (await Envoyer(b.Tel, "/api/m/envoi?nom=garde.txt", "g")).GetProperty("id").GetInt32();
		var perdu = (await Envoyer(b.Tel, "/api/m/envoi?nom=perdu.txt", "p")).GetProperty("id").GetInt32();
		var texte = (await Poster(b.Pc, "/api/pc/texte", new { texte = "t" })).GetProperty("id").GetInt32();
		// The file of one item is deleted before stopping, so after the restart that item must be
		// gone while the other file item and the text stay, in order.
		File.Delete(b.Etat.Trouver(perdu).Chemin);
		await b.DisposeAsync();
		await using var apres = await Demarrer(b);
		Assert.Equal(cle, apres.Etat.Cle);
		var ids = (await Lire(apres.Tel, "/api/m/etat")).GetProperty("elements").EnumerateArray().Select(e => e.GetProperty("id").GetInt32());
		Assert.Equal([garde, texte], ids);
	}

	[Fact]
	public async Task Application_icone_et_pages_inconnues()
	{
		await using var b = await Demarrer();
		var apk = await b.Tel.GetAsync("/tribu-connect.apk");
		// Until an APK file exists under donnees/programme/apk the route answers 404 with a JSON
		// erreur.
		Assert.Equal(HttpStatusCode.NotFound, apk.StatusCode);
		Assert.True((await Json(apk)).TryGetProperty("erreur", out _));
		Directory.CreateDirectory(Path.Combine(b.Etat.Donnees, "programme", "apk"));
		File.WriteAllText(Path.Combine(b.Etat.Donnees, "programme", "apk", "tribu.apk"), "apk");
		Assert.Equal("apk", await b.Tel.GetStringAsync("/tribu-connect.apk"));
		Assert.True((await Lire(b.Pc, "/api/pc/etat")).GetProperty("apk").GetBoolean());
		Assert.Equal("image/svg+xml", (await b.Tel.GetAsync("/icone.svg")).Content.Headers.ContentType.MediaType);
		// Unknown paths must answer 404 with a JSON error in French.
		Assert.Equal(HttpStatusCode.NotFound, (await b.Tel.GetAsync("/marque-dev")).StatusCode);
		var inconnue = await b.Tel.GetAsync("/nulle/part");
		Assert.Equal(HttpStatusCode.NotFound, inconnue.StatusCode);
		Assert.Equal("Page introuvable.", (await Json(inconnue)).GetProperty("erreur").GetString());
	}
}
