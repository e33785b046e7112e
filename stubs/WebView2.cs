/*
 * Stand-in for the Microsoft.Web.WebView2 members that FenetreModule calls, on Linux where there is
 * no WebView2: nothing is rendered. Navigate fetches the page and raises DocumentTitleChanged with
 * the text of its <title>.
 */
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
	public sealed class CoreWebView2Environment
	{
		/// <summary>
		/// Both folder arguments are ignored; the real method keeps browser data in userDataFolder.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
			=> Task.FromResult(new CoreWebView2Environment());
	}

	public sealed class CoreWebView2Settings
	{
		public bool AreDevToolsEnabled { get; set; } = true;
		public bool IsStatusBarEnabled { get; set; } = true;
		public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
	}

	public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		public string Uri { get; init; }
		public bool Handled { get; set; }
	}

	public sealed class CoreWebView2
	{
		public CoreWebView2Settings Settings { get; } = new();
		public string DocumentTitle { get; private set; } = "";
		/// <summary>
		/// Always false here, and NewWindowRequested and ContainsFullScreenElementChanged are never
		/// raised, unlike WebView2.
		/// </summary>
		public bool ContainsFullScreenElement => false;
		public event EventHandler<object> DocumentTitleChanged;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<object> ContainsFullScreenElementChanged;

		public async void Navigate(string uri)
		{
			using var client = new HttpClient();
			var html = await client.GetStringAsync(uri);
			DocumentTitle = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value;
			DocumentTitleChanged?.Invoke(this, null);
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public sealed class WebView2 : System.Windows.Forms.Control
	{
		public Core.CoreWebView2 CoreWebView2 { get; private set; }
		public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment env)
		{
			CoreWebView2 ??= new Core.CoreWebView2();
			return Task.CompletedTask;
		}
	}
}
