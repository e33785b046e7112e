/*
 * Hosts an ASP.NET Core web server that serves the PC and phone pages, an HTTP API for each side,
 * and WebSocket endpoints that are handed to a relay joining a phone socket to a PC socket. The
 * constructor picks the folder holding the web pages and the APK. DemarrerAsync binds Kestrel on
 * the first free port, installs every route and sets Port, and ArreterAsync stops it. Each PC
 * route is gated by DepuisLePc, which checks both the loopback address and the loopback host name,
 * and most PC routes also require the random JetonPc. Phone routes are gated by AccesTel and the
 * key held in Etat, which also stores the exchanged items, their sequence numbers and the time the
 * phone was last seen.
 */
using System.Drawing;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace TribuConnect.Pc;

public sealed class Serveur
{
    /// <summary>
    /// DemarrerAsync starts on this port and moves on to the following ones when it is taken.
    /// </summary>
    public const int PortDefaut = 8765;
    /// <summary>
    /// Limit in characters for a text item; longer text is cut to this length rather than refused.
    /// </summary>
    const int MaxTexte = 100_000;

    readonly Etat etat;
    /// <summary>
    /// Holds the socket pairs; its Etat() result feeds the modules field of /api/pc/etat and
    /// decides whether the phone counts as connected.
    /// </summary>
    readonly Relais relais = new();
    /// <summary>
    /// Maps a file name extension to a MIME type when a file is served to the phone.
    /// </summary>
    readonly FileExtensionContentTypeProvider types = new();
    readonly string web;
    readonly string dossierApk;
    /// <summary>
    /// Stays null until a start attempt succeeds, so ArreterAsync does nothing before then.
    /// </summary>
    WebApplication? app;

    /// <summary>
    /// Built once and returned for every refused request on that side.
    /// </summary>
    static readonly IResult RefusPc = Erreur(403, "Réservé à l'application du PC.");
    static readonly IResult RefusTel = Erreur(401, "Ce téléphone n'est plus jumelé. Scanne à nouveau le QR code du PC.");

    public int Port { get; private set; }

    public string CheminApk
    {
        get
        {
            // The folder is scanned on each read, so an APK added while the app runs is picked up;
            // a missing folder or no .apk file gives null.
            if (!Directory.Exists(dossierApk)) return null;
            return Directory.GetFiles(dossierApk, "*.apk").FirstOrDefault();
        }
    }

    /// <summary>
    /// Set by the host; receives text sent by the phone and returns whether it reached the
    /// clipboard, a value stored in the item's Copie flag. When unset, no copy is attempted.
    /// </summary>
    public Func<string, bool> CopierPressePapier { get; set; }

    /// <summary>Jeton aléatoire injecté dans les pages du PC et exigé par son API et ses WebSocket.</summary>
    public string JetonPc { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(18));

    public string NomPc { get; } = Environment.MachineName;

