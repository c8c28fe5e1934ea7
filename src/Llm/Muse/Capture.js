// One expression. ReadMuseViewsAsync runs it alone and reads its value as a MuseSnapshot with
// case-sensitive names (Url, Messages: Sequence, Role, Response, ResponseMarkdown, HistoryMedia).
// The image snapshot and the thread export run it after DomMarkdown.js and read the lower-case
// turns, busy and editorReady; domMarkdown then also hands the asked-for turns' pictures and files
// to the export helpers. Run alone, the small converter below stands in for it.
(() => {
  const markdown = (node) => {
    if (node.nodeType === 3) return node.nodeValue.replace(/\s+/g, ' ');
    if (node.nodeType !== 1) return '';
    const tag = node.tagName.toLowerCase();
    const inner = () => [...node.childNodes].map(markdown).join('');
    if (/^(script|style|button|svg|textarea)$/.test(tag)) return '';
    if (/^h[1-6]$/.test(tag)) return '\n\n' + '#'.repeat(+tag[1]) + ' ' + inner().trim() + '\n\n';
    if (tag === 'p') return '\n\n' + inner().trim() + '\n\n';
    if (tag === 'div') return '\n' + inner() + '\n';
    if (tag === 'br') return '\n';
    if (tag === 'strong' || tag === 'b') return '**' + inner().trim() + '**';
    if (tag === 'em' || tag === 'i') return '*' + inner().trim() + '*';
    if (tag === 'pre') return '\n\n```\n' + node.innerText.replace(/\n$/, '') + '\n```\n\n';
    if (tag === 'code') return '`' + node.textContent + '`';
    if (tag === 'a') return '[' + inner().trim() + '](' + node.href + ')';
    // Inline data images would put whole files into the text, so only web addresses are kept.
    if (tag === 'img') return /^https:/.test(node.src) ? '![' + (node.alt || '図・画像') + '](' + node.src + ')' : '（図・画像）';
    if (tag === 'li') {
      const list = node.parentElement;
      return '\n' + (list && list.tagName === 'OL' ? [...list.children].indexOf(node) + 1 + '. ' : '- ') + inner().trim();
    }
    if (tag === 'ul' || tag === 'ol') return '\n' + inner() + '\n\n';
    return inner();
  };
  const found = [...document.querySelectorAll('[data-message-author-role],[data-role="user"],[data-role="assistant"]')];
  // A message nested in another match belongs to it, so only the outermost matches count.
  const nodes = found.filter((n) => !found.some((o) => o !== n && o.contains(n)));
  const messages = nodes.map((n, index) => {
    const role = /^(user|human)$/i.test(n.getAttribute('data-message-author-role') || n.getAttribute('data-role') || '') ? 'user' : 'assistant';
    const text = (n.innerText || '').trim();
    const md = typeof domMarkdown === 'function' ? domMarkdown(n, text)
      : markdown(n).replace(/[ \t]+\n/g, '\n').replace(/\n{3,}/g, '\n\n').trim();
    // The text is also the key the image snapshot is asked for, so it marks the messages with media.
    const media = role === 'assistant' && !!n.querySelector('img, a[download]');
    const box = n.getBoundingClientRect();
    return { Sequence: index, Role: role, Response: text, ResponseMarkdown: md || null, HistoryMedia: media ? text : null, top: box.top, bottom: box.bottom };
  }).filter((m) => m.Response);
  return {
    Url: location.href,
    Messages: messages.map(({ top, bottom, ...m }) => m),
    // The thread export asks for each turn's position while it scrolls.
    turns: messages.map((m) => ({ key: m.Response, prompt: '', response: m.Response, responseMarkdown: m.ResponseMarkdown, role: m.Role,
      ...(window.__melronexExportGeometry ? { top: m.top, bottom: m.bottom } : {}) })),
    busy: !!document.querySelector('button[aria-label*="Stop" i],button[aria-label*="停止"]'),
    editorReady: !!document.querySelector('textarea,[contenteditable="true"]'),
    error: null
  };
})()
