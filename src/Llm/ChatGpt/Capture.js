// ChatGPT marks every message with data-message-author-role; a user message is followed by the
// assistant messages that answer it.
(() => {
    const editor = document.querySelector('#prompt-textarea, textarea[name="prompt-textarea"]');
    const messages = [...document.querySelectorAll('[data-message-author-role="user"], [data-message-author-role="assistant"]')];
    if (!editor && !messages.length) return domError('ChatGPTの会話画面を認識できません。', { messages: 0 });
    const pairs = domPairs(messages, el => el.getAttribute('data-message-author-role') === 'user');
    const turns = pairs.map((pair, i) => domTurn(pair.user.getAttribute('data-message-id') || 'chatgpt-' + i,
        pair.user.querySelector('.whitespace-pre-wrap') || pair.user, pair.answers));
    return domSnapshot(turns, domBusy(document), editor, { messages: messages.length });
})()
