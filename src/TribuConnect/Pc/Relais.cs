using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace TribuConnect.Pc;

/// <summary>
/// Relais en direct : pour chaque type, le WebSocket du téléphone et celui de la page du PC
/// se passent leurs messages, texte ou binaires, tels quels.
/// </summary>
public sealed class Relais
{
	/// <summary>Les modules : chacun a sa page sur le PC et son type de WebSocket</summary>
	public static readonly string[] Modules = ["camera"];
	public static readonly HashSet<string> Types = [.. Modules];

	readonly ConcurrentDictionary<string, WebSocket> telephones = new();
	readonly ConcurrentDictionary<string, WebSocket> fenetres = new();

	public Task Telephone(string type, WebSocket ws, CancellationToken fin) => Relayer(telephones, fenetres, type, ws, fin);
	public Task Fenetre(string type, WebSocket ws, CancellationToken fin) => Relayer(fenetres, telephones, type, ws, fin);

	/// <summary>Pour chaque module, vrai tant que le téléphone y est connecté</summary>
	public Dictionary<string, bool> Etat() =>
		Modules.ToDictionary(m => m, m => telephones.TryGetValue(m, out var ws) && ws.State == WebSocketState.Open);

	static async Task Relayer(ConcurrentDictionary<string, WebSocket> cote, ConcurrentDictionary<string, WebSocket> autre,
		string type, WebSocket ws, CancellationToken fin)
	{
		// Le plus récent remplace l'ancien
		cote[type] = ws;
		var tampon = new byte[1 << 16];
		using var message = new MemoryStream();
		try
		{
			while (true)
			{
				var r = await ws.ReceiveAsync(tampon, fin);
				if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, fin); break; }
				message.Write(tampon, 0, r.Count);
				if (!r.EndOfMessage) continue;
				if (autre.TryGetValue(type, out var destination) && destination.State == WebSocketState.Open)
					// L'autre bout peut se fermer pendant l'envoi : le message est perdu, pas le relais
					try { await destination.SendAsync(message.GetBuffer().AsMemory(0, (int)message.Length), r.MessageType, true, fin); }
					catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
				message.SetLength(0);
			}
		}
		catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
		finally { cote.TryRemove(new(type, ws)); }
	}
}
