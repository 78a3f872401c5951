/*
 * Draws a flat, owner-painted button in one of two looks chosen by Primary: a vertical three-stop
 * gradient with a top highlight line for the main action, or a dark fill with an outline for the
 * rest. The mouse and enabled overrides only flip the hover and down flags or the cursor and then
 * call Invalidate, so all drawing happens in OnPaint. OnPaint reads those flags together with
 * Enabled and Focused on every paint. A disabled button is drawn in its muted style whatever
 * Primary, hover or down say.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FensaRex {
    /// <summary>Кнопка под тему сайта: жёлтый градиент (как --gold #f5d896 → #d6a553 → #a87a33)
    /// для главной, тёмная рамка с жёлтым ховером — для остальных.</summary>
    class GoldButton: Button {
        /// <summary>
        /// A plain field read on each paint: assigning it does not call Invalidate, so a button
        /// already on screen shows the new look only at its next repaint.
        /// </summary>
        public bool Primary;        // главная кнопка — золотая заливка
        /// <summary>
        /// Set on mouse enter and cleared on leave.
        /// </summary>
        bool hover;
        /// <summary>
        /// Set on mouse down and cleared on mouse up and also on leave, so a press dragged out of
        /// the button is not left drawn as pressed.
        /// </summary>
        bool down;

        public GoldButton() {
            // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, double buffering
            // keeps each Invalidate from flickering, and ResizeRedraw repaints the whole face on
            // resize, since the gradient and border are sized from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // One pixel short each way because DrawRectangle puts its right and bottom edges at
            // x+width and y+height: a 100 by 30 button gets a border from 0,0 to 99,29, inside the
            // client area.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            g.Clear(Parent != null ? Parent.BackColor : Palette.Bg);

            Color fore;
            if (!Enabled) {
                using (var b = new SolidBrush(Palette.PanelHover)) g.FillRectangle(b, r);
                using (var p = new Pen(Palette.EdgeBright)) g.DrawRectangle(p, r);
                fore = Palette.Muted;
            } else if (Primary) {
                using (var b = new LinearGradientBrush(r, Palette.Gold, Palette.GoldDim, LinearGradientMode.Vertical)) {
                    // down is tested before hover, so a pressed button shows the pressed stops
                    // even while the pointer is over it; these InterpolationColors replace the two
                    // colours passed to the brush constructor.
                    b.InterpolationColors = new ColorBlend {
                        Colors = down
                            ? new[] { ColorTranslator.FromHtml("#c49447"), ColorTranslator.FromHtml("#94692b"), ColorTranslator.FromHtml("#7a5622") }
                            : hover
                                ? new[] { ColorTranslator.FromHtml("#f5d896"), ColorTranslator.FromHtml("#d6a553"), ColorTranslator.FromHtml("#a87a33") }
                                : new[] { ColorTranslator.FromHtml("#ecca83"), ColorTranslator.FromHtml("#c49447"), ColorTranslator.FromHtml("#94692b") },
                        Positions = new[] { 0f, 0.52f, 1f }
                    };
                    g.FillRectangle(b, r);
                }
                // Partly transparent line (alpha 140 of 255) one pixel below the top edge and
                // inside the side borders.
                using (var p = new Pen(Color.FromArgb(140, 255, 244, 214)))
                    g.DrawLine(p, 1, 1, Width - 2, 1);                      // верхний блик
                using (var p = new Pen(ColorTranslator.FromHtml("#e3c27f"))) g.DrawRectangle(p, r);
                fore = ColorTranslator.FromHtml("#1d150a");
            } else {
                using (var b = new SolidBrush(hover ? ColorTranslator.FromHtml("#1e1911") : Palette.Raised))
                    g.FillRectangle(b, r);
                using (var p = new Pen(hover ? Palette.GoldBright : Palette.LineBright)) g.DrawRectangle(p, r);
                fore = hover ? Palette.GoldBright : Palette.TextBright;
            }

            // NoPrefix keeps an ampersand in Text literal instead of turning it into a mnemonic
            // underline; upper-casing uses invariant rules, so the result does not depend on the
            // user's culture.
            TextRenderer.DrawText(g, Text.ToUpperInvariant(), Font, r, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // Dotted rectangle inset 3 pixels on each side, shown only when Windows asks for focus
            // cues; on the gold fill it uses a translucent dark pen so it stays visible.
            if (Focused && ShowFocusCues && Enabled)
                using (var p = new Pen(Primary ? Color.FromArgb(120, 0x1d, 0x15, 0x0a) : Palette.Line) {
                           DashStyle = DashStyle.Dot })
                    g.DrawRectangle(p, 3, 3, Width - 7, Height - 7);
        }
    }
}
