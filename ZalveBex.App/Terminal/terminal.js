// Joins xterm.js to TerminalControl. Posts: ready, input, size, copy, paste, search, link.
// Reads: output (base64 bytes), settings, focus, find, paste.
(function () {
  const host = window.chrome.webview;
  const term = new Terminal({ cursorBlink: false, allowProposedApi: true });
  const fit = new FitAddon.FitAddon();
  const search = new SearchAddon.SearchAddon();
  const post = (message) => host.postMessage(message);

  term.loadAddon(fit);
  term.loadAddon(search);
  term.loadAddon(new WebLinksAddon.WebLinksAddon((event, uri) => post({ kind: 'link', data: uri })));
  term.open(document.getElementById('terminal'));
  fit.fit();

  term.onData((data) => post({ kind: 'input', data: data }));
  term.onResize((size) => post({ kind: 'size', cols: size.cols, rows: size.rows }));
  window.addEventListener('resize', () => fit.fit());

  // Ctrl+Shift+C copies the selection, Ctrl+Shift+V asks the host for the clipboard, Ctrl+Shift+F
  // opens or closes the host's search bar.
  term.attachCustomKeyEventHandler((e) => {
    if (e.type !== 'keydown' || !e.ctrlKey || !e.shiftKey) return true;
    const key = e.key.toUpperCase();
    if (key === 'C') { if (term.hasSelection()) post({ kind: 'copy', data: term.getSelection() }); return false; }
    if (key === 'V') { post({ kind: 'paste' }); return false; }
    if (key === 'F') { post({ kind: 'search' }); return false; }
    return true;
  });

  host.addEventListener('message', (event) => {
    const message = event.data;
    switch (message.kind) {
      case 'output': {
        const binary = atob(message.data);
        const bytes = new Uint8Array(binary.length);
        for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
        term.write(bytes);
        break;
      }
      case 'settings':
        term.options.fontSize = message.fontSize;
        term.options.fontFamily = message.fontFamily;
        term.options.scrollback = message.scrollbackLines;
        term.options.cursorStyle = message.cursorStyle;
        term.options.cursorBlink = message.blinkCursor;
        term.options.theme = { cursor: message.theme };
        fit.fit();
        break;
      case 'focus':
        term.focus();
        break;
      case 'find':
        if (message.data) search.findNext(message.data); else search.clearDecorations();
        break;
      case 'paste':
        term.paste(message.data);
        break;
    }
  });

  post({ kind: 'ready', cols: term.cols, rows: term.rows });
})();
