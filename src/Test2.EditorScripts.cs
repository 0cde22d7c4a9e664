/*
 * Turns each page that finishes loading in an editor tab's WebView2 control into an editable HTML
 * document, by running four scripts in a fixed order and then refreshing the split panel if it is
 * open. The first script turns on design mode. The second adds highlight and outline styles. The
 * third hooks split-view sync. The fourth is a large script that keeps undo and redo snapshots,
 * watches edits, and handles keys, clicks, copy and paste for table cells, images and links. Page
 * and host exchange plain strings, with fields separated by '|', through
 * chrome.webview.postMessage and the webview's 'message' event.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;

public partial class Test2 : Form
{
    public partial class EditorTab : TabPage
    {
        /// <summary>
        /// Runs after each completed navigation (the opened file, the welcome page, a reload, the
        /// split view's NavigateToString), because every new document starts without the editor's
        /// design mode, styles and scripts. The handler is async void, so an exception thrown by
        /// one of the awaited scripts is not returned to the caller and goes to the UI thread's
        /// handler instead. The four injections run in order, each one awaited: design mode first,
        /// then the styles, then the split-view hooks, then the editing scripts. Later scripts add
        /// listeners to a document that by then is already editable.
        /// </summary>
        private async void InjectEditorScripts(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // When the navigation fails the handler returns before any injection, so the page is
            // left with no design mode, no styles, no undo history and no message hooks. Every
            // later call that posts a message into the page then finds none of its listeners
            // present.
            if (!e.IsSuccess)
            {
                // Returning here leaves the whole async method, so the split-panel refresh at the
                // end is skipped as well. That refresh only runs after all four scripts have been
                // awaited.
                return;
            }

                // Script to turn on design mode and fix common issues
                await web.ExecuteScriptAsync("document.designMode = 'on';");
                
                // Initial Setup: Inject Styles
                string js = @"var style = document.createElement('style'); style.id = 'editor-style'; style.textContent = `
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
        `; document.head.appendChild(style);";
        // The style element is given the id 'editor-style', and the mutation observer in the last
        // script ignores any mutation whose target has that id. The element is placed in the head,
        // while undo snapshots capture only document.body.innerHTML, so undo and redo never remove
        // these rules. The rules only affect how the page looks in the editor: dashed red outlines
        // on borderless tables, cells, divs and paragraphs, blue markers for the cell-selected and
        // img-selected classes, and absolutely positioned table buttons. An image that fails to
        // load and is narrower than 25px gets the broken-img class and is drawn at least 25px
        // square.
        await web.ExecuteScriptAsync(js);

        // Hook to sync the split view on mouse down and focus
        string clickScript = @"
                window.addEventListener('mousedown', function() { window.chrome.webview.postMessage('SYNC_SPLIT_VIEW'); }, true);
                window.addEventListener('focus', function() { window.chrome.webview.postMessage('SYNC_SPLIT_VIEW'); }, true);
            ";
        // Both listeners are registered on window with capture set to true. They therefore run
        // before the document-level handlers in the later script, and they see focus events from
        // any element even though focus does not bubble. A right-click on a cell therefore sends
        // SYNC_SPLIT_VIEW before the cell-selection handler marks the cell. The listener fires on
        // every mousedown and every focus, so the host can receive this message many times in a
        // row.
        await web.ExecuteScriptAsync(clickScript);

        // Advanced Event Hooks
        string scripts = @"
                let undoHistory = [];
                let redoHistory = [];
                let observer;
                let lastSelectedCell = null;
                let inputTimer = null;

                function getSelectionData() {
                    let sel = window.getSelection();
                    if (sel.rangeCount > 0) {
                        let range = sel.getRangeAt(0);
                        let startNode = range.startContainer;
                        let startOffset = range.startOffset;
                        let path = [];
                        let curr = startNode;
                        while (curr && curr !== document.body) {
                            let parent = curr.parentNode;
                            if (!parent) break;
                            let index = Array.prototype.indexOf.call(parent.childNodes, curr);
                            path.push(index);
                            curr = parent;
                        }
                        return { path: path.reverse(), offset: startOffset };
                    }
                    return null;
                }

                function restoreSelection(data) {
                    if (!data) return;
                    let curr = document.body;
                    for (let i = 0; i < data.path.length; i++) {
                        if (curr.childNodes[data.path[i]]) {
                            curr = curr.childNodes[data.path[i]];
                        } else {
                            return; 
                        }
                    }
                    let range = document.createRange();
                    try {
                        range.setStart(curr, data.offset);
                        range.collapse(true);
                        let sel = window.getSelection();
                        sel.removeAllRanges();
                        sel.addRange(range);
                    } catch(e) {}
                }

                // Initial State
                undoHistory.push({ 
                    html: document.body.innerHTML, 
                    title: document.title, 
                    sel: null 
                });

                function addUndoStep() {
                    undoHistory.push({ 
                        html: document.body.innerHTML, 
                        title: document.title, 
                        sel: getSelectionData() 
                    });
                    redoHistory = [];
                    if(undoHistory.length > 150) undoHistory.shift();
                    window.chrome.webview.postMessage('UNDOSTEP_ADDED'); 
                    window.chrome.webview.postMessage('DIRTY_STATE');
                }
                
                document.addEventListener('input', function() {
                     if(inputTimer) clearTimeout(inputTimer);
                     inputTimer = setTimeout(() => {
                         addUndoStep();
                     }, 500);
                     window.chrome.webview.postMessage('DIRTY_STATE');
                });
                
                // Detection of class for dropdown
                document.addEventListener('selectionchange', function() {
                     let sel = window.getSelection();
                     let isTable = false;
                     let isLink = false;
                     let hasSel = false;
                     let cls = '';
                     if (sel.rangeCount > 0) {
                         hasSel = !sel.isCollapsed;
                         let node = sel.anchorNode;
                         if(node) {
                             let el = node.nodeType === 1 ? node : node.parentElement;
                             if(el.closest('table')) isTable = true;
                             if(el.closest('a')) isLink = true;
                             
                             let parent = node.nodeType === 3 ? node.parentNode : node;
                             while(parent && parent.tagName !== 'TD' && parent.tagName !== 'DIV' && parent.tagName !== 'BODY') {
                                 if(parent.className) cls = parent.className; // capture nearest class?
                                 parent = parent.parentNode;
                             }
                             if(parent && parent.className && !cls) cls = parent.className;
                         }
                     }
                     window.chrome.webview.postMessage('STATE_UPDATE|'+isTable+'|'+isLink+'|'+hasSel);
                     window.chrome.webview.postMessage('STATE_CLASS|'+cls);
                });


                if(observer) observer.disconnect();
                observer = new MutationObserver((mutations) => {
                    let significant = false;
                    mutations.forEach(m => {
                        if(m.target.id === 'editor-style') return;
                        
                        // Ignore control buttons added to body
                        if(m.type === 'childList') {
                            for(let i=0; i<m.addedNodes.length; i++) {
                                let n = m.addedNodes[i];
                                if(n.nodeType === 1 && n.classList.contains('table-control-btn')) return;
                            }
                            for(let i=0; i<m.removedNodes.length; i++) {
                                let n = m.removedNodes[i];
                                if(n.nodeType === 1 && n.classList.contains('table-control-btn')) return;
                            }
                        }

                        // Ignore strictly cell/image selection classes
                        if(m.type === 'attributes' && m.attributeName === 'class') {
                            let oldC = m.oldValue || '';
                            let newC = m.target.className;
                            
                            // Check for broken img first
                            if(newC.includes('broken-img') && !oldC.includes('broken-img')) return;

                            // Remove selection classes to compare real changes
                            let oldClean = oldC.replace('img-selected','').replace('cell-selected','').trim();
                            let newClean = newC.replace('img-selected','').replace('cell-selected','').trim();
                            
                            if (oldClean === newClean) return;
                        }
                        significant = true;
                    });
                    if(significant) {
                         window.chrome.webview.postMessage('DIRTY_STATE');
                         if(!inputTimer) {
                            if(undoHistory.length > 0 && undoHistory[undoHistory.length-1].html !== document.body.innerHTML) {
                                addUndoStep();
                            }
                         }
                    }
                });
                observer.observe(document.body, { attributes: true, childList: true, subtree: true, characterData: true, attributeOldValue: true });

                function RectifyImages() {
                    document.querySelectorAll('img').forEach(img => {
                        if (img.style.width) img.removeAttribute('width');
                        if (img.style.height) img.removeAttribute('height');

                        let newStyle = img.getAttribute('style');
                        if (newStyle) {
                            newStyle = newStyle.trim().replace(/;$/, '');
                            if(newStyle.length === 0) img.removeAttribute('style');
                            else img.setAttribute('style', newStyle + ';');
                        }
                    });
                }

                document.querySelectorAll('img').forEach(img => {
                    img.onerror = function() { if(this.offsetWidth<25) this.classList.add('broken-img'); };
                    if(img.naturalWidth===0 && img.complete) img.onerror();
                });
                
                function undo() {
                    if(undoHistory.length > 1) {
                        let current = undoHistory.pop();
                        redoHistory.push(current);
                        
                        let prevState = undoHistory[undoHistory.length - 1];
                        document.body.innerHTML = prevState.html;
                        document.title = prevState.title;
                        if(prevState.sel) restoreSelection(prevState.sel);
                        window.chrome.webview.postMessage('TITLE_UPDATED|' + prevState.title);
window.chrome.webview.postMessage('UNDOSTEP_ADDED');
                    }
                }
                
                function redo() {
                    if(redoHistory.length > 0) {
                        let nextState = redoHistory.pop();
                        undoHistory.push(nextState);
                        
                        document.body.innerHTML = nextState.html;
                        document.title = nextState.title;
                        if(nextState.sel) restoreSelection(nextState.sel);
                        window.chrome.webview.postMessage('TITLE_UPDATED|' + nextState.title);
                        window.chrome.webview.postMessage('DIRTY_STATE');
                    }
                }

document.addEventListener('mousedown', function(e) {
    // 2 = Right Click
    if (e.button === 2) {
        // Check if we clicked a table cell (TD or TH)
        let cell = e.target.closest('td, th');
                        if (cell) {
                            e.preventDefault();
                            
                                if (lastSelectedCell != null) {
                                    removeTableControls();
                    lastSelectedCell = null;
                    document.querySelectorAll('.cell-selected').forEach(c => c.classList.remove('cell-selected'));
                    window.chrome.webview.postMessage('STATE_CELL|false');

                                }
                                    cell.classList.add('cell-selected');
                                    lastSelectedCell = cell;
                                    showTableControls(cell);
                                
                            
                            window.chrome.webview.postMessage('STATE_CELL|' + (document.querySelectorAll('.cell-selected').length > 0));
                            return;
                        }

    }
}, true);

                document.addEventListener('keydown', function(e) {
                    if (e.ctrlKey && e.key === 'z') { e.preventDefault(); undo(); return; }
                    if ((e.ctrlKey && e.key === 'y') || (e.ctrlKey && e.shiftKey && (e.key === 'Z' || e.key === 'z'))) { e.preventDefault(); redo(); return; }

                    if (e.key === 'Enter') {
                        e.preventDefault();
                        if (e.shiftKey) {
                            // Insert DIV correctly below the current container
                            let sel = window.getSelection();
                            if(sel.rangeCount > 0) {
                                let range = sel.getRangeAt(0);
                                let currentBlock = range.startContainer;
                                while(currentBlock && currentBlock.nodeName !== 'DIV' && currentBlock.nodeName !== 'P' && currentBlock.nodeName !== 'BODY') {
                                    currentBlock = currentBlock.parentNode;
                                }
                                
                                let div = document.createElement('div');
                                div.innerHTML = '<br>';
                                
                                if(currentBlock && currentBlock.nodeName !== 'BODY') {
                                    // Insert after current block
                                    if(currentBlock.nextSibling) {
                                        currentBlock.parentNode.insertBefore(div, currentBlock.nextSibling);
                                    } else {
                                        currentBlock.parentNode.appendChild(div);
                                    }
                                } else {
                                    // Just insert at range if no block found
                                    range.deleteContents();
                                    range.insertNode(div);
                                }
                                
                                // Move cursor into new div
                                range.setStart(div, 0);
                                range.collapse(true);
                                sel.removeAllRanges();
                                sel.addRange(range);
                            }
                        } else {
                            let sel = window.getSelection();
                            if(sel.rangeCount > 0) {
                                let range = sel.getRangeAt(0);
                                let br = document.createElement('br');
                                range.deleteContents();
                                range.insertNode(br);
                                range.setStartAfter(br);
                                range.setEndAfter(br);
                                let zws = document.createTextNode('\u200B');
                                range.insertNode(zws);
                                range.setStartAfter(zws);
                                range.setEndAfter(zws);
                                sel.removeAllRanges(); sel.addRange(range);
                            }
                        }
                        setTimeout(addUndoStep, 10);
                        return;
                    }
                    
                    if (e.key === 'Delete' || e.key === 'Backspace') {
                        let sel = document.querySelectorAll('.cell-selected');
                        if (sel.length > 0) {
                            let tbl = sel[0].closest('table');
                            let totalCells = tbl.querySelectorAll('td, th').length;
                            if(sel.length == totalCells) {
                                e.preventDefault();
                                tbl.remove();
                                addUndoStep();
                                return;
                            }
                        }
                        
                        let s = window.getSelection();
                        if(s.rangeCount > 0 && !s.isCollapsed) {
                             // If selection spans entire text of a block but we don't want to delete the block (container)
                             // check if common ancestor is a cell or div and we selected all text
                             let r = s.getRangeAt(0);
                             let container = r.commonAncestorContainer;
                             if(container.nodeType === 3) container = container.parentNode;
                             
                             if(container.tagName === 'TD' || container.tagName === 'TH' || container.tagName === 'DIV') {
                                 if(r.toString().trim() === container.innerText.trim()) {
                                     // User selected all text in cell/div
                                     e.preventDefault();
                                     document.execCommand('delete');
                                     return;
                                 }
                             }
                        }
                    }

                    if (e.ctrlKey && e.key === 'p') { e.preventDefault(); return; }

                    if (e.ctrlKey && !e.shiftKey && e.key === 's') { e.preventDefault(); window.chrome.webview.postMessage('KEY_SAVE'); }
                    if (e.ctrlKey && !e.shiftKey && e.key === 'o') { e.preventDefault(); window.chrome.webview.postMessage('KEY_OPEN'); }
                    if (e.ctrlKey && e.shiftKey && (e.key === 'L' || e.key === 'l')) { e.preventDefault(); window.chrome.webview.postMessage('KEY_OPEN_URL'); }
                    if (e.ctrlKey && !e.shiftKey && e.key === 't') { e.preventDefault(); window.chrome.webview.postMessage('KEY_NEW_TAB'); }
                    if (e.ctrlKey && !e.shiftKey && e.key === 'r') { e.preventDefault(); window.chrome.webview.postMessage('KEY_RELOAD'); }
                    if (e.ctrlKey && e.key === 'R') { e.preventDefault(); window.chrome.webview.postMessage('KEY_RELOAD'); }
                    if (e.ctrlKey && !e.shiftKey && (e.key === 'w' || e.key === 'W')) { e.preventDefault(); window.chrome.webview.postMessage('KEY_CLOSE_TAB'); }
                    
                    if (e.ctrlKey && e.key === 'Tab') {
                        e.preventDefault();
                        window.chrome.webview.postMessage(e.shiftKey ? 'KEY_PREV_TAB' : 'KEY_NEXT_TAB');
                    }
                    
                    if (e.ctrlKey && e.key === 'l') { e.preventDefault(); handleLinkContextMenu(); }
                    
                    // Improved typing near links
                    if (!e.ctrlKey && !e.altKey && e.key.length === 1) {
                         let sel = window.getSelection();
                         if (sel.rangeCount > 0 && sel.isCollapsed) {
                             let node = sel.anchorNode;
                             let offset = sel.anchorOffset;
                             
                             // Detect if we are immediately after an anchor
                             // Case 1: In text node, offset at end, next sibling is A
                             if (node.nodeType === 3 && offset === node.nodeValue.length) {
                                 let next = node.nextSibling;
                                 if (next && next.nodeName === 'A') {
                                     e.preventDefault();
                                     let r = document.createRange();
                                     r.setStart(next, 0); r.collapse(true);
                                     sel.removeAllRanges(); sel.addRange(r);
                                     document.execCommand('insertText', false, e.key);
                                     return;
                                 }
                             }
                             // Case 2: In element, offset points to A
                             if (node.nodeType === 1) {
                                 let child = node.childNodes[offset];
                                 if (child && child.nodeName === 'A') {
                                     // Cursor is before child A
                                     e.preventDefault();
                                     let r = document.createRange();
                                     r.setStart(child, 0); r.collapse(true);
                                     sel.removeAllRanges(); sel.addRange(r);
                                     document.execCommand('insertText', false, e.key);
                                     return;
                                 }
                                 if (offset > 0) {
                                     let prev = node.childNodes[offset - 1];
                                     if (prev && prev.nodeName === 'A') {
                                         // Cursor is after prev A
                                         e.preventDefault();
                                         let r = document.createRange();
                                         r.selectNodeContents(prev); r.collapse(false);
                                         sel.removeAllRanges(); sel.addRange(r);
                                         document.execCommand('insertText', false, e.key);
                                         return;
                                     }
                                 }
                             }
                             // Case 3: In text node, offset 0, prev sibling is A
                             if (node.nodeType === 3 && offset === 0) {
                                 let prev = node.previousSibling;
                                 if (prev && prev.nodeName === 'A') {
                                     e.preventDefault();
                                     let r = document.createRange();
                                     r.selectNodeContents(prev); r.collapse(false);
                                     sel.removeAllRanges(); sel.addRange(r);
                                     document.execCommand('insertText', false, e.key);
                                     return;
                                 }
                             }
                         }
                    }
                });
                
                document.addEventListener('dblclick', function(e) {
                    if (e.target.tagName === 'IMG') {
                        let img = e.target;
                        let w = img.getAttribute('width') || img.width;
                        let h = img.getAttribute('height') || img.height;
                        let src = img.getAttribute('src');
                        let anchor = img.closest('a');
                        let href = anchor ? anchor.getAttribute('href') : '';
                        let target = anchor ? (anchor.getAttribute('target')||'') : '';
                        window.chrome.webview.postMessage('EDIT_IMG|'+src+'|'+w+'|'+h+'|'+href+'|'+target);
                        return;
                    }
                    
                    // Strict text selection on double click
                    //let sel = window.getSelection();
                    //if(sel.rangeCount > 0) {
                    //    let range = sel.getRangeAt(0);
                    //    let container = range.commonAncestorContainer;
                    //    if(container.nodeType === 1 || range.cloneContents().querySelector('*')) {
                    //       sel.collapseToStart();
                    //       sel.modify('extend', 'forward', 'word');
                    //    }
                    //}
                let anchor = e.target.closest('a');
                    if (anchor) {
                        let range = document.createRange();
                        range.selectNodeContents(anchor);
                        let sel = window.getSelection();
                        sel.removeAllRanges();
                        sel.addRange(range);
                        handleLinkContextMenu();
                    }

/*
let anchor = e.target.closest('a');
                    if (anchor) {
                        let range = document.createRange();
                        range.selectNodeContents(anchor);
                        let sel = window.getSelection();
                        sel.removeAllRanges();
                        sel.addRange(range);
                        handleLinkContextMenu();
                    } else {
                        let sel = window.getSelection();
                        if(sel.rangeCount > 0) {
                            let node = sel.anchorNode;
                            if(node.nodeType === 3) {
                                let parent = node.parentNode;
                                if(parent && (parent.tagName === 'SPAN' || parent.tagName === 'FONT' || parent.tagName === 'B' || parent.tagName === 'I')) {
                                    if(parent.innerText === node.nodeValue) {
                                         let range = document.createRange();
                                         range.selectNode(parent);
                                         sel.removeAllRanges();
                                         sel.addRange(range);
                                    }
                                }
                            }
                        }
}*/
                });

                document.addEventListener('copy', function(e) {
                    let selCell = document.querySelector('.cell-selected');
                    let selImg = document.querySelector('.img-selected');
                    
                    if (selImg) {
                         e.preventDefault();
                         let elementToCopy = selImg.closest('a') || selImg;
                         let htmlToCopy = elementToCopy.outerHTML.replace(/^\s+|\s+$/g, '');
                         e.clipboardData.setData('text/html', htmlToCopy);
                         return;
                    }

                    let sel = window.getSelection();
                    
                    /*// Copy text without containers
                    if (!selCell && !selImg && !sel.isCollapsed) {
                        e.preventDefault();
                        e.clipboardData.setData('text/plain', sel.toString());
                        
                        let range = sel.getRangeAt(0);
                        let frag = range.cloneContents();
                        
                        // Clean fragment of forbidden block tags if necessary or just wrap in a dummy div to get innerHTML
                        // But the requirement is: ""Only select text and any styles/spans... DONT SELECT TABLE CELLS OR DIV ELEMENTS""
                        // The cloneContents() returns the fragment. 
                        // If we create a temporary div and append the fragment, then get innerHTML:
                        // That gives us the raw content of the selection.
                        // However, standard browser copy might wrap it in the parent tag. 
                        // By doing this manually, we avoid the parent context.
                        
                        let div = document.createElement('div');
                        div.appendChild(frag);
                        
                        // Additional sanitation if needed to strip empty structural tags?
                        // For now, this returns exactly what was inside the range.
                        e.clipboardData.setData('text/html', div.innerHTML);
                        return;
                    }*/


                    if (selCell) {
                         e.preventDefault();
                         let tbl = selCell.closest('table');
                         
                         let cells = Array.from(document.querySelectorAll('.cell-selected'));
                         let rowsMap = new Map();
                         
                         cells.forEach(cell => {
                             let tr = cell.parentNode;
                             if (!rowsMap.has(tr)) rowsMap.set(tr, []);
                             rowsMap.get(tr).push(cell);
                         });

                         let rowsHtml = '';
                         rowsMap.forEach((rowCells) => {
                             rowsHtml += '<tr>' + rowCells.map(c => c.outerHTML).join('') + '</tr>';
                         });
                         
                         let attrs = '';
                         if(tbl) {
                             Array.from(tbl.attributes).forEach(a => {
                                 attrs += ' ' + a.name + '=""' + a.value + '""';
                             });
                         }

                         e.clipboardData.setData('text/html', '<table' + attrs + ' class=""rect-clipboard"">' + rowsHtml + '</table>');
                         e.clipboardData.setData('text/plain', Array.from(rowsMap.values()).map(r => r.map(c => c.innerText).join('\t')).join('\n'));
                    }
                });

                document.addEventListener('keydown', (e) => {
                    // Typing near links
                    if (e.key.length === 1 && !e.ctrlKey && !e.altKey) {
                        let sel = window.getSelection();
                        if (sel.rangeCount > 0 && sel.isCollapsed) {
                            let range = sel.getRangeAt(0);
                            let n = range.startContainer;
                            let o = range.startOffset;

                            // Check immediate right
                            if (n.nodeType === 3 && o === n.length) {
                                let next = n.nextSibling;
                                if (next && next.tagName === 'A') {
                                    e.preventDefault();
                                    let r = document.createRange();
                                    r.selectNodeContents(next); r.collapse(true);
                                    sel.removeAllRanges(); sel.addRange(r);
                                    document.execCommand('insertText', false, e.key);
                                    return;
                                }
                            }
                            // Check immediate left
                            if (n.nodeType === 3 && o === 0) {
                                let prev = n.previousSibling;
                                if (prev && prev.tagName === 'A') {
                                    e.preventDefault();
                                    let r = document.createRange();
                                    r.selectNodeContents(prev); r.collapse(false);
                                    sel.removeAllRanges(); sel.addRange(r);
                                    document.execCommand('insertText', false, e.key);
                                    return;
                                }
                            }
                            // Element context check
                            if (n.nodeType === 1) {
                                if (o < n.childNodes.length && n.childNodes[o].tagName === 'A') {
                                    e.preventDefault();
                                    let r = document.createRange();
                                    r.selectNodeContents(n.childNodes[o]); r.collapse(true);
                                    sel.removeAllRanges(); sel.addRange(r);
                                    document.execCommand('insertText', false, e.key);
                                    return;
                                }
                                if (o > 0 && n.childNodes[o-1].tagName === 'A') {
                                    e.preventDefault();
                                    let r = document.createRange();
                                    r.selectNodeContents(n.childNodes[o-1]); r.collapse(false);
                                    sel.removeAllRanges(); sel.addRange(r);
                                    document.execCommand('insertText', false, e.key);
                                    return;
                                }
                            }
                        }
                    }
                });
