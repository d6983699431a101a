/*
 * Shows a captured bitmap on a zoomable canvas and lets the user lay editable marks (Shape
 * objects) over it, then copy, save, float or rotate the result. A mouse drag builds a shape in
 * `drawing`, and mouse-up commits it to `shapes`. Both the on-screen paint and Render go through
 * DrawShapes, which paints redact shapes after every other mark. Edits push an undo snapshot
 * (cloned shapes plus the current bitmap reference) and then call MarkDirty, which sets the
 * unsaved flag and repaints. Every bitmap that becomes the picture is collected and disposed only
 * when the form closes, so undo states can keep sharing them. Many commands call CommitText first,
 * so an open text box becomes a shape before anything reads `shapes`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PictureDis;

/// <summary>The screenshot window.</summary>
class EditorForm : Form
{
    // ---------------- state ----------------

    Bitmap img;                      // the screenshot, possibly resized by rotating
    /// <summary>
    /// Only used while zoom is below 1. SetPicture and RefreshPicture dispose it and set it to
    /// null, so it is rebuilt from the new picture on the next paint.
    /// </summary>
    Bitmap viewCache;                // a smooth downscaled copy of img, rebuilt when zoom changes
    /// <summary>
    /// The zoom the cache was built at; CanvasPaint rebuilds the cache whenever this differs from
    /// the current zoom.
    /// </summary>
    float viewCacheZoom;
    /// <summary>
    /// Committed marks in insertion order. Undo, Redo, CancelText and FreeRotate replace this list
    /// instance rather than only mutating it, so a reference held across those calls may point at a
    /// list that is no longer live.
    /// </summary>
    List<Shape> shapes = new List<Shape>();
    /// <summary>
    /// Each entry holds cloned shapes but shares the bitmap object itself; nothing here copies the
    /// pixels.
    /// </summary>
    readonly Stack<EditState> undo = new Stack<EditState>();
    /// <summary>
    /// PushUndo clears this, so any new edit after an undo throws away the redo history.
    /// </summary>
    readonly Stack<EditState> redo = new Stack<EditState>();
    /// <summary>
    /// The constructor and SetPicture add to it; OnFormClosed disposes the whole set. Being a set,
    /// re-adding a bitmap has no effect.
    /// </summary>
    readonly HashSet<Bitmap> pictures = new HashSet<Bitmap>();  // every picture this form has owned, to dispose at the end

    /// <summary>
    /// Changed only through SetTool, which also updates buttons, cursor and selection.
    /// </summary>
    Tool tool;
    /// <summary>
    /// Static, so every EditorForm in the process starts with the tool last chosen in any of them.
    /// </summary>
    static Tool lastTool = Tool.Arrow;       // remember between captures
    /// <summary>
    /// SetZoom clamps it to 0.10–8 and snaps values near 1 to exactly 1.
    /// </summary>
    float zoom = 1f;                         // screen pixels per image pixel

    // remembered between uses
    static Color penColor = Color.FromArgb(0xE8, 0x11, 0x23);   // red
    /// <summary>
    /// Kept apart from penColor so the pen and the highlighter each remember their own color;
    /// CurrentColor picks between them.
    /// </summary>
    static Color hiColor = Color.FromArgb(0xFF, 0xDD, 0x00);    // highlighter yellow
    /// <summary>
    /// Index into SizeNames (0–3) and Shape.FontSizes, also passed to ApplySize on new shapes.
    /// </summary>
    static int sizeIdx = 1;                                     // Medium

    /// <summary>
    /// Parallel to PaletteNames: the constructor loops over Palette.Length and labels entry i with
    /// PaletteNames[i], so both arrays must keep the same length and order.
    /// </summary>
    static readonly Color[] Palette =
    {
        Color.FromArgb(0xE8, 0x11, 0x23), Color.FromArgb(0xFF, 0x8C, 0x00), Color.FromArgb(0xFF, 0xDD, 0x00),
        Color.FromArgb(0x10, 0xA0, 0x3C), Color.FromArgb(0x00, 0x78, 0xD7), Color.FromArgb(0x88, 0x17, 0x98),
        Color.FromArgb(0x14, 0x14, 0x14), Color.White,
    };
    static readonly string[] PaletteNames = { "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Black", "White" };
    /// <summary>
    /// Its length sets how many size menu items exist, and UpdateSizeButton checks item i against
    /// sizeIdx.
    /// </summary>
    static readonly string[] SizeNames = { "Small", "Medium", "Large", "Extra large" };

    /// <summary>
    /// While this is set, RotateFlip and FreeRotate return without doing anything, and DrawShapes
    /// paints it as the extra shape.
    /// </summary>
    Shape drawing;            // shape being dragged out, not yet committed
    /// <summary>
    /// Shown with a dashed frame. Color and size changes apply to it. It is cleared by leaving the
    /// Select tool, by undo/redo, by delete and by Escape.
    /// </summary>
    Shape selected;
    PointF dragLast;          // last mouse position while moving the selection (image coords)
    /// <summary>
    /// Set on a left press over a shape with the Select tool; cleared on every mouse-up.
    /// </summary>
    bool moving;
    /// <summary>
    /// Makes one drag one undo step. The push happens on the first real movement, so a click that
    /// does not move adds nothing to history.
    /// </summary>
    bool moveUndoPushed;
    /// <summary>
    /// OnFormClosing prompts only when this is true. A successful save, copy, copy-and-close or
    /// float clears it.
    /// </summary>
    bool dirty;               // has anything changed since the last save/copy?

    // floating text editor
    TextBox editBox;
    TextShape editOriginal;   // the shape being re-edited, restored on cancel
    /// <summary>
    /// Image coordinates where the committed TextShape will be placed.
    /// </summary>
    PointF editPos;
    Color editColor;
    /// <summary>
    /// Font size in image pixels. The box itself uses editPx * zoom so it looks the size the label
    /// will have.
    /// </summary>
    float editPx;
    /// <summary>
    /// Owned by this form: RemoveEditBox disposes it, and SetSize swaps it for a new one.
    /// </summary>
    Font editFont;

    // controls
    readonly Panel scroller;
    /// <summary>
    /// Sized to the image times zoom. Mouse positions on it are divided by zoom (ToImage) to get
    /// image pixels.
    /// </summary>
    readonly Canvas canvas;

    readonly ToolStrip tsTop, tsTools;
    readonly StatusStrip status;
    readonly ToolStripDropDownButton ddColor, ddSize;
    readonly ToolStripButton btnUndo, btnRedo, btnPin, btnCopyClose;
    readonly ToolStripStatusLabel lblMsg, lblInfo;
    /// <summary>
    /// Maps each tool to its strip button; SetTool checks the one whose Tag equals the chosen tool.
    /// </summary>
    readonly Dictionary<Tool, ToolStripButton> toolButtons = new Dictionary<Tool, ToolStripButton>();
    /// <summary>
    /// Returns the status text to the current tool hint once a ShowMessage text has been shown for
    /// its interval.
    /// </summary>
    readonly Timer msgTimer = new Timer();

    /// <summary>
    /// Edge length handed to the icon builders and to each strip's ImageScalingSize.
    /// </summary>
    readonly int ico;

    /// <summary>
    /// When null, FloatIt floats the picture at the canvas's on-screen top-left instead.
    /// </summary>
    readonly Point? clipPos;   // where the floating copy lives

    /// <summary>
    /// Takes ownership of image: it joins `pictures` and is disposed when the form closes. Strips,
    /// status bar and canvas are built and wired first, because the closing calls read their sizes
    /// and state.
    /// </summary>
    public EditorForm(Bitmap image, bool copiedToClipboard = false, Point? clipPosition = null)
    {
        img = image; pictures.Add(img); clipPos = clipPosition;
        // The title carries the time the window was built, so several open editors can be told
        // apart.
        Text = "PictureDis – " + System.DateTime.Now.ToString("h:mm:ss tt");
        Icon = Ui.AppIcon;
        KeyPreview = true;
        // Manual placement lets the Location computed in SizeToImage take effect.
        StartPosition = FormStartPosition.Manual;
        Font = SystemFonts.MessageBoxFont;
        ico = Ui.S(16);

        // top bar: actions
        tsTop = MakeStrip();
        AddButton(tsTop, "New", "New capture (Ctrl+N)", Icons.Logo(ico), delegate { NewCapture(); });
        tsTop.Items.Add(new ToolStripSeparator());
        AddButton(tsTop, "Copy", "Copy picture to clipboard (Ctrl+C)", null, delegate { CopyImage(); });
        // A doubled ampersand shows as one, because a single one would mark a mnemonic key in the
        // button text.
        btnCopyClose = AddButton(tsTop, "Copy && close", "Copy the finished picture and close the editor (Ctrl+Shift+C)", null, delegate { CopyAndClose(); });
        AddButton(tsTop, "Save as…", "Save as a file (Ctrl+S)", null, delegate { SaveAs(); });
        tsTop.Items.Add(new ToolStripSeparator());
        btnUndo = AddButton(tsTop, "Undo", "Undo (Ctrl+Z)", null, delegate { Undo(); });
        btnRedo = AddButton(tsTop, "Redo", "Redo (Ctrl+Y)", null, delegate { Redo(); });
        AddButton(tsTop, "Clear markup", "Remove all arrows, labels, etc.", null, delegate { ClearAll(); });
        tsTop.Items.Add(new ToolStripSeparator());
        // A split button: clicking its main part opens free rotation, and its arrow opens the menu
        // of quarter turns and flips.
        var ssRotate = new ToolStripSplitButton("Rotate")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = "Free rotate — any angle, with a live preview. Click the arrow for quick 90° turns and flips.",
        };
        ssRotate.ButtonClick += delegate { FreeRotate(); };
        ssRotate.DropDownItems.Add("Free rotate…", null, delegate { FreeRotate(); });
        ssRotate.DropDownItems.Add(new ToolStripSeparator());
        // ShortcutKeyDisplayString only shows the keys in the menu; ProcessCmdKey is what actually
        // handles Ctrl+R.
        ssRotate.DropDownItems.Add(new ToolStripMenuItem("Rotate right 90°", null, delegate { RotateFlip(RotateFlipType.Rotate90FlipNone); }) { ShortcutKeyDisplayString = "Ctrl+R" });
        ssRotate.DropDownItems.Add(new ToolStripMenuItem("Rotate left 90°", null, delegate { RotateFlip(RotateFlipType.Rotate270FlipNone); }) { ShortcutKeyDisplayString = "Ctrl+Shift+R" });
        ssRotate.DropDownItems.Add(new ToolStripMenuItem("Rotate 180°", null, delegate { RotateFlip(RotateFlipType.Rotate180FlipNone); }));
        ssRotate.DropDownItems.Add(new ToolStripSeparator());
        ssRotate.DropDownItems.Add("Flip left ↔ right", null, delegate { RotateFlip(RotateFlipType.RotateNoneFlipX); });
        // Turning 180° and then flipping left-right gives a top-to-bottom flip.
        ssRotate.DropDownItems.Add("Flip upside down", null, delegate { RotateFlip(RotateFlipType.Rotate180FlipX); });
        tsTop.Items.Add(ssRotate);
        tsTop.Items.Add(new ToolStripSeparator());
        btnPin = AddButton(tsTop, "Done – float it", "Close the editor and float the marked-up picture on top of everything", null, delegate { FloatIt(); });
        // Creates a bold version of the button's font to make this the main action.
        btnPin.Font = new Font(btnPin.Font, FontStyle.Bold);

        // tools
        tsTools = MakeStrip();
        AddTool(Tool.Select, "Select", "Select and move things (V)");
        AddTool(Tool.Pen, "Pen", "Draw freehand (P)");
        AddTool(Tool.Highlighter, "Highlight", "Highlighter (H)");
        AddTool(Tool.Arrow, "Arrow", "Arrow (A)");
        AddTool(Tool.Line, "Line", "Straight line (L)");
        AddTool(Tool.Rect, "Box", "Box (R)");
        AddTool(Tool.Ellipse, "Circle", "Circle / oval (E)");
        AddTool(Tool.Text, "Label", "Text label (T)");
        AddTool(Tool.Step, "Number", "Numbered steps 1, 2, 3 (N)");
        AddTool(Tool.Blur, "Pixelate", "Pixelate an area (B)");
        AddTool(Tool.Redact, "Redact", "Solid black box over private info (X)");
        tsTools.Items.Add(new ToolStripSeparator());

        ddColor = new ToolStripDropDownButton("Color");
        ddColor.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        ddColor.ToolTipText = "Color";
        for (int i = 0; i < Palette.Length; i++)
        {
            // Copied into a loop-local so each swatch's delegate captures its own color.
            Color c = Palette[i];
            ddColor.DropDownItems.Add(PaletteNames[i], Icons.Swatch(c, ico), delegate { SetColor(c); });
        }
        ddColor.DropDownItems.Add(new ToolStripSeparator());
        // The color dialog opens showing whichever remembered color CurrentColor picks, and only
        // an OK result changes anything.
        ddColor.DropDownItems.Add("More colors…", null, delegate
        {
            using (ColorDialog cd = new ColorDialog())
            {
                cd.Color = CurrentColor;
                cd.FullOpen = true;
                if (cd.ShowDialog(this) == DialogResult.OK) SetColor(cd.Color);
            }
        });
        tsTools.Items.Add(ddColor);

        ddSize = new ToolStripDropDownButton("Size");
        ddSize.ToolTipText = "Line thickness / text size";
        for (int i = 0; i < SizeNames.Length; i++)
        {
            // A for loop shares one variable across iterations, so the index is copied before the
            // click handler captures it; otherwise every item would receive the final value.
            int idx = i;
            var mi = new ToolStripMenuItem(SizeNames[i]);
            mi.Click += delegate { SetSize(idx); };
            ddSize.DropDownItems.Add(mi);
        }
        tsTools.Items.Add(ddSize);

        // status bar
        status = new StatusStrip();
        // Spring makes the message label take the spare width, which pushes the size/zoom label to
        // the right edge.
        lblMsg = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        lblInfo = new ToolStripStatusLabel();
        status.Items.Add(lblMsg);
        status.Items.Add(lblInfo);

        // canvas
        scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(0xD2, 0xD4, 0xD8) };
        canvas = new Canvas();
        scroller.Controls.Add(canvas);

        // WinForms docks controls from the last added to the first, so the status bar and the top
        // strip claim their edges before the tool strip, and the filled scroller gets what is
        // left.
        Controls.Add(scroller);
        Controls.Add(tsTools);
        Controls.Add(tsTop);
        Controls.Add(status);

        canvas.Paint += CanvasPaint;
        canvas.MouseDown += CanvasMouseDown;
        canvas.MouseMove += CanvasMouseMove;
        canvas.MouseUp += CanvasMouseUp;
        canvas.MouseDoubleClick += CanvasDoubleClick;
        // OnWheel returns false unless Ctrl is held, leaving plain wheel scrolling to the
        // scroller.
        canvas.WheelHandler = OnWheel;
        canvas.ContextMenuStrip = BuildContextMenu();
        // When it fits, the canvas is centred again after every resize of the view.
        scroller.Resize += delegate { PositionCanvas(); };
        // Repaints after scrolling so the canvas is redrawn at its new offset.
        scroller.Scroll += delegate { canvas.Invalidate(); };

        msgTimer.Interval = 4000;
        // Stops itself so the hint is restored once, not every four seconds.
        msgTimer.Tick += delegate { msgTimer.Stop(); lblMsg.Text = ToolHint(); };

        // Restores the tool remembered from earlier windows; SetTool also sets the cursor and hint
        // text.
        SetTool(lastTool);
        UpdateColorButton();
        UpdateSizeButton();
        UpdateUndoButtons();
        // Runs last because it reads the preferred sizes of the finished strips and sets the first
        // zoom.
        SizeToImage();

        // Only for captures the caller already put on the clipboard.
        if (copiedToClipboard)
            ShowMessage("Copied to clipboard. Pick a tool and mark it up — then Copy or Save.");
    }

    // ---------------- sizing & zoom ----------------

    ToolStrip MakeStrip()
    {
        // Gives both strips the same look, with icon size set by ico.
        return new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(ico, ico),
            Padding = new Padding(Ui.S(4), Ui.S(2), Ui.S(4), Ui.S(2)),
        };
    }

    /// <summary>
    /// Shows image and text only when an image is given, and returns the button so callers can keep
    /// it for enabling or restyling.
    /// </summary>
    ToolStripButton AddButton(ToolStrip ts, string text, string tip, Image image, EventHandler click)
    {
        var b = new ToolStripButton(text, image)
        {
            DisplayStyle = image != null ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Text,
            ToolTipText = tip,
        };
        b.Click += click;
        ts.Items.Add(b);
        return b;
    }

    /// <summary>
    /// Tag holds the tool so SetTool can tell which button to check.
    /// </summary>
    void AddTool(Tool t, string text, string tip)
    {
        var b = new ToolStripButton(text, Icons.ToolIcon(t, ico))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = tip,
            Tag = t,
        };
        b.Click += delegate { SetTool(t); };
        toolButtons[t] = b;
        tsTools.Items.Add(b);
    }

    /// <summary>
    /// Right-click menu for the canvas. CanvasMouseDown selects the shape under a right click
    /// before this menu opens.
    /// </summary>
    ContextMenuStrip BuildContextMenu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Copy picture", null, delegate { CopyImage(); });
        m.Items.Add("Save as…", null, delegate { SaveAs(); });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Undo", null, delegate { Undo(); });
        var del = new ToolStripMenuItem("Delete selected", null, delegate { DeleteSelected(); });
        m.Items.Add(del);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Free rotate…", null, delegate { FreeRotate(); });
        m.Items.Add("Rotate right 90°", null, delegate { RotateFlip(RotateFlipType.Rotate90FlipNone); });
        m.Items.Add("Rotate left 90°", null, delegate { RotateFlip(RotateFlipType.Rotate270FlipNone); });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Zoom 100%", null, delegate { SetZoom(1f); });
        // Runs each time the menu opens, so "Delete selected" is enabled only while a shape is
        // selected.
        m.Opening += delegate { del.Enabled = selected != null; };
        return m;
    }

    /// <summary>Make the window exactly hold the picture at 100% (shrunk to fit the screen if needed)
    /// and center it on the screen under the mouse.</summary>
    void SizeToImage()
    {
        // Uses the working area of the screen under the cursor, so the window opens where the user
        // is looking.
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Total height of the three bars, which the image area must share the window with.
        int strips = tsTop.PreferredSize.Height + tsTools.PreferredSize.Height + status.PreferredSize.Height;
        // Wide enough to show every button on the wider strip, plus some room.
        int minStripW = Math.Max(tsTop.PreferredSize.Width, tsTools.PreferredSize.Width) + Ui.S(24);

        // The difference between outer and client size gives the border and caption size.
        int chrome = Width - ClientSize.Width;      // window borders
        int chromeH = Height - ClientSize.Height;
        int margin = Ui.S(24);

        // The window may use at most 92% of the working area. For a 1920×1040 area that is
        // 1766×956 before subtracting borders and bars.
        int maxW = (int)(work.Width * 0.92) - chrome;
        int maxH = (int)(work.Height * 0.92) - chromeH - strips;

        // Fit factor, never above 1. Example: a 2000×1000 image with 1600 by 900 free gives min(1,
        // 0.8, 0.9) = 0.8, so the picture opens at 80%.
        float fit = Math.Min(1f, Math.Min((float)(maxW - margin) / img.Width, (float)(maxH - margin) / img.Height));
        // Very large images still open at no less than 10%.
        SetZoom(Math.Max(0.10f, fit));

        // Adds a scrollbar width so the canvas still fits if a vertical scrollbar appears.
        int wantW = Math.Max(minStripW, canvas.Width + margin + SystemInformation.VerticalScrollBarWidth);
        int wantH = canvas.Height + margin + strips;
        // Never larger than the limits computed above.
        ClientSize = new Size(Math.Min(wantW, maxW), Math.Min(wantH, maxH + strips));
        MinimumSize = new Size(Ui.S(420), Ui.S(260));
        // Centres the window in the working area.
        Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
    }

    void SetZoom(float z)
    {
        // Commits any open label first, since the text box's font and position are tied to the old
        // zoom.
        CommitText();
        // Clamped to 10%–800%.
        z = Math.Max(0.10f, Math.Min(8f, z));
        // Example: 0.97 becomes 1, while 0.95 stays as it is.
        if (Math.Abs(z - 1f) < 0.04f) z = 1f;      // snap close-enough values to exactly 100%
        zoom = z;
        // Rounds up so a partial pixel still shows. Example: 333 px at 0.5 gives 167.
        canvas.Size = new Size((int)Math.Ceiling(img.Width * zoom), (int)Math.Ceiling(img.Height * zoom));
        int margin = Ui.S(12);
        // Scroll area is the canvas plus a margin on every side.
        scroller.AutoScrollMinSize = new Size(canvas.Width + 2 * margin, canvas.Height + 2 * margin);
        PositionCanvas();
        canvas.Invalidate();
        UpdateInfo();
    }

    /// <summary>Center the canvas when it fits in the view, otherwise hand scrolling to the scroller.</summary>
    void PositionCanvas()
    {
        int margin = Ui.S(12);
        Size view = scroller.ClientSize;
        Point pan = scroller.AutoScrollPosition;          // negative when scrolled
        // If the canvas plus both margins fits, it is centred; otherwise it sits one margin in
        // from the scrolled origin. Example: view 800 wide, canvas 600: x = 100.
        int x = canvas.Width + 2 * margin <= view.Width
            ? (view.Width - canvas.Width) / 2
            : margin + pan.X;
        int y = canvas.Height + 2 * margin <= view.Height
            ? (view.Height - canvas.Height) / 2
            : margin + pan.Y;
        canvas.Location = new Point(x, y);
    }

    bool OnWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) == 0) return false;       // let the normal scroller do its thing
        // Records the image point under the cursor and its screen position before zooming.
        PointF img0 = ToImage(e.Location);
        Point scr0 = canvas.PointToScreen(e.Location);
        SetZoom(e.Delta > 0 ? zoom * 1.25f : zoom / 1.25f);
        // keep the point under the mouse still
        Point scr1 = canvas.PointToScreen(new Point((int)(img0.X * zoom), (int)(img0.Y * zoom)));
        Point pan = scroller.AutoScrollPosition;
        // The AutoScrollPosition getter returns negative offsets but the setter takes positive
        // ones, hence -pan. Adding the drift moves the content back. Example: if the point drifted
        // 50 px right, the view scrolls 50 px further right.
        scroller.AutoScrollPosition = new Point(-pan.X + (scr1.X - scr0.X), -pan.Y + (scr1.Y - scr0.Y));
        PositionCanvas();
        // True tells the canvas the wheel was used for zooming.
        return true;
    }

    /// <summary>Convert a mouse position over the canvas (client pixels) into image pixels.</summary>
    PointF ToImage(Point p) { return new PointF(p.X / zoom, p.Y / zoom); }

    // ---------------- colors & pickers ----------------

    Color CurrentColor
    {
        // Reads the highlighter color when the highlighter tool is active or a highlighter stroke
        // is selected, otherwise the pen color.
        get
        {
            var eff = selected as FreehandShape;
            bool hi = tool == Tool.Highlighter || (eff != null && eff.Highlighter);
            return hi ? hiColor : penColor;
        }
    }

    void SetTool(Tool t)
    {
        // Finishes any label first, so switching tools never leaves a text box open.
        CommitText();
        tool = t;
        lastTool = t;
        foreach (var kv in toolButtons) kv.Value.Checked = (Tool)kv.Value.Tag == t;
        // The selection is kept only in the Select tool.
        if (t != Tool.Select) selected = null;
        canvas.Cursor = t == Tool.Text ? Cursors.IBeam : t == Tool.Select ? Cursors.Default : Cursors.Cross;
        UpdateColorButton();
        canvas.Invalidate();
        // Leaves a temporary message in place until its timer restores the hint.
        if (!msgTimer.Enabled) lblMsg.Text = ToolHint();
    }

    string ToolHint()
    {
        // Status text for the current tool; unknown tools get an empty string.
        switch (tool)
        {
            case Tool.Select: return "Click something to select it, drag to move. Delete removes it. Double-click a label to edit.";
            case Tool.Pen: return "Draw freehand.";
            case Tool.Highlighter: return "Drag over text to highlight it.";
            case Tool.Arrow: return "Drag to draw an arrow (it points where you let go). Hold Shift to snap the angle.";
            case Tool.Line: return "Drag to draw a line. Hold Shift to snap the angle.";
            case Tool.Rect: return "Drag to draw a box. Hold Shift for a square.";
            case Tool.Ellipse: return "Drag to draw a circle or oval. Hold Shift for a perfect circle.";
            case Tool.Text: return "Click where the label goes and type. Enter to finish, Shift+Enter for a new line.";
            case Tool.Step: return "Click to drop numbered markers: 1, 2, 3…";
            case Tool.Blur: return "Drag over an area to pixelate it. For text that must be unreadable, use Redact.";
            case Tool.Redact: return "Drag a solid black box over private info. It always stays on top of other markup.";
            default: return "";
        }
    }

    void SetColor(Color c)
    {
        var eff = selected as FreehandShape;
        bool hi = tool == Tool.Highlighter || (eff != null && eff.Highlighter);
        // Which remembered color changes follows the same rule as CurrentColor.
        if (hi) hiColor = c; else penColor = c;
        // Pixelate and redact shapes keep their own look. Any other selection is recolored as one
        // undo step per call.
        if (selected != null && !(selected is BlurShape) && !(selected is RedactShape)) { PushUndo(); selected.Color = c; MarkDirty(); }
        // An open text box shows the new color at once, and CommitText will use it.
        if (editBox != null) { editColor = c; editBox.ForeColor = c; }
        UpdateColorButton();
        canvas.Invalidate();
    }

    void SetSize(int idx)
    {
        sizeIdx = idx;
        // Resizes the selected shape as one undo step; how each shape reads the index is up to its
        // ApplySize.
        if (selected != null) { PushUndo(); selected.ApplySize(idx); MarkDirty(); }
        if (editBox != null)
        {
            // Takes the new size from the shared table for the label being typed.
            editPx = Shape.FontSizes[idx];
            Font f = editFont;
            // Font never drops below 6, so the box stays readable at small zoom.
            editFont = TextShape.MakeFont(Math.Max(6, editPx * zoom));
            editBox.Font = editFont;
            // The old font is disposed only after the box holds the new one, so the box never
            // refers to a disposed font.
            if (f != null) f.Dispose();
            ResizeEditBox();
        }
        UpdateSizeButton();
    }

    void UpdateColorButton()
    {
        // The previous swatch is disposed after being replaced, so colour changes do not pile up
        // images.
        Image old = ddColor.Image;
        ddColor.Image = Icons.Swatch(CurrentColor, ico);
        if (old != null) old.Dispose();
    }

    void UpdateSizeButton()
    {
        ddSize.Text = "Size: " + SizeNames[sizeIdx];
        // Every item in this dropdown is a ToolStripMenuItem, so the cast holds. Only the item at
        // sizeIdx is checked.
        for (int i = 0; i < ddSize.DropDownItems.Count; i++)
            ((ToolStripMenuItem)ddSize.DropDownItems[i]).Checked = i == sizeIdx;
    }

    void UpdateUndoButtons()
    {
        // Called after every push, pop and clear, so the buttons follow the stacks.
        btnUndo.Enabled = undo.Count > 0;
        btnRedo.Enabled = redo.Count > 0;
    }

    void UpdateInfo()
    {
        // Example: a 1920×1080 image at zoom 0.8 reads "1920 × 1080 px    80%".
        lblInfo.Text = img.Width + " × " + img.Height + " px    " +
                       ((int)Math.Round(zoom * 100)) + "%";
    }

    void ShowMessage(string text)
    {
        lblMsg.Text = text;
        // Stop then Start restarts the full interval, so a newer message gets its whole time.
        msgTimer.Stop();
        msgTimer.Start();
    }

    // ---------------- undo ----------------

    sealed class EditState
    {
        /// <summary>
        /// Shape list and bitmap as they were at one point in the history.
        /// </summary>
        public List<Shape> Shapes;
        public Bitmap Image;
        public EditState(List<Shape> s, Bitmap i) { Shapes = s; Image = i; }
    }

    /// <summary>
    /// Clones each shape so later edits to live shapes cannot change history. The bitmap is shared,
    /// which works because the picture is only ever replaced by a new bitmap and never drawn into.
    /// </summary>
    EditState Snapshot()
    {
        var copy = new List<Shape>();
        foreach (var s in shapes) copy.Add(s.Clone());
        return new EditState(copy, img);
    }

    void SetPicture(Bitmap b)
    {
        // Setting the same bitmap again does nothing, not even a zoom refresh.
        if (ReferenceEquals(b, img)) return;
        // The old picture is not disposed here, because undo or redo states may still point to it;
        // the set disposes all of them at close.
        pictures.Add(b);
        img = b;
        // The cache was built from the old picture, so it is dropped.
        if (viewCache != null) { viewCache.Dispose(); viewCache = null; }
        // Recomputes the canvas size, since the new picture may have other dimensions after a
        // turn.
        SetZoom(zoom);
    }

    void PushUndo()
    {
        // Must run before the live shapes change, since the snapshot clones them as they are now.
        undo.Push(Snapshot());
        redo.Clear();
        UpdateUndoButtons();
    }

    /// <summary>
    /// Undo and Redo also call this, so stepping through history counts as an unsaved change.
    /// </summary>
    void MarkDirty() { dirty = true; UpdateUndoButtons(); canvas.Invalidate(); }

    void Undo()
    {
        CommitText();
        if (undo.Count == 0) return;
        // The live list and bitmap move to redo without cloning, because the live list is replaced
        // by the popped one on the next lines.
        redo.Push(new EditState(shapes, img));
        EditState s = undo.Pop();
        shapes = s.Shapes;
        SetPicture(s.Image);
        // The old selection may belong to a list that is no longer live.
        selected = null;
        MarkDirty();
    }

    void Redo()
    {
        CommitText();
        if (redo.Count == 0) return;
        // Mirror of Undo: the current state goes onto the undo stack unchanged.
        undo.Push(new EditState(shapes, img));
        EditState s = redo.Pop();
        shapes = s.Shapes;
        SetPicture(s.Image);
        selected = null;
        MarkDirty();
    }

    // ---------------- quick turns & flips ----------------

    /// <summary>Turn or flip the picture by a quarter turn, moving every mark along with it so the
    /// markup stays editable.</summary>
    public void RotateFlip(RotateFlipType kind)
    {
        CommitText();
        // Refuses while a shape is being drawn or moved.
        if (drawing != null || moving) return;

        // Size of the picture before the turn; every map below is written in these old
        // coordinates.
        float w = img.Width, h = img.Height;
        Func<PointF, PointF> map;
        switch (kind)
        {
            // Clockwise: (x, y) becomes (h − y, x). Example on a 100×50 image: the top-left (0, 0)
            // becomes (50, 0), the top-right of the new 50×100 picture.
            case RotateFlipType.Rotate90FlipNone: map = p => new PointF(h - p.Y, p.X); break;
            // Counter-clockwise: (x, y) becomes (y, w − x). The same top-left corner goes to (0,
            // 100), the bottom-left.
            case RotateFlipType.Rotate270FlipNone: map = p => new PointF(p.Y, w - p.X); break;
            case RotateFlipType.Rotate180FlipNone: map = p => new PointF(w - p.X, h - p.Y); break;
            case RotateFlipType.RotateNoneFlipX: map = p => new PointF(w - p.X, p.Y); break;
            case RotateFlipType.Rotate180FlipX: map = p => new PointF(p.X, h - p.Y); break;
            // Any other kind changes nothing and adds no undo step.
            default: return;
        }

        // Pushed before Transform runs, so the snapshot holds the shapes in their old places.
        PushUndo();
        // The turn happens on a clone, so the bitmap kept by the undo snapshot stays as it was.
        var turned = (Bitmap)img.Clone();
        turned.RotateFlip(kind);
        // Each shape's Transform is given the point map, so marks keep their place on the picture.
        foreach (var s in shapes) s.Transform(map);
        SetPicture(turned);
        MarkDirty();

        string what = kind == RotateFlipType.Rotate90FlipNone ? "Rotated right"
            : kind == RotateFlipType.Rotate270FlipNone ? "Rotated left"
            : kind == RotateFlipType.Rotate180FlipNone ? "Rotated 180°"
            : "Flipped";
        ShowMessage(what + ". Undo (Ctrl+Z) puts it back.");
    }

    // ---------------- free rotation ----------------

    /// <summary>Turn the picture by any angle. The preview is done live in the dialog; only when it's
    /// accepted does the screenshot's markup get merged into the picture, so that an arrow pointing
    /// at a button keeps pointing at it after the turn. Undo (Ctrl+Z) gets the old picture back.</summary>
    public void FreeRotate()
    {
        CommitText();
        if (drawing != null || moving) return;

        // Originals are kept so the live preview can swap img and shapes freely and put them back
        // afterwards.
        List<Shape> beforeShapes = shapes;
        Bitmap beforeImg = img;
        // The markup is flattened once up front, so every preview angle turns marks and picture
        // together. With no shapes the picture itself is the source.
        Bitmap flat = shapes.Count > 0 ? Render() : null;
        Bitmap source = flat ?? beforeImg;

        Bitmap preview = null;
        // Handed to the dialog as its preview callback. It only swaps the on-screen picture and
        // pushes no undo.
        Action<float> apply = a =>
        {
            Bitmap old = preview;
            // Below 0.05° the original picture and editable shapes are shown again.
            if (Math.Abs(a) < 0.05f)
            {
                preview = null;
                img = beforeImg;
                shapes = beforeShapes;
            }
            else
            {
                // Each new preview replaces the last one.
                preview = RotatedCopy(source, a, best: false);      // cheap while dragging the dial
                img = preview;
                // The preview already shows the marks, so drawing the shapes too would show them
                // twice.
                shapes = new List<Shape>();                         // the markup is already in the turned preview
            }
            // Disposed only after img points to the new preview or the original.
            if (old != null) old.Dispose();
            // Repaints at once so the preview follows the dial.
            RefreshPicture();
        };

        bool ok;
        float angle;
        using (var d = new FreeRotateDialog(apply))
        {
            // Places the dialog near the top-right of the window, just below both strips, so it
            // covers little of the picture.
            d.Location = PointToScreen(new Point(ClientSize.Width - d.Width - Ui.S(16), tsTop.Bottom + tsTools.Height + Ui.S(8)));
            ok = d.ShowDialog(this) == DialogResult.OK;
            angle = d.Angle;
        }

        img = beforeImg;            // restore, then re-apply through the normal (undoable) path
        shapes = beforeShapes;
        // The last preview never joined `pictures`, so it is disposed here.
        if (preview != null) preview.Dispose();
        RefreshPicture();
        // Passes the flattened render on so it is not rendered a second time.
        if (ok) ApplyFreeRotate(angle, flat);
        // ApplyFreeRotate never disposes the flat bitmap it is handed, so it is released here
        // whether or not it was used.
        if (flat != null) flat.Dispose();
    }

    /// <summary>Apply a free rotation for real: bake the shapes in, turn the picture, clear the markup.</summary>
    internal void ApplyFreeRotate(float deg, Bitmap flat = null)
    {
        // Brings any angle into −180..180. Example: 270 → (270 + 540) % 360 − 180 = −90; −190 →
        // (−190 + 540) % 360 − 180 = 170; 180 → −180.
        deg = (float)(((deg % 360.0) + 540.0) % 360.0 - 180.0);       // keep it in -180..180
        // A near-zero angle changes nothing.
        if (Math.Abs(deg) < 0.05f) return;

        // Exactly one of the four quick turns → use the exact, lossless path.
        if (Math.Abs(deg - 90f) < 0.05f) { RotateFlip(RotateFlipType.Rotate90FlipNone); return; }
        if (Math.Abs(deg + 90f) < 0.05f) { RotateFlip(RotateFlipType.Rotate270FlipNone); return; }
        // These quarter turns go through RotateFlip, which keeps the marks editable and pushes its
        // own undo step.
        if (Math.Abs(Math.Abs(deg) - 180f) < 0.05f) { RotateFlip(RotateFlipType.Rotate180FlipNone); return; }

        bool hadMarkup = shapes.Count > 0;
        // The source is the given flat render, a fresh render when marks exist, or the bare
        // picture.
        Bitmap source = flat ?? (hadMarkup ? Render() : img);
        Bitmap turned = RotatedCopy(source, deg, best: true);
        // Only a render made in this method is disposed here; the picture and the caller's flat
        // render are left alone.
        if (!ReferenceEquals(source, img) && !ReferenceEquals(source, flat)) source.Dispose();

        // The snapshot is taken while the shapes are still editable and the old picture is
        // current, so Undo restores both.
        PushUndo();
        // The markup is now part of the turned picture, so the list starts empty.
        shapes = new List<Shape>();
        selected = null;
        SetPicture(turned);
        MarkDirty();
        ShowMessage("Rotated " + deg.ToString("0.#") + "°" + (hadMarkup ?
            " — markup was merged into the picture so it turns with it. Undo brings it back editable." :
            ". Undo (Ctrl+Z) puts it back."));
    }

    /// <summary>Turn a bitmap about its centre by any angle, growing the canvas so nothing is cut off.
    /// The corners are filled white.</summary>
    static Bitmap RotatedCopy(Bitmap src, float deg, bool best)
    {
        // The new size is the bounding box of the turned rectangle. Example: 100×50 at 90° gives
        // 0·100 + 1·50 by 1·100 + 0·50 = 50×100.
        double rad = deg * Math.PI / 180.0;
        double c = Math.Abs(Math.Cos(rad)), s = Math.Abs(Math.Sin(rad));
        // The 0.01 stops float error from adding a pixel, e.g. 100.0000001 would otherwise round
        // up to 101. Sizes never go below 1.
        int w = Math.Max(1, (int)Math.Ceiling(src.Width * c + src.Height * s - 0.01));
        int h = Math.Max(1, (int)Math.Ceiling(src.Width * s + src.Height * c - 0.01));

        var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(dst))
        {
            g.Clear(Color.White);
            // Bilinear is used for quick previews and bicubic for the final picture.
            g.InterpolationMode = best ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Moving the origin to the centre and drawing the image centred on it makes the turn
            // happen about the image centre. A positive angle turns clockwise on screen, matching
            // the quarter turns.
            g.TranslateTransform(w / 2f, h / 2f);
            g.RotateTransform(deg);
            g.DrawImage(src, -src.Width / 2f, -src.Height / 2f, src.Width, src.Height);
        }
        return dst;
    }

    void RefreshPicture()
    {
        // Drops the cache and resizes the canvas, then Update paints at once, even while the modal
        // dialog has the input.
        if (viewCache != null) { viewCache.Dispose(); viewCache = null; }
        SetZoom(zoom);
        canvas.Update();
    }

    /// <summary>
    /// Internal accessors exposing state and private commands to code in the same assembly.
    /// </summary>
    internal Bitmap ImageForTest { get { return img; } }
    internal List<Shape> ShapesForTest { get { return shapes; } }
    internal void UndoForTest() { Undo(); }
    internal void RedoForTest() { Redo(); }
    /// <summary>
    /// Clears dirty first so closing skips the save prompt.
    /// </summary>
    internal void CloseWithoutPromptForTest() { dirty = false; Close(); }
    internal void FreeRotateForTest() { FreeRotate(); }
    internal string StatusForTest { get { return lblMsg.Text; } }
    internal Size CanvasSizeForTest { get { return canvas.Size; } }

    // ---------------- editing commands ----------------

    void ClearAll()
    {
        CommitText();
        // Adds no undo step when there is nothing to clear.
        if (shapes.Count == 0) return;
        PushUndo();
        // Clearing the live list in place is fine because the snapshot just pushed holds clones.
        shapes.Clear();
        selected = null;
        MarkDirty();
    }

    void DeleteSelected()
    {
        // Does nothing without a selection, so Delete and Backspace are harmless otherwise.
        if (selected == null) return;
        PushUndo();
        shapes.Remove(selected);
        selected = null;
        MarkDirty();
    }

    int NextStep()
    {
        int n = 0;
        // One more than the highest number present. Example: steps 1, 2, 5 give 6. Gaps are not
        // refilled, and with no steps the result is 1.
        foreach (var s in shapes) { var st = s as StepShape; if (st != null && st.Number > n) n = st.Number; }
        return n + 1;
    }

    /// <summary>Draw from the bottom up so nothing gets hidden behind another mark — redact boxes
    /// are painted last regardless so text you hide can't peek through other markup.</summary>
    List<Shape> DrawOrder()
    {
        // Non-redact shapes keep their order, and redact shapes follow in their own order.
        var list = new List<Shape>(shapes);
        list.RemoveAll(s => s is RedactShape);
        foreach (var s in shapes) if (s is RedactShape) list.Add(s);
        return list;
    }

    Shape HitTest(PointF p)
    {
        // Tolerance is six screen pixels at any zoom. Example: at zoom 2 that is 3 image pixels.
        float tol = 6f / zoom;
        var list = DrawOrder();
        // Searches from the topmost shape down, so a redact box wins over any mark beneath it.
        for (int i = list.Count - 1; i >= 0; i--)
            if (list[i].Hit(p, tol)) return list[i];
        return null;
    }

    // ---------------- canvas interaction ----------------

    void CanvasMouseDown(object sender, MouseEventArgs e)
    {
        // Must be read before CommitText, which clears editBox.
        bool wasEditing = editBox != null;
        CommitText();
        // Focus moves to the canvas, away from any text box.
        canvas.Focus();
        PointF p = ToImage(e.Location);

        // A right click only selects what is under it, without changing tool; the context menu
        // then opens.
        if (e.Button == MouseButtons.Right)
        {
            var hit = HitTest(p);
            if (hit != null) { selected = hit; canvas.Invalidate(); }
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        // With the Text tool, a click that closed a label does not also start a new one.
        if (wasEditing && tool == Tool.Text) return;   // that click only finished the previous label

        switch (tool)
        {
            case Tool.Select:
                selected = HitTest(p);
                // Begins a move; the first undo step is pushed only once the mouse actually moves.
                if (selected != null) { moving = true; moveUndoPushed = false; dragLast = p; }
                canvas.Invalidate();
                break;

            case Tool.Pen:
            case Tool.Highlighter:
                {
                    // Starts with one point, and CanvasMouseMove adds more while dragging.
                    var fs = new FreehandShape();
                    fs.Highlighter = tool == Tool.Highlighter;
                    fs.Color = CurrentColor;
                    fs.ApplySize(sizeIdx);
                    fs.Points.Add(p);
                    drawing = fs;
                    break;
                }

            case Tool.Arrow:
            case Tool.Line:
                {
                    var ls = new LineShape();
                    ls.Arrow = tool == Tool.Arrow;
                    // Starts at zero length. Mouse-up drops it if IsTrivial says it is too small.
                    ls.P1 = ls.P2 = p;
                    ls.Color = CurrentColor;
                    ls.ApplySize(sizeIdx);
                    drawing = ls;
                    break;
                }

            case Tool.Rect:
            case Tool.Ellipse:
                {
                    var rs = new RectShape();
                    rs.Ellipse = tool == Tool.Ellipse;
                    rs.P1 = rs.P2 = p;
                    rs.Color = CurrentColor;
                    rs.ApplySize(sizeIdx);
                    drawing = rs;
                    break;
                }

            case Tool.Blur:
                {
                    // Pixelate and redact shapes take no color or size.
                    var bs = new BlurShape();
                    bs.P1 = bs.P2 = p;
                    drawing = bs;
                    break;
                }

            case Tool.Redact:
                {
                    var rs = new RedactShape();
                    rs.P1 = rs.P2 = p;
                    drawing = rs;
                    break;
                }

            case Tool.Text:
                {
                    // Clicking an existing label re-edits it at its own position instead of
                    // starting a new one at the click.
                    var existing = HitTest(p) as TextShape;
                    BeginTextEdit(existing != null ? existing.Position : p, existing);
                    break;
                }

            case Tool.Step:
                {
                    // A step is committed on the press itself, with no drag, as one undo step.
                    PushUndo();
                    var st = new StepShape();
                    st.Center = p;
                    st.Number = NextStep();
                    st.Color = CurrentColor;
                    st.ApplySize(sizeIdx);
                    shapes.Add(st);
                    MarkDirty();
                    break;
                }
        }
    }

    void CanvasMouseMove(object sender, MouseEventArgs e)
    {
        PointF p = ToImage(e.Location);

        if (drawing != null)
        {
            bool shift = (ModifierKeys & Keys.Shift) != 0;
            var fs = drawing as FreehandShape;
            // Adds a point only after moving at least 1.5 screen pixels. Example: at zoom 0.5 that
            // is 3 image pixels, which keeps strokes from piling up points.
            if (fs != null && Shape.Dist(fs.Points[fs.Points.Count - 1], p) * zoom >= 1.5f) fs.Points.Add(p);
            var ls = drawing as LineShape;
            if (ls != null) ls.P2 = shift ? Snap45(ls.P1, p) : p;
            // Any in-progress shape that is a BoxShape stretches its second corner here.
            var rs = drawing as BoxShape;
            if (rs != null) rs.P2 = shift ? SquareUp(rs.P1, p) : p;
            canvas.Invalidate();
            return;
        }

        // Only moves while the left button is still held.
        if (moving && selected != null && e.Button == MouseButtons.Left)
        {
            float dx = p.X - dragLast.X, dy = p.Y - dragLast.Y;
            if (dx != 0 || dy != 0)
            {
                if (!moveUndoPushed) { PushUndo(); moveUndoPushed = true; }
                selected.Offset(dx, dy);
                // Updating dragLast makes each offset the step since the last move, not the total
                // from the press.
                dragLast = p;
                MarkDirty();
            }
            return;
        }

        if (tool == Tool.Select)
            canvas.Cursor = HitTest(p) != null ? Cursors.SizeAll : Cursors.Default;
    }

    void CanvasMouseUp(object sender, MouseEventArgs e)
    {
        if (drawing != null)
        {
            Shape d = drawing;
            drawing = null;
            // Trivial shapes are dropped without adding an undo step.
            if (!d.IsTrivial)
            {
                PushUndo();
                shapes.Add(d);
                MarkDirty();
            }
            canvas.Invalidate();
        }
        // Reset on every release, including after a right click.
        moving = false;
    }

    void CanvasDoubleClick(object sender, MouseEventArgs e)
    {
        // Re-edit by double-click only works with the Select tool and the left button.
        if (tool != Tool.Select || e.Button != MouseButtons.Left) return;
        var tx = HitTest(ToImage(e.Location)) as TextShape;
        if (tx != null) BeginTextEdit(tx.Position, tx);
    }

    static PointF Snap45(PointF a, PointF b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        const double step = Math.PI / 4;
        // Rounds the angle to the nearest 45° and keeps the length. Example: a drag of (10, 3) is
        // about 16.7°, which rounds to 0°, so the end becomes P1 + (10.44, 0).
        double ang = Math.Round(Math.Atan2(dy, dx) / step) * step;
        double len = Math.Sqrt(dx * dx + dy * dy);
        return new PointF(a.X + (float)(Math.Cos(ang) * len), a.Y + (float)(Math.Sin(ang) * len));
    }

    static PointF SquareUp(PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        // Both sides take the larger extent and keep the drag direction. Example: (30, −10)
        // becomes (30, −30).
        float s = Math.Max(Math.Abs(dx), Math.Abs(dy));
        return new PointF(a.X + (dx < 0 ? -s : s), a.Y + (dy < 0 ? -s : s));
    }

    // ---------------- text editing ----------------

    /// <summary>Start typing at the given image position on the canvas itself, so the text
    /// appears exactly where — and at the size — it will be left.</summary>
    void BeginTextEdit(PointF pos, TextShape existing)
    {
        // Only one label can be edited at a time.
        CommitText();

        editPos = pos;
        editOriginal = existing;
        editColor = CurrentColor;
        editPx = Shape.FontSizes[sizeIdx];
        string initial = "";
        if (existing != null)
        {
            PushUndo();                 // the whole re-edit is one undo step
            // The label is taken out while it is being edited; CommitText adds a new shape in its
            // place.
            shapes.Remove(existing);
            if (ReferenceEquals(selected, existing)) selected = null;
            editColor = existing.Color;
            editPx = existing.FontPx;
            initial = existing.Text;
        }

        editFont = TextShape.MakeFont(Math.Max(6, editPx * zoom));
        var tb = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            WordWrap = false,
            BorderStyle = BorderStyle.FixedSingle,
            Font = editFont,
            ForeColor = editColor,
            BackColor = Shape.IsBright(editColor) ? Color.FromArgb(0x28, 0x28, 0x28) : Color.White,
            Text = initial,
        };
        float pad = TextShape.PadFor(editPx);
        // The image position is offset by the padding TextShape.PadFor gives for this size and
        // then scaled to canvas pixels.
        tb.Location = new Point((int)((pos.X + pad) * zoom) - 3, (int)((pos.Y + pad) * zoom) - 3);
        tb.TextChanged += (s, e) => ResizeEditBox();
        tb.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                // Deferred so the box is not removed and disposed inside its own KeyDown handler.
                // The identity check skips the commit if this box was already closed or replaced.
                BeginInvoke((Action)(() => { if (ReferenceEquals(editBox, tb)) CommitText(); }));
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                BeginInvoke((Action)(() => { if (ReferenceEquals(editBox, tb)) CancelText(); }));
            }
        };
        // Losing focus also commits, deferred and guarded the same way.
        tb.Leave += (s, e) => BeginInvoke((Action)(() => { if (ReferenceEquals(editBox, tb)) CommitText(); }));

        editBox = tb;
        canvas.Controls.Add(tb);
        ResizeEditBox();
        tb.Focus();
        // Puts the caret after any text being re-edited.
        tb.SelectionStart = tb.Text.Length;
        canvas.Invalidate();
    }

    void ResizeEditBox()
    {
        if (editBox == null) return;
        // An extra "W" is measured so there is room for the next character before the box grows.
        // The box never gets narrower than its minimum width.
        Size sz = TextRenderer.MeasureText(editBox.Text + "W", editBox.Font);
        editBox.Size = new Size(Math.Max(Ui.S(80), sz.Width + Ui.S(10)), sz.Height + Ui.S(8));
    }

    void RemoveEditBox()
    {
        TextBox tb = editBox;
        // editBox is set to null before removal, so deferred handlers triggered by it see that
        // their box is gone.
        editBox = null;
        canvas.Controls.Remove(tb);
        tb.Dispose();
        if (editFont != null) { editFont.Dispose(); editFont = null; }
    }

    void CommitText()
    {
        if (editBox == null) return;
        // Trailing spaces and blank lines are dropped, and whitespace-only text counts as empty.
        string text = editBox.Text.TrimEnd();
        RemoveEditBox();
        if (text.Length > 0)
        {
            // A re-edit already pushed its undo step in BeginTextEdit.
            if (editOriginal == null) PushUndo();
            var ts = new TextShape();
            ts.Position = editPos;
            ts.Text = text;
            ts.Color = editColor;
            ts.FontPx = editPx;
            shapes.Add(ts);
            MarkDirty();
        }
        else if (editOriginal != null)
        {
            // emptied a label → delete it
            MarkDirty();
        }
        // With empty text and no original nothing is added, so an empty new label leaves no trace.
        editOriginal = null;
        canvas.Invalidate();
    }

    void CancelText()
    {
        if (editBox == null) return;
        RemoveEditBox();
        // Pops the snapshot pushed by BeginTextEdit, bringing back the list with the original
        // label. A new label pushed nothing, so nothing is popped.
        if (editOriginal != null && undo.Count > 0)
        {
            shapes = undo.Pop().Shapes;        // still the state from before the re-edit
            UpdateUndoButtons();
        }
        editOriginal = null;
        canvas.Invalidate();
        // Focus returns to the canvas so the keyboard shortcuts work again.
        canvas.Focus();
    }

    // ---------------- drawing ----------------

    void CanvasPaint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle all = new Rectangle(0, 0, canvas.Width, canvas.Height);
        // Below 100% a smooth downscale is built once per zoom and reused. At or above 100%
        // nearest-neighbour keeps pixels sharp.
        if (zoom < 1f)
        {
            if (viewCache == null || viewCacheZoom != zoom)
            {
                if (viewCache != null) viewCache.Dispose();
                viewCache = new Bitmap(canvas.Width, canvas.Height, PixelFormat.Format32bppPArgb);
                using (Graphics vg = Graphics.FromImage(viewCache))
                {
                    vg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    vg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    vg.DrawImage(img, all, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                }
                viewCacheZoom = zoom;
            }
            // The cache is exactly canvas-sized, so it is copied 1:1.
            g.DrawImage(viewCache, all, all, GraphicsUnit.Pixel);
        }
        else
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(img, all, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
            // Reset so the marks drawn next use default settings.
            g.PixelOffsetMode = PixelOffsetMode.Default;
            g.InterpolationMode = InterpolationMode.Default;
        }
        // From here on, shapes draw in image coordinates.
        g.ScaleTransform(zoom, zoom);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The shape still being dragged is passed as the extra, so it shows before it is
        // committed.
        DrawShapes(g, drawing);

        if (selected != null)
        {
            RectangleF b = selected.Bounds;
            // Frame gap and pen width are set in screen pixels: 4 and 1.5 divided by zoom.
            b.Inflate(4f / zoom, 4f / zoom);
            using (Pen p = new Pen(Ui.Accent, 1.5f / zoom))
            {
                p.DashStyle = DashStyle.Dash;
                g.DrawRectangle(p, b.X, b.Y, b.Width, b.Height);
            }
        }
    }

    /// <summary>The finished picture: background plus every mark, at full screenshot resolution.</summary>
    public Bitmap Render()
    {
        // Full picture size, unaffected by zoom, without the selection frame or the text box. The
        // caller owns and disposes the result.
        var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            Rectangle r = new Rectangle(0, 0, img.Width, img.Height);
            g.DrawImage(img, r, r, GraphicsUnit.Pixel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawShapes(g, null);
        }
        return bmp;
    }

    void DrawShapes(Graphics g, Shape extra)
    {
        // Non-redact shapes first in list order, then the shape being drawn, then redact boxes,
        // then a redact box being drawn, so redact boxes are always on top.
        foreach (var s in shapes) if (!(s is RedactShape)) s.Draw(g, img);
        if (extra != null && !(extra is RedactShape)) extra.Draw(g, img);
        foreach (var s in shapes) if (s is RedactShape) s.Draw(g, img);
        if (extra is RedactShape) extra.Draw(g, img);
    }

    internal void AddShapeForTest(Shape s) { shapes.Add(s); }
    internal Shape SelectedForTest { get { return selected; } }
    internal void SetToolForTest(Tool t) { SetTool(t); }
    internal IntPtr CanvasHandleForTest { get { return canvas.Handle; } }
    internal IntPtr EditBoxHandleForTest { get { return editBox != null ? editBox.Handle : IntPtr.Zero; } }
    internal float ZoomForTest { get { return zoom; } }
    internal ToolStripButton CopyCloseButtonForTest { get { return btnCopyClose; } }

    /// <summary>Copy the finished picture and close — but only close if the copy worked, so a busy
    /// clipboard can't cost a marked-up screenshot.</summary>
    void CopyAndClose()
    {
        CommitText();
        string where;
        bool ok;
        // The rendered bitmap is disposed once the copy attempt is over; `where` carries the
        // failure details for the message.
        using (Bitmap final = Render()) ok = ClipboardUtil.TrySetImage(final, out where);
        if (ok)
        {
            dirty = false;
            Close();
        }
        else
        {
            ShowMessage("Couldn't copy — the editor stays open so nothing is lost.");
            MessageBox.Show(this, "PictureDis couldn't put the picture on the clipboard, so the editor is staying open.\n\nAnother app may be using the clipboard right now. Wait a moment and try again.\n\nDetails: " + where,
                "PictureDis – copy failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void CopyImage()
    {
        CommitText();
        using (Bitmap final = Render())
        {
            // Only a successful copy clears the unsaved flag.
            if (ClipboardUtil.SetImage(final))
            {
                dirty = false;
                ShowMessage("Copied to clipboard ✔  Paste it anywhere with Ctrl+V.");
            }
            else ShowMessage("Couldn't reach the clipboard — try again in a second.");
        }
    }

    /// <summary>
    /// Static, so the folder of the last save is shared by every editor window; null until a save
    /// succeeds.
    /// </summary>
    static string lastSaveDir;

    static string DefaultSaveDir()
    {
        try
        {
            // Uses a Screenshots folder inside Pictures, creating it when needed. If that fails,
            // Pictures itself is used.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
        catch { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
    }

    bool SaveAs()
    {
        CommitText();
        using (SaveFileDialog sd = new SaveFileDialog())
        {
            sd.Filter = "PNG picture (*.png)|*.png|JPEG picture (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp|GIF picture (*.gif)|*.gif";
            sd.FileName = "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png";
            sd.InitialDirectory = lastSaveDir ?? DefaultSaveDir();
            sd.AddExtension = true;
            // Cancelling returns false, which OnFormClosing treats as "keep the window open".
            if (sd.ShowDialog(this) != DialogResult.OK) return false;
            try
            {
                // The format follows the extension of the chosen name, not the selected filter.
                string ext = System.IO.Path.GetExtension(sd.FileName).ToLowerInvariant();
                using (Bitmap final = Render())
                {
                    // JPEG and BMP get a 24-bit copy drawn over white, so transparent pixels
                    // become white instead of an undefined color.
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".bmp")
                    {
                        using (Bitmap flat = new Bitmap(final.Width, final.Height, PixelFormat.Format24bppRgb))
                        {
                            using (Graphics g = Graphics.FromImage(flat))
                            {
                                g.Clear(Color.White);
                                g.DrawImage(final, new Rectangle(0, 0, final.Width, final.Height), 0, 0, final.Width, final.Height, GraphicsUnit.Pixel);
                            }
                            if (ext == ".bmp") flat.Save(sd.FileName, ImageFormat.Bmp);
                            else
                            {
                                // Throws if no JPEG encoder is found; the catch below reports it
                                // like any other save error.
                                ImageCodecInfo jpeg = System.Linq.Enumerable.First(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                                using (EncoderParameters ep = new EncoderParameters(1))
                                {
                                    // Quality 92 on the encoder's 0–100 scale.
                                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                                    flat.Save(sd.FileName, jpeg, ep);
                                }
                            }
                        }
                    }
                    else if (ext == ".gif") final.Save(sd.FileName, ImageFormat.Gif);
                    else final.Save(sd.FileName, ImageFormat.Png);
                }
                // Remembered only after a successful save.
                lastSaveDir = System.IO.Path.GetDirectoryName(sd.FileName);
                dirty = false;
                ShowMessage("Saved " + System.IO.Path.GetFileName(sd.FileName));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure shows the exception message and reports false, so callers keep the
                // window.
                MessageBox.Show(this, "Couldn't save the picture:\n\n" + ex.Message, "PictureDis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    }

    /// <summary>Close this window and float the marked-up picture on top of everything, also putting
    /// it on the clipboard.</summary>
    void FloatIt()
    {
        CommitText();
        // Without a running App instance there is nowhere to float the picture, so nothing
        // happens.
        if (App.Current == null) return;
        // Handed to ShowClip and not disposed here.
        Bitmap final = Render();
        // The clipboard result is not checked here; the picture still floats.
        ClipboardUtil.SetImage(final);
        Point where = clipPos ?? canvas.PointToScreen(Point.Empty);
        // Cleared before Close so the save prompt does not appear.
        dirty = false;
        App.Current.ShowClip(final, where);
        Close();
    }

    void NewCapture()
    {
        CommitText();
        // Passes this window to the new capture.
        if (App.Current != null) App.Current.StartCapture(this);
    }

    // ---------------- keyboard shortcuts ----------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While the label box has focus, only Ctrl+Shift+C is taken here. All other keys go to the
        // box, so typing letters never switches tools.
        if (editBox != null && editBox.Focused)
        {
            if (keyData == (Keys.Control | Keys.Shift | Keys.C)) { CopyAndClose(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);   // let the text box keep its own keys
        }
        switch (keyData)
        {
            case Keys.Control | Keys.Z: Undo(); return true;
            case Keys.Control | Keys.Y:
            // Ctrl+Y and Ctrl+Shift+Z both redo.
            case Keys.Control | Keys.Shift | Keys.Z: Redo(); return true;
            case Keys.Control | Keys.C: CopyImage(); return true;
            case Keys.Control | Keys.S: SaveAs(); return true;
            case Keys.Control | Keys.N: NewCapture(); return true;
            case Keys.Control | Keys.Shift | Keys.C: CopyAndClose(); return true;
            case Keys.Control | Keys.R: RotateFlip(RotateFlipType.Rotate90FlipNone); return true;
            case Keys.Control | Keys.Shift | Keys.R: RotateFlip(RotateFlipType.Rotate270FlipNone); return true;
            case Keys.Control | Keys.D0: case Keys.Control | Keys.NumPad0: SetZoom(1f); return true;
            case Keys.Control | Keys.Add: case Keys.Control | Keys.Oemplus: SetZoom(zoom * 1.25f); return true;
            case Keys.Control | Keys.Subtract: case Keys.Control | Keys.OemMinus: SetZoom(zoom / 1.25f); return true;
            case Keys.Delete: case Keys.Back: DeleteSelected(); return true;
            // Escape only clears a selection; with none it falls through to the default handling.
            case Keys.Escape:
                if (selected != null) { selected = null; canvas.Invalidate(); return true; }
                break;

            // tool keys (single letters)
            case Keys.V: SetTool(Tool.Select); return true;
            case Keys.P: SetTool(Tool.Pen); return true;
            case Keys.H: SetTool(Tool.Highlighter); return true;
            case Keys.A: SetTool(Tool.Arrow); return true;
            case Keys.L: SetTool(Tool.Line); return true;
            case Keys.R: SetTool(Tool.Rect); return true;
            case Keys.E: SetTool(Tool.Ellipse); return true;
            case Keys.T: SetTool(Tool.Text); return true;
            case Keys.N: SetTool(Tool.Step); return true;
            case Keys.B: SetTool(Tool.Blur); return true;
            case Keys.X: SetTool(Tool.Redact); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A label still being typed becomes a shape first, so it counts as unsaved.
        CommitText();
        // Only a close started by the user prompts; other close reasons skip the question.
        if (dirty && e.CloseReason == CloseReason.UserClosing)
        {
            DialogResult r = MessageBox.Show(this, "This screenshot has markup that hasn't been saved or copied yet.\n\nSave it before closing?",
                "PictureDis", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) { e.Cancel = true; return; }
            // Choosing Yes and then cancelling or failing the save keeps the window open.
            if (r == DialogResult.Yes && !SaveAs()) { e.Cancel = true; return; }
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        msgTimer.Dispose();
        if (viewCache != null) viewCache.Dispose();
        // Adding img again does nothing if it is already in the set.
        pictures.Add(img);
        // Disposes every picture, including those held by undo and redo, so those states cannot be
        // used afterwards.
        foreach (var b in pictures) b.Dispose();
        pictures.Clear();
    }

    /// <summary>Test hook: put a colorful set of marks in the window so the drawing path can be
    /// rendered and inspected.</summary>
    internal void AddTestShapes()
    {
        // Fixed positions in image pixels, one of each kind of mark, including a redact box that
        // overlaps the pixelated area.
        var arrow = new LineShape { Arrow = true, P1 = new PointF(470, 420), P2 = new PointF(330, 250), Color = Palette[0] };
        arrow.ApplySize(1);
        shapes.Add(arrow);

        var label = new TextShape { Position = new PointF(420, 420), Text = "Check this balance", Color = Palette[0] };
        label.ApplySize(1);
        shapes.Add(label);

        var box = new RectShape { P1 = new PointF(600, 95), P2 = new PointF(855, 270), Color = Palette[4] };
        box.ApplySize(1);
        shapes.Add(box);

        var ell = new RectShape { Ellipse = true, P1 = new PointF(610, 280), P2 = new PointF(850, 362), Color = Palette[3] };
        ell.ApplySize(2);
        shapes.Add(ell);

        var hl = new FreehandShape { Highlighter = true, Color = hiColor };
        hl.ApplySize(1);
        hl.Points.Add(new PointF(40, 42)); hl.Points.Add(new PointF(275, 42));
        shapes.Add(hl);

        var pen = new FreehandShape { Color = Palette[5] };
        pen.ApplySize(1);
        for (int i = 0; i <= 40; i++) pen.Points.Add(new PointF(60 + i * 6, 400 + (float)Math.Sin(i / 4.0) * 18));
        shapes.Add(pen);

        var blur = new BlurShape { P1 = new PointF(150, 140), P2 = new PointF(300, 190) };
        shapes.Add(blur);

        var red = new RedactShape { P1 = new PointF(250, 192), P2 = new PointF(372, 214) };
        shapes.Add(red);

        for (int i = 0; i < 3; i++)
        {
            var step = new StepShape { Center = new PointF(28, 100 + i * 26), Number = i + 1, Color = Palette[4] };
            step.ApplySize(0);
            shapes.Add(step);
        }

        var line = new LineShape { P1 = new PointF(40, 470), P2 = new PointF(380, 470), Color = Palette[1] };
        line.ApplySize(2);
        shapes.Add(line);

        // Cleared so these sample marks do not trigger the save prompt on close.
        dirty = false;
        canvas.Invalidate();
    }
}
