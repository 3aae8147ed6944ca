using HatarakiLog.Agent.Storage;

namespace HatarakiLog.Agent.Tray;

sealed class AboutForm : Form
{
    private const int IconSize = 20;
    private readonly string _agentInstanceId;
    private readonly System.Windows.Forms.Timer _copyResetTimer;
    private readonly Bitmap _copyImage;
    private readonly Bitmap _successImage;
    private readonly Font _titleFont;
    private readonly Font _valueFont;
    private readonly Font _valueEmphasisFont;
    private readonly Font _monoValueFont;
    private Button? _copyButton;

    public AboutForm(string agentInstanceId, string agentVersion, string dataDirectory)
    {
        _agentInstanceId = agentInstanceId;
        _copyImage = AboutFormIcons.CreateCopyIcon(IconSize);
        _successImage = AboutFormIcons.CreateSuccessIcon(IconSize);
        // Sizes follow the dialog's default font. At 9 pt, the title is 8.1 pt.
        _titleFont = new Font(Font.FontFamily, Font.SizeInPoints * 0.9f);
        _valueFont = new Font(Font.FontFamily, Font.SizeInPoints);
        _valueEmphasisFont = new Font(Font.FontFamily, Font.SizeInPoints, FontStyle.Bold);
        _monoValueFont = CreateMonoFont(Font);
        // This Windows Forms timer ticks on the UI thread, so the tick handler can change the
        // button image directly.
        _copyResetTimer = new System.Windows.Forms.Timer
        {
            Interval = 2000
        };
        _copyResetTimer.Tick += (_, _) => ResetCopyButton();

        Text = "はたらきログ 記録アプリ";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(560, 280);
        MinimumSize = new Size(560, 280);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(24, 20, 24, 24)
        };
        for (var index = 0; index < 3; index++)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        root.Controls.Add(
            CreateSection("バージョン", CreateValueLabel(agentVersion, _valueEmphasisFont)),
            0,
            0);
        root.Controls.Add(CreateAgentIdSection(), 0, 1);
        // A 512-pixel width cap makes a long path wrap instead of widening the dialog.
        root.Controls.Add(
            CreateSection("データ保存先", CreateValueLabel(dataDirectory, _valueFont, 512)),
            0,
            2);

