// The AI workspace's hand-off (an InputRequest): puts the request text into the chat input and
// sends nothing, so the user reads it and presses send on the page. Runs after the chat input
// helpers (melronex.editors, read, write, same) that the history transfer uses.
(request) => {
  try {
    const editors = request.selector
      ? [...document.querySelectorAll(request.selector)].filter(melronex.visible)
      : melronex.editors();
    if (editors.length !== 1) return { error: 'チャット入力欄を1つに特定できません。LLMの会話画面を表示してからもう一度お試しください。' };
    const editor = editors[0];
    if (request.expected != null && !melronex.same(melronex.read(editor), request.expected)) {
      return { error: '入力欄の内容が変わりました。もう一度お試しください。' };
    }
    const text = (request.texts ?? []).join(request.separator ?? '\n\n');
    if (request.id) window.__melronexAiRequestId = request.id;
    melronex.write(editor, text);
    return melronex.same(melronex.read(editor), text)
      ? { written: true }
      : { error: '入力欄へ依頼文を入れられませんでした。入力欄を確認してください。' };
  } catch (error) {
    return { error: '入力欄を操作できませんでした。' };
  }
}
