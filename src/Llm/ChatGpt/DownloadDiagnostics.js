// A failed generated-file download shows only as a toast on the page. While the host clicks a
// file, new toasts are read for 20 s and reported as melronex-file-diagnostic, so the log tells
// why the download never started.
(() => {
    window.__melronexStartFileDiagnostics = (nonce, id) => {
        const selector = '[role="alert"], [role="status"], [data-testid*="toast" i], .toast-root';
        const old = new Set(document.querySelectorAll(selector)), sent = new Set();
        const codes = [[/期限|expired/i, 'file-expired'], [/後で|later/i, 'retry-later'], [/失敗|できません|failed|couldn.t|unable/i, 'download-failed']];
        const check = () => {
            for (const toast of document.querySelectorAll(selector)) {
                if (old.has(toast)) continue;
                const code = codes.find(([pattern]) => pattern.test(toast.innerText || ''))?.[1];
                if (code && !sent.has(code)) {
                    sent.add(code);
                    window.chrome?.webview?.postMessage({ type: 'melronex-file-diagnostic', nonce, id, code });
                }
            }
        };
        const observer = new MutationObserver(check);
        observer.observe(document.body, { childList: true, subtree: true, characterData: true });
        setTimeout(() => observer.disconnect(), 20000);
    };
})();
