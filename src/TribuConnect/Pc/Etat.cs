using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TribuConnect.Pc;

/// <summary>Élément partagé : c'est ce que voient les deux appareils</summary>
public sealed class Element
{
	[JsonPropertyName("id")] public int Id { get; set; }
	[JsonPropertyName("sens")] public string Sens { get; set; } = "pc";
	[JsonPropertyName("type")] public string Type { get; set; } = "fichier";
	[JsonPropertyName("nom")] public string Nom { get; set; }
	[JsonPropertyName("taille")] public long? Taille { get; set; }
	[JsonPropertyName("texte")] public string Texte { get; set; }
	[JsonPropertyName("copie")] public bool? Copie { get; set; }
	[JsonPropertyName("heure")] public double Heure { get; set; }
	[JsonPropertyName("chemin")] public string Chemin { get; set; }

	/// <summary>Ce qui est envoyé au téléphone : jamais le chemin</summary>
	public object Public() => new
	{
		id = Id, sens = Sens, type = Type, nom = Nom, taille = Taille,
		texte = Texte, copie = Copie, heure = Heure,
	};
}

/// <summary>
/// L'état du partage, gardé en mémoire et sauvé sur disque. Il survit au
/// redémarrage : les fichiers restent accessibles depuis le téléphone.
/// </summary>
public sealed class Etat
{
	/// <summary>Au-delà, les vieux éléments sont oubliés</summary>
	private const int MaxElements = 300;

	private readonly object verrou = new();
	private readonly List<Element> elements = [];
	private readonly string fichier;

	/// <summary>Clé que le téléphone doit fournir pour parler au PC</summary>
	public string Cle { get; private set; } = "";

	/// <summary>Dernière fois que le téléphone a donné signe de vie</summary>
	public DateTime TelVu { get; set; } = DateTime.MinValue;

	/// <summary>Nom du dernier téléphone à s'être connecté</summary>
	public string TelNom { get; set; } = "";

	public string Recus { get; private set; }
	public string Donnees { get; }
	public string Sortie { get; }
	public int Seq { get; private set; }
	public int Gen { get; private set; }

	public event Action<Element> Nouveau;

	public Etat(string recus, string donnees)
	{
		Donnees = donnees;
		Sortie = Path.Combine(donnees, "envoyes");
		// Le dossier choisi dans les réglages survit à la mise à jour
		try
		{
			var voulu = File.ReadAllText(Path.Combine(donnees, "dossier.txt")).Trim();
			if (Directory.Exists(voulu)) recus = voulu;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		Recus = recus;
		foreach (var d in new[] { Recus, Donnees, Sortie }) Directory.CreateDirectory(d);
		fichier = Path.Combine(donnees, "etat.json");
		Charger();
		if (string.IsNullOrEmpty(Cle)) NouvelleCle();
	}

	class Fichier
	{
		[JsonPropertyName("cle")] public string Cle { get; set; } = "";
		[JsonPropertyName("seq")] public int Seq { get; set; }
		[JsonPropertyName("gen")] public int Gen { get; set; }
		[JsonPropertyName("elements")] public List<Element> Elements { get; set; } = [];
	}

	void Charger()
	{
		try
		{
			var f = JsonSerializer.Deserialize<Fichier>(File.ReadAllText(fichier));
			if (f is null) return;
			Cle = f.Cle; Seq = f.Seq; Gen = f.Gen;
			// Un fichier envoyé dont le fichier a disparu n'a plus de sens
			elements.AddRange(f.Elements.Where(e => e.Type != "fichier" || File.Exists(e.Chemin)));
		}
		catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
	}

	void Sauver()
	{
		var f = new Fichier { Cle = Cle, Seq = Seq, Gen = Gen, Elements = elements };
		// Écriture atomique : une coupure de courant ne laisse pas de fichier tronqué
		var tmp = fichier + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(f));
		File.Move(tmp, fichier, overwrite: true);
	}

	/// <summary>Change le dossier OÙ arrivent les fichiers, et s'en souvient</summary>
	public void ChangerRecus(string dossier)
	{
		Directory.CreateDirectory(dossier);
		File.WriteAllText(Path.Combine(Donnees, "dossier.txt"), dossier);
		Recus = dossier;
	}

	public string NouvelleCle()
	{
		lock (verrou)
		{
			Cle = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18))
				.Replace('+', '-').Replace('/', '_');
			TelVu = DateTime.MinValue;
			Sauver();
			return Cle;
		}
	}

	public bool CleValide(string cle)
		=> !string.IsNullOrEmpty(cle) && System.Security.Cryptography.CryptographicOperations
			.FixedTimeEquals(Encoding.UTF8.GetBytes(cle), Encoding.UTF8.GetBytes(Cle));

	public Element Ajouter(Element e)
	{
		lock (verrou)
		{
			e.Id = ++Seq;
			e.Heure = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
			elements.Add(e);
			if (elements.Count > MaxElements) elements.RemoveRange(0, elements.Count - MaxElements);
			Sauver();
		}
		Nouveau?.Invoke(e);
		return e;
	}

	/// <summary>Efface un élément, ou tous</summary>
	public int Effacer(int? id)
	{
		List<Element> retires;
		lock (verrou)
		{
			retires = elements.Where(e => id is null || e.Id == id).ToList();
			if (retires.Count == 0) return 0;
			elements.RemoveAll(retires.Contains);
			Gen++;
			Sauver();
		}
		foreach (var e in retires)
			if (e.Sens == "tel" && e.Chemin?.StartsWith(Sortie, StringComparison.OrdinalIgnoreCase) == true)
				try { File.Delete(e.Chemin); }
				catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
		return retires.Count;
	}

	public Element Trouver(int id) { lock (verrou) return elements.FirstOrDefault(e => e.Id == id); }

	public List<object> Depuis(int seq)
	{
		lock (verrou) return elements.Where(e => e.Id > seq).Select(e => e.Public()).ToList();
	}
}
