/*
 * Reports battery, mains power and network type, locks the session, and supplies the wallpaper as
 * a small JPEG. Fond tries the user's transcoded wallpaper and then the path stored in the
 * registry, passing each existing file to Lire. Lire returns the bytes held in the static cache
 * when both path and last-write time match. Otherwise it decodes the image, shrinks it, re-encodes
 * it and stores it in the cache. Infos builds an anonymous object from the power status and from
 * the interfaces that are up and have a gateway.
 */
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;

namespace TribuConnect.Pc;

/// <summary>Infos système (batterie, secteur, type de connexion) et contrôle utilisateur
/// (verrouillage de session) pour le portail Système.</summary>
static class Systeme
{
    /// <summary>
    /// SetLastError lets a caller read the Win32 error code with Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    /// <summary>Verrouille la session comme Win+L : passe par l'écran d'accueil de Windows
    /// exactement comme la combinaison, sans code PIN ni option supplémentaire.</summary>
    public static bool Verrouiller() => LockWorkStation();

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>Jeton de l'utilisateur d'une session : n'aboutit que sous SYSTEM (CommPC).</summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out IntPtr jeton);

    /// <summary>Fond d'écran de la session active en JPEG réduit (640 px de large max). null si
    /// illisible (pas de session interactive ou image introuvable) → portail sans fond flouté.
    /// Le fichier est relu seulement quand il change : CommPC interroge Infos() toutes les 30 s.</summary>
    static (string Chemin, DateTime Date, byte[] Jpeg)? fond;

    public static byte[]? Fond()
    {
        // Sous CommPC (SYSTEM), HKCU et AppData sont ceux de SYSTEM (clé vers C:\Windows\Web\Wallpaper\...) :
        // on lit alors le profil et la clé de l'utilisateur de la console, par son SID.
        string? sid = null;
        if (OperatingSystem.IsWindows() && WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var jeton))
            using (new SafeAccessTokenHandle(jeton)) using (var id = new WindowsIdentity(jeton)) sid = id.User?.Value;
        string? profil = sid is null ? null : Registry.GetValue(
            $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}", "ProfileImagePath", null) as string;
        // Le transcode de l'utilisateur passe d'abord (l'image d'origine recadrée sur l'écran).
        string transcode = Path.Combine(
            profil is null ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : Path.Combine(profil, "AppData", "Roaming"),
            "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
        string? original = Registry.GetValue(
            sid is null ? @"HKEY_CURRENT_USER\Control Panel\Desktop" : $@"HKEY_USERS\{sid}\Control Panel\Desktop", "WallPaper", null) as string;
        // The transcoded file is tried first. A missing registry value gives null, which the
        // IsNullOrEmpty check skips.
        foreach (string? chemin in new[] { transcode, original })
            if (!string.IsNullOrEmpty(chemin) && File.Exists(chemin) && Lire(chemin) is { } jpeg)
                return jpeg;
        return null;
    }

    static byte[]? Lire(string chemin)
    {
        try
        {
            var date = File.GetLastWriteTimeUtc(chemin);  // un futur transcode doit remplacer le cache
            // A cache hit needs the same path and the same UTC timestamp. Alternating between the
            // two candidate files causes a reread each time.
            if (fond is { } f && f.Chemin == chemin && f.Date == date) return f.Jpeg;
            using var source = Drawing.Image.FromFile(chemin);
            // Images narrower than 640 px keep their own width and are never enlarged.
            int largeur = Math.Min(640, source.Width);
            // The height keeps the aspect ratio with integer division. For example, 1920x1080
            // gives 1080*640/1920 = 360. Max(1) stops a very wide image such as 2000x1 from
            // getting height 0.
            int hauteur = Math.Max(1, source.Height * largeur / source.Width);
            using var reduit = new Drawing.Bitmap(largeur, hauteur);
            using (var g = Drawing.Graphics.FromImage(reduit))
            {
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, largeur, hauteur);
            }
            using var ms = new MemoryStream();
            reduit.Save(ms, Imaging.ImageFormat.Jpeg);
            // The cache is replaced only after a successful encode. If an exception is caught, the
            // previous entry stays in place.
            fond = (chemin, date, ms.ToArray());
            return fond.Value.Jpeg;
        }
        catch (Exception e) when (e is IOException or OutOfMemoryException
            or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException
            or ExternalException)
        { return null; }  // format inconnu ou fichier verrouillé par Windows → fond absent, pas d'erreur
    }

    public static object Infos()
    {
        var pile = SystemInformation.PowerStatus;
        // When there is no battery or its state is unknown, the result reports batterie as -1.
        bool sur = pile.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery
                && pile.BatteryChargeStatus != BatteryChargeStatus.Unknown;
        string reseau = "inconnu";
        try
        {
            var actifs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetIPProperties().GatewayAddresses.Count > 0)  // écarte VPN/virtuels sans route Internet
                .Select(n => n.NetworkInterfaceType).ToList();
            // Wi-Fi wins whenever any qualifying interface is wireless, even alongside a wired
            // one. Every other qualifying type counts as "cable".
            reseau = actifs.Contains(NetworkInterfaceType.Wireless80211) ? "wifi"
                   : actifs.Count > 0 ? "cable" : "aucun";
        }
        catch (NetworkInformationException) { }  // pile réseau indisponible : type « inconnu »
        // BatteryLifePercent is a fraction from 0 to 1. For example, 0.874 becomes 87.
        return new
        {
            batterie = sur ? (int)Math.Round(pile.BatteryLifePercent * 100) : -1,
            secteur = pile.PowerLineStatus == PowerLineStatus.Online,
            reseau,
        };
    }
}
