using System.Drawing.Drawing2D;

namespace TribuConnect.Pc;

/// <summary>L'icône du programme, dessinée à la taille voulue (le dessin de icone.svg)</summary>
static class Logo
{
	public static Icon Icone(int taille)
	{
		using var image = new Bitmap(taille, taille);
		using (var g = Graphics.FromImage(image))
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			float u = taille / 64f;
			using var fond = new SolidBrush(ColorTranslator.FromHtml("#13233f"));
			using var trait = new Pen(ColorTranslator.FromHtml("#38bdf8"), 6 * u);
			g.FillEllipse(fond, 0, 0, taille - 1, taille - 1);
			// Le PC et le téléphone, reliés
			g.DrawRectangle(trait, 12 * u, 18 * u, 22 * u, 16 * u);
			g.DrawRectangle(trait, 40 * u, 22 * u, 12 * u, 22 * u);
			g.DrawLine(trait, 23 * u, 34 * u, 23 * u, 46 * u);
		}
		return Icon.FromHandle(image.GetHicon());
	}
}