/* * Dropdown menu to apply a style/class
*/
const applyClass = (className) => {
    let sel = window.getSelection();
    if (sel.rangeCount > 0) {
        let range = sel.getRangeAt(0);
        
        // Find the nearest block parent of the selection
        let parent = range.commonAncestorContainer;
        if (parent.nodeType === 3) parent = parent.parentNode;
        
        while(parent && parent.tagName !== 'TD' && parent.tagName !== 'DIV' && parent.tagName !== 'BODY') {
            parent = parent.parentNode;
        }
        
        if (parent && parent.tagName !== 'BODY') {
             // If a block element is found, toggle the class on it
             parent.classList.toggle(className);
        } else {
             // Fallback: wrap selection in a new span/div with the class
             document.execCommand(""insertHTML"", false, ""<span class=\"""" + className + ""\"">"" + sel.toString() + ""</span>"");
        }
    }
    addUndoStep();
};

/* * Table/cell properties arrows (navigate while dialog is open)
* Right clicking once shouldn't select everything in a table cell.
*/
function selectCell(tblIdx, rowIdx, cellIdx) {
    let tbl = document.querySelectorAll('table')[tblIdx];
    if(!tbl) return 'ERROR|Table not found|' + tblIdx;

    let totalRows = tbl.rows.length;
    let newRowIdx = rowIdx;
    if (newRowIdx < 0) newRowIdx = totalRows - 1;
    if (newRowIdx >= totalRows) newRowIdx = 0;
    
    let row = tbl.rows[newRowIdx];
    if(!row) return 'ERROR|Row not found|' + tblIdx + '|' + newRowIdx;

    let totalCells = row.cells.length;
    let newCellIdx = cellIdx;
    if (newCellIdx < 0) newCellIdx = totalCells - 1;
    if (newCellIdx >= totalCells) newCellIdx = 0;
    
    let cell = row.cells[newCellIdx];
    if(!cell) return 'ERROR|Cell not found|' + tblIdx + '|' + newRowIdx + '|' + newCellIdx;
    
    // Deselect all cells
    document.querySelectorAll('.cell-selected').forEach(c => c.classList.remove('cell-selected'));
    
    // Select the new cell
    cell.classList.add('cell-selected');
    showTableControls(cell);
    
    return 'OK|'+tblIdx+'|'+newRowIdx+'|'+newCellIdx;
}


                document.addEventListener('paste', function(e) {
                    let selImg = document.querySelector('.img-selected');
                    if (selImg) {
                        e.preventDefault();
                        let html = e.clipboardData.getData('text/html');
                        let txt = e.clipboardData.getData('text/plain');
                        
                        let target = selImg.closest('a') || selImg;
                        let previousNode = target.previousSibling; 

                        if (html) { 
                            target.outerHTML = html; 
                            if (previousNode && previousNode.nodeType === 3) { 
                                previousNode.nodeValue = previousNode.nodeValue.replace(/\s+$/, '');
                            }
                        }
                        else if (txt) { 
                            target.replaceWith(txt); 
                            if (previousNode && previousNode.nodeType === 3) {
                                previousNode.nodeValue = previousNode.nodeValue.replace(/\s+$/, '');
                            }
                        }
                        
                        document.querySelectorAll('.img-selected').forEach(i=>i.classList.remove('img-selected'));
                        addUndoStep(); // Snapshot after paste
                        return;
                    }

                    let sel = window.getSelection();
                    if (sel.rangeCount > 0 && document.querySelectorAll('.cell-selected').length === 0) {
                         let html = e.clipboardData.getData('text/html');
                         if(html) {
                             if(html.includes('rect-clipboard') && !(sel.anchorNode.nodeType===1 ? sel.anchorNode : sel.anchorNode.parentElement).closest('table')) {
                                  e.preventDefault();
                                  let div = document.createElement('div'); div.innerHTML = html;
                                  document.execCommand('insertHTML', false, div.innerText);
                                  addUndoStep();
                                  return;
                             }
                         }
                    }

                    let selCells = document.querySelectorAll('.cell-selected');
                    if (selCells.length > 0) {
                        let html = e.clipboardData.getData('text/html');
                        if (html) {
                            e.preventDefault();
                            let div = document.createElement('div'); div.innerHTML = html;
                            let newTable = div.querySelector('table.rect-clipboard') || div.querySelector('table');
                            
                            let tbl = selCells[0].closest('table');
                            if(selCells.length == tbl.querySelectorAll('td,th').length && newTable) {
                                 tbl.outerHTML = newTable.outerHTML;
                                 addUndoStep();
                                 return;
                            }
                            
                            if(div.querySelector('table.rect-clipboard')) {
                                let t = div.querySelector('table.rect-clipboard');
                                t.classList.remove('rect-clipboard');
                                if(t.classList.length === 0) t.removeAttribute('class');
                            }
                            
                            let src = div.querySelector('table.rect-clipboard') ? div.querySelector('table.rect-clipboard').querySelectorAll('td,th') : div.querySelectorAll('td,th');
                            if(src.length===0) { document.execCommand('insertHTML', false, html); return; }
                            selCells.forEach((t, i) => {
                                let s = src[i % src.length];
                                t.innerHTML = s.innerHTML;
                                Array.from(s.attributes).forEach(a => { if(a.name!=='class') t.setAttribute(a.name, a.value); });
                                t.style.cssText += s.style.cssText;
                            });
                            addUndoStep();
removeTableControls();
                    lastSelectedCell = null;
                    document.querySelectorAll('.cell-selected').forEach(c => c.classList.remove('cell-selected'));
                    window.chrome.webview.postMessage('STATE_CELL|false');
                        }
                    } 
                });

                document.addEventListener('click', function(e) {
                    if (e.target.classList.contains('table-control-btn')) return;
                    
                    if (e.target.tagName === 'IMG') {
                        document.querySelectorAll('.img-selected').forEach(i=>i.classList.remove('img-selected'));
                        e.target.classList.add('img-selected');
                        return;
                    }
                    document.querySelectorAll('.img-selected').forEach(i=>i.classList.remove('img-selected'));

                    if (e.ctrlKey) {
                        let cell = e.target.closest('td, th');
                        if (cell) {
                            e.preventDefault();
                            if (e.shiftKey && lastSelectedCell && lastSelectedCell.closest('table') === cell.closest('table')) {
                                selectCellRange(lastSelectedCell, cell);
                            } else {
                                if (cell.classList.contains('cell-selected')) {
                                    cell.classList.remove('cell-selected');
                                    lastSelectedCell = null;
                                    if (document.querySelectorAll('.cell-selected').length === 0) removeTableControls();
                                } else {
                                    cell.classList.add('cell-selected');
                                    lastSelectedCell = cell;
                                    showTableControls(cell);
                                }
                            }
                            window.chrome.webview.postMessage('STATE_CELL|' + (document.querySelectorAll('.cell-selected').length > 0));
                            return;
                        }
                    }
                    removeTableControls();
                    lastSelectedCell = null;
                    document.querySelectorAll('.cell-selected').forEach(c => c.classList.remove('cell-selected'));
                    window.chrome.webview.postMessage('STATE_CELL|false');
                });

                function selectCellRange(startCell, endCell) {
                     let tbl = startCell.closest('table');
                     let rows = tbl.rows;
                     let r1 = startCell.parentElement.rowIndex;
                     let r2 = endCell.parentElement.rowIndex;
                     let c1 = startCell.cellIndex;
                     let c2 = endCell.cellIndex;

                     let rStart = Math.min(r1, r2);
                     let rEnd = Math.max(r1, r2);
                     let cStart = Math.min(c1, c2);
                     let cEnd = Math.max(c1, c2);

                     for(let i=rStart; i<=rEnd; i++) {
                         for(let j=cStart; j<=cEnd; j++) {
                             if(rows[i].cells[j]) rows[i].cells[j].classList.add('cell-selected');
                         }
                     }
                     showTableControls(endCell);
                }

                function removeTableControls() { document.querySelectorAll('.table-control-btn').forEach(b => b.remove()); }
                function showTableControls(cell) {
                    removeTableControls();
                    if (document.querySelectorAll('.cell-selected').length === 0) return;

                    let rect = cell.getBoundingClientRect();
                    let sx = window.pageXOffset; let sy = window.pageYOffset;
                    
                    let cx = rect.left + sx + (rect.width/2);
                    let cy = rect.top + sy - 20;
                    createBtn('◄', cx - 20, cy, 'btn-add', () => addCol(cell, 0));
                    createBtn('►', cx + 20, cy, 'btn-add', () => addCol(cell, 1));
                    createBtn('x', cx, cy, 'btn-del', () => delCol(cell));

                    let rx = rect.left + sx - 20;
                    let ry = rect.top + sy + (rect.height/2);
                    createBtn('▲', rx, ry - 20, 'btn-add', () => addRow(cell, 0));
                    createBtn('▼', rx, ry + 20, 'btn-add', () => addRow(cell, 1));
                    createBtn('x', rx, ry, 'btn-del', () => delRow(cell));
                }

                function createBtn(txt, x, y, cls, act) {
                    let b = document.createElement('div');
                    b.className = 'table-control-btn ' + cls;
                    b.innerText = txt;
                    b.contentEditable = 'false'; 
                    b.style.left = x + 'px'; b.style.top = y + 'px';
                    b.onclick = (e) => { e.preventDefault(); e.stopPropagation(); act(); removeTableControls(); addUndoStep(); };
                    document.body.appendChild(b);
                }

                function addRow(cell, off) {
                    let r = cell.parentElement;
                    let nr = r.cloneNode(true);
                    nr.querySelectorAll('td,th').forEach(c=>{ c.innerHTML='<br>'; c.classList.remove('cell-selected'); });
                    if(off===0) r.parentElement.insertBefore(nr, r); else r.parentElement.insertBefore(nr, r.nextSibling);
                }
                function delRow(cell) { cell.parentElement.remove(); }
                function addCol(cell, off) {
                    let idx = cell.cellIndex + off;
                    let tbl = cell.closest('table');
                    for(let i=0; i<tbl.rows.length; i++) {
                        let r = tbl.rows[i];
                        let nc = r.insertCell(idx);
                        nc.innerHTML='<br>';
                        let oc = r.cells[cell.cellIndex];
                        if(oc) { Array.from(oc.attributes).forEach(a=>{ if(a.name!=='class') nc.setAttribute(a.name, a.value); }); nc.style.cssText=oc.style.cssText; }
                    }
                }
                function delCol(cell) {
                    let idx = cell.cellIndex;
                    let tbl = cell.closest('table');
                    for(let i=0; i<tbl.rows.length; i++) { if(tbl.rows[i].cells[idx]) tbl.rows[i].deleteCell(idx); }
                }

                function mergeCellRight() {
                    let n = window.getSelection().anchorNode;
                    let sel = document.querySelector('.cell-selected') || (n.nodeType===1 ? n : n.parentElement).closest('td,th');
                    if(!sel) return;
                    let next = sel.nextElementSibling;
                    if(next) {
                        sel.innerHTML += next.innerHTML;
                        let cs = (parseInt(sel.getAttribute('colspan'))||1) + (parseInt(next.getAttribute('colspan'))||1);
                        sel.setAttribute('colspan', cs);
                        next.remove();
                        addUndoStep();
                    }
                }

                function splitCell() {
                    let n = window.getSelection().anchorNode;
                    let sel = document.querySelector('.cell-selected') || (n.nodeType===1 ? n : n.parentElement).closest('td,th');
                    if(!sel) return;
                    let cs = parseInt(sel.getAttribute('colspan')) || 1;
                    if(cs > 1) {
                        sel.removeAttribute('colspan'); 
                        for(let i=0; i < cs-1; i++) {
                           let c = sel.parentElement.insertCell(sel.cellIndex + 1);
                           c.innerHTML = '<br>';
                           Array.from(sel.attributes).forEach(a=>{ if(a.name!=='class'&&a.name!=='colspan') c.setAttribute(a.name, a.value); });
                        }
                        addUndoStep();
                    }
                }
                
                function removeLink() {
                    let sel = window.getSelection();
                    if(sel.rangeCount > 0 && sel.isCollapsed) {
                        // Expand to link
                        let a = sel.anchorNode.nodeType===1 ? sel.anchorNode.closest('a') : sel.anchorNode.parentElement.closest('a');
                        if(a) {
                            let r = document.createRange();
                            r.selectNode(a);
                            sel.removeAllRanges(); sel.addRange(r);
                        }
                    }
                    document.execCommand('unlink');
                    addUndoStep();
                }

                function openUnifiedProperties() {
                     let sel = document.querySelector('.cell-selected');
                     if(!sel) {
                         let s = window.getSelection();
                         if(s.rangeCount>0) {
                             let n = s.anchorNode;
                             let node = n.nodeType===1 ? n : n.parentElement;
                             sel = node.closest('td,th');
                         }
                     }
                     if(!sel) return;
                     let tbl = sel.closest('table');
                     let tbls = Array.from(document.querySelectorAll('table'));
                     let tblIdx = tbls.indexOf(tbl);
                     let rowIdx = sel.closest('tr').rowIndex;
                     let cellIdx = sel.cellIndex;

                     let cw = sel.style.width || sel.getAttribute('width') || '';
                     let ch = sel.style.height || sel.getAttribute('height') || '';
                     let cval = sel.getAttribute('valign') || sel.style.verticalAlign || '';
                     let chal = sel.getAttribute('align') || sel.style.textAlign || '';
                     let tw = tbl.style.width || tbl.getAttribute('width') || '';
                     let th = tbl.style.height || tbl.getAttribute('height') || '';
                     
                     window.chrome.webview.postMessage('EDIT_PROPS|'+cw+'|'+ch+'|'+cval+'|'+chal+'|'+tw+'|'+th+'|'+tblIdx+'|'+rowIdx+'|'+cellIdx);
                }

                function getCellProperties(tblIdx, rowIdx, cellIdx) {
                    let tbl = document.querySelectorAll('table')[tblIdx];
                    if(!tbl) return 'ERROR|Table not found';
                    
                    if (rowIdx < 0) rowIdx = tbl.rows.length - 1;
                    if (rowIdx >= tbl.rows.length) rowIdx = 0;
                    
                    let row = tbl.rows[rowIdx];
                    
                    if (cellIdx < 0) {
                         if (rowIdx > 0) {
                             rowIdx--;
                             row = tbl.rows[rowIdx];
                             cellIdx = row.cells.length - 1;
                         } else {
                             rowIdx = tbl.rows.length - 1;
                             row = tbl.rows[rowIdx];
                             cellIdx = row.cells.length - 1;
                         }
                    } else if (cellIdx >= row.cells.length) {
                         if (rowIdx < tbl.rows.length - 1) {
                             rowIdx++;
                             row = tbl.rows[rowIdx];
                             cellIdx = 0;
                         } else {
                             rowIdx = 0;
                             row = tbl.rows[rowIdx];
                             cellIdx = 0;
                         }
                    }

                    let cell = row.cells[cellIdx];
                    if(!cell) return 'ERROR|Cell not found';
                    
                    document.querySelectorAll('.cell-selected').forEach(c => c.classList.remove('cell-selected'));
                    cell.classList.add('cell-selected');
                    
                    showTableControls(cell);
                    window.chrome.webview.postMessage('STATE_CELL|true');

                    let cw = cell.style.width || cell.getAttribute('width') || '';
                    let ch = cell.style.height || cell.getAttribute('height') || '';
                    let cval = cell.getAttribute('valign') || cell.style.verticalAlign || '';
                    let chal = cell.getAttribute('align') || cell.style.textAlign || '';
                    let tw = tbl.style.width || tbl.getAttribute('width') || '';
                    let th = tbl.style.height || tbl.getAttribute('height') || '';

                    return 'PROP_DATA|'+cw+'|'+ch+'|'+cval+'|'+chal+'|'+tw+'|'+th+'|'+tblIdx+'|'+rowIdx+'|'+cell.cellIndex;
                }

                function selectTable() {
                     let sel = window.getSelection();
                     if(sel.rangeCount > 0) {
                         let n = sel.anchorNode;
                         let t = n.nodeType===1 ? n.closest('table') : n.parentElement.closest('table');
                         if(t) {
                             t.querySelectorAll('td, th').forEach(c => c.classList.add('cell-selected'));
                             showTableControls(t.rows[0].cells[0]);
                             window.chrome.webview.postMessage('STATE_CELL|true');
                         }
                     }
                }

                function handleLinkContextMenu() {
                     let sel = window.getSelection();
                     let anc = null;
                     if(sel.rangeCount>0) anc = (sel.anchorNode.nodeType===1?sel.anchorNode:sel.anchorNode.parentNode).closest('a');
                     let txt = sel.toString();
                     if(anc) txt = anc.innerText;
                     window.chrome.webview.postMessage('EDIT_LINK|'+(anc?anc.getAttribute('href'):'')+'|'+(anc?anc.target:'')+'|'+txt);
                }
                
                function setAlignment(a) {
                    document.execCommand(a, false, null);
                    let sel = window.getSelection();
                    if(sel.rangeCount>0 && sel.anchorNode.nodeType===3 && sel.anchorNode.parentNode===document.body) {
                        document.execCommand('formatBlock', false, 'div');
                    }
                    addUndoStep();
                }
                
                window.chrome.webview.addEventListener('message', e => {
                    let d = e.data;
                    if(d == 'RESET_DIRTY') {
                        if(inputTimer) clearTimeout(inputTimer);
                    }
                    if(d.startsWith('UPDATE_PROPS|')) {
                        let p = d.split('|');
                        let sel = document.querySelector('.cell-selected');
                        if(sel) {
                            if(p[1]) sel.setAttribute('width', p[1]); else sel.removeAttribute('width');
                            if(p[2]) sel.setAttribute('height', p[2]); else sel.removeAttribute('height');
                            if(p[3]) sel.setAttribute('valign', p[3]); else sel.removeAttribute('valign');
                            if(p[4]) { sel.style.textAlign = p[4]; sel.setAttribute('align', p[4]); } else { sel.style.textAlign = ''; sel.removeAttribute('align'); }
                            
                            let t = sel.closest('table');
                            if(p[5]) t.setAttribute('width', p[5]); else t.removeAttribute('width');
                            if(p[6]) t.setAttribute('height', p[6]); else t.removeAttribute('height');
                            addUndoStep();
                        }
                    }
                    if(d.startsWith('ALIGN|')) setAlignment(d.split('|')[1]);
                    
                    if(d.startsWith('UPDATE_IMG|')) {
                        let p = d.split('|');
                        let sel = document.querySelector('.img-selected'); 

                        if (sel && sel.tagName === 'IMG') {
                            sel.setAttribute('src', p[1]);
                            
                            if (sel.style.width || sel.style.height) {
                                if(p[2]) sel.style.width = p[2] + 'px';
                                if(p[3]) sel.style.height = p[3] + 'px';
                            } else {
                                sel.setAttribute('width', p[2]);
                                sel.setAttribute('height', p[3]);
                            }

                            let anchor = sel.closest('a');
                            let hasLink = !!p[4];
                            let newTarget = p[5] || '_self';
                            if (hasLink && !anchor) {
                                let newAnchor = document.createElement('a');
                                newAnchor.setAttribute('href', p[4]);
                                newAnchor.setAttribute('target', newTarget);
                                sel.parentNode.insertBefore(newAnchor, sel);
                                newAnchor.appendChild(sel);
                            } else if (anchor) {
                                if (hasLink) {
                                    anchor.setAttribute('href', p[4]);
                                    anchor.setAttribute('target', newTarget);
                                } else {
                                    anchor.parentNode.insertBefore(sel, anchor);
                                    anchor.remove();
                                }
                            }
                            RectifyImages();
                        } else {
                            let html = '<img src=""' + p[1] + '"" width=""' + p[2] + '"" height=""' + p[3] + '"">';
                            if(p[4]) html = '<a href=""' + p[4] + '"" target=""' + p[5] + '"">' + html + '</a>';
                            document.execCommand('insertHTML', false, html);
                        }
                        addUndoStep();
                    }
                    if(d.startsWith('UPDATE_LINK|')) {
                        let p = d.split('|');
                        if(!p[1]) { document.execCommand('unlink'); return; }
                        document.execCommand('createLink', false, p[1]);
                        let sel = window.getSelection();
                        let a = sel.anchorNode.parentElement.closest('a');
                        if(a && p[2]=='_blank') a.target='_blank';
                        addUndoStep();
                    }
                    if(d.startsWith('SET_TITLE|')) {
                        let t = d.split('|')[1];
                        document.title = t;
                        let te = document.querySelector('title');
                        if(te) te.innerText = t; else {
                           let n = document.createElement('title'); n.innerText=t; document.head.appendChild(n);
                        }
                        addUndoStep();
                    }
                });
            ";
                // Undo starts with one snapshot holding sel null. addUndoStep pushes a snapshot of
                // body HTML, title and caret path, clears the redo list, and drops the oldest
                // snapshot once there are more than 150, for example 151 becomes 150 after shift.
                // undo needs more than one entry, so the first snapshot is never popped. Typing
                // waits 500ms before taking a snapshot. The observer adds a snapshot only when
                // inputTimer is unset and the body HTML differs from the last snapshot. Changes
                // that only add or remove the selection classes, or that only add the table
                // buttons, are ignored.
                await web.ExecuteScriptAsync(scripts);

            // Because this check follows the four awaits, it runs only after the page is editable
            // and the editing script, with its host message listener, is in place. When navigation
            // fails, the early return above means this point is never reached.
            if (isSplitViewOpen) {
                // In a WinForms handler, the continuation after each await resumes on the UI
                // thread, so this call runs on the UI thread just like the start of the handler
                // did.
                UpdateHtmlPanel(true);
            }
        }
    }
}
