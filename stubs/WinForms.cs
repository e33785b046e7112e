/*
 * Stand-in for the System.Windows.Forms members that the program calls, so that it runs on Linux:
 * no window is drawn. Application.Run lists the items of the visible tray menus and clicks the one
 * whose number is typed on standard input; FolderBrowserDialog reads its folder from the next line.
 * The clipboard keeps the text in memory, and the power status is read from /sys/class/power_supply.
 */
using System.Collections.Concurrent;

namespace System.Windows.Forms;

public enum HighDpiMode { PerMonitorV2 }
public enum DockStyle { None, Fill }
public enum FormStartPosition { CenterScreen }
public enum FormBorderStyle { None, Sizable }
public enum FormWindowState { Normal, Maximized }
public enum DialogResult { None, OK, Cancel }
public enum PowerLineStatus { Offline = 0, Online = 1, Unknown = 255 }
[Flags] public enum BatteryChargeStatus { High = 1, Low = 2, Critical = 4, Charging = 8, NoSystemBattery = 128, Unknown = 255 }

public static class Application
{
	static readonly BlockingCollection<string> lignes = new();
	static Thread lecteur;

	public static void EnableVisualStyles() { }
	public static void SetCompatibleTextRenderingDefault(bool defaut) { }
	public static bool SetHighDpiMode(HighDpiMode mode) => true;

	/// <summary>Une ligne lue sur l'entrée standard ; null à la fin</summary>
	internal static string Ligne()
	{
		if (lecteur is null)
		{
			lecteur = new Thread(() => { while (Console.ReadLine() is { } l) lignes.Add(l); }) { IsBackground = true };
			lecteur.Start();
		}
		return lignes.Take();
	}

	public static void Run()
	{
		var items = NotifyIcon.Visibles.SelectMany(i => i.ContextMenuStrip.Items).ToList();
		for (int i = 0; i < items.Count; i++) Console.WriteLine($"{i + 1}. {items[i].Text}");
		while (Ligne() is { } ligne)
			if (int.TryParse(ligne, out var n) && n >= 1 && n <= items.Count) items[n - 1].PerformClick();
	}

	/// <summary>
	/// Only queues a null, which Ligne returns like end of input so the Run loop stops; the real
	/// Exit also closes every open form.
	/// </summary>
	public static void Exit() => lignes.Add(null);
}

/// <summary>
/// Empty, so Send runs the callback at once on the calling thread as the base class does, whereas
/// WinForms marshals it to the UI thread.
/// </summary>
public sealed class WindowsFormsSynchronizationContext : SynchronizationContext { }

public static class Clipboard
{
	internal static string Texte { get; private set; }
	/// <summary>
	/// Accepts null or empty text and never throws; the real SetText rejects those with
	/// ArgumentNullException.
	/// </summary>
	public static void SetText(string texte) { Texte = texte; Console.WriteLine("[presse-papiers] " + texte); }
}

public sealed class FolderBrowserDialog : IDisposable
{
	public string SelectedPath { get; set; } = "";
	public DialogResult ShowDialog()
	{
		Console.WriteLine($"Dossier ({SelectedPath}) :");
		if (Application.Ligne() is not { Length: > 0 } dossier) return DialogResult.Cancel;
		SelectedPath = dossier;
		return DialogResult.OK;
	}
	public void Dispose() { }
}

public sealed class ToolStripMenuItem(string text, Image image, EventHandler onClick)
{
	public string Text { get; } = text;
	public void PerformClick() => onClick?.Invoke(this, EventArgs.Empty);
}

public sealed class ContextMenuStrip
{
	public List<ToolStripMenuItem> Items { get; } = [];
}

public sealed class NotifyIcon
{
	internal static readonly List<NotifyIcon> Visibles = [];
	public Icon Icon { get; set; }
	public string Text { get; set; }
	public ContextMenuStrip ContextMenuStrip { get; set; }
	public bool Visible
	{
		get => Visibles.Contains(this);
		set { Visibles.Remove(this); if (value) Visibles.Add(this); }
	}
}

public class Control : IDisposable
{
	public DockStyle Dock { get; set; }
	public virtual void Dispose() { }
}

public sealed class FormClosedEventArgs : EventArgs { }

public class Form : Control
{
	string text = "";
	public string Text { get => text; set { text = value; Console.WriteLine("[fenêtre] " + value); } }
	public Icon Icon { get; set; }
	public Color BackColor { get; set; }
	public FormStartPosition StartPosition { get; set; }
	public Size ClientSize { get; set; }
	public Size MinimumSize { get; set; }
	public FormBorderStyle FormBorderStyle { get; set; }
	public FormWindowState WindowState { get; set; }
	public List<Control> Controls { get; } = [];
	public event EventHandler Shown;
	public void Show() => Shown?.Invoke(this, EventArgs.Empty);
	protected virtual void OnFormClosed(FormClosedEventArgs e) { }
}

public sealed class PowerStatus
{
	public BatteryChargeStatus BatteryChargeStatus { get; init; }
	public float BatteryLifePercent { get; init; }
	public PowerLineStatus PowerLineStatus { get; init; }
}

public static class SystemInformation
{
	/// <summary>Lu dans /sys/class/power_supply : une batterie (Battery) et le secteur (Mains)</summary>
	public static PowerStatus PowerStatus
	{
		get
		{
			string Lire(string d, string f) => File.Exists(Path.Combine(d, f)) ? File.ReadAllText(Path.Combine(d, f)).Trim() : "";
			var sources = Directory.Exists("/sys/class/power_supply") ? Directory.GetDirectories("/sys/class/power_supply") : [];
			var pile = sources.FirstOrDefault(d => Lire(d, "type") == "Battery");
			var secteur = sources.FirstOrDefault(d => Lire(d, "type") == "Mains");
			// Only NoSystemBattery, Charging or High come out, never the Low or Critical that
			// Windows reports.
			return new PowerStatus
			{
				BatteryChargeStatus = pile is null ? BatteryChargeStatus.NoSystemBattery
					: Lire(pile, "status") == "Charging" ? BatteryChargeStatus.Charging : BatteryChargeStatus.High,
				BatteryLifePercent = pile is not null && int.TryParse(Lire(pile, "capacity"), out var c) ? c / 100f : 1,
				PowerLineStatus = secteur is null ? PowerLineStatus.Unknown : Lire(secteur, "online") == "1" ? PowerLineStatus.Online : PowerLineStatus.Offline,
			};
		}
	}
}
