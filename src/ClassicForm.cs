/*
 * Replaces the system frame with a painted one. The constructor removes the border, and OnPaint
 * draws the gradient title bar, the title, the caption buttons and a two-line frame. The mouse
 * handlers give back what the border provided: moving the window by its title bar, hover
 * highlighting and minimize, maximize or close on release. Painting and hit-testing both place the
 * buttons through CaptionButtons and CaptionButtonBounds, so the drawn and clickable areas match.
 * hotButton and dragging carry state from one mouse event to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  /// <summary>
  /// A borderless window that paints its own 24-pixel title bar and frame. Subclasses draw their
  /// content from y=24 on.
  /// </summary>
  internal class ClassicForm : Form {
    /// <summary>
    /// TitleHeight bounds the drag area and the repainted strip, and ButtonWidth is the spacing
    /// between caption buttons.
    /// </summary>
    const int TitleHeight = 24, ButtonWidth = 27;
    /// <summary>
    /// The caption button under the pointer, or null when there is none.
    /// </summary>
    CaptionButtonKind? hotButton;
    /// <summary>
    /// The pointer's position relative to the window's top-left corner at the moment of the press,
    /// in screen coordinates.
    /// </summary>
    Point dragOffset;
    bool dragging;

    public ClassicForm(string title, Size size) {
      Text = title;
      FormBorderStyle = FormBorderStyle.None;
      // Maximize is off unless a subclass turns it on, so with Form's default MinimizeBox the
      // buttons are Minimize and Close.
      MaximizeBox = false;
      Size = size;
      StartPosition = FormStartPosition.CenterScreen;
      Icon = AppIconFactory.Create();
      // Double buffering keeps the repaints on hover and drag from flickering.
      DoubleBuffered = true;
      BackColor = Color.FromArgb(231, 246, 253);
      Font = new Font("SimSun", 9F, FontStyle.Regular);
    }

    /// <summary>
    /// The caption buttons from left to right; Maximize only where MaximizeBox is set.
    /// </summary>
    List<CaptionButtonKind> CaptionButtons() {
      var kinds = new List<CaptionButtonKind>();
      if (MinimizeBox) kinds.Add(CaptionButtonKind.Minimize);
      if (MaximizeBox) kinds.Add(CaptionButtonKind.Maximize);
      kinds.Add(CaptionButtonKind.Close);
      return kinds;
    }

    Rectangle CaptionButtonBounds(int index, int count) {
      // Buttons are right-aligned with a 4-pixel margin, and index counts from the left. For
      // example, with Width 260 and two buttons, index 0 starts at 260-4-54=202 and index 1 at
      // 229. Each is 26 wide and 18 high at y=2, which leaves a 1-pixel gap between them.
      return new Rectangle(Width - 4 - (count - index) * ButtonWidth, 2, ButtonWidth - 1, 18);
    }

    CaptionButtonKind? CaptionButtonAt(Point point) {
      List<CaptionButtonKind> kinds = CaptionButtons();
      for (int i = 0; i < kinds.Count; ++i)
        if (CaptionButtonBounds(i, kinds.Count).Contains(point)) return kinds[i];
      return null;
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      Graphics g = e.Graphics;
      var bar = new Rectangle(0, 0, Width, TitleHeight);
      using (var b = new LinearGradientBrush(bar, Color.FromArgb(91, 186, 236), Color.FromArgb(39, 134, 200), LinearGradientMode.Vertical))
        g.FillRectangle(b, bar);
      // The title is clipped 100 pixels short of the right edge to clear up to three 27-pixel
      // buttons, and an ellipsis marks a cut.
      TextRenderer.DrawText(g, Text, Font, new Rectangle(8, 0, Width - 100, TitleHeight), Color.White,
        TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
      List<CaptionButtonKind> kinds = CaptionButtons();
      for (int i = 0; i < kinds.Count; ++i) DrawCaptionButton(g, kinds[i], CaptionButtonBounds(i, kinds.Count));
      // The rectangle is Width-1 by Height-1 because DrawRectangle covers both edge pixels.
      using (Pen outer = new Pen(Color.FromArgb(24, 96, 150))) g.DrawRectangle(outer, 0, 0, Width - 1, Height - 1);
      using (Pen inner = new Pen(Color.FromArgb(140, 205, 240))) g.DrawRectangle(inner, 1, TitleHeight, Width - 3, Height - TitleHeight - 2);
    }

    void DrawCaptionButton(Graphics g, CaptionButtonKind kind, Rectangle r) {
      // A hovered Close button turns red and other hovered buttons light blue. Buttons that are
      // not hovered keep the base blue.
      Color fill = hotButton == kind ? (kind == CaptionButtonKind.Close ? Color.FromArgb(222, 70, 50) : Color.FromArgb(120, 200, 245)) : Color.FromArgb(70, 160, 220);
      using (SolidBrush b = new SolidBrush(fill)) g.FillRectangle(b, r);
      using (Pen p = new Pen(Color.White, 2)) {
        // The glyphs are drawn about the button's centre.
        int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        if (kind == CaptionButtonKind.Minimize) g.DrawLine(p, cx - 5, cy + 4, cx + 5, cy + 4);
        else if (kind == CaptionButtonKind.Maximize) g.DrawRectangle(p, cx - 5, cy - 4, 10, 8);
        else { g.DrawLine(p, cx - 4, cy - 4, cx + 4, cy + 4); g.DrawLine(p, cx + 4, cy - 4, cx - 4, cy + 4); }
      }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      // Dragging the title bar outside the caption buttons moves the window.
      if (e.Button == MouseButtons.Left && e.Y < TitleHeight && CaptionButtonAt(e.Location) == null) {
        dragging = true;
        // Screen coordinates are used because the form moves under the pointer, which would make a
        // client-relative e.Location drift.
        dragOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
      }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      if (dragging) {
        // While dragging, the hover tracking below is skipped.
        Location = new Point(Cursor.Position.X - dragOffset.X, Cursor.Position.Y - dragOffset.Y);
        return;
      }
      CaptionButtonKind? hot = CaptionButtonAt(e.Location);
      // Only the title bar is invalidated, and only when the hovered button changes, which avoids
      // repainting the whole window on every move.
      if (hot != hotButton) { hotButton = hot; Invalidate(new Rectangle(0, 0, Width, TitleHeight)); }
    }

    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e);
      // Clears the highlight when the pointer leaves the window, because OnMouseMove no longer
      // fires.
      if (hotButton != null) { hotButton = null; Invalidate(new Rectangle(0, 0, Width, TitleHeight)); }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      // A release that ends a drag is never taken as a button click.
      if (dragging) { dragging = false; return; }
      if (e.Button != MouseButtons.Left) return;
      // The action depends only on which button the left release lands on, not on where the press
      // began.
      CaptionButtonKind? kind = CaptionButtonAt(e.Location);
      if (kind == CaptionButtonKind.Minimize) WindowState = FormWindowState.Minimized;
      else if (kind == CaptionButtonKind.Maximize)
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
      else if (kind == CaptionButtonKind.Close) Close();
    }
  }
}
