using System.Windows.Forms.VisualStyles;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;


public partial class Test2 : Form
{
    private void Test2_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Loop through all tabs
        foreach (EditorTab tab in tabControl.TabPages)
        {
            // Only the first dirty tab is brought forward and asked about. Answering No cancels
            // the whole close.
            if (tab.IsDirty)
            {
                // Select the tab so the user sees what needs saving
                tabControl.SelectedTab = tab;

                var result = MessageBox.Show(
                    "You have unsaved changes. Exit anyway?",
                    "Unsaved Changes",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );

                if (result == DialogResult.No)
                    e.Cancel = true;

                break; // Stop checking once a dirty tab is found and handled
            }
        }
    }
    public void UpdateWindowTitle()
    {
        var current = GetCurrentTab();
        // A blank PageTitle falls back to the tab text, less the dirty mark it may already hold,
        // so the mark is never added twice.
        if (current != null)
        {
            // Use custom title (respects CustomTitleSet via PageTitle property)
            string t = current.PageTitle;
            if (string.IsNullOrWhiteSpace(t)) t = current.Text.StartsWith("● ") ? current.Text.Substring(2) : current.Text;

            // Set window title: "Rectify HTML Editor v1.0.1 - [t]", with "*" appended if dirty
            this.Text = $"Rectify HTML Editor v1.0.1 - {t}{(current.IsDirty ? "*" : "")}";

            // Set tab header
            current.Text = $"{(current.IsDirty ? "● " : "")}{t}";

            // Check for pending reload when switching back to this tab
            current.CheckPendingReload(false);
        }
        else
        {
            this.Text = "Rectify HTML Editor v1.0.1";
        }
    }

    public static bool IsDarkTheme()
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
            {
                // AppsUseLightTheme == 0 means apps use the dark theme
                return key != null && (int)key.GetValue("AppsUseLightTheme", 1) == 0;
            }
        }
        catch
        {
            return false;
        }
    }

    private void OpenFileMenuItem_Click(object sender, EventArgs e) => OpenFileInTab();
    private void SaveHtmlMenuItem_Click(object sender, EventArgs e) => GetCurrentTab().SaveHtmlToFile();
    private void SplitViewMenuItem_Click(object sender, EventArgs e) => GetCurrentTab().SplitView();
    private void OpenUrlMenuItem_Click(object sender, EventArgs e) => OpenUrlInNewTab();
    private void NewTabMenuItem_Click(object sender, EventArgs e) => AddNewTab("New Page", null);
    private void EditPageTitleMenuItem_Click(object sender, EventArgs e) => EditPageTitle();
    private void OpenInBrowserMenuItem_Click(object sender, EventArgs e) => OpenCurrentInBrowser();
    private void AboutMenuItem_Click(object sender, EventArgs e) => AboutPage();
    private void AlignLeftMenuItem_Click(object sender, EventArgs e) => GetCurrentTab().ExecuteAlign("justifyLeft");
    private void AlignCenterMenuItem_Click(object sender, EventArgs e) => GetCurrentTab().ExecuteAlign("justifyCenter");
    private void AlignRightMenuItem_Click(object sender, EventArgs e) => GetCurrentTab().ExecuteAlign("justifyRight");
    private void AlignFullMenuItem_Click(object sender, EventArgs e) => GetCurrentTab().ExecuteAlign("justifyFull");
    private void CloseTabContextMenuItem_Click(object sender, EventArgs e) => CloseTabByIndex(_rightClickedTabIndex);
    private void CloseOtherTabsMenuItem_Click(object sender, EventArgs e) => CloseAllTabsExceptIndex(_rightClickedTabIndex);
    private void CloseTabsRightMenuItem_Click(object sender, EventArgs e) => CloseTabsRightOfIndex(_rightClickedTabIndex);
    private void TabControl_SelectedIndexChanged(object sender, EventArgs e) => UpdateWindowTitle();

    private void TabControl_MouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            // Find the tab under the cursor and show the context menu for it
            for (int i = 0; i < tabControl.TabCount; i++)
            {
                // GetTabRect is in control coordinates, the same as the mouse event, so the hit
                // test needs no conversion. The stored index is what the context-menu close
                // commands act on.
                if (tabControl.GetTabRect(i).Contains(e.Location))
                {
                    _rightClickedTabIndex = i;
                    tabContextMenu.Show(tabControl, e.Location);
                    break;
                }
            }
        }
    }

    private void GlobalCloseButton_Click(object sender, EventArgs e) => CloseSelectedTabAndSelectNext();

    private void PositionGlobalCloseButton()
    {
        // The close button is shown only when there is at least one tab. It sits 6 px from the
        // right edge at y = 54.
        if (tabControl.Visible && tabControl.TabPages.Count > 0)
        {
            int rightMargin = 6;
            globalCloseButton.Location = new Point(tabControl.Width - globalCloseButton.Width - rightMargin, 54);
            globalCloseButton.BringToFront();
            globalCloseButton.Visible = true;
        }
        else
        {
            globalCloseButton.Visible = false;
        }
    }

    private void Test2_Activated(object sender, EventArgs e)
    {
        // Coming back to the window shows any reload prompt that was deferred while another
        // program had focus.
        if (GetCurrentTab() != null) GetCurrentTab().CheckPendingReload(false);
    }

    public class ThemeTabControl : TabControl
    {
        // Right padding (reserved space for close button on right)
        private const int RIGHT_PADDING = 40;  // Space for close button (24 button + 2 margin + 14 for breathing room)

        // Tab width constraints
        private const int MIN_TAB_WIDTH = 40;   // Minimum for close button clickability
        private const int MAX_TAB_WIDTH = 200;  // Maximum per-tab width
        private const int TAB_PADDING = 170;    // Left (12) + right (12) + close button (24) + separator (2) + breathing room (120)

        private bool isRecalculating;

        private const int WM_ERASEBKGND = 0x0014;

        public ThemeTabControl()
        {
            isRecalculating = false;
            
            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.DoubleBuffer, true);

            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
            Multiline = false;
            Padding = new Point(12, 4);  // Reduced padding for tighter tabs

            // Recalculate tab item size when tabs change
            ControlAdded += (s, e) => RecalculateTabSize();
            ControlRemoved += (s, e) => RecalculateTabSize();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RecalculateTabSize();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RecalculateTabSize();
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            RecalculateTabSize();
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            base.OnControlRemoved(e);
            RecalculateTabSize();
        }

        /// <summary>
        /// The reentrancy guard is needed because setting ItemSize can raise resize or layout work
        /// that would call back into this method.
        /// </summary>
        private void RecalculateTabSize()
        {
            // Reentrancy guard
            if (isRecalculating) return;

            // Safety: don't recalculate if control is not ready
            if (!this.IsHandleCreated) return;
            // Skips sizing until there is a handle, at least one tab and a width, which also
            // avoids dividing by a TabCount of zero.
            if (this.TabCount == 0 || this.Width == 0) return;

            try
            {
                isRecalculating = true;

                // Calculate available width for tabs (reserve space for close button)
                int availableTabWidth = this.Width - RIGHT_PADDING;

                // Measure all tab titles to find total width needed
                int totalCalculatedWidth = 0;
                int maxTabWidthNeeded = 0;

                using (Graphics g = this.CreateGraphics())
                {
                    for (int i = 0; i < this.TabCount; i++)
                    {
                        if (TabPages[i] != null)
                        {
                            string text = TabPages[i].Text ?? "";
                            SizeF textSize = g.MeasureString(text, this.Font);
                            
                            // Calculate tab width with padding: text width + TAB_PADDING
                            int tabWidth = (int)Math.Ceiling(textSize.Width) + TAB_PADDING;
                            
                            // Enforce maximum cap
                            tabWidth = Math.Min(tabWidth, MAX_TAB_WIDTH);

                            // Enforce minimum (for close button clickability)
                            tabWidth = Math.Max(tabWidth, MIN_TAB_WIDTH);

                            // Track total width needed (without close button - no spacing)
                            totalCalculatedWidth += tabWidth;
                            maxTabWidthNeeded = Math.Max(maxTabWidthNeeded, tabWidth);
                        }
                    }
                }
                
                // Get base width for each tab (once)
                int baseTabWidth;
                
                // If total width exceeds available space, use uniform sizing
                if (totalCalculatedWidth > availableTabWidth)
                {
                    // Divide equally among all tabs
                    baseTabWidth = availableTabWidth / this.TabCount;
                    // Ensure minimum size
                    baseTabWidth = Math.Max(baseTabWidth, MIN_TAB_WIDTH);
                }
                else
                {
                    // We have space: use the average of the measured widths
                    // This ensures equal widths regardless of tab count
                    baseTabWidth = totalCalculatedWidth / this.TabCount;
                    // Enforce bounds
                    baseTabWidth = Math.Min(baseTabWidth, MAX_TAB_WIDTH);
                    baseTabWidth = Math.Max(baseTabWidth, MIN_TAB_WIDTH);
                }

                // Apply uniform size to all tabs - always at least 28px tall
                ItemSize = new Size(baseTabWidth, 28);

                // Invalidate to redraw with new sizes
                this.Invalidate();
            }
            finally
            {
                isRecalculating = false;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // For this message, the background is painted with the theme colour on the device
            // context passed in WParam. Returning 1 tells Windows the background is handled, and
            // base processing is skipped.
            if (m.Msg == WM_ERASEBKGND)
            {
                Color themeColor;
                if (Test2.IsDarkTheme())
                {
                    themeColor = Color.FromArgb(60, 60, 60); // Dark Gunmetal
                }
                else
                {
                    themeColor = Color.FromArgb(230, 230, 230); // Silver
                }

                using (Graphics g = Graphics.FromHdc(m.WParam))
                {
                    using (SolidBrush b = new SolidBrush(themeColor))
                    {
                        g.FillRectangle(b, this.ClientRectangle);
                    }
                }
                m.Result = new IntPtr(1);
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Theme Colors
            Color backColor = Test2.IsDarkTheme() ? Color.FromArgb(60, 60, 60) : Color.FromArgb(230, 230, 230);
            Color borderColor = Test2.IsDarkTheme() ? Color.FromArgb(80, 80, 80) : Color.FromArgb(211, 211, 211);

            // Fill background
            using (SolidBrush b = new SolidBrush(backColor))
            {
                g.FillRectangle(b, this.ClientRectangle);
            }

            // The tab strip band is four pixels taller than the items, and the page border starts
            // at ItemSize.Height + 3. This leaves a one-pixel overlap, so the selected tab's
            // outline meets the page edge.
            Rectangle tabsRect = new Rectangle(0, 0, this.Width, this.ItemSize.Height + 4);
            SolidBrush backBrush = new SolidBrush(backColor);
            try
            {
                g.FillRectangle(backBrush, tabsRect);
            }
            finally
            {
                if (backBrush != null) backBrush.Dispose();
            }

            // Draw tabs
            for (int i = 0; i < this.TabCount; i++)
            {
                DrawTab(g, i);
            }

            // Draw page border
            Rectangle pageRect = new Rectangle(0, this.ItemSize.Height + 3, this.Width, this.Height - this.ItemSize.Height - 3);
            Pen borderPen = new Pen(borderColor);
            try
            {
                g.DrawRectangle(borderPen, pageRect.X, pageRect.Y, pageRect.Width - 1, pageRect.Height - 1);
            }
            finally
            {
                if (borderPen != null) borderPen.Dispose();
            }
        }

        private void DrawTab(Graphics g, int index)
        {
            // Bounds and null checks
            if (g == null) return;
            if (index < 0 || index >= this.TabCount) return;
            if (TabPages == null || TabPages[index] == null) return;

            // Get tab bounds
            Rectangle tabRect = GetTabRect(index);

            // Check if selected
            bool isSelected = (SelectedIndex == index);

            // Draw tab background
            Rectangle tabBackRect = new Rectangle(tabRect.X, tabRect.Y + 2, tabRect.Width, tabRect.Height);
            GraphicsPath path = new GraphicsPath();

            // The selected tab's outline runs to the full bottom edge so it joins the page.
            // Unselected tabs stop 3 px higher. The 4×4 arcs round the two top corners with a 2 px
            // radius.
            if (isSelected)
            {
                // Selected tab: extends BOTTOM to the edge of the page
                path.AddLine(tabBackRect.X, tabBackRect.Bottom, tabBackRect.X, tabBackRect.Y + 2);
                path.AddArc(tabBackRect.X, tabBackRect.Y, 4, 4, 180, 90);
                path.AddLine(tabBackRect.X + 2, tabBackRect.Y, tabBackRect.Right - 3, tabBackRect.Y);
                path.AddArc(tabBackRect.Right - 5, tabBackRect.Y, 4, 4, 270, 90);
                path.AddLine(tabBackRect.Right, tabBackRect.Y + 2, tabBackRect.Right, tabBackRect.Bottom);
            }
            else
            {
                // Unselected tabs: shorter height by 3px (to off-set the close button) with rounded bottom edge
                int shorterHeight = tabBackRect.Height - 3;  // Shorten by 3px
                path.AddLine(tabBackRect.X, tabBackRect.Y + shorterHeight, tabBackRect.X, tabBackRect.Y + 2);  // Left edge to rounded bottom-left corner
                path.AddArc(tabBackRect.X, tabBackRect.Y, 4, 4, 180, 90);  // Top-left corner
                path.AddLine(tabBackRect.X + 2, tabBackRect.Y, tabBackRect.Right - 3, tabBackRect.Y);  // Top edge
                path.AddArc(tabBackRect.Right - 5, tabBackRect.Y, 4, 4, 270, 90);  // Top-right corner
                path.AddLine(tabBackRect.Right, tabBackRect.Y + 2, tabBackRect.Right, tabBackRect.Y + shorterHeight);  // Right edge to shorter bottom
            }

            Color backColor, borderColor, textColor;

            if (Test2.IsDarkTheme())
            {
                backColor = isSelected ? Color.FromArgb(85, 85, 85) : Color.FromArgb(60, 60, 60);
                borderColor = isSelected ? Color.FromArgb(160, 0, 0) : Color.FromArgb(30, 30, 30);   // Red underline for selected
                textColor = isSelected ? Color.White : Color.FromArgb(200, 200, 200);
            }
            else
            {
                backColor = isSelected ? Color.FromArgb(211, 211, 211) : Color.FromArgb(230, 230, 230); // Darker gray for selected, light for unselected
                borderColor = isSelected ? Color.FromArgb(160, 0, 0) : Color.FromArgb(211, 211, 211);  // Red underline for selected
                textColor = isSelected ? Color.Black : Color.FromArgb(60, 60, 60);
            }

            using (SolidBrush backBrush = new SolidBrush(backColor))
            {
                g.FillPath(backBrush, path);
            }

            using (Pen borderPen = new Pen(borderColor, isSelected ? 2 : 1))  // 2px red underline for selected, 1px for unselected
            {
                g.DrawPath(borderPen, path);
            }

            // Draw divider line between unselected tabs (not adjacent to selected tab's edges)
            // Don't draw divider if: current tab is unselected and next tab is selected
            if (!isSelected && index < this.TabCount - 1 && SelectedIndex != index + 1)
            {
                // This is a middle tab - draw divider on the right side spanning the height
                using (Pen dividerPen = new Pen(Color.FromArgb(63, 63, 70)))
                {
                    g.DrawLine(dividerPen, tabBackRect.Right, tabBackRect.Y + 8, tabBackRect.Right, tabBackRect.Bottom - 8);
                }
            }

            // Draw text (bounds check for array access)
            string tabText = TabPages[index].Text ?? "";
            using (SolidBrush textBrush = new SolidBrush(textColor))
            {
                StringFormat format = new StringFormat();
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                format.FormatFlags = StringFormatFlags.NoWrap;

                // Inset text by 4px on each side
                int textWidth = tabBackRect.Width - 8;

                Rectangle textRect = new Rectangle(tabBackRect.X + 4, tabBackRect.Y, textWidth, tabBackRect.Height);

                g.DrawString(tabText, this.Font, textBrush, textRect, format);
                format.Dispose();
            }

            path.Dispose();
        }

    }

    public partial class EditorTab : TabPage
    {
        public Microsoft.Web.WebView2.WinForms.WebView2 web;
        private bool isDark;
        private Test2 parentForm;
        private string _pendingUrl;

        // Live Reload Components
        private System.IO.FileSystemWatcher watcher;
        private System.Windows.Forms.Timer reloadDebounceTimer;
        private System.Windows.Forms.Timer syncDebounceTimer;

        // --- Table Selection State ---
        private bool isSaving = false;
        private bool _pendingReload = false;
        private bool _isCursorInTable = false;
        private bool _isCursorOnLink = false;
        private bool _hasSelection = false;
        private const string EditorCss = @"
            img.broken-img { background-color: #fdd; border: 1px solid #c00; min-width: 25px; min-height: 25px; }
            .cell-selected { outline: 2px dashed blue !important; background-color: rgba(0, 0, 255, 0.1) !important; }
            .img-selected { outline: 2px solid blue !important; }
            
            .table-control-btn {
                position: absolute; width: 16px; height: 16px; background: #eee; border: 1px solid #999;
                cursor: pointer; font-size: 10px; line-height: 14px; text-align: center; z-index: 10000;
                user-select: none; border-radius: 2px;
            }
            .btn-add { color: green; font-weight: bold; }
            .btn-del { color: red; font-weight: bold; }
            
            table:not([border]), table[border='0'] { outline: 1px dashed red; }
            table:not([border]) td:not([style*='border']):not(.cell-selected), 
            table[border='0'] td:not([style*='border']):not(.cell-selected) { outline: 1px dashed red; }

            div:not([style*='border']):not(.table-control-btn) { outline: 1px dashed red; } 
            p:not([style*='border']) { outline: 1px dashed red; }
        ";
        public string CurrentFilePath { get; private set; }
        public bool IsDirty { get; private set; }
        public string PageTitle { get; private set; }

        public bool IsCellSelected { get; private set; }

        bool isSplitViewOpen = false;
        private bool ignoreRichTextBoxChange = false;
        private bool _splitViewPendingChanges = false;
        private Panel htmlPanelContainer; // The docked panel
        private RichTextBox htmlRichTextBox; // The source viewer
        private Splitter htmlSplitter;    // The splitter between WebView2 and Panel




        public EditorTab(string title, string path, bool dark, Test2 parent)
        {

            this.Text = title;
            this.CurrentFilePath = path;
            this.isDark = dark;
            this.parentForm = parent;
            this.IsDirty = false;
            this.PageTitle = "";
            this.IsCellSelected = false;

            // 1. Create the WebView component
            web = new Microsoft.Web.WebView2.WinForms.WebView2();
            web.Dock = DockStyle.Fill;
            this.Controls.Add(web);

            // Initialize live reload timer
            reloadDebounceTimer = new System.Windows.Forms.Timer();
            reloadDebounceTimer.Interval = 1000;
            reloadDebounceTimer.Tick += new EventHandler(ReloadDebounceTimer_Tick);

            syncDebounceTimer = new System.Windows.Forms.Timer();
            syncDebounceTimer.Interval = 100; // Wait 100ms after the user stops typing
            syncDebounceTimer.Tick += (s, e) => { syncDebounceTimer.Stop(); ApplySplitViewChanges(); };

            if (!string.IsNullOrEmpty(path))
            {
                SetupFileWatcher(path);
            }



            // --- Configure htmlRichTextBox ---
            htmlRichTextBox = new RichTextBox()
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap = true,
                Font = new Font("Consolas", 9.0f),
                BorderStyle = BorderStyle.None,
                Text = "Loading HTML Source...",
                BackColor = isDark ? Color.FromArgb(30, 30, 30) : Color.White,
                ForeColor = isDark ? Color.Gainsboro : Color.Black
            };
            htmlRichTextBox.TextChanged += new EventHandler(HtmlRichTextBox_TextChanged);
            htmlRichTextBox.Leave += new EventHandler(HtmlRichTextBox_Leave);

            // 2. Initialize HTML Panel components
            htmlSplitter = new Splitter()
            {
                Dock = DockStyle.Bottom,
                BackColor = isDark ? Color.FromArgb(40, 40, 40) : Color.LightGray,
                MinExtra = 50,
                Height = 4
            };

            htmlPanelContainer = new Panel()
            {
                Dock = DockStyle.Bottom,
                Height = 300, // Initial panel size
                Visible = false
            };

            // Add source viewer to the panel
            htmlPanelContainer.Controls.Add(htmlRichTextBox);

            // 3. Add components in reverse Dock order to avoid overlap
            this.Controls.Add(web);
            this.Controls.Add(htmlSplitter);
            this.Controls.Add(htmlPanelContainer);

            // Ensure WebView2 stays at the bottom of the Z-order (Filling the rest)
            web.Dock = DockStyle.Fill;
            web.BringToFront();

            InitializeAsync();
        }



        public void SplitView()
        {
            // Toggles the panel and splitter together. Source is fetched only when the panel
            // opens, not when it closes.
            isSplitViewOpen = !isSplitViewOpen;
            htmlPanelContainer.Visible = isSplitViewOpen;
            htmlSplitter.Visible = isSplitViewOpen;

            if (isSplitViewOpen)
            {
                UpdateHtmlPanel();
            }

            // Safety: Ensure WebView2 is still filling the main tab area
            web.Dock = DockStyle.Fill;
        }

        public async void UpdateHtmlPanel(bool retry = false)
        {
            if (!isSplitViewOpen || this.web == null || this.IsDisposed) return;
            // When called from a non-UI thread, it yields briefly and then re-enters itself on the
            // UI thread, so every WebView2 call below runs on the thread that owns the control.
            if (this.InvokeRequired)
            {
                try
                {
                    await Task.Delay(1);
                    this.Invoke((Action)(() => UpdateHtmlPanel(retry)));
                }
                catch { }
                return;
            }

            string htmlSource = "";
            try
            {
                string jsResult = await web.ExecuteScriptAsync("document.documentElement.outerHTML");
                // ExecuteScriptAsync returns the value as a JSON string literal. Removing the
                // first and last characters drops the surrounding quotes, and Unescape turns
                // sequences such as \" and \n back into characters. On any failure htmlSource
                // stays empty.
                htmlSource = System.Text.RegularExpressions.Regex.Unescape(jsResult.Substring(1, jsResult.Length - 2));
            }
            catch { }

            // Waits up to three times 10 ms for the tab to have a non-zero size. After that it
            // carries on regardless.
            for (int i = 0; i < 3; i++)
            {
                if (this.Width > 0 && this.Height > 0) break;
                await Task.Delay(10);
            }
            // The editor stylesheet is injected into the live page, so it is removed here, along
            // with comments, broken-image markers and inline data: image sources. This keeps
            // editor-only markup out of the source text the user edits.
            htmlSource = htmlSource.Replace($"<style type=\"text/css\">{EditorCss}</style>", "");
            htmlSource = htmlSource.Replace($"<style id=\"editor-css\" type=\"text/css\">{EditorCss}</style>", "");
            htmlSource = System.Text.RegularExpressions.Regex.Replace(htmlSource, @"<!--.*?-->", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            htmlSource = System.Text.RegularExpressions.Regex.Replace(htmlSource, @"<style id=""editor-css"" type=""text/css"">.*?</style>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            // Matches the one style block that contains the broken-img rule, whatever attributes or
            // whitespace it has; the match never runs across a </style>, so the page's own styles
            // and links stay. This covers copies the exact-text removals above miss.
            htmlSource = System.Text.RegularExpressions.Regex.Replace(htmlSource, @"(?i)<style[^>]*>(?:(?!</style>)[\s\S])*?img\.broken-img[\s\S]*?</style>", "");
            htmlSource = System.Text.RegularExpressions.Regex.Replace(htmlSource, @"<img[^>]*class=""broken-img""[^>]*>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            htmlSource = System.Text.RegularExpressions.Regex.Replace(htmlSource, @"[ ]+src=""data:[^""]+""", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Refresh CSS (Only run if we aren't in the middle of a recursive retry)
            bool cssPresent = System.Text.RegularExpressions.Regex.IsMatch(
            htmlSource,
            @"z-index:\s*10000(;|\s*)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            if (!cssPresent && retry == false)
            {
                try
                {
                    // Removes any earlier editor-css element before adding a new one, so repeated
                    // refreshes never stack duplicate style blocks. EditorCss is placed inside a
                    // JavaScript template literal, so it must not contain a backtick or ${.
                    await web.ExecuteScriptAsync(@"
        (function() {
            let oldStyle = document.getElementById('editor-css');
            if (oldStyle) oldStyle.remove();
            let style = document.createElement('style');
            style.id = 'editor-css';
            style.type = 'text/css';
            style.innerHTML = `" + EditorCss + @"`;
            document.head.appendChild(style);
        })();");
                }
                catch { }
            }

            // The flag is raised around the programmatic assignment, so
            // HtmlRichTextBox_TextChanged does not treat the refreshed source as a user edit.
            this.Invoke((Action)(() => {
                ignoreRichTextBoxChange = true;
                htmlRichTextBox.Text = htmlSource;
                ignoreRichTextBoxChange = false;
            }));
        }

        /// <summary>
        /// Programmatic updates set ignoreRichTextBoxChange first. Only real typing sets the
        /// pending flag that the Leave handler uses.
        /// </summary>
        private void HtmlRichTextBox_TextChanged(object sender, EventArgs e)
    {
        // Only mark pending changes if NOT currently syncing
        if (!ignoreRichTextBoxChange)
        {
            _splitViewPendingChanges = true;
        }
    }

        /// <summary>
        /// NavigateToString replaces the whole page with the edited text, so any page state not
        /// present in the source is lost. The tab is marked dirty because the shown page now
        /// differs from the file. As in HtmlRichTextBox_Leave, this acts only when the split view
        /// is open and the box holds typed changes, and the flag is cleared once they are pushed.
        /// </summary>
        private async void ApplySplitViewChanges()
        {
            if (this.web?.CoreWebView2 == null || htmlRichTextBox == null) return;
            if (!isSplitViewOpen || !_splitViewPendingChanges) return;

            // 1. Lock the internal sync method from firing back
            ignoreRichTextBoxChange = true;

            try
            {
                string newHtml = htmlRichTextBox.Text;

                // 2. Force navigate
                this.web.CoreWebView2.NavigateToString(newHtml);
                this.IsDirty = true;
                parentForm.UpdateWindowTitle();
                _splitViewPendingChanges = false;
            }
            catch { }

            // 3. Unlock the sync method
            ignoreRichTextBoxChange = false;
        }

        /// <summary>
        /// Source edits reach the browser only when focus leaves the box and there are unsaved
        /// source changes. Clearing the flag afterwards stops the same text from being pushed
        /// again.
        /// </summary>
        private void HtmlRichTextBox_Leave(object sender, EventArgs e)
    {
            // Push pending source edits to the browser
            if (isSplitViewOpen && _splitViewPendingChanges)
        {
            string source = htmlRichTextBox.Text;
            web.CoreWebView2.NavigateToString(source);
            this.IsDirty = true;
            parentForm.UpdateWindowTitle();

            // Finally, clear the post-nav flag so it allows syncing again
                _splitViewPendingChanges = false;
        }
    }




        private void SetupFileWatcher(string path)
        {
            // Any earlier watcher is disposed first, so a tab that navigates to another file never
            // watches two files.
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }

            if (string.IsNullOrEmpty(path)) return;

            string dir = System.IO.Path.GetDirectoryName(path);
            if (!System.IO.Directory.Exists(dir)) return;

            // Watches only the file's folder with a filter of the exact file name, so changes to
            // other files in the folder raise no events. A missing folder leaves the tab with no
            // watcher.
            watcher = new System.IO.FileSystemWatcher(dir);
            watcher.Filter = System.IO.Path.GetFileName(path);
            watcher.NotifyFilter = System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime;
            watcher.Changed += new System.IO.FileSystemEventHandler(OnFileChanged);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// FileSystemWatcher raises events on a thread-pool thread, so the timer restart is
        /// marshalled to the UI thread. A single save often raises several Changed events.
        /// Restarting the 1000 ms timer each time collapses them into one prompt about a second
        /// after the last event.
        /// </summary>
        private void OnFileChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            if (this.IsDisposed || this.web.IsDisposed) return;
            this.Invoke(new Action(() => {
                reloadDebounceTimer.Stop();
                reloadDebounceTimer.Start();
            }));
        }

        private void ReloadDebounceTimer_Tick(object sender, EventArgs e)
        {
            reloadDebounceTimer.Stop();
            CheckPendingReload(fromTimer: true);
        }

        /// <summary>
        /// The timer only records that a reload is due. The prompt is shown only when this form is
        /// active and this tab is selected; otherwise the flag stays set until activation or a tab
        /// switch calls this again. The flag is cleared before the dialog opens, so one change
        /// prompts at most once.
        /// </summary>
        public void CheckPendingReload(bool fromTimer = false)
        {
            if (fromTimer) _pendingReload = true;
            if (_pendingReload)
            {
                if (Form.ActiveForm == parentForm && parentForm.tabControl.SelectedTab == this)
                {
                    _pendingReload = false;
                    DialogResult result = MessageBox.Show(
                        $"The file '{this.Text}' has been modified by another program.\nDo you want to reload it?",
                        "File Changed",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                    {
                        Reload();
                    }
                }
            }
        }

        /// <summary>
        /// The timer and watcher are stopped and released before the base disposal, so no file
        /// event or tick lands on a disposed tab.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (reloadDebounceTimer != null)
                {
                    reloadDebounceTimer.Stop();
                    reloadDebounceTimer.Dispose();
                }
                if (watcher != null)
                {
                    watcher.Dispose();
                    watcher = null;
                }
            }
            base.Dispose(disposing);
        }

        // ==================Navigation===========================
        private async void InitializeAsync()
        {
            CoreWebView2EnvironmentOptions envOptions = null;
            if (this.isDark)
            {
                envOptions = new CoreWebView2EnvironmentOptions("--blink-settings=forceDarkModeEnabled=true");
            }

            // A null browser path and user data folder take the defaults. The dark-mode flag must
            // go in at environment creation, because it cannot be changed once the environment
            // exists.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, null, envOptions);
            // CoreWebView2 is null until this await completes, so all settings and handlers must
            // follow it.
            await this.web.EnsureCoreWebView2Async(env);

            this.web.CoreWebView2.Settings.IsWebMessageEnabled = true;
            if (web.CoreWebView2 != null)
            {
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.Settings.IsZoomControlEnabled = false;
                this.web.DefaultBackgroundColor = this.isDark ? Color.FromArgb(30, 30, 30) : Color.FromArgb(245, 245, 245);

                if (!this.isDark)
                {
                    web.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
                }

                web.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
                foreach (var url in BlockedDomains)
                {
                    // Each filter is a wildcard prefix, so every request under that address raises
                    // WebResourceRequested. Without a matching filter the handler never sees the
                    // request.
                    web.CoreWebView2.AddWebResourceRequestedFilter(url + "*", CoreWebView2WebResourceContext.All);
                }
                // This filter is what routes local file loads, including the page's own
                // stylesheets and images, through the case check in the handler.
                web.CoreWebView2.AddWebResourceRequestedFilter("file://*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.AddWebResourceRequestedFilter("*assets-host.example/Graphics/Fonts/*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);
                // Handlers are attached before any navigation so events from the first page are
                // caught.
                web.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
                web.NavigationCompleted += Web_NavigationCompleted;
                web.NavigationCompleted += InjectEditorScripts;
                web.WebMessageReceived += Web_WebMessageReceived;
                web.CoreWebView2.DocumentTitleChanged += (s, e) => OnTitleChanged();
            }

            if (parentForm != null) parentForm.UpdateWindowTitle();
            // A navigation requested before CoreWebView2 was ready is stored in _pendingUrl by
            // NavigateTo. An open file takes precedence over it; without either, the welcome page
            // is shown. The pending address is cleared so it runs only once.
            if (!string.IsNullOrEmpty(CurrentFilePath))
            {
                // Navigate needs an absolute URI, so the local path becomes a file address.
                web.CoreWebView2.Navigate(new Uri(CurrentFilePath).AbsoluteUri);
            }
            else if (!string.IsNullOrEmpty(_pendingUrl))
            {
                web.CoreWebView2.Navigate(_pendingUrl);
            }
            else
            {
                LoadDefaultHtml();
            }
            _pendingUrl = null;
        }

        public void NavigateTo(string pathOrUrl)
        {
            // Check if it's a local file we can actually edit/save
            if (System.IO.File.Exists(pathOrUrl))
            {
                this.CurrentFilePath = pathOrUrl;
                this.Text = System.IO.Path.GetFileName(pathOrUrl);
                SetupFileWatcher(pathOrUrl);

                if (web.CoreWebView2 != null)
                    web.CoreWebView2.Navigate(new Uri(pathOrUrl).AbsoluteUri);
                else
                    _pendingUrl = new Uri(pathOrUrl).AbsoluteUri;
            }
            else
            {
                // It is a URL
                this.CurrentFilePath = null; // Clears the local file path
                if (watcher != null)
                {
                    watcher.Dispose();
                    watcher = null;
                }

                if (web.CoreWebView2 != null)
                    web.CoreWebView2.Navigate(pathOrUrl);
                else
                    _pendingUrl = pathOrUrl;
            }
        }

        /// <summary>
        /// Reload re-reads the page from its source and drops in-page edits, so the dirty mark is
        /// cleared to match.
        /// </summary>
        public void Reload()
        {
            // A tab with a file reloads from that file, as InitializeAsync navigates to it; the
            // control may hold a page made from a string (the welcome page, the split view).
            if (!string.IsNullOrEmpty(CurrentFilePath))
                web.CoreWebView2.Navigate(new Uri(CurrentFilePath).AbsoluteUri);
            else
                web.Reload();
            this.IsDirty = false;
            parentForm.UpdateWindowTitle();
        }

        /// <summary>
        /// Throws if the control has no Source yet, because AbsoluteUri is read directly from it.
        /// </summary>
        public string GetCurrentSourceUrl()
        {
            return web.Source.AbsoluteUri;
        }

        //=================Load default page==========================

        private void LoadDefaultHtml()
        {

            // Add CSS to show borderless tables (red outlines)
            string html = @"<!DOCTYPE html>
                <html>
                <head><title>New Page</title>
                <style>
                    table:not([border]), table[border='0'] { outline: 1px dashed red; }
                    /* Only show outline on td if table doesn't have border AND td doesn't have border */
                    table:not([border]) td:not([style*='border']):not(.cell-selected), 
                    table[border='0'] td:not([style*='border']):not(.cell-selected) { outline: 1px dashed red; }
                    div:not([style*='border']):not(.table-control-btn) { outline: 1px dashed red; } 
                </style>
                </head>
                <body style='font-family:Segoe UI; background-color:#a00000; padding:20px;'>
                    <h1 style='color:#f4f4f4;'>Welcome To Rectify!</h1>
                    <p style='color:#f4f4f4;'>:D</p>
                </body>
                </html>";

            web.CoreWebView2.NavigateToString(html);
        }

        private void CoreWebView2_WebResourceRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The lowercased copy is only for matching prefixes and hosts; the case check below
            // parses the original e.Request.Uri, because lowercasing would erase the casing it
            // compares.
            string url = e.Request.Uri.ToLower();

            // Block remote font requests
            if (url.Contains("fonts-cdn.example/graphics/fonts/"))
            {
                // Setting e.Response answers the request locally with a 403 and no body, so
                // nothing is fetched from the network.
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
                return;
            }

            // Strict Case Sensitivity for Local Files
            // WebView2 (Chromium) is case-insensitive by default on Windows.
            // We must check if the file exists with an EXACT match.
            if (url.StartsWith("file://"))
            {
                try
                {
                    Uri localUri = new Uri(e.Request.Uri);
                    if (System.IO.File.Exists(localUri.LocalPath))
                    {
                        // Double-check casing at the OS level
                        string folder = System.IO.Path.GetDirectoryName(localUri.LocalPath);
                        string filename = System.IO.Path.GetFileName(localUri.LocalPath);

                        // Exact match check
                        string[] files = System.IO.Directory.GetFiles(folder, System.IO.Path.GetFileName(localUri.LocalPath));
                        bool exactMatch = false;
                        foreach (var f in files)
                        {
                            if (System.IO.Path.GetFileName(f).Equals(filename, StringComparison.Ordinal))
                            {
                                exactMatch = true;
                                break;
                            }
                        }

                        // Leaving e.Response unset lets the request go ahead normally. Only an
                        // existing file whose on-disk name differs by letter case gets the 404.
                        if (!exactMatch)
                        {
                            // File exists but casing is wrong (e.g. .css vs .CSS)
                            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Case Mismatch", "");
                        }
                    }
                }
                catch { }
            }
        }



    }












}
