using System.Drawing;

namespace DradeNia.Logic
{
	/// <summary>
	/// The look of the installer's pages.
	/// </summary>
	public static class Helpers
	{
		public static readonly Font labelFont = new Font(FontFamily.GenericSansSerif, 9F);
		public static readonly Color BGColor = Color.White;
		public const int textBoxHeight = 20;
	}
}
