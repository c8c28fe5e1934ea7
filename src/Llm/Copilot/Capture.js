// Copilot marks its messages with data-content="user-message" and "ai-message".
(() => {
    const editor = document.querySelector('textarea#userInput, textarea, [contenteditable="true"]');
    const messages = [...document.querySelectorAll('[data-content="user-message"], [data-content="ai-message"]')];
    if (!editor && !messages.length) return domError('Copilotの会話画面を認識できません。', { messages: 0 });
    const pairs = domPairs(messages, el => el.getAttribute('data-content') === 'user-message');
    const turns = pairs.map((pair, i) => domTurn(pair.user.getAttribute('data-message-id') || pair.user.id || 'copilot-' + i, pair.user, pair.answers));
    return domSnapshot(turns, domBusy(document), editor, { messages: messages.length });
})()
