/*
 * Each test starts a fresh Banc, drives the real server over HTTP or WebSocket with the Pc and Tel
 * clients, and asserts the status or JSON it answers. Await using stops the server at the end even
 * when an assertion fails. The cases cover who may reach which route, how bad input is refused or
 * cut, and how the camera relay and the port choice behave.
 */
using System.Net;
using System.Net.WebSockets;
using TribuConnect.Pc;
using static TribuConnect.Tests.Banc;

namespace TribuConnect.Tests;

/// <summary>Les règles sur lesquelles reposent les travaux</summary>
public class Regles
{
	[Fact]
	public async Task Acces_reserves_au_PC_et_au_telephone_jumele()
	{
		await using var b = await Demarrer();
		// Le jeton ne suffit pas depuis un autre appareil, ni l'appareil sans le jeton
		var autre = Telephone(b, b.Etat.Cle);
		autre.DefaultRequestHeaders.Add("X-Tribu-PC", b.Serveur.JetonPc);
		Assert.Equal(HttpStatusCode.Forbidden, (await autre.GetAsync("/api/pc/etat")).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await autre.GetAsync("/camera")).StatusCode);
		Assert.DoesNotContain(b.Serveur.JetonPc, await autre.GetStringAsync("/"));
		Assert.Equal(HttpStatusCode.Forbidden, (await new HttpClient().GetAsync(b.Serveur.UrlPc + "api/pc/etat")).StatusCode);
		// A wrong key gets 401 with an error that mentions the QR code; an empty key is refused
		// the same way on a file route.
		var refus = await Telephone(b, "mauvaise").GetAsync("/api/m/etat");
		Assert.Equal(HttpStatusCode.Unauthorized, refus.StatusCode);
		Assert.Contains("QR code", (await Json(refus)).GetProperty("erreur").GetString());
		Assert.Equal(HttpStatusCode.Unauthorized, (await Telephone(b, "").GetAsync($"/api/m/fichier/1")).StatusCode);
	}

	[Fact]
	public async Task Texte_vide_refuse_et_long_texte_coupe()
	{
		await using var b = await Demarrer();
		foreach (var corps in new[] { "{\"texte\":\"  \"}", "{}", "pas du json" })
			Assert.Equal(HttpStatusCode.BadRequest, (await b.Tel.PostAsync("/api/m/texte", new StringContent(corps))).StatusCode);
		// 100 001 characters come back as 100 000, so over-long text is cut rather than refused.
		var e = await Poster(b.Pc, "/api/pc/texte", new { texte = new string('a', 100_001) });
		Assert.Equal(100_000, e.GetProperty("texte").GetString().Length);
	}

	[Fact]
	public async Task Noms_de_fichiers_surs()
	{
		await using var b = await Demarrer();
		// Expected names: ".." trims to nothing and falls back to fichier; <, > and ? each become
		// _; %2F decodes to a slash so nothing is left after it, giving fichier again, which is
		// taken by then, hence fichier (2).
		foreach (var (voulu, nom) in new[] { ("..", "fichier"), ("a<b>?.txt", "a_b__.txt"), ("dossier%2F", "fichier (2)") })
			Assert.Equal(nom, (await Envoyer(b.Tel, "/api/m/envoi?nom=" + voulu, "x")).GetProperty("nom").GetString());
		Assert.Equal(["a_b__.txt", "fichier", "fichier (2)"], Directory.GetFiles(b.Etat.Recus).Select(Path.GetFileName).Order());
	}

	[Fact]
	public async Task Fichiers_introuvables_et_plages()
	{
		await using var b = await Demarrer();
		var recu = (await Envoyer(b.Tel, "/api/m/envoi?nom=du-tel.txt", "t")).GetProperty("id").GetInt32();
		var texte = (await Poster(b.Pc, "/api/pc/texte", new { texte = "t" })).GetProperty("id").GetInt32();
		var envoye = (await Envoyer(b.Pc, "/api/pc/envoi?nom=court.txt", "abc")).GetProperty("id").GetInt32();
		// Le téléphone ne reçoit que ce que le PC lui envoie
		Assert.Equal(HttpStatusCode.NotFound, (await b.Tel.GetAsync($"/api/m/fichier/{recu}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await b.Tel.GetAsync($"/api/m/fichier/{texte}")).StatusCode);
		var plage = new HttpRequestMessage(HttpMethod.Get, $"/api/m/fichier/{envoye}");
		plage.Headers.Range = new(10, 20);
		// The file holds 3 bytes, so a range starting at byte 10 can't be served and gets 416.
		Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await b.Tel.SendAsync(plage)).StatusCode);
		File.Delete(b.Etat.Trouver(envoye).Chemin);
		Assert.Equal(HttpStatusCode.NotFound, (await b.Tel.GetAsync($"/api/m/fichier/{envoye}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await b.Pc.PostAsync("/api/pc/ouvrir", new StringContent($"{{\"id\":{texte}}}"))).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await b.Pc.PostAsync("/api/pc/ouvrir", new StringContent("{"))).StatusCode);
	}

	[Fact]
	public async Task Effacer_un_element_inconnu_ne_change_pas_gen()
	{
		await using var b = await Demarrer();
		await Poster(b.Tel, "/api/m/texte", new { texte = "t" });
		// Id 99 doesn't exist: nothing is removed and gen stays 0 although a text was posted
		// first, so gen is expected to move only when something is actually deleted.
		var e = await Poster(b.Pc, "/api/pc/effacer", new { id = 99 });
		Assert.Equal((0, 0), (e.GetProperty("effaces").GetInt32(), e.GetProperty("gen").GetInt32()));
	}

	[Fact]
	public async Task WebSockets_refuses()
	{
		await using var b = await Demarrer();
		var base_ = b.Serveur.UrlPc.Replace("http", "ws");
		foreach (var (url, code) in new[] { ($"ws/m/micro?k={b.Etat.Cle}", 400), ("ws/m/camera?k=mauvaise", 401), ("ws/pc/camera?j=mauvais", 403), ("ws/pc/camera", 403) })
		{
			using var ws = new ClientWebSocket();
			// Needed so that HttpStatusCode can still be read after the handshake fails; micro is
			// not a module (400), a wrong key is 401, and a wrong or missing PC token is 403.
			ws.Options.CollectHttpResponseDetails = true;
			await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(new Uri(base_ + url), default));
			Assert.Equal((HttpStatusCode)code, ws.HttpStatusCode);
		}
		Assert.Equal(HttpStatusCode.BadRequest, (await b.Tel.GetAsync($"/ws/m/camera?k={b.Etat.Cle}")).StatusCode);
	}

	[Fact]
	public async Task Relais_le_socket_le_plus_recent_remplace_l_ancien()
	{
		await using var b = await Demarrer();
		// Two phone sockets register in turn; closing the older must not unregister the newer,
		// since Relayer removes the entry only while it still holds that same socket, so the PC's
		// byte reaches recent.
		var url = new Uri($"{b.Serveur.UrlPc.Replace("http", "ws")}ws/m/camera?k={b.Etat.Cle}");
		using var ancien = new ClientWebSocket();
		await ancien.ConnectAsync(url, default);
		using var recent = new ClientWebSocket();
		await recent.ConnectAsync(url, default);
		using var pc = new ClientWebSocket();
		await pc.ConnectAsync(new Uri($"{b.Serveur.UrlPc.Replace("http", "ws")}ws/pc/camera?j={b.Serveur.JetonPc}"), default);
		await ancien.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
		Assert.True((await Lire(b.Pc, "/api/pc/etat")).GetProperty("modules").GetProperty("camera").GetBoolean());
		await pc.SendAsync(new byte[] { 7 }, WebSocketMessageType.Binary, true, default);
		var tampon = new byte[4];
		Assert.Equal(1, (await recent.ReceiveAsync(tampon, default)).Count);
	}

	[Fact]
	public async Task Port_pris_le_suivant_est_essaye()
	{
		await using var b = await Demarrer();
		var deuxieme = new Serveur(b.Etat);
		await deuxieme.DemarrerAsync(b.Serveur.Port, 3);
		Assert.True(deuxieme.Port > b.Serveur.Port);
		await deuxieme.ArreterAsync();
	}
}
