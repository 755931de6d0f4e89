/*
 * Label that takes its text, alignment and an optional font when built, keeps its inherited font
 * on null, and sizes itself to fit its text.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class AutoSizeLabel : Label
	{
		public AutoSizeLabel(string text, ContentAlignment textAlignment = ContentAlignment.MiddleRight, Font font = null)
		{
			TextAlign = textAlignment;
			Text = text;
			if (font != null)
			{
				Font = font;
			}
			AutoSize = true;
		}
	}
}
