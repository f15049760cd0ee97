// The snippet editor inside the app's WebView2: shows a snippet, reports every edit, and
// takes the app's colours and font list. It talks to the app only by web messages.
(() => {
  const editor = document.getElementById('editor');
  const fontPicker = document.getElementById('font');
  const post = message => window.chrome.webview.postMessage(message);

  // The id of the snippet text shown; every change carries it.
  let id = 0;
  // HTML snippets stay HTML; plain ones stay plain until they get formatting.
  let loadedAsHtml = false;
  // The selection in the editor, kept while the font picker has focus.
  let saved = null;

  // The same test as the app's: anything that looks like a tag.
  const looksLikeHtml = text => /<[a-zA-Z][^>]*>/.test(text);

  // The browser's own line structure in an editable area: these carry no formatting.
  const isLineElement = node => (node.nodeName === 'DIV' || node.nodeName === 'BR') && node.attributes.length === 0;

  function hasFormatting() {
    for (const node of editor.querySelectorAll('*')) {
      if (!isLineElement(node)) return true;
    }
    return false;
  }

  // Plain text: one line per line of the editor, without the trailing break a
  // line's own <br> adds.
  function plainText() {
    let text = '';
    for (const node of editor.childNodes) {
      if (node.nodeName === 'DIV') {
        if (text.length > 0 && !text.endsWith('\n')) text += '\n';
        const line = node.innerText;
        text += (line === '\n' ? '' : line.replace(/\n$/, '')) + '\n';
      } else if (node.nodeName === 'BR') {
        text += '\n';
      } else {
        text += node.textContent;
      }
    }
    return editor.lastChild && editor.lastChild.nodeName === 'DIV' ? text.replace(/\n$/, '') : text;
  }

  function changed() {
    // With no text or image left, what remains is the browser's empty line.
    const empty = editor.textContent === '' && !editor.querySelector('img');
    const formatted = loadedAsHtml || (!empty && hasFormatting());
    post({ type: 'change', id, html: empty ? '' : editor.innerHTML, plain: formatted ? null : empty ? '' : plainText() });
  }

  // What the HTML looks like where it's pasted: its source's line breaks are spaces there,
  // and whitespace between blocks shows nothing.
  function normalize(root) {
    const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
    const texts = [];
    while (walker.nextNode()) texts.push(walker.currentNode);
    for (const node of texts) {
      if (node.parentElement.closest('pre')) continue;
      if (/^\s*$/.test(node.data) && node.data.includes('\n')) node.remove();
      else node.data = node.data.replace(/[ \t]*[\r\n]+[ \t]*/g, ' ');
    }
  }

  function load(content) {
    loadedAsHtml = looksLikeHtml(content);
    editor.replaceChildren();
    if (loadedAsHtml) {
      editor.innerHTML = content;
      normalize(editor);
    } else {
      // One line per line, as the browser's editable area makes them.
      for (const line of content.replace(/\r\n?/g, '\n').split('\n')) {
        const div = document.createElement('div');
        div.append(line.length > 0 ? document.createTextNode(line) : document.createElement('br'));
        editor.append(div);
      }
    }
    saved = null;
  }

  function setFonts(fonts) {
    fontPicker.replaceChildren(new Option('Font', ''));
    for (const font of fonts) {
      const option = new Option(font, font);
      option.style.fontFamily = `"${font}"`;
      fontPicker.add(option);
    }
  }

  function setColors(accent, accentText) {
    document.documentElement.style.setProperty('--accent', accent);
    document.documentElement.style.setProperty('--accent-text', accentText);
  }

  document.addEventListener('selectionchange', () => {
    const selection = window.getSelection();
    if (selection.rangeCount > 0 && editor.contains(selection.anchorNode)) {
      saved = selection.getRangeAt(0).cloneRange();
    }
  });

  fontPicker.addEventListener('change', () => {
    const font = fontPicker.value;
    fontPicker.value = '';
    if (!font) return;
    editor.focus();
    if (saved) {
      const selection = window.getSelection();
      selection.removeAllRanges();
      selection.addRange(saved);
    }
    document.execCommand('styleWithCSS', false, true);
    document.execCommand('fontName', false, font);
  });

  editor.addEventListener('input', changed);

  document.addEventListener('keydown', e => {
    if ((e.ctrlKey || e.metaKey) && !e.altKey && e.key.toLowerCase() === 's') {
      e.preventDefault();
      post({ type: 'save' });
    }
  });

  window.chrome.webview.addEventListener('message', e => {
    const message = e.data;
    switch (message && message.type) {
      case 'load':
        id = message.id;
        load(message.content || '');
        break;
      case 'colors':
        setColors(message.accent, message.accentText);
        break;
      case 'fonts':
        setFonts(message.fonts || []);
        break;
    }
  });

  post({ type: 'ready' });
})();