    /// <summary>Où atterrissent les enregistrements vidéo.</summary>
    public string DossierVideos { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Tribu Connect");

    /// <summary>
    /// The web folder is chosen in this order: a web folder next to the executable containing
    /// pc.html, then dossierWeb, then the embedded resources extracted under etat.Donnees.
    /// </summary>
    public Serveur(Etat etat, string dossierWeb = null)
    {
        this.etat = etat;

        // Les pages posées à côté de l'exécutable d'abord, puis le dossier fourni, et à défaut
        // les ressources embarquées, extraites dans le dossier des données.
        var bin = AppContext.BaseDirectory;
        // Passing dossierWeb skips the local web folder even when it exists, but the APK is still
        // looked for next to the executable.
        if (dossierWeb is null && File.Exists(Path.Combine(bin, "web", "pc.html")))
        {
            web = Path.Combine(bin, "web");
            dossierApk = Path.Combine(bin, "apk");
        }
        else if (dossierWeb is not null)
        {
            web = dossierWeb;
            dossierApk = Path.Combine(bin, "apk");
        }
        else
        {
            // Only this branch extracts, so the APK comes from the extracted apk folder as well.
            var dossier = Path.Combine(etat.Donnees, "programme");
            Deballer(dossier);
            web = Path.Combine(dossier, "web");
            dossierApk = Path.Combine(dossier, "apk");
        }
    }

    /// <summary>
    /// Extrait les ressources embarquées (web/ et apk/) dans le dossier donné. L'identifiant
    /// du module, noté dans version.txt, évite de refaire l'extraction pour un même build.
    /// </summary>
    static void Deballer(string dossier)
    {
        // The module version id differs from one build to another, so a new build triggers a fresh
        // extraction while restarts of the same build skip it.
        var assembly = typeof(Serveur).Assembly;
        var drapeau = Path.Combine(dossier, "version.txt");
        var version = assembly.ManifestModule.ModuleVersionId.ToString();
        // A missing or unreadable version.txt simply means extraction runs.
        try { if (File.ReadAllText(drapeau) == version) return; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        foreach (var nom in assembly.GetManifestResourceNames().Where(n => n.StartsWith("web/") || n.StartsWith("apk/")))
        {
            // Resource names use '/', mapped here to the platform separator; existing files are
            // overwritten by File.Create.
            var cible = Path.Combine(dossier, nom.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(cible));
            using var source = assembly.GetManifestResourceStream(nom);
            using var sortie = File.Create(cible);
            source.CopyTo(sortie);
        }
        // The marker is written last, so an extraction interrupted midway is redone on the next
        // start.
        File.WriteAllText(drapeau, version);
    }

    /// <summary>
    /// The key travels in the URL fragment, which browsers do not send in HTTP requests. The
    /// address is the machine's local network IP so the phone can reach it over Wi-Fi.
    /// </summary>
    public string UrlTel => $"http://{Outils.IpLocale()}:{Port}/m#k={etat.Cle}";
    public string UrlPc => $"http://127.0.0.1:{Port}/";

    public async Task DemarrerAsync(int port = PortDefaut, int essais = 10)
    {
        // Keeps the last bind failure so the final exception can carry it as its inner exception.
        Exception dernier = null;
        // Le port 0 laisse le système choisir ; sinon on essaie les ports suivants un à un.
        foreach (var p in port == 0 ? [port] : Enumerable.Range(port, essais))
        {
            WebApplication a = null;
            try
            {
                // A new application is built on each attempt because a built host cannot be
                // reconfigured with another port.
                var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
                builder.Logging.ClearProviders();
                builder.WebHost.ConfigureKestrel(o =>
                {
                    o.Listen(IPAddress.Any, p);
                    // Les gros fichiers passent sans la limite par défaut, d'environ 30 Mo.
                    o.Limits.MaxRequestBodySize = null;
                });

                // Routes are installed before StartAsync so no request arrives while the app has
                // no endpoints.
                a = builder.Build();
                Routes(a);
                await a.StartAsync();
                app = a;
                // Kestrel reports the wildcard address, which is rewritten to loopback so the URL
                // parses. Reading the port back matters with port 0, where the system chose it.
                Port = new Uri(a.Urls.First().Replace("0.0.0.0", "127.0.0.1").Replace("[::]", "127.0.0.1")).Port;
                return;
            }
            // L'application qui n'a pas pu écouter est libérée avant l'essai suivant.
            catch (IOException e) { dernier = e; if (a is not null) await a.DisposeAsync(); }
        }
        throw new IOException($"Aucun port libre à partir de {port}.", dernier);
    }

    public async Task ArreterAsync()
    {
        if (app is not null) await app.StopAsync();
    }

    /// <summary>
    /// Le serveur écoute sur toutes les interfaces pour que le téléphone puisse joindre le PC en Wi-Fi. Il ne faut pas pour autant ouvrir l'interface du PC au premier appareil venu du réseau (café, bureau, hôtel) : est "local" ce qui vient de la boucle de l'hôte ET d'un nom pointant sur elle. Le nom seul ne suffit pas (DNS rebinding : un site web peut faire pointer son domaine sur 127.0.0.1),
    /// l'adresse seule non plus (proxy côté navigateur), on se fonde donc sur les deux. L'onglet du PC ajoute en plus un jeton aléatoire ; un WebSocket ne peut pas porter d'en-tête personnalisé, c'est pourquoi le jeton passe aussi par la requête.
    /// </summary>
    static bool DepuisLePc(HttpContext c) =>
        c.Request.Host.Host.Trim('[', ']') is "127.0.0.1" or "localhost" or "::1" &&
        c.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip);

    /// <summary>
    /// The header must be non-empty and equal to JetonPc; FixedTimeEquals takes the same time
    /// whatever the content and returns false when the lengths differ.
    /// </summary>
    bool AccesPc(HttpContext c) =>
        DepuisLePc(c) && c.Request.Headers["X-Tribu-PC"].ToString() is { Length: > 0 } h &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(h), Encoding.UTF8.GetBytes(JetonPc));

