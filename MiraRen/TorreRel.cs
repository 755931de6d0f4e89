using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class TorreRel : Label
	{
		public TorreRel(string text, ContentAlignment textAlignment = ContentAlignment.MiddleRight, Font font = null)
		{
			TextAlign = textAlignment;
			Text = text;
			if (font != null)
			{
				Font = font;
			}
			// AutoSize is set last, so the label fits the given text and font.
			AutoSize = true;
		}
	}
}
