/*
 * Each Banc starts the real Serveur with its own temporary receive and data folders. It gives two
 * HttpClients: Pc carries the X-Tribu-PC token, and Tel sends a non-local Host with the pairing
 * key in X-Tribu-Cle. A module initializer runs once, before any test code, and points HOME,
 * XDG_CONFIG_HOME, TRIBU_JOURNAL and PATH at a shared temporary root and the repository's
 * stubs/bin, so programs started by name are looked up there first. Passing a stopped Banc back to
 * Demarrer restarts a server on the same folders.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TribuConnect.Pc;

namespace TribuConnect.Tests;

/// <summary>Le vrai serveur sur le port 0, un onglet du PC et un téléphone (nom d'hôte non local)</summary>
sealed class Banc : IAsyncDisposable
{
	/// <summary>Dossier personnel, PATH vers stubs/bin et journal des ouvertures, pour tout le processus de test</summary>
	public static readonly string Racine = Directory.CreateTempSubdirectory("tribu-tests").FullName;
	public static readonly string Journal = Path.Combine(Racine, "ouvert.log");
	public static readonly string Depot = Trouver(AppContext.BaseDirectory);

	/// <summary>
	/// Walks up from the test binaries to the first folder holding stubs; past the root
	/// GetDirectoryName gives null and Path.Combine throws.
	/// </summary>
	static string Trouver(string d) => Directory.Exists(Path.Combine(d, "stubs")) ? d : Trouver(Path.GetDirectoryName(d));

	[ModuleInitializer]
	internal static void Preparer()
	{
		Environment.SetEnvironmentVariable("HOME", Racine);
		Directory.CreateDirectory(Path.Combine(Racine, "Videos"));
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Racine, ".config"));
		Environment.SetEnvironmentVariable("TRIBU_JOURNAL", Journal);
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Depot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
	}

	public readonly string Dossier = Directory.CreateTempSubdirectory("tribu-banc").FullName;
	public Etat Etat;
	public Serveur Serveur;
	public HttpClient Pc, Tel;

	public static async Task<Banc> Demarrer(Banc avant = null)
	{
		// Reusing the previous Banc keeps its Dossier, so the new Etat reads the same recus and
		// donnees, which is how the restart tests check what persists.
		var b = avant ?? new Banc();
		b.Etat = new Etat(Path.Combine(b.Dossier, "recus"), Path.Combine(b.Dossier, "donnees"));
		b.Serveur = new Serveur(b.Etat);
		await b.Serveur.DemarrerAsync(0);
		b.Pc = new HttpClient { BaseAddress = new Uri(b.Serveur.UrlPc) };
		b.Pc.DefaultRequestHeaders.Add("X-Tribu-PC", b.Serveur.JetonPc);
		b.Tel = Telephone(b, b.Etat.Cle);
		return b;
	}

	public static HttpClient Telephone(Banc b, string cle)
	{
		var tel = new HttpClient { BaseAddress = new Uri(b.Serveur.UrlPc) };
		tel.DefaultRequestHeaders.Host = "telephone.lan";
		tel.DefaultRequestHeaders.Add("X-Tribu-Cle", cle);
		return tel;
	}

	public static async Task<JsonElement> Json(HttpResponseMessage r) => JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
	public static async Task<JsonElement> Lire(HttpClient c, string url) => await Json(await c.GetAsync(url));
	public static async Task<JsonElement> Poster(HttpClient c, string url, object corps) => await Json(await c.PostAsJsonAsync(url, corps));
	public static async Task<JsonElement> Envoyer(HttpClient c, string url, string contenu) => await Json(await c.PutAsync(url, new StringContent(contenu)));

	/// <summary>Attend qu'une ligne du journal des ouvertures contienne le texte</summary>
	public static async Task<bool> Ouvert(string texte)
	{
		// Checks up to 50 times, with 100 ms between checks, so about five seconds in all; a hit
		// on the first read returns without any delay.
		for (int i = 0; i < 50; i++, await Task.Delay(100))
			if (File.Exists(Journal) && File.ReadAllText(Journal).Contains(texte)) return true;
		return false;
	}

	public async ValueTask DisposeAsync() => await Serveur.ArreterAsync();
}