        Controls.Add(root);
        // The copy button is the only tab stop, so clearing the active control keeps it from
        // starting focused.
        Shown += (_, _) => ActiveControl = null;
    }

    /// <summary>
    /// The labels and buttons only reference these fonts, bitmaps and the timer, so the form
    /// releases them here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _copyResetTimer.Dispose();
            _copyImage.Dispose();
            _successImage.Dispose();
            _titleFont.Dispose();
            _valueFont.Dispose();
            _valueEmphasisFont.Dispose();
            _monoValueFont.Dispose();
        }

        base.Dispose(disposing);
    }

    private Control CreateSection(string title, Control valueControl)
    {
        var section = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 18)
        };
        section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        section.Controls.Add(CreateTitleLabel(title), 0, 0);
        section.Controls.Add(valueControl, 0, 1);
        return section;
    }

    private Label CreateTitleLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = _titleFont,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(2, 0, 0, 6)
        };
    }

    private static Label CreateValueLabel(
        string text,
        Font font,
        int? maxWidth = null)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            Font = font,
            ForeColor = SystemColors.WindowText,
            Margin = new Padding(0),
            TabStop = false,
            Cursor = Cursors.Default
        };
        // With no cap, the auto-sized label grows as wide as its text. A zero height below leaves
        // the height unlimited.
        if (maxWidth is not null)
        {
            label.MaximumSize = new Size(maxWidth.Value, 0);
        }

        return label;
    }

    private Control CreateAgentIdSection()
    {
        var layout = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        var text = CreateValueLabel(_agentInstanceId, _monoValueFont);
        text.Margin = new Padding(0, 6, 6, 0);
        layout.Controls.Add(text);

        // A 32-pixel button centres the 20-pixel icon with 6 pixels on each side.
        _copyButton = CreateCopyButton(32);
        layout.Controls.Add(_copyButton);

        return CreateSection("Agent 識別 ID", layout);
    }

    private Button CreateCopyButton(int buttonSize)
    {
        var button = new Button
        {
            Image = _copyImage,
            Text = string.Empty,
            Size = new Size(buttonSize, buttonSize),
            MinimumSize = new Size(buttonSize, buttonSize),
            MaximumSize = new Size(buttonSize, buttonSize),
            Margin = new Padding(0, 2, 0, 0),
            Padding = new Padding(0),
            TabStop = true,
            ImageAlign = ContentAlignment.MiddleCenter,
            TextImageRelation = TextImageRelation.Overlay,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = SystemColors.ControlDark;
        button.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
        button.Click += (_, _) => CopyAgentInstanceId();
        return button;
    }

    /// <summary>
    /// If building the Consolas font throws, the generic monospace family at the same size is used.
    /// </summary>
    private static Font CreateMonoFont(Font baseFont)
    {
        try
        {
            return new Font(
                "Consolas",
                baseFont.SizeInPoints,
                FontStyle.Regular);
        }
        catch
        {
            return new Font(
                FontFamily.GenericMonospace,
                baseFont.SizeInPoints,
                FontStyle.Regular);
        }
    }

    private void CopyAgentInstanceId()
    {
        // The button is assigned while the form is being built. This check covers a call before
        // that point.
        if (_copyButton is null)
        {
            return;
        }

        // Clipboard.SetText throws on an empty or null identifier and when the clipboard cannot be
        // opened. Both cases end in the warning box.
        try
        {
            Clipboard.SetText(_agentInstanceId);
            ShowCopySuccess();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Clipboard copy failed.", ex);
            MessageBox.Show(
                this,
                "クリップボードへのコピーに失敗しました。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void ShowCopySuccess()
    {
        if (_copyButton is null)
        {
            return;
        }

        // Restarting the timer keeps the success mark for a full 2 seconds after the last click.
        _copyResetTimer.Stop();
        _copyButton.Image = _successImage;
        _copyResetTimer.Start();
    }

    private void ResetCopyButton()
    {
        // Stopping here makes each success reset the image exactly once.
        _copyResetTimer.Stop();
        if (_copyButton is null)
        {
            return;
        }

        _copyButton.Image = _copyImage;
    }
}

static class AboutFormIcons
{
    private static readonly Color CopyStrokeColor = Color.FromArgb(55, 55, 55);
    private static readonly Color CopyBackFillColor = Color.FromArgb(205, 205, 205);
    private static readonly Color CopyFrontFillColor = Color.White;
    private static readonly Color CopyLineColor = Color.FromArgb(150, 150, 150);
    private static readonly Color SuccessFillColor = Color.FromArgb(22, 163, 74);

    public static Bitmap CreateCopyIcon(int size)
    {
        return Draw(size, DrawCopy);
    }

    public static Bitmap CreateSuccessIcon(int size)
    {
        return Draw(size, DrawSuccess);
    }

    /// <summary>
    /// The caller owns the returned bitmap. The transparent ARGB background lets only the drawn
    /// shapes show over the button.
    /// </summary>
    private static Bitmap Draw(
        int size,
        Action<Graphics, int> draw)
    {
        var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        draw(graphics, size);
        return bitmap;
    }

    private static void DrawCopy(Graphics graphics, int size)
    {
        // At size 20, the width is max(1.3, 1.5) = 1.5. The 1.3 floor applies only below about 17
        // pixels.
        var strokeWidth = Math.Max(1.3f, size * 0.075f);
        using var pen = new Pen(CopyStrokeColor, strokeWidth)
        {
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };

        // At size 20, the back sheet spans x 3.2 to 14.4 and y 2 to 14.4.
        var backRectangle = new RectangleF(
            size * 0.16f,
            size * 0.10f,
            size * 0.56f,
            size * 0.62f);
        using (var backBrush = new SolidBrush(CopyBackFillColor))
        {
            graphics.FillRectangle(backBrush, backRectangle);
        }
        graphics.DrawRectangle(pen, backRectangle.X, backRectangle.Y, backRectangle.Width, backRectangle.Height);

        // At size 20, the front sheet spans x 6 to 17.2 and y 5.2 to 17.6. It stays inside the
        // bitmap and is drawn after the back sheet so it covers the overlap.
        var frontRectangle = new RectangleF(
            size * 0.30f,
            size * 0.26f,
            size * 0.56f,
            size * 0.62f);
        using (var fillBrush = new SolidBrush(CopyFrontFillColor))
        {
            graphics.FillRectangle(fillBrush, frontRectangle);
        }
        graphics.DrawRectangle(pen, frontRectangle.X, frontRectangle.Y, frontRectangle.Width, frontRectangle.Height);

        var linePen = new Pen(CopyLineColor, Math.Max(1f, size * 0.055f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };

        try
        {
            // The text lines run from 18% to 82% of the front width, which is 8.0 to 15.2 at size
            // 20.
            var lineStart = frontRectangle.X + (frontRectangle.Width * 0.18f);
            var lineEnd = frontRectangle.X + (frontRectangle.Width * 0.82f);
            foreach (var ratio in new[] { 0.36f, 0.50f, 0.64f })
            {
                var y = frontRectangle.Y + (frontRectangle.Height * ratio);
                graphics.DrawLine(linePen, lineStart, y, lineEnd, y);
            }
        }
        finally
        {
            linePen.Dispose();
        }
    }

    private static void DrawSuccess(Graphics graphics, int size)
    {
        // A 1-pixel inset keeps the anti-aliased circle inside the bitmap, giving an 18-pixel
        // circle at size 20.
        var circleRectangle = new RectangleF(1f, 1f, size - 2f, size - 2f);
        using (var circleBrush = new SolidBrush(SuccessFillColor))
        {
            graphics.FillEllipse(circleBrush, circleRectangle);
        }

        using var checkPen = new Pen(
            Color.White,
            Math.Max(2f, size * 0.12f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        // At size 20, the check runs through (5.4, 10.4), (8.6, 13.6) and (14.8, 6.8) with a 2.4
        // pen.
        var points = new[]
        {
            new PointF(size * 0.27f, size * 0.52f),
            new PointF(size * 0.43f, size * 0.68f),
            new PointF(size * 0.74f, size * 0.34f)
        };
        graphics.DrawLines(checkPen, points);
    }
}
