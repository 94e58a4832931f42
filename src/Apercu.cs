/*
 * Paints a bitmap centered in the client area, inset by 16 pixels, scaled to fit but never above
 * 4x, over a gray checkerboard with a faint outline; without a bitmap it draws the Message text
 * centered instead. Setting Image or Message repaints at once, while setting TailleReelle does
 * not. A non-empty TailleReelle replaces the bitmap's size when computing the scale, and the
 * bitmap is then stretched into that rectangle.
 */
using System.ComponentModel;

namespace AnimationFacile;

/// <summary>Affiche l'image courante centrée dans le contrôle, mise à l'échelle (au plus 4x) sur un damier de transparence, ou un message s'il n'y a pas d'image.</summary>
internal sealed class Apercu : Control
{
    private Bitmap? image;
    private string message = "";

    public Apercu()
    {
        DoubleBuffered = true;
        // ResizeRedraw repaints the whole control on every resize, so the centering is recomputed
        // for the new size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = System.Drawing.Color.FromArgb(46, 48, 54);
        ForeColor = System.Drawing.Color.FromArgb(205, 208, 214);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Bitmap? Image { get => image; set { image = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Message { get => message; set { message = value ?? ""; Invalidate(); } }

    /// <summary>Taille utilisée pour le cadrage à la place de celle de l'image (vide : taille de l'image).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Size TailleReelle { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        if (image is null)
        {
            TextRenderer.DrawText(g, message, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        Size reel = TailleReelle.IsEmpty ? image.Size : TailleReelle;
        Rectangle cadre = Rectangle.Inflate(ClientRectangle, -16, -16);
        // With less than 10 usable pixels in either direction after the inset, only the cleared
        // background is shown.
        if (cadre.Width < 10 || cadre.Height < 10) return;
        // Example: a 32x16 image in a 200x100 frame gives min(6.25, 6.25) = 6.25, capped at 4, so
        // it is drawn at 128x64.
        double echelle = Math.Min(4.0, Math.Min((double)cadre.Width / reel.Width, (double)cadre.Height / reel.Height));
        int lg = Math.Max(1, (int)(reel.Width * echelle));
        int ht = Math.Max(1, (int)(reel.Height * echelle));
        Rectangle dest = new(cadre.X + (cadre.Width - lg) / 2, cadre.Y + (cadre.Height - ht) / 2, lg, ht);

        // Transparence : damier.
        using (SolidBrush c1 = new(System.Drawing.Color.FromArgb(238, 238, 238)), c2 = new(System.Drawing.Color.FromArgb(204, 204, 204)))
        {
            g.FillRectangle(c1, dest);
            using Region clip = g.Clip;
            g.SetClip(dest);
            for (int y = dest.Top; y < dest.Bottom; y += 10)
                for (int x = dest.Left + ((y - dest.Top) / 10) % 2 * 10; x < dest.Right; x += 20)
                    g.FillRectangle(c2, x, y, 10, 10);
            g.Clip = clip;
        }

        // Drawing larger than the bitmap's real width uses nearest neighbour so pixels stay sharp
        // squares, while shrinking uses bicubic smoothing.
        bool agrandir = lg > image.Width;
        g.InterpolationMode = agrandir ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = agrandir ? System.Drawing.Drawing2D.PixelOffsetMode.Half : System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(image, dest);
        using Pen contour = new(System.Drawing.Color.FromArgb(90, 0, 0, 0));
        // The outline sits one pixel outside dest, so it frames the image without covering it.
        g.DrawRectangle(contour, dest.X - 1, dest.Y - 1, dest.Width + 1, dest.Height + 1);
    }
}
