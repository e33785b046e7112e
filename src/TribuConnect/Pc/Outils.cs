using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TribuConnect.Pc;

/// <summary>Petits outils : adresse sur le réseau local, noms de fichiers sûrs, ouverture par le shell</summary>
static class Outils
{
	/// <summary>L'IPv4 d'une interface active qui a une passerelle, celle que le téléphone joint en Wi-Fi</summary>
	public static string IpLocale() =>
		NetworkInterface.GetAllNetworkInterfaces()
			.Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0)
			.SelectMany(n => n.GetIPProperties().UnicastAddresses)
			.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "127.0.0.1";

	/// <summary>Le nom voulu, sans dossier ni caractère interdit dans un nom de fichier Windows</summary>
	public static string NomSur(string nom)
	{
		nom = (nom ?? "").Split('/', '\\').Last();
		nom = new string(nom.Select(c => c < 32 || "<>:\"|?*".Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
		return nom.Length > 0 ? nom : "fichier";
	}

	/// <summary>Un chemin encore libre dans le dossier : « nom.ext », sinon « nom (2).ext »…</summary>
	public static string CheminLibre(string dossier, string nom)
	{
		var chemin = Path.Combine(dossier, nom);
		for (int i = 2; File.Exists(chemin) || File.Exists(chemin + ".partiel") || Directory.Exists(chemin); i++)
			chemin = Path.Combine(dossier, $"{Path.GetFileNameWithoutExtension(nom)} ({i}){Path.GetExtension(nom)}");
		return chemin;
	}

	/// <summary>Ouvre un fichier, un dossier ou une adresse avec son programme par défaut</summary>
	public static void Ouvrir(string chemin) => Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true })?.Dispose();

	/// <summary>Montre le fichier sélectionné dans son dossier</summary>
	public static void AfficherDansDossier(string chemin) => Process.Start("explorer.exe", $"/select,\"{chemin}\"")?.Dispose();
}
