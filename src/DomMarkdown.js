// Helpers the capture scripts share. They run as statements inside the function body that then
// returns the capture expression, so none of them becomes a page global.
// Screen-reader labels ("あなたのプロンプト", "You said"), buttons, icons and Gemini's thinking panel
// are not conversation text. A display: contents wrapper has no box, so checkVisibility() says
// false although its children show.
const domHidden = el => el.matches('script,style,noscript,template,button,mat-icon,model-thoughts,[hidden],.cdk-visually-hidden,.sr-only,.visually-hidden,.code-block-decoration')
    || (el.checkVisibility ? !el.checkVisibility() && el.ownerDocument.defaultView.getComputedStyle(el).display !== 'contents' : false);
const domBlocks = new Set(['p', 'div', 'section', 'article', 'header', 'footer', 'main', 'figure', 'figcaption', 'details', 'summary', 'dl', 'dt', 'dd']);
const domCollapse = value => String(value ?? '').replace(/\s+/g, ' ').trim();
const domWanted = (list, key) => list === true || (Array.isArray(list) && list.includes(key));
// File links the host may fetch (GeneratedFileCache.AllowedLink and SafeName decide in the end).
const domFileName = a => {
    let leaf = a.href.split(/[?#]/)[0].split('/').pop() || '';
    try { leaf = decodeURIComponent(leaf); } catch { }
    const name = (a.getAttribute('download') || leaf || a.innerText || '').trim();
    const allowed = /\.(md|markdown|pdf|docx|xlsx|pptx|csv|txt|json|html|svg|zip|png|jpe?g|webp|gif|avif|bmp|tiff?)$/i.test(name);
    return allowed && (/^(sandbox|blob|data):/.test(a.href) || (a.origin === location.origin && (a.hasAttribute('download') || a.pathname.includes('/files/')))) ? name : null;
};

// Markdown (or plain text when plain is true) of a response. key is the turn's key: images and
// files are handed to the export helpers only for the turns the DOM image run asked for.
function domMarkdown(root, key, plain) {
    const images = !plain && window.__melronexExportImage && domWanted(window.__melronexImageTurnKeys, key);
    const files = !plain && window.__melronexExportAttachment && domWanted(window.__melronexAttachmentTurnKeys, key);
    const block = text => text.trim() ? '\n\n' + text.trim() + '\n\n' : '';
    const inner = (node, pre) => [...node.childNodes].map(child => walk(child, pre)).join('');
    const keeps = el => /^pre|break-spaces/.test(el.ownerDocument.defaultView.getComputedStyle(el).whiteSpace);
    const wrap = (mark, text) => plain || !text.trim() ? text : mark + text.trim() + mark;
    function walk(node, pre) {
        if (node.nodeType === 3) return pre ? node.data : node.data.replace(/\s+/g, ' ');
        if (node.nodeType !== 1) return '';
        const tag = node.localName;
        // ChatGPT's generated-file rows hold a download button, so they are read before buttons
        // are skipped.
        if (node.matches('[class~="group/resource-row"]')) {
            const button = [...node.querySelectorAll('button')].find(b => /^(ファイルをダウンロード|Download file)$/i.test(b.getAttribute('aria-label') || ''));
            const name = node.innerText.split('\n').map(line => line.trim()).find(Boolean) || 'file';
            if (button && files) return block(window.__melronexExportAttachment(button, name, key, 'button'));
            return block(plain ? name : '[ファイル: ' + name + ']');
        }
        if (domHidden(node)) return '';
        // Typed questions keep their line breaks through CSS (pre-wrap), not through markup.
        pre = pre || keeps(node);
        // Gemini shows each line of a question as its own .query-text-line paragraph.
        if (node.matches('.query-text-line')) return inner(node, pre).replace(/\n$/, '') + '\n';
        if (node.matches('.katex')) {
            const tex = node.querySelector('annotation[encoding="application/x-tex"]')?.textContent;
            if (tex) return node.closest('.katex-display') ? block('$$' + tex + '$$') : '$' + tex + '$';
        }
        if (node.hasAttribute('data-math')) {
            const tex = node.getAttribute('data-math');
            return node.matches('.math-block,div') ? block('$$' + tex + '$$') : '$' + tex + '$';
        }
        const small = () => { const box = node.getBoundingClientRect(); return box.width < 32 || box.height < 32; };
        switch (tag) {
            case 'br': return '\n';
            case 'hr': return plain ? '\n' : block('---');
            case 'h1': case 'h2': case 'h3': case 'h4': case 'h5': case 'h6':
                return block((plain ? '' : '#'.repeat(+tag[1]) + ' ') + domCollapse(inner(node)));
            case 'strong': case 'b': return wrap('**', inner(node, pre));
            case 'em': case 'i': return wrap('*', inner(node, pre));
            case 'del': case 's': return wrap('~~', inner(node, pre));
            case 'code': return wrap('`', node.textContent);
            case 'pre': {
                const code = node.querySelector('code') || node;
                const body = code.textContent.replace(/\n$/, '');
                const lang = (code.className.match(/language-([\w+#.-]+)/) || [])[1]
                    || domCollapse(node.closest('code-block')?.querySelector('.code-block-decoration span')?.textContent) || '';
                if (plain) return block(body);
                const svg = images && window.__melronexExportSvgSource && (/^(svg|xml|html)$/i.test(lang) && /^\s*(<\?xml[^>]*>\s*)?<svg[\s>]/i.test(body))
                    ? '\n\n' + window.__melronexExportSvgSource(body, key) : '';
                return block('```' + lang.toLowerCase() + '\n' + body + '\n```' + svg);
            }
            case 'ul': case 'ol': {
                const start = Number(node.getAttribute('start') || 1);
                return block([...node.children].filter(li => li.localName === 'li').map((li, i) => {
                    const mark = tag === 'ol' ? (start + i) + '. ' : '- ';
                    return mark + inner(li).trim().replace(/\n\s*\n/g, '\n').replace(/\n/g, '\n' + ' '.repeat(mark.length));
                }).join('\n'));
            }
            case 'li': return block('- ' + inner(node).trim());
            case 'blockquote': return block(plain ? inner(node) : inner(node).trim().replace(/^/gm, '> '));
            case 'a': {
                const text = domCollapse(inner(node)), name = domFileName(node);
                if (name && files) return window.__melronexExportAttachment(node, name, key, 'link');
                return plain || !/^https?:/.test(node.href) || !text ? text : '[' + text.replace(/[[\]]/g, '\\$&') + '](' + node.href + ')';
            }
            case 'img': {
                if (small()) return '';
                const alt = domCollapse(node.alt) || '画像';
                if (images) return window.__melronexExportImage(node, key);
                return plain || !/^https?:/.test(node.currentSrc || node.src) ? '[画像: ' + alt + ']' : '![' + alt + '](' + (node.currentSrc || node.src) + ')';
            }
            case 'svg': case 'canvas': return images && !small() ? window.__melronexExportImage(node, key) : '';
            case 'table': {
                const rows = [...node.querySelectorAll('tr')].map(tr => [...tr.children].map(cell => domCollapse(inner(cell)).replace(/\|/g, plain ? '|' : '\\|')));
                if (!rows.length) return '';
                if (plain) return block(rows.map(row => row.join('\t')).join('\n'));
                // Merged cells cannot be written as a Markdown table, so an export renders them
                // as a picture of the table.
                if (images && node.querySelector('[colspan]:not([colspan="1"]),[rowspan]:not([rowspan="1"])')) return block(window.__melronexExportImage(node, key));
                const width = Math.max(...rows.map(row => row.length));
                const line = row => '| ' + [...row, ...Array(width - row.length).fill('')].join(' | ') + ' |';
                return block([line(rows[0]), line(Array(width).fill('---')), ...rows.slice(1).map(line)].join('\n'));
            }
        }
        return domBlocks.has(tag) ? block(inner(node, pre)) : inner(node, pre);
    }
    return inner(root, keeps(root)).replace(/[ \t]+\n/g, '\n').replace(/\n{3,}/g, '\n\n').trim();
}
const domText = el => el ? domMarkdown(el, null, true) : '';

// http(s) links of a response, in page order, without repeats.
function domLinks(roots) {
    const seen = new Set();
    return roots.flatMap(root => [...root.querySelectorAll('a[href]')])
        .filter(a => /^https?:/.test(a.href) && !domHidden(a) && !seen.has(a.href) && seen.add(a.href))
        .map(a => ({ text: domCollapse(a.innerText) || null, url: a.href }));
}

// One turn: the question element and the answer elements that follow it. With
// __melronexExportGeometry set, the turn also carries its position for the thread export.
function domTurn(key, promptEl, responseEls) {
    const responses = responseEls.filter(Boolean);
    const turn = {
        key: String(key), prompt: domText(promptEl), userPrompt: null,
        response: responses.map(domText).filter(Boolean).join('\n\n'),
        responseMarkdown: responses.length ? responses.map(el => domMarkdown(el, String(key))).filter(Boolean).join('\n\n') : null,
        responseLinks: domLinks(responses), submission: null, role: null
    };
    if (window.__melronexExportGeometry) {
        turn.top = promptEl.getBoundingClientRect().top;
        turn.bottom = (responses[responses.length - 1] || promptEl).getBoundingClientRect().bottom;
    }
    return turn;
}

// Pairs each user message with the messages after it up to the next user message.
const domPairs = (messages, isUser) => messages.reduce((pairs, el) => {
    if (isUser(el)) pairs.push({ user: el, answers: [] });
    else if (pairs.length) pairs[pairs.length - 1].answers.push(el);
    return pairs;
}, []);

// The finished GeminiSnapshot. A turn whose question is exactly a known submission's sent text is
// linked to it; the newest turn wins so one submission is never linked twice.
function domSnapshot(turns, busy, editorReady, diagnostics, sessionKey) {
    const known = Array.isArray(window.__melronexKnownSubmissions) ? window.__melronexKnownSubmissions : [];
    const used = new Set();
    const kept = turns.filter(turn => turn.prompt.trim());
    for (const turn of [...kept].reverse()) {
        const match = known.filter(s => !used.has(s.SubmissionId) && domCollapse(s.SubmittedPrompt) && domCollapse(s.SubmittedPrompt) === domCollapse(turn.prompt));
        if (match.length !== 1) continue;
        const s = match[0];
        used.add(s.SubmissionId);
        turn.userPrompt = s.UserPrompt ?? null;
        turn.submission = { submissionId: s.SubmissionId, userPrompt: s.UserPrompt, addedPrompt: s.AddedPrompt, submittedPrompt: s.SubmittedPrompt, promptTemplateVersion: s.PromptTemplateVersion, status: 'MatchedOnPage', createdAt: null };
    }
    return { error: null, url: location.href, turns: kept, busy: !!busy, editorReady: !!editorReady, diagnostics: diagnostics || null, sessionKey: sessionKey ?? null };
}
const domError = (message, diagnostics) => ({ error: message, url: location.href, turns: [], busy: false, editorReady: false, diagnostics: diagnostics || null, sessionKey: null });
// A stop control shows while the site is still writing an answer.
const domBusy = doc => !!doc.querySelector('button[data-testid="stop-button"],button[aria-label*="Stop" i],button[aria-label*="停止"],button[aria-label*="中止"]');
