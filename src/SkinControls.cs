using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  /// <summary>
  /// Draws skin images from the assets folder. A missing asset draws nothing.
  /// </summary>
  static class SkinRenderer {
    public static bool Exists(string asset) {
      return !String.IsNullOrEmpty(asset) && File.Exists(Assets.PathOf(asset));
    }

    public static void Draw(Graphics g, string asset, Rectangle rect) {
      if (!Exists(asset)) return;
      g.DrawImage(UiAssetCache.Image(asset), rect);
    }

    /// <summary>
    /// Nine-slice drawing: the corners keep their size, the edges stretch along one axis and the
    /// centre along both.
    /// </summary>
    public static void DrawNine(Graphics g, string asset, Rectangle rect, Padding margin) {
      if (!Exists(asset)) return;
      Bitmap image = (Bitmap)UiAssetCache.Image(asset);
      int[] sx = { 0, margin.Left, image.Width - margin.Right, image.Width };
      int[] sy = { 0, margin.Top, image.Height - margin.Bottom, image.Height };
      int[] dx = { rect.Left, rect.Left + margin.Left, rect.Right - margin.Right, rect.Right };
      int[] dy = { rect.Top, rect.Top + margin.Top, rect.Bottom - margin.Bottom, rect.Bottom };
      var oldInterpolation = g.InterpolationMode;
      // Each slice is copied out before it is stretched, and NearestNeighbor keeps it from blending
      // in the pixels beyond its edge.
      g.InterpolationMode = InterpolationMode.NearestNeighbor;
      try {
        for (int i = 0; i < 3; ++i)
          for (int j = 0; j < 3; ++j) {
            if (dx[i + 1] <= dx[i] || dy[j + 1] <= dy[j] || sx[i + 1] <= sx[i] || sy[j + 1] <= sy[j]) continue;
            using (Bitmap slice = image.Clone(Rectangle.FromLTRB(sx[i], sy[j], sx[i + 1], sy[j + 1]), image.PixelFormat))
              g.DrawImage(slice, Rectangle.FromLTRB(dx[i], dy[j], dx[i + 1], dy[j + 1]));
          }
      } finally {
        g.InterpolationMode = oldInterpolation;
      }
    }
  }

  /// <summary>
  /// A button painted from skin images, one for each state, with an optional image before its text.
  /// </summary>
  internal sealed class SkinButton : Control {
    public string NormalAsset, HoverAsset, DownAsset, DefaultAsset, ImageAsset;
    public bool IsDefault;
    public Size ImageSize;
    public int ImageTextGap, ContentOffsetX;
    bool hover, down;

    public SkinButton() {
      SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
      BackColor = Color.Transparent;
      Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e) {
      string skin = down ? DownAsset : hover ? HoverAsset : IsDefault ? DefaultAsset : NormalAsset;
      SkinRenderer.DrawNine(e.Graphics, skin, ClientRectangle, new Padding(3, 3, 3, 3));
      bool hasImage = SkinRenderer.Exists(ImageAsset);
      Size text = TextRenderer.MeasureText(e.Graphics, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
      int width = text.Width + (hasImage ? ImageSize.Width + ImageTextGap : 0);
      int x = (Width - width) / 2 + ContentOffsetX + (down ? 1 : 0);
      int y = down ? 1 : 0;
      if (hasImage) {
        e.Graphics.DrawImage(UiAssetCache.Image(ImageAsset), new Rectangle(x, y + (Height - ImageSize.Height) / 2, ImageSize.Width, ImageSize.Height));
        x += ImageSize.Width + ImageTextGap;
      }
      TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(x, y, text.Width + 2, Height), ForeColor,
        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }

  /// <summary>
  /// A plain gradient button with centred text; Blue picks the blue gradient.
  /// </summary>
  internal sealed class QButton : Control {
    public bool Blue;

    public QButton() {
      SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
      Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e) {
      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      Color top = Blue ? Color.FromArgb(120, 200, 245) : Color.FromArgb(255, 255, 255);
      Color bottom = Blue ? Color.FromArgb(50, 150, 215) : Color.FromArgb(215, 236, 247);
      using (var b = new LinearGradientBrush(ClientRectangle, top, bottom, LinearGradientMode.Vertical)) e.Graphics.FillRectangle(b, ClientRectangle);
      using (Pen p = new Pen(Color.FromArgb(70, 140, 190))) e.Graphics.DrawRectangle(p, r);
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Blue ? Color.White : Color.FromArgb(18, 73, 105),
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
  }

  /// <summary>
  /// The status drop-down of the login window. The item order must match LoginForm.StatusValue.
  /// </summary>
  internal sealed class StatusSelector : ComboBox {
    public StatusSelector() {
      DropDownStyle = ComboBoxStyle.DropDownList;
      FlatStyle = FlatStyle.Flat;
      Items.AddRange(new object[] { "在线", "离开", "忙碌", "请勿打扰" });
    }
  }

  static class UiWarmup {
    static readonly string[] LoginSkin = {
      "login_skin/banner.bmp", "login_skin/body.bmp", "login_skin/field_normal.bmp", "login_skin/field_focus.bmp",
      "login_skin/button_normal.bmp", "login_skin/button_hover.bmp", "login_skin/button_down.bmp", "login_skin/button_default.bmp"
    };

    /// <summary>
    /// Loads the login skin into UiAssetCache before the login window paints. A failure only means
    /// that the image is loaded later, when it is first drawn.
    /// </summary>
    public static void Preload() {
      foreach (string asset in LoginSkin) {
        try { if (SkinRenderer.Exists(asset)) UiAssetCache.Image(asset); } catch { }
      }
    }
  }
}
