// Page helpers for generated files in answers. Each file element gets a data-melronex-file-id and
// a melronex-generated-file message; BrowserFileCapture clicks it, caches the download and answers
// with melronex-generated-file-result. MainWindow deletes these globals after each run.
(() => {
    const nonce = window.__melronexFileNonce, items = new Map(), waiting = new Map();
    const webview = window.chrome?.webview;
    const listener = event => {
        // A later run has its own nonce, so this run's listener removes itself.
        if (window.__melronexFileNonce !== nonce) { webview.removeEventListener('message', listener); return; }
        const m = event.data;
        if (m?.type !== 'melronex-generated-file-result' || m.nonce !== nonce || !waiting.has(m.id)) return;
        waiting.get(m.id)(m);
        waiting.delete(m.id);
    };
    webview?.addEventListener('message', listener);
    window.__melronexExportAttachment = (el, name, key, kind) => {
        let id = el.getAttribute('data-melronex-file-id');
        if (!id || !items.has(id)) {
            id = crypto.randomUUID();
            el.setAttribute('data-melronex-file-id', id);
            const ready = new Promise(done => {
                waiting.set(id, m => done({ id, name, key: m.key ?? null, error: m.error ?? null }));
                // A file button's address is the page itself; the host tells buttons apart by name.
                webview.postMessage({ type: 'melronex-generated-file', nonce, id, name, kind,
                    href: kind === 'button' ? location.href : el.href, context: String(key ?? '').slice(0, 100) });
            }).catch(() => ({ id, name, key: null, error: 'download-unavailable' }));
            items.set(id, { name, ready });
        }
        return '[' + name.replace(/[[\]]/g, '\\$&') + '](melronex-file:' + id + ')';
    };
    // The ThreadAttachment entries the given Markdown refers to, each settled within ms.
    window.__melronexThreadAttachments = {
        take: (text, ms) => Promise.all([...items].filter(([id]) => text.includes('(melronex-file:' + id + ')'))
            .map(([id, item]) => Promise.race([item.ready, new Promise(done => setTimeout(() => done({ id, name: item.name, key: null, error: 'download-timeout' }), ms))])))
    };
})();