    bool AccesTel(HttpContext c)
    {
        // La clé voyage en en-tête pour les appels ordinaires, et en paramètre de requête pour les WebSocket et les liens directs, qui ne peuvent pas porter d'en-tête.
        var cle = c.Request.Headers["X-Tribu-Cle"].ToString();
        // The header wins when both are present; the decision itself belongs to etat.CleValide.
        if (string.IsNullOrEmpty(cle)) cle = c.Request.Query["k"].ToString();
        return etat.CleValide(cle);
    }

    /// <summary>
    /// Every error body has the shape {"erreur": message} with the given status code.
    /// </summary>
    static IResult Erreur(int code, string message) => Results.Json(new { erreur = message }, statusCode: code);

    void Routes(WebApplication a)
    {
        // Registered first so every response, including files and errors, is neither cached nor
        // content-sniffed by the browser.
        a.Use(async (c, suivant) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            c.Response.Headers["X-Content-Type-Options"] = "nosniff";
            await suivant();
        });
        // Sends pings every 15 seconds so idle relay sockets stay open.
        a.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });

        // La racine sert la page du PC à l'onglet local et celle du téléphone à tous les autres.
        a.MapGet("/", (HttpContext c) => DepuisLePc(c) ? Page("pc.html", JetonPc) : Page("mobile.html", null));
        // Always the phone page without the token, even when opened from the PC.
        a.MapGet("/m", () => Page("mobile.html", null));
        a.MapGet("/icone.svg", () => Results.File(Path.Combine(web, "icone.svg"), "image/svg+xml"));
        // Marque du développeur, servie dans le premier format présent.
        a.MapGet("/marque-dev", () =>
        {
            // Formats are tried in the order svg, png, webp, jpg, and the first file found wins;
            // 404 when none exists.
            foreach (var (ext, ct) in new[] { ("svg", "image/svg+xml"), ("png", "image/png"), ("webp", "image/webp"), ("jpg", "image/jpeg") })
                if (File.Exists(Path.Combine(web, $"garrenor-dev.{ext}")))
                    return Results.File(Path.Combine(web, $"garrenor-dev.{ext}"), ct);
            return Results.NotFound();
        });
        a.MapGet("/flux.js", () => Results.File(Path.Combine(web, "flux.js"), "text/javascript; charset=utf-8"));
        // One route per relay module; each lambda captures its own module value because a foreach
        // variable is fresh on every iteration.
        foreach (var module in Relais.Modules)
        {
            // Chaque outil a sa propre page, réservée au PC.
            a.MapGet("/" + module, (HttpContext c) =>
                DepuisLePc(c) ? Page(module + ".html", JetonPc) : RefusPc);
        }

        // Le téléphone et le PC ouvrent chacun un WebSocket par type ; le serveur relaie de l'un à l'autre.
        a.Map("/ws/m/{type}", async (HttpContext c, string type) =>
        {
            // A bad request or unknown type gets 400 before the key is even checked.
            if (!c.WebSockets.IsWebSocketRequest || !Relais.Types.Contains(type)) { c.Response.StatusCode = 400; return; }
            if (!AccesTel(c)) { c.Response.StatusCode = 401; return; }
            // Opening a socket counts as a sign of life, just like polling /api/m/etat.
            etat.TelVu = DateTime.UtcNow;
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            // The relay runs for the life of the socket; the using disposes it once the relay
            // returns or the request is aborted.
            await relais.Telephone(type, ws, c.RequestAborted);
        });
        a.Map("/ws/pc/{type}", async (HttpContext c, string type) =>
        {
            if (!c.WebSockets.IsWebSocketRequest || !Relais.Types.Contains(type)) { c.Response.StatusCode = 400; return; }
            // L'onglet du PC s'authentifie par son jeton, passé en paramètre de requête.
            var jeton = c.Request.Query["j"].ToString();
            // A missing j parameter gives an empty string, whose length differs from the token's,
            // so the comparison fails with 403.
            if (!DepuisLePc(c) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(jeton), Encoding.UTF8.GetBytes(JetonPc))) { c.Response.StatusCode = 403; return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            await relais.Fenetre(type, ws, c.RequestAborted);
        });

        // Answers a JSON 404 rather than a file when no APK is present.
        a.MapGet("/tribu-connect.apk", () => CheminApk is { } apk
            ? Results.File(apk, "application/vnd.android.package-archive", "TribuConnect.apk")
            : Erreur(404, "L'app Android n'est pas encore incluse."));

        a.MapGet("/api/pc/etat", (HttpContext c, int? depuis) =>
        {
            if (!AccesPc(c)) return RefusPc;
            var url = UrlTel;
            var etats = relais.Etat();
            // tel_vu is 0 while any relay module reports true, null if the phone was never seen,
            // and otherwise the seconds since its last contact, e.g. 42 when TelVu is 42 seconds
            // old and no module is live.
            var tel = etats.ContainsValue(true) ? 0 : etat.TelVu == DateTime.MinValue ? (int?)null : (int)(DateTime.UtcNow - etat.TelVu).TotalSeconds;
            // The larger last-write time of pc.html and flux.js, as ticks, so the value changes
            // whenever either file is rewritten.
            var build = Math.Max(File.GetLastWriteTimeUtc(Path.Combine(web, "pc.html")).Ticks, File.GetLastWriteTimeUtc(Path.Combine(web, "flux.js")).Ticks).ToString();
            // depuis is the last sequence number the caller already has; omitted, it is 0 and the
            // items come from the start.
            return Results.Json(new { nom_pc = NomPc, url, qr = Qr(url), dossier = etat.Recus, tel_vu = tel, tel_agent = etat.TelNom, apk = CheminApk is not null, @interface = build, modules = etats, seq = etat.Seq, gen = etat.Gen, elements = etat.Depuis(depuis ?? 0) });
        });
        a.MapGet("/api/pc/fond", (HttpContext c) => AccesPc(c) ? Systeme.Fond() is { } fond ? Results.File(fond, "image/jpeg") : Results.NotFound() : RefusPc);
        a.MapPost("/api/pc/effacer", async (HttpContext c) => AccesPc(c) ? await Effacer(c) : RefusPc);
        a.MapPut("/api/pc/envoi", async (HttpContext c, string nom) =>
        {
            if (!AccesPc(c)) return RefusPc;
            // Files sent by the PC are stored in etat.Sortie and recorded with Sens "tel", the
            // only direction /api/m/fichier will serve.
            var chemin = await RecevoirFichier(c, etat.Sortie, nom);
            return chemin is null ? Erreur(400, "Envoi interrompu.") : Results.Json(etat.Ajouter(new Element { Sens = "tel", Type = "fichier", Nom = Path.GetFileName(chemin), Taille = new FileInfo(chemin).Length, Chemin = chemin }).Public());
        });
        a.MapPut("/api/pc/enregistrement", async (HttpContext c, string nom) =>
        {
            if (!AccesPc(c)) return RefusPc;
            Directory.CreateDirectory(DossierVideos);
            // Recordings go to the videos folder, are not added to the item list, and are shown in
            // their folder once written.
            var chemin = await RecevoirFichier(c, DossierVideos, nom ?? "Enregistrement.webm");
            if (chemin is null) return Erreur(400, "Enregistrement interrompu.");
            Outils.AfficherDansDossier(chemin);
            return Results.Json(new { ok = true, nom = Path.GetFileName(chemin), dossier = DossierVideos });
        });
        a.MapPost("/api/pc/texte", async (HttpContext c) => AccesPc(c) ? await Texte(c, true) : RefusPc);
        a.MapPost("/api/pc/ouvrir", async (HttpContext c) =>
        {
            if (!AccesPc(c)) return RefusPc;
            var corps = await LireJson(c);
            if (corps is null) return Erreur(400, "Requête illisible.");
            // {"dossier": true} opens the received-files folder and ignores any id.
            if (corps.Value.TryGetProperty("dossier", out var dossier) && dossier.ValueKind == JsonValueKind.True) { Outils.Ouvrir(etat.Recus); return Results.Json(new { ok = true }); }

            // A missing or non-integer id becomes 0 and is still looked up.
            var id = corps.Value.TryGetProperty("id", out var i) && i.TryGetInt32(out var n) ? n : 0;
            var element = etat.Trouver(id);
            // 404 also covers text items and files deleted from disk since they were recorded.
            if (element is null || element.Type != "fichier" || !File.Exists(element.Chemin)) return Erreur(404, "Ce fichier n'existe plus.");
            // "afficher": true reveals the file in its folder; otherwise it opens with its default
            // program.
            if (corps.Value.TryGetProperty("afficher", out var afficher) && afficher.ValueKind == JsonValueKind.True)
                Outils.AfficherDansDossier(element.Chemin);
            else
                Outils.Ouvrir(element.Chemin);
            return Results.Json(new { ok = true });
        });
        a.MapPost("/api/pc/nouvelle-cle", (HttpContext c) =>
        {
            if (!AccesPc(c)) return RefusPc;
            // UrlTel is built from etat.Cle, so the next state read gets a different URL and Qr
            // renders a new code.
            etat.NouvelleCle();
            return Results.Json(new { ok = true });
        });

        a.MapGet("/api/m/etat", (HttpContext c, int? depuis) =>
        {
            if (!AccesTel(c)) return RefusTel;
            // Every poll refreshes TelVu, which feeds tel_vu on the PC side.
            etat.TelVu = DateTime.UtcNow;
            // L'en-tête envoyé par l'appareil prime sur le User-Agent du navigateur.
            var appareil = c.Request.Headers["X-Tribu-Appareil"].ToString();
            // The device header is cut to 80 characters; without it a coarse name comes from the
            // User-Agent.
            etat.TelNom = appareil.Length > 0 ? appareil[..Math.Min(appareil.Length, 80)] : NomNavigateur(c.Request.Headers.UserAgent.ToString());
            return Results.Json(new { nom_pc = NomPc, seq = etat.Seq, gen = etat.Gen, elements = etat.Depuis(depuis ?? 0), pc = Systeme.Infos() });
        });
        a.MapPost("/api/m/effacer", async (HttpContext c) => AccesTel(c) ? await Effacer(c) : RefusTel);
        a.MapGet("/api/m/fond", (HttpContext c) => AccesTel(c) ? Systeme.Fond() is { } fond ? Results.File(fond, "image/jpeg") : Results.NotFound() : RefusTel);
        // Systeme.Verrouiller reports failure as false, answered with 500.
        a.MapPost("/api/m/verrouiller", (HttpContext c) => !AccesTel(c) ? RefusTel : Systeme.Verrouiller() ? Results.Json(new { ok = true }) : Erreur(500, "Le PC n'a pas pu être verrouillé."));
        a.MapPut("/api/m/envoi", async (HttpContext c, string nom) =>
        {
            if (!AccesTel(c)) return RefusTel;
            // Files from the phone land in etat.Recus and are recorded with Sens "pc".
            var chemin = await RecevoirFichier(c, etat.Recus, nom);
            return chemin is null ? Erreur(400, "Envoi interrompu.") : Results.Json(etat.Ajouter(new Element { Sens = "pc", Type = "fichier", Nom = Path.GetFileName(chemin), Taille = new FileInfo(chemin).Length, Chemin = chemin }).Public());
        });
        // false marks text going to the PC, the only direction that tries the clipboard.
        a.MapPost("/api/m/texte", async (HttpContext c) => AccesTel(c) ? await Texte(c, false) : RefusTel);
        a.MapGet("/api/m/fichier/{id:int}", (HttpContext c, int id) =>
        {
            if (!AccesTel(c)) return RefusTel;
            var e = etat.Trouver(id);
            // Seuls les fichiers destinés au téléphone lui sont rendus ; servir un chemin quelconque reviendrait à exposer tout le disque.
            if (e is null || e.Type != "fichier" || e.Sens != "tel" || !File.Exists(e.Chemin)) return Erreur(404, "Ce fichier n'est plus disponible.");
            // The MIME type comes from the item's name; range processing lets the client request
            // only part of a large file.
            return Results.File(e.Chemin, types.TryGetContentType(e.Nom, out var type) ? type : "application/octet-stream", e.Nom, enableRangeProcessing: true);
        });

        // Any unmatched path gets a JSON 404 instead of an empty response.
        a.MapFallback(() => Erreur(404, "Page introuvable."));
    }

    async Task<IResult> Effacer(HttpContext c)
    {
        var corps = await LireJson(c);
        // A body without an integer id, or an unreadable one, passes null to etat.Effacer; the
        // response carries its result and the new Gen.
        var id = corps is { } b && b.TryGetProperty("id", out var i) && i.TryGetInt32(out var n) ? n : (int?)null;
        return Results.Json(new { ok = true, effaces = etat.Effacer(id), gen = etat.Gen });
    }

    IResult Page(string nom, string jeton)
    {
        // The file is read on every request, so edits to the pages show without a restart.
        var html = File.ReadAllText(Path.Combine(web, nom));
        // The placeholder is replaced only for PC pages; phone pages receive the HTML unchanged.
        return Results.Content(jeton is null ? html : html.Replace("__JETON_PC__", jeton), "text/html; charset=utf-8");
    }

    /// <summary>Le SVG ne dépend que de l'URL : il est gardé tant qu'elle ne change pas, au lieu d'être recalculé à chaque lecture de l'état.</summary>
    (string url, string svg) qr = ("", "");
    /// <summary>
    /// Only one URL is cached, so the code is regenerated once after each key or address change and
    /// reused on later state reads.
    /// </summary>
    string Qr(string url)
    {
        if (qr.url != url)
            using (var generateur = new QRCodeGenerator())
            using (var donnees = generateur.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
                qr = (url, new SvgQRCode(donnees).GetGraphic(new Size(10, 10), "#13233f", "#ffffff", true, SvgQRCode.SizingMode.ViewBoxAttribute));
        return qr.svg;
    }

    static string NomNavigateur(string ua) =>
        ua.Contains("iPhone") ? "iPhone (navigateur)" : ua.Contains("Android") ? "Android (navigateur)" : "Navigateur";

    static async Task<JsonElement?> LireJson(HttpContext c)
    {
        // Clone copies the root so it outlives the disposed document; malformed JSON or an
        // unreadable body returns null, which every caller handles.
        try { using var doc = await JsonDocument.ParseAsync(c.Request.Body); return doc.RootElement.Clone(); }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { return null; }
    }

    async Task<IResult> Texte(HttpContext c, bool versLeTel)
    {
        var corps = await LireJson(c);
        string texte;
        // A missing body or field gives an empty string; a non-string value becomes its raw JSON
        // text, so {"texte": 12} yields "12".
        try { texte = corps is { } b && b.TryGetProperty("texte", out var t) ? t.ToString() : ""; }
        catch (InvalidOperationException) { return Erreur(400, "Le texte n'est pas en UTF-8."); }
        // Truncation happens before the emptiness check, so a long text is kept but cut, never
        // refused.
        if (texte.Length > MaxTexte) texte = texte[..MaxTexte];
        if (string.IsNullOrWhiteSpace(texte)) return Erreur(400, "Le texte est vide.");
        // The clipboard is only attempted for text going to the PC; copie stays false when no
        // callback is set.
        var copie = !versLeTel && CopierPressePapier is not null && CopierPressePapier(texte);
        return Results.Json(etat.Ajouter(new Element { Sens = versLeTel ? "tel" : "pc", Type = "texte", Texte = texte, Copie = copie }).Public());
    }

    /// <summary>Le corps de la requête est écrit tel quel dans un fichier libre portant le nom voulu.</summary>
    static async Task<string> RecevoirFichier(HttpContext c, string dossier, string nom)
    {
        // The requested name is sanitized and then turned into a path not yet used in the folder,
        // so an existing file is never overwritten.
        var chemin = Outils.CheminLibre(dossier, Outils.NomSur(nom));
        var partiel = chemin + ".partiel";
        try
        {
            // CreateNew fails if the .partiel name already exists, which ends in the catch below;
            // the copy uses 1 MiB buffers and stops when the client aborts.
            await using (var fichier = new FileStream(partiel, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
                await c.Request.Body.CopyToAsync(fichier, 1 << 20, c.RequestAborted);
            // Un envoi coupé reste en .partiel : il ne prend jamais la place du fichier final.
            File.Move(partiel, chemin);
            // The final path is returned so callers can record the chosen name and size.
            return chemin;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            // Removal failures are ignored; the null return makes callers answer 400.
            try { File.Delete(partiel); } catch (IOException) { }
            return null;
        }
    }
}
