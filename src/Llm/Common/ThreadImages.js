// Page helpers that turn pictures in answers into ThreadMarkdownImage entries for the host:
// PNG data where the canvas allows it, otherwise HTML that ThreadTableImages renders to PNG.
// MainWindow deletes these globals after each run.
(() => {
    const items = new Map(), ids = new Map();
    const failed = (id, code) => ({ id, data: null, error: true, errorCode: code });
    const page = (body, style) => '<!doctype html><html><head><meta charset="utf-8"><style>body{margin:0;background:#fff;color:#000;font:14px/1.5 sans-serif}'
        + (style || '') + '</style></head><body><div data-melronex-render-root style="display:inline-block">' + body + '</div></body></html>';
    const size = el => { const box = el.getBoundingClientRect(); return { width: Math.ceil(box.width), height: Math.ceil(box.height) }; };
    const png = canvas => {
        const data = canvas.toDataURL('image/png').split(',')[1];
        // The host refuses PNG files over 18,000,000 bytes, which is 24,000,000 base64 characters.
        return data.length > 24000000 ? null : data;
    };
    function svg(id, source, box) {
        const number = name => Number((source.match(new RegExp('<svg[^>]*\\s' + name + '="([\\d.]+)(px)?"')) || [])[1]) || 0;
        const view = (source.match(/<svg[^>]*\sviewBox="[\d.-]+[\s,]+[\d.-]+[\s,]+([\d.]+)[\s,]+([\d.]+)"/) || []).slice(1).map(Number);
        const width = Math.min(4000, Math.ceil(box?.width || number('width') || view[0] || 800));
        const height = Math.min(4000, Math.ceil(box?.height || number('height') || view[1] || 600));
        return { id, data: null, html: page(source.replace(/^\s*<\?xml[^>]*>/, ''), '[data-melronex-render-root]>svg{display:block;width:' + width + 'px;height:' + height + 'px}'), width, height };
    }
    async function read(id, el) {
        if (el.localName === 'table') return { id, data: null, ...size(el),
            html: page(el.outerHTML, 'table{border-collapse:collapse}th,td{border:1px solid #999;padding:4px 8px;text-align:left;vertical-align:top}th{background:#eee}') };
        if (el.localName === 'svg') return svg(id, new XMLSerializer().serializeToString(el), size(el));
        if (el.localName === 'canvas') return { id, data: png(el), error: false };
        if (!el.complete || !el.naturalWidth) {
            el.loading = 'eager';
            await new Promise(done => {
                el.addEventListener('load', done, { once: true }); el.addEventListener('error', done, { once: true });
                setTimeout(done, 10000); if (el.complete && el.naturalWidth) done();
            });
        }
        if (!el.naturalWidth) return failed(id, 'image-unavailable');
        const scale = Math.min(1, 4096 / el.naturalWidth, 4096 / el.naturalHeight);
        const canvas = document.createElement('canvas');
        canvas.width = Math.max(1, Math.round(el.naturalWidth * scale));
        canvas.height = Math.max(1, Math.round(el.naturalHeight * scale));
        try {
            canvas.getContext('2d').drawImage(el, 0, 0, canvas.width, canvas.height);
            return { id, data: png(canvas) ?? null, error: false };
        } catch {
            // A picture from another origin taints the canvas. The host loads that one https
            // address in its renderer instead.
            const src = el.currentSrc || el.src;
            if (!/^https:/.test(src)) return failed(id, 'image-cross-origin');
            return { id, data: null, html: page('<img src="' + src.replace(/&/g, '&amp;').replace(/"/g, '&quot;') + '" width="' + canvas.width + '" height="' + canvas.height + '">'),
                width: canvas.width, height: canvas.height, resourceUrl: src };
        }
    }
    // Captures run again and again during an export, so one element or one source keeps its id.
    function add(source, make) {
        let id = ids.get(source);
        if (!id) {
            ids.set(source, id = crypto.randomUUID());
            items.set(id, Promise.resolve().then(() => make(id)).then(image => image.data === null && !image.html && !image.error ? failed(id, 'image-too-large') : image)
                .catch(() => failed(id, 'image-read-failed')));
        }
        return '![図・画像](melronex-image:' + id + ')';
    }
    window.__melronexExportImage = el => add(el, id => read(id, el));
    // SVG code shown in a code block becomes a picture only when its whole text is on the page.
    window.__melronexExportSvgSource = source => /<\/svg>\s*$/i.test(source)
        ? add(source, id => svg(id, source, null))
        : '**（SVGコードの全行を取得できないため、図を出力できませんでした）**';
    // The entries the given Markdown refers to, each settled within ms.
    window.__melronexThreadImages = {
        take: (text, ms) => Promise.all([...items].filter(([id]) => text.includes('melronex-image:' + id))
            .map(([id, ready]) => Promise.race([ready, new Promise(done => setTimeout(() => done(failed(id, 'image-timeout')), ms))])))
    };
})();
