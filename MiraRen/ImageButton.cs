/*
 * A button that draws only its image, stretched over the parent's background colour, and shows a
 * separate image while it is disabled or marked PretendDisabled. _Image keeps the normal image,
 * and _SetImageDisplay copies either it or _DisabledImage into the base Image property that
 * OnPaint draws. That choice is made again when Enabled changes, when PretendDisabled changes, and
 * when a disabled image is set while the button looks disabled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MiraRen
{

public class ImageButton : Button
{
    private bool _PretendDisabled;
    /// <summary>
    /// Gives the disabled look while Enabled stays true, so the button still takes input.
    /// </summary>
    public bool PretendDisabled
    {
        get { return _PretendDisabled; }
        set
        {
            if (_PretendDisabled != value)
            {
                _PretendDisabled = value;
                _SetImageDisplay();
            }
        }
    }

    private Image _Image;
    private Image _DisabledImage;

    public Image DisabledImage
    {
        get { return _DisabledImage; }
        set
        {
            _DisabledImage = value;
            if (_SeemsDisabled())
                _SetImageDisplay();
        }
    }


    protected override void OnEnabledChanged(System.EventArgs e)
    {
        base.OnEnabledChanged(e);

        _SetImageDisplay();
    }

    private bool _SeemsDisabled()
    {
        return _PretendDisabled || !Enabled;
    }

    private void _SetImageDisplay()
    {
        if (_DisabledImage != null && _SeemsDisabled())
        {
            Image = _DisabledImage;
        }
        else
        {
            Image = _Image;
        }
    }

    /// <summary>
    /// Goes through the DisabledImage setter, so the new image shows at once if the button already
    /// looks disabled.
    /// </summary>
    public void GenerateDisabledImage()
    {
        DisabledImage = Misc.GetBlackAndWhiteOfImage(_Image);
    }

    public ImageButton(Image image)
    {
        // UserPaint makes OnPaint below do all the drawing, and double buffering avoids flicker;
        // the button is also left out of Tab navigation.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        TabStop = false;

        _Image = image;
        Image = _Image;
        // The button takes the image's pixel size, so the image must not be null.
        Height = _Image.Height;
        Width = _Image.Width;
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        Graphics g = pevent.Graphics;

        // The parent's colour is painted first so transparent parts of the image blend with the
        // parent. The image is then stretched to the client area.
        using (var backBrush = new SolidBrush(Parent.BackColor))
            g.FillRectangle(backBrush, pevent.ClipRectangle);

        g.DrawImage(Image, ClientRectangle);
    }
}
}
