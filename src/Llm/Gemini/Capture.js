// Gemini, also inside Google Workspace, where the Gemini panel may sit in a same-origin frame.
// Each exchange is a .conversation-container holding a user-query and a model-response.
(() => {
    const docs = [document];
    for (const frame of document.querySelectorAll('iframe')) {
        try { if (frame.contentDocument) docs.push(frame.contentDocument); } catch { }
    }
    const editorOf = doc => doc.querySelector('rich-textarea [contenteditable="true"], .ql-editor[contenteditable="true"]');
    const doc = docs.find(d => d.querySelector('user-query')) || docs.find(editorOf);
    const workspace = location.hostname !== 'gemini.google.com';
    // In Workspace a closed Gemini panel only means there is nothing to record yet.
    if (!doc) return workspace ? domSnapshot([], false, false, { frames: docs.length }, null) : domError('Geminiの会話画面を認識できません。', { frames: docs.length });
    const containers = [...doc.querySelectorAll('.conversation-container')].filter(c => c.querySelector('user-query'));
    const pairs = containers.length
        ? containers.map(c => ({ key: c.id, user: c.querySelector('user-query'), answers: [c.querySelector('model-response')] }))
        : domPairs([...doc.querySelectorAll('user-query, model-response')], el => el.localName === 'user-query');
    const turns = pairs.map((pair, i) => domTurn(pair.key || 'gemini-' + i, pair.user.querySelector('.query-text') || pair.user,
        pair.answers.filter(Boolean).map(answer => answer.querySelector('.response-container-content') || answer.querySelector('message-content') || answer)));
    // In Workspace the page address does not name the conversation, so its first turn does.
    return domSnapshot(turns, domBusy(doc), editorOf(doc), { containers: containers.length, workspace },
        workspace ? (turns[0]?.key ?? null) : null);
})()
