// One capture with the pictures and generated files of the turns in keys (null: every turn) handed
// to the export helpers, then the entries their Markdown refers to. The host gives up after 60 s,
// so every wait here ends within 50 s.
async (capture, keys) => {
    window.__melronexImageTurnKeys = keys ?? true;
    window.__melronexAttachmentTurnKeys = keys ?? true;
    try {
        const snapshot = capture();
        if (snapshot.error) return { turns: [], images: [], attachments: [], busy: !!snapshot.busy, error: snapshot.error };
        const turns = snapshot.turns || [];
        const text = turns.map(turn => turn.responseMarkdown || '').join('\n');
        const [images, attachments] = await Promise.all([
            window.__melronexThreadImages.take(text, 50000), window.__melronexThreadAttachments.take(text, 50000)]);
        return { turns, images, attachments, busy: !!snapshot.busy, error: null };
    } catch (error) {
        return { turns: [], images: [], attachments: [], busy: false, error: 'DOMから図・画像を取得できませんでした。（' + error.name + '）' };
    } finally {
        // The host clears these only when the run fails; a finished run clears them here, so the
        // next ordinary capture writes pictures as plain Markdown again.
        window.__melronexExportGeometry = false;
        for (const name of ['__melronexImageTurnKeys', '__melronexExportImage', '__melronexExportSvgSource', '__melronexThreadImages',
            '__melronexExportAttachment', '__melronexThreadAttachments', '__melronexFileNonce', '__melronexAttachmentTurnKeys']) delete window[name];
    }
}
