((request) => {
  try {
    const editors = melronex.editors();
    if (editors.length !== 1) return { error: '入力欄を1つに特定できません。会話画面を表示してからもう一度お試しください。' };
    const editor = editors[0];
    const text = melronex.read(editor);
    if (request.action === 'inspect') return { text: text.trim().length > 0 ? text : '' };
    if (request.action === 'write') {
      // The question to replace was shown to the user; a change since then is not overwritten.
      if (!melronex.same(text, request.expected)) return { error: '確認後に入力欄の内容が変わりました。もう一度お試しください。' };
      melronex.write(editor, String(request.text ?? ''));
      return { written: true };
    }
    if (request.action === 'verify') {
      return melronex.same(text, request.text) ? { text } : { error: '入力欄へ転記した内容を確認できませんでした。入力欄を確認してください。' };
    }
    return { error: '入力欄の操作が不明です。' };
  } catch (error) {
    return { error: '入力欄を操作できませんでした。' };
  }
})(__MELRONEX_HISTORY_REQUEST__)
