/*
 * Connects the WebView2 editing page to the WinForms host through text messages in both
 * directions. The page posts commands, either bare keywords or a keyword followed by
 * pipe-separated fields, which the two message handlers turn into tab actions on the parent form,
 * modal property dialogs or updates to the cursor flags; dialog results go back to the page as
 * UPDATE_ messages. Those flags (cell selected, cursor in a table, cursor on a link, selection)
 * are what the context-menu handler reads to decide which custom items to insert. Split view is
 * filled by running a serialising script after navigation, and saving runs a similar script,
 * cleans the markup and writes it while isSaving and a paused file watcher keep dirty notices and
 * file events quiet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

public partial class Test2 : Form
{
    public partial class EditorTab : TabPage
    {
        /// <summary>
        /// Runs on every context-menu request, so the custom items are created fresh and chosen
        /// from the flags as they stand at that moment; each item, when picked, calls a named
        /// function in the page.
        /// </summary>
        private void CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
            CoreWebView2ContextMenuItem addEditLinkItem = web.CoreWebView2.Environment.CreateContextMenuItem("Add/Edit Link", null, CoreWebView2ContextMenuItemKind.Command);
            addEditLinkItem.CustomItemSelected += (s, ex) => web.ExecuteScriptAsync("handleLinkContextMenu();");

            CoreWebView2ContextMenuItem removeLinkItem = web.CoreWebView2.Environment.CreateContextMenuItem("Remove Link", null, CoreWebView2ContextMenuItemKind.Command);
            removeLinkItem.CustomItemSelected += (s, ex) => web.ExecuteScriptAsync("removeLink();");

            CoreWebView2ContextMenuItem mergeRightItem = web.CoreWebView2.Environment.CreateContextMenuItem("Merge Cell Right", null, CoreWebView2ContextMenuItemKind.Command);
            mergeRightItem.CustomItemSelected += (s, ex) => web.ExecuteScriptAsync("mergeCellRight();");

            CoreWebView2ContextMenuItem splitCellItem = web.CoreWebView2.Environment.CreateContextMenuItem("Split Cell", null, CoreWebView2ContextMenuItemKind.Command);
            splitCellItem.CustomItemSelected += (s, ex) => web.ExecuteScriptAsync("splitCell();");

            CoreWebView2ContextMenuItem propertiesItem = web.CoreWebView2.Environment.CreateContextMenuItem("Table/Cell Properties...", null, CoreWebView2ContextMenuItemKind.Command);
            propertiesItem.CustomItemSelected += (s, ex) => web.ExecuteScriptAsync("openUnifiedProperties();");

            CoreWebView2ContextMenuItem selectTableItem = web.CoreWebView2.Environment.CreateContextMenuItem("Select Table", null, CoreWebView2ContextMenuItemKind.Command);
            selectTableItem.CustomItemSelected += (s, ex) => web.ExecuteScriptAsync("selectTable();");
            // Finds the first built-in item whose label contains Inspect; if there is none, the
            // custom items are appended to the end of the menu instead.
            int inspectIndex = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Label.Contains("Inspect")) { inspectIndex = i; break; }
            }

            // Table commands show when a cell is selected or the cursor is in a table. Add/Edit
            // Link also shows for any selection, while Remove Link needs the cursor on a link.
            bool showTableActions = IsCellSelected || _isCursorInTable;
            bool showLinkAction = _isCursorOnLink;
            bool showLinkHeader = _hasSelection || _isCursorOnLink;

            if (inspectIndex != -1)
            {
                // Every insert uses the same index, so each one pushes the earlier ones down. With
                // Inspect at 3 and all flags set, the final order is Add/Edit, Remove, Merge,
                // Split, Properties, Select Table, separator, with Inspect moved to index 10.
                int insertPos = inspectIndex;
                items.Insert(insertPos, web.CoreWebView2.Environment.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));

                if (showTableActions)
                {
                    items.Insert(insertPos, selectTableItem);
                    items.Insert(insertPos, propertiesItem);
                    items.Insert(insertPos, splitCellItem);
                    items.Insert(insertPos, mergeRightItem);
                }
                if (showLinkAction) items.Insert(insertPos, removeLinkItem);
                if (showLinkHeader) items.Insert(insertPos, addEditLinkItem);
            }
            else
            {
                // Appending at Count gives the same item order as the other branch, but the
                // separator comes first, right after the built-in items. In both branches the
                // separator is added even when no custom item qualifies.
                items.Insert(items.Count, web.CoreWebView2.Environment.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
                if (showLinkHeader) items.Insert(items.Count, addEditLinkItem);
                if (showLinkAction) items.Insert(items.Count, removeLinkItem);
                if (showTableActions)
                {
                    items.Insert(items.Count, mergeRightItem);
                    items.Insert(items.Count, splitCellItem);
                    items.Insert(items.Count, propertiesItem);
                    items.Insert(items.Count, selectTableItem);
                }
            }
        }

        /// <summary>
        /// The message is read as the plain string the page posted, so escaped characters such as
        /// backslashes and quotes come through as they were sent.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Most of these messages are also handled by Web_WebMessageReceived; here the
            // tab-cycling keys match by prefix, so trailing text after them is accepted.
            string msg = e.TryGetWebMessageAsString();
            // UNDOSTEP_ADDED refreshes the split panel only when it is open, and RESET_DIRTY is
            // accepted and ignored.
            if (msg == "UNDOSTEP_ADDED")
            {
                if (isSplitViewOpen) UpdateHtmlPanel(false);
                return;
            }
            else if (msg == "RESET_DIRTY")
            {
                return;
            }
            else if (msg.StartsWith("KEY_NEXT_TAB")) this.parentForm.Invoke(new Action(() => this.parentForm.CycleTab(true)));
            else if (msg.StartsWith("KEY_PREV_TAB")) this.parentForm.Invoke(new Action(() => this.parentForm.CycleTab(false)));
            else if (msg == "KEY_RELOAD") parentForm.Invoke(new Action(() => this.parentForm.ReloadTab()));
            else if (msg == "KEY_CLOSE_TAB") this.parentForm.Invoke(new Action(() => this.parentForm.CloseSelectedTabAndSelectNext()));
            else if (msg.StartsWith("STATE_CELL|"))
            {
                // Only the field after the first pipe counts: true in any letter case selects, and
                // any other value clears. The message must carry that field.
                IsCellSelected = msg.Split('|')[1].ToLower() == "true";
            }
            else if (msg.StartsWith("STATE_UPDATE|"))
            {
                // Expects STATE_UPDATE|inTable|onLink with an optional fourth selection field.
                // bool.Parse accepts true or false in any case and throws on anything else. For
                // STATE_UPDATE|true|false the cursor is in a table, not on a link, and the
                // selection flag keeps its earlier value.
                var parts = msg.Split('|');
                _isCursorInTable = bool.Parse(parts[1]);
                _isCursorOnLink = bool.Parse(parts[2]);
                if (parts.Length > 3) _hasSelection = bool.Parse(parts[3]);
                // RequestClassList runs whenever the selection flag is set, whether it was set by
                // this message or left over from an earlier one.
                if (_hasSelection) RequestClassList();
            }

            else if (msg.StartsWith("TITLE_UPDATED|"))
            {
                // Split keeps only the text up to the next pipe as the title.
                PageTitle = msg.Split('|')[1];
                parentForm.UpdateWindowTitle();
            }

            else if (msg.StartsWith("OPEN_LINK|"))
            {
                // An empty URL field is ignored; otherwise the parent form opens it in a new tab
                // on its own UI thread.
                var url = msg.Split('|')[1];
                if (!string.IsNullOrEmpty(url))
                    parentForm.Invoke(new Action(() => { parentForm.OpenUrlInNewTabAndSelect(url); }));
            }
            
else if (msg.StartsWith("EDIT_IMG|"))
            {
                var p = msg.Split('|');
                // An unsaved tab has no directory, so the dialog gets an empty base directory.
                string baseDir = !string.IsNullOrEmpty(CurrentFilePath) ? Path.GetDirectoryName(CurrentFilePath) : "";
                // Fields one to five go to the dialog in the order posted. The dialog is modal and
                // disposed when it closes, and only OK sends the edited values back as UPDATE_IMG
                // with the same five-field layout.
                using (var d = new ImagePropertiesForm(p[1], p[2], p[3], p[4], p[5], baseDir, GetImageDimensions, isDark))
                {
                    if (d.ShowDialog() == DialogResult.OK)
                        web.CoreWebView2.PostWebMessageAsString("UPDATE_IMG|" + d.ImgSrc + "|" + d.ImgWidth + "|" + d.ImgHeight + "|" + d.ImgHref + "|" + d.ImgTarget);
                }
            }
        }

        /// <summary>
        /// Does nothing unless split view is open. A tab tagged LARGE_FILE_LOAD gets five attempts
        /// 100 ms apart and other tabs get one, to wait out a document that is still loading.
        /// </summary>
        private async void Web_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (isSplitViewOpen)
            {
                string html = null;
                bool retry = (this.Tag?.ToString() == "LARGE_FILE_LOAD");
                int attempts = retry ? 5 : 1;

                // The script reports NOT_READY while the document is still loading.
                string script = @"(function() {
                if (document.readyState === 'loading') return 'NOT_READY';
                if (!document || !document.documentElement) return null;
                
                let c = document.documentElement.cloneNode(true);
                let s = c.querySelector('#editor-style'); if(s) s.remove();
                c.querySelectorAll('.table-control-btn').forEach(b=>b.remove());
                c.querySelectorAll('.cell-selected, .img-selected, .broken-img').forEach(el=>{
                    el.classList.remove('cell-selected','img-selected','broken-img');
                    if(el.classList.length===0) el.removeAttribute('class'); 
                });

                let dt = document.doctype;
                let dtString = '';
                if (dt) { dtString = '<!DOCTYPE ' + dt.name + (dt.publicId ? ' PUBLIC ""' + dt.publicId + '""' : '') + (dt.systemId ? ' ""' + dt.systemId + '""' : '') + '>'; }
                return dtString + '\n' + c.outerHTML; 
            })();";

                for (int i = 0; i < attempts; i++)
                {
                    // On a large load, pending window messages are pumped before each attempt.
                    if (retry) Application.DoEvents();
                    try
                    {
                        // ExecuteScriptAsync returns JSON: a string comes back quoted with
                        // escapes, and a JavaScript null comes back as the text null. Stripping
                        // the quotes and unescaping turns the quoted NOT_READY into plain
                        // NOT_READY, which then fails the check below.
                        html = await web.CoreWebView2.ExecuteScriptAsync(script);
                        if (html != null)
                        {
                            if (html.StartsWith("\"") && html.EndsWith("\"")) html = html.Substring(1, html.Length - 2);
                            html = Regex.Unescape(html);
                        }

                        // A result counts only when it is not null in either form, not NOT_READY
                        // and not empty. A thrown error is swallowed and uses up one attempt.
                        if (html != "null" && html != "\"null\"" && html != "NOT_READY" && !string.IsNullOrEmpty(html))
                            break;
                    }
                    catch { }

                    // Without retry the loop stops after one try, whatever the outcome.
                    if (!retry) break;
                    await Task.Delay(100);
                }

                // The same test is repeated because the loop can also end by running out of
                // attempts.
                if (html != "null" && html != "\"null\"" && html != "NOT_READY" && !string.IsNullOrEmpty(html))
                {
                    try
                    {
                        // The text box is written on the UI thread and only when its text differs.
                        // ignoreRichTextBoxChange is raised just for that assignment, and a failed
                        // Invoke is swallowed.
                        this.Invoke(new Action(() =>
                        {
                            if (this.htmlRichTextBox.Text != html)
                            {
                                this.ignoreRichTextBoxChange = true;
                                this.htmlRichTextBox.Text = html;
                                this.ignoreRichTextBoxChange = false;
                            }
                        }));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Main dispatcher for page messages: exact keywords for keys and state, keyword-and-pipe
        /// prefixes for data. Dialog results are answered through PostWebMessageAsString.
        /// </summary>
        private void Web_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg = e.TryGetWebMessageAsString();
            if (msg == "SYNC_SPLIT_VIEW")
            {
                // Stopping and then starting restarts the timer's interval, so a burst of sync
                // requests produces one tick after the last one.
                syncDebounceTimer.Stop();
                syncDebounceTimer.Start();
            }
            else if (msg == "SPLIT_UPDATE_COMPLETE")
            {
                // Split view has pushed its edits into the page, so the tab becomes dirty and the
                // pending-changes flag is cleared.
                IsDirty = true;
                parentForm.UpdateWindowTitle();
                _splitViewPendingChanges = false;
            }
            else if (msg == "DIRTY_STATE")
            {
                // Dirty notices are ignored while SaveHtmlToFile is writing, because it keeps
                // isSaving set until the dirty flag has been cleared.
                if (!isSaving)
                {
                    IsDirty = true;
                    parentForm.UpdateWindowTitle();
                    
                    // Refresh split view if it's open and has changes (important for logo upload etc)
                    if (isSplitViewOpen)
                    {
                        UpdateHtmlPanel(false);
                    }
                }
            }
            else if (msg == "UNDOSTEP_ADDED")
            {
                if (isSplitViewOpen) UpdateHtmlPanel(false);
            }
            else if (msg == "KEY_SAVE") SaveHtmlToFile();
            else if (msg == "KEY_OPEN") parentForm.Invoke(new Action(() => parentForm.openButton.PerformClick()));
            else if (msg == "KEY_OPEN_URL") parentForm.Invoke(new Action(() => parentForm.OpenUrlInNewTab()));
            else if (msg == "KEY_NEW_TAB") parentForm.Invoke(new Action(() => parentForm.newTabButton.PerformClick()));
            else if (msg == "KEY_NEXT_TAB") parentForm.Invoke(new Action(() => parentForm.CycleTab(true)));
            else if (msg == "KEY_PREV_TAB") parentForm.Invoke(new Action(() => parentForm.CycleTab(false)));
            else if (msg == "KEY_RELOAD") parentForm.Invoke(new Action(() => parentForm.ReloadTab()));
            else if (msg == "KEY_CLOSE_TAB") parentForm.Invoke(new Action(() => parentForm.CloseSelectedTabAndSelectNext()));
            else if (msg.StartsWith("STATE_CELL|"))
            {
                // Same parsing as in the other handler: only true, in any case, selects.
                IsCellSelected = msg.Split('|')[1].ToLower() == "true";
            }
            else if (msg.StartsWith("STATE_UPDATE|"))
            {
                // Same layout and parsing as in the other handler, including the optional fourth
                // field.
                var parts = msg.Split('|');
                _isCursorInTable = bool.Parse(parts[1]);
                _isCursorOnLink = bool.Parse(parts[2]);
                if (parts.Length > 3) _hasSelection = bool.Parse(parts[3]);
                if (_hasSelection) RequestClassList();
            }
            
            else if (msg.StartsWith("TITLE_UPDATED|"))
            {
                PageTitle = msg.Split('|')[1];
                parentForm.UpdateWindowTitle();
            }

            else if (msg.StartsWith("OPEN_LINK|"))
            {
                var url = msg.Split('|')[1];
                if (!string.IsNullOrEmpty(url))
                    parentForm.Invoke(new Action(() => { parentForm.OpenUrlInNewTabAndSelect(url); }));
            }
            
else if (msg.StartsWith("EDIT_IMG|"))
            {
                var p = msg.Split('|');
                string baseDir = !string.IsNullOrEmpty(CurrentFilePath) ? Path.GetDirectoryName(CurrentFilePath) : "";
                using (var d = new ImagePropertiesForm(p[1], p[2], p[3], p[4], p[5], baseDir, GetImageDimensions, isDark))
                {
                    if (d.ShowDialog() == DialogResult.OK)
                        web.CoreWebView2.PostWebMessageAsString("UPDATE_IMG|" + d.ImgSrc + "|" + d.ImgWidth + "|" + d.ImgHeight + "|" + d.ImgHref + "|" + d.ImgTarget);
                }
            }
            else if (msg.StartsWith("EDIT_PROPS|"))
            {
                var p = msg.Split('|');
                // Fields seven to nine must be integers for tblIdx, rowIdx and cellIdx, or
                // int.Parse throws. Fields one to six pass through as text.
                int tblIdx = int.Parse(p[7]), rowIdx = int.Parse(p[8]), cellIdx = int.Parse(p[9]);
                // The dialog also receives the WebView itself. On OK the six result values go back
                // as UPDATE_PROPS in the order CW, CH, CV, CHA, TW, TH.
                using (var d = new UnifiedPropertiesForm(p[1], p[2], p[3], p[4], p[5], p[6], tblIdx, rowIdx, cellIdx, this.web, isDark))
                {
                    if (d.ShowDialog() == DialogResult.OK)
                        web.CoreWebView2.PostWebMessageAsString("UPDATE_PROPS|" + d.CW + "|" + d.CH + "|" + d.CV + "|" + d.CHA + "|" + d.TW + "|" + d.TH);
                }
            }
            else if (msg.StartsWith("EDIT_LINK|"))
            {
                var p = msg.Split('|');
                // The three fields go to the link dialog; on OK its href, target and text return
                // to the page as UPDATE_LINK.
                using (var d = new LinkPropertiesForm(p[1], p[2], p[3], isDark))
                {
                    if (d.ShowDialog() == DialogResult.OK)
                        web.CoreWebView2.PostWebMessageAsString("UPDATE_LINK|" + d.LinkHref + "|" + d.LinkTarget + "|" + d.LinkText);
                }
            }
            else if (msg == "removeLink();") web.ExecuteScriptAsync("removeLink()");
            else if (msg == "mergeCellRight();") web.ExecuteScriptAsync("mergeCellRight()");
            else if (msg == "splitCell();") web.ExecuteScriptAsync("splitCell()");
            else if (msg == "openUnifiedProperties();") web.ExecuteScriptAsync("openUnifiedProperties()");
            else if (msg == "selectTable();") web.ExecuteScriptAsync("selectTable()");
        }

        public void ExecuteClass(string className)
        {
            // The class name is placed inside single quotes with no escaping, and the whole
            // command is run in the page as a script.
            string script = string.Format("applyClass('{0}');", className);
            // The script task is not awaited, so this returns before applyClass has run.
            web.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Contains no await, so ParseHtmlClasses runs synchronously on the caller's thread before
        /// this returns.
        /// </summary>
        public async void RequestClassList()
        {
            ParseHtmlClasses();
        }

        public void SetPageTitleDirty()
        {
            IsDirty = true;
            parentForm.UpdateWindowTitle();
        }

        /// <summary>
        /// A tab with no file path is handed to Save, which asks for one. The script disconnects
        /// the page's observer, reindexes the table, then serialises a copy with editor-only
        /// styles, buttons and selection classes removed.
        /// </summary>
        public async void SaveHtmlToFile()
        {
            // The path is read once, so the file written is the one that was current when the save
            // began.
            string currentPath = CurrentFilePath;
            if (string.IsNullOrEmpty(currentPath))
            {
                Save();
                return;
            }

            string script = @"(function() {
                if(observer) observer.disconnect();
                try {
                    if(typeof myTable !== 'undefined' && myTable) {
                        myTable.refreshDom();
                        myTable.indexTable(true);
                    } else if(document.querySelectorAll('table').length > 0) {
                        var table = document.querySelectorAll('table')[0];
                        if(typeof nv !== 'undefined' && nv) {
                            for(var i=0; i<table.rows.length; i++) {
                                var tCells = table.rows[i].cells;
                                for(var j=0; j<tCells.length; j++)
                                    tCells[j].nvFlag = 0;
                            }
                            nv.indexTable(table, true, false, false);
                        }
                    }
                } catch(e) {} 
                var d = document.documentElement.cloneNode(true);
                d.querySelectorAll('#editor-style, #editor-css').forEach(s=>s.remove());
                d.querySelectorAll('.table-control-btn').forEach(b=>b.remove());
                d.querySelectorAll('.cell-selected').forEach(el=>{
                    el.classList.remove('cell-selected');
                    if(el.classList.length === 0) el.removeAttribute('class');
                });
                d.querySelectorAll('.img-selected').forEach(el=>{
                    el.classList.remove('img-selected');
                    if(el.classList.length === 0) el.removeAttribute('class');
                });
                d.querySelectorAll('.broken-img').forEach(el=>{
                    el.classList.remove('broken-img');
                    if(el.classList.length === 0) el.removeAttribute('class');
                });
                let doct = document.doctype;
                let doctStr = doct ? `<!DOCTYPE ${doct.name} ${doct.publicId ? 'PUBLIC ""' + doct.publicId + '""' : ''} ${doct.systemId ? '""' + doct.systemId + '""' : ''}>` : '';
                return doctStr + '\n' + d.outerHTML; 
            })();";

            try
            {
                // A script error or a failed call lands in the outer catch and nothing is written;
                // a null result is skipped the same way.
                string result = await web.CoreWebView2.ExecuteScriptAsync(script);
                if (result != "null" && result != "\"null\"")
                {
                    // The JSON string is unquoted and unescaped as in Web_NavigationCompleted.
                    if (result.StartsWith("\"") && result.EndsWith("\"")) result = result.Substring(1, result.Length - 2);
                    result = Regex.Unescape(result);
                    // These replacements act on the whole text. Removing an attribute leaves a
                    // space before the bracket, which the following step collapses: a td tag with
                    // an empty class becomes td with a trailing space, then a plain td tag.
                    result = result.Replace("class=\"\"", "");
                    result = result.Replace("target=\"_self\"", "");
                    result = result.Replace(" >", ">");
                    result = result.Replace("style=\"\"", "");
                    try
                    {
                        // Dirty notices and file events stay off while the file is written.
                        isSaving = true;
                        // isSaving and the paused watcher are set before the write, so neither the
                        // page's DIRTY_STATE nor the file change caused by this write is acted on.
                        if (watcher != null) watcher.EnableRaisingEvents = false;
                        File.WriteAllText(currentPath, result);
                        // On the UI thread the tab is marked clean and the page is sent
                        // RESET_DIRTY. Only after that are isSaving and the watcher restored.
                        Action uiUpdate = () => {
                            IsDirty = false;
                            parentForm.UpdateWindowTitle();
                            web.CoreWebView2.PostWebMessageAsString("RESET_DIRTY");
                            isSaving = false; 
                            if (watcher != null) { watcher.EnableRaisingEvents = true; } // Resume watcher only after save
                        };
                        this.Invoke(uiUpdate);
                    }
                    catch (Exception ex)
                    {
                        // On a write error the user is told and both guards are undone, so the tab
                        // stays dirty.
                        MessageBox.Show("File Save Error: " + ex.Message);
                        isSaving = false;
                        if (watcher != null) watcher.EnableRaisingEvents = true;
                    }
                }
            }
            catch { }
        }

        public void SetPageTitle(string t)
        {
            // The page receives SET_TITLE first, and then the tab's own title and the window
            // caption follow.
            web.CoreWebView2.PostWebMessageAsString("SET_TITLE|" + t);
            PageTitle = t;
            parentForm.UpdateWindowTitle();
        }

        /// <summary>
        /// Posts the value as it is, after ALIGN|.
        /// </summary>
        public void ExecuteAlign(string a) { web.CoreWebView2.PostWebMessageAsString("ALIGN|" + a); }

        private async Task<Tuple<int, int>> GetImageDimensionsAsync(string input)
        {
            try
            {
                // Backslashes are doubled first, so the backslashes added for quotes and line
                // breaks are not doubled again: C:\a's becomes C:\\a\'s inside the single-quoted
                // literal.
                string jsInput = input == null ? "" : input.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
                // A path starting with / has its backslashes turned to slashes. Either source loads
                // in a new Image, so the page's own images are left alone, and the promise
                // resolves to width|height or to Error. ExecuteScriptAsync does not wait for a
                // promise, so the answer is kept in window.imageSize and read until it is there.
                string scr = "window.imageSize = null; { let src = '" + jsInput + "'; if(src.startsWith('/')) src = src.replace(/\\\\/g, '/'); new Promise(resolve => { var img = new Image(); img.onload = () => resolve(img.naturalWidth + '|' + img.naturalHeight); img.onerror = () => resolve('Error'); img.src = src; }).then(r => window.imageSize = r); }";
                string result = await web.CoreWebView2.ExecuteScriptAsync(scr);
                // Polls every 50 ms, up to 100 times or about five seconds, until a reply is a
                // quoted string. While window.imageSize is still null the reply is the text null,
                // so polling goes on.
                for (int i = 0; i < 100 && result != null && !result.StartsWith("\""); i++)
                {
                    await Task.Delay(50);
                    result = await web.CoreWebView2.ExecuteScriptAsync("window.imageSize");
                }
                // A reply such as 640|480 is unquoted and split into width and height. Error has
                // no pipe, so it returns null, as do a timeout and any exception.
                if (result != null && result.Contains("|"))
                {
                    string[] parts = result.Trim('"').Split('|');
                    return new Tuple<int, int>(int.Parse(parts[0]), int.Parse(parts[1]));
                }
            }
            catch { }
            return null;
        }
    }
}
