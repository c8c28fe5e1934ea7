// The page side of the host's prompt protocol. While window.__melronexPromptMode is 'inject', a
// send from the chat input is held: the host prepares the prompt, records the submission, types
// the combined text through trusted input and sends it. In 'normal' mode the page's own send runs.
// Only the sites whose messages the host answers get the runtime; on any other page it posts
// nothing and holds nothing, so the page's own send runs untouched.
if (window.top === window && melronex.site()) {
  melronex.testPrompt = __MELRONEX_PROMPT_JSON__;
  melronex.flow = null;
  melronex.passing = false;
  melronex.verified = null;
  melronex.waiters = new Map();
  const post = message => {
    try { window.chrome?.webview?.postMessage(message); } catch { }
  };
  const delay = ms => new Promise(resolve => setTimeout(resolve, ms));
  // The waiter is registered before its message is posted, and only the first answer counts:
  // the host may acknowledge a submission once more with false after it has said true.
  const wait = (kind, id, ms) => new Promise(resolve => {
    const key = kind + '\n' + id;
    const timer = setTimeout(() => { melronex.waiters.delete(key); resolve(undefined); }, ms);
    melronex.waiters.set(key, value => { clearTimeout(timer); melronex.waiters.delete(key); resolve(value); });
  });
  const answer = (kind, id, value) => melronex.waiters.get(kind + '\n' + id)?.(value);
  const until = async (test, ms) => {
    for (const end = Date.now() + ms; ; await delay(100)) {
      if (test()) return true;
      if (Date.now() >= end) return false;
    }
  };
  const state = (name, detail) => post({ type: 'melronex-prompt-test', state: name, ...detail });
  class Stop extends Error {
    constructor(code, detail) { super(code); this.code = code; this.detail = detail; }
  }
  const fail = (code, detail) => { throw new Stop(code, detail); };
  const current = flow => melronex.flow === flow && location.href === flow.href && flow.editor.isConnected;
  const lines = melronex.testPrompt.split(/\r?\n/).map(line => line.trim()).filter(Boolean);
  // A question that already carries the test header, the local instruction or the question
  // label would get the instruction twice.
  const prepared = text => {
    const start = text.trimStart();
    const local = String(window.__melronexLocalAddedPrompt ?? '').trim().split('\n')[0].trim();
    return start.startsWith(lines[0]) || text.includes(lines[lines.length - 1])
      || (local.length > 0 && start.startsWith(local));
  };
  // How the editor shows the text: a field's value, the rendered text, and the pieces it keeps
  // uneditable (chips, mentions).
  const display = element => ({
    valueLength: melronex.isField(element) ? element.value.length : -1,
    textContentLength: (element.textContent ?? '').length,
    nonEditableChildren: element.querySelectorAll('[contenteditable="false"]').length,
  });
  const comparison = (element, expected) => {
    const actual = melronex.fold(melronex.read(element));
    const wanted = melronex.fold(expected);
    let offset = 0;
    while (offset < actual.length && offset < wanted.length && actual[offset] === wanted[offset]) offset++;
    // Invisible format characters and changed punctuation are what editors most often add.
    const difference = actual.slice(offset);
    return {
      inputLength: melronex.read(element).length,
      expectedLength: expected.length,
      comparisonLength: actual.length,
      expectedComparisonLength: wanted.length,
      mismatchOffset: offset,
      actualDifferenceLength: actual.length - offset,
      expectedDifferenceLength: wanted.length - offset,
      boundaryMarkerCount: actual.split(lines[lines.length - 1]).length - 1,
      differenceFormatCount: (difference.match(/\p{Cf}/gu) ?? []).length,
      differencePunctuationCount: (difference.match(/\p{P}/gu) ?? []).length,
      ...display(element),
    };
  };

  window.__melronexPreparedPrompt = (id, value) => answer('prepared', id, value ?? null);
  window.__melronexSubmissionAck = (id, ok) => answer('ack', id, ok === true);
  window.__melronexInsertedPrompt = (id, ok) => answer('inserted', id, ok === true);
  window.__melronexSentPrompt = (id, ok) => answer('sent', id, ok === true);
  // The host types with Input.insertText into whatever has focus, so the editor is focused with
  // its whole content selected, and the old question is replaced rather than extended.
  window.__melronexFocusPromptEditor = id => {
    const flow = melronex.flow;
    if (!flow || flow.id !== id || !current(flow)) return false;
    melronex.selectAll(flow.editor);
    return flow.editor === document.activeElement || flow.editor.contains(document.activeElement);
  };
  // The host presses Enter where the provider allows it and otherwise clicks x, y (viewport CSS
  // pixels); a point that would not hit the button gives -1 so the page clicks it instead.
  window.__melronexSendTarget = id => {
    const flow = melronex.flow;
    if (!flow || flow.id !== id || !flow.editor.isConnected) return null;
    const buttons = melronex.buttons().filter(melronex.enabled);
    if (buttons.length !== 1) return null;
    buttons[0].scrollIntoView({ block: 'nearest' });
    const box = buttons[0].getBoundingClientRect();
    const x = box.left + box.width / 2;
    const y = box.top + box.height / 2;
    const hit = document.elementFromPoint(x, y);
    flow.editor.focus();
    return hit && buttons[0].contains(hit) ? { mode: 'enter', x, y } : { mode: 'enter', x: -1, y: -1 };
  };

  // The waiting notice and the send confirmation name ChatGPT, whose send alone is watched until
  // the text leaves the input.
  const send = async (flow, text, counts) => {
    const chatgpt = melronex.site() === 'chatgpt';
    if (chatgpt) state('awaiting-send');
    if (!await until(() => melronex.buttons().filter(melronex.enabled).length === 1, 5000)) {
      fail('send-unavailable', { retryable: true, buttonCount: melronex.buttons().length });
    }
    if (!current(flow)) fail('page-changed');
    melronex.passing = true;
    try {
      const sent = wait('sent', flow.id, 15000);
      post({ type: 'melronex-send-prompt', id: flow.id });
      // Without a native send, the page clicks its own button, unless the text already left.
      if (!await sent && flow.editor.isConnected && melronex.same(melronex.read(flow.editor), text)) {
        const button = melronex.buttons().filter(melronex.enabled);
        if (button.length !== 1) fail('send-unavailable', { retryable: true, buttonCount: button.length });
        button[0].click();
      }
      const left = () => {
        const editor = melronex.editors()[0];
        return !editor || !melronex.same(melronex.read(editor), text);
      };
      if (chatgpt && !await until(left, 8000)) fail('send-unconfirmed', { retryable: true });
    } finally {
      melronex.passing = false;
    }
    melronex.verified = null;
    state('dispatched', counts);
  };

  const run = async () => {
    const editors = melronex.editors();
    const counts = { editorCount: editors.length, buttonCount: melronex.buttons().length };
    const id = 'p' + Date.now().toString(36) + Math.random().toString(36).slice(2, 10);
    const flow = melronex.flow = { id, href: location.href, editor: editors[0] };
    try {
      if (editors.length !== 1) fail('editor-count');
      const userPrompt = melronex.read(flow.editor).trim();
      if (userPrompt.length === 0) fail('empty');
      // A combined text the host typed and the page verified may be sent again unchanged.
      const verified = melronex.verified;
      if (verified && verified.href === location.href && melronex.same(userPrompt, verified.text)) {
        flow.id = verified.id;
        return await send(flow, verified.text, counts);
      }
      if (prepared(userPrompt)) fail('already-prepared');
      if (counts.buttonCount !== 1) fail('button-count');
      state('preparing');
      const answered = wait('prepared', id, 60000);
      post({ type: 'melronex-prepare-prompt', id, userPrompt });
      const prompt = await answered;
      if (!current(flow)) fail('page-changed');
      if (!prompt) fail(window.__melronexPromptSource === 'server' ? 'server-failed' : 'unexpected');
      if (prompt.UserPrompt !== userPrompt || prompt.SubmittedPrompt !== prompt.AddedPrompt + prompt.UserPrompt) fail('unexpected');
      if (melronex.read(flow.editor).trim() !== userPrompt) fail('input-changed');
      const acknowledged = wait('ack', id, 15000);
      post({
        type: 'melronex-submission',
        data: {
          SubmissionId: id,
          UserPrompt: prompt.UserPrompt,
          AddedPrompt: prompt.AddedPrompt,
          SubmittedPrompt: prompt.SubmittedPrompt,
          PromptTemplateVersion: prompt.PromptTemplateVersion,
          Status: 'PreparedUnconfirmed',
          CreatedAt: new Date().toISOString(),
        },
      });
      if (!await acknowledged) fail('record-failed');
      if (!current(flow)) fail('page-changed');
      if (melronex.read(flow.editor).trim() !== userPrompt) fail('input-changed');
      const inserted = wait('inserted', id, 15000);
      post({ type: 'melronex-insert-prompt', id, text: prompt.SubmittedPrompt });
      if (!await inserted) fail('input-failed', comparison(flow.editor, prompt.SubmittedPrompt));
      if (!current(flow)) fail('page-changed');
      if (!await until(() => melronex.same(melronex.read(flow.editor), prompt.SubmittedPrompt), 2000)) {
        fail('input-failed', comparison(flow.editor, prompt.SubmittedPrompt));
      }
      post({ type: 'melronex-prompt-display-diagnostic', diagnostics: display(flow.editor) });
      melronex.verified = { id, href: location.href, text: prompt.SubmittedPrompt };
      await send(flow, prompt.SubmittedPrompt, counts);
    } catch (error) {
      const code = error instanceof Stop ? error.code : 'unexpected';
      const detail = { code, retryable: false, ...counts, ...(error instanceof Stop ? error.detail : null) };
      state('failed', detail);
      post({ type: 'melronex-prompt-send-failed', ...detail });
    } finally {
      if (melronex.flow === flow) melronex.flow = null;
    }
  };

  // Capture-phase listeners see the send before the page does; the host's own trusted Enter or
  // click passes while a send is under way, and so does the AI workspace's request (marked by
  // window.__melronexAiRequestId), which gets no added instruction on top of its own.
  const handoff = () => Boolean(window.__melronexAiRequestId)
    && melronex.editors().some(editor => melronex.read(editor).includes(window.__melronexAiRequestId));
  const hold = event => {
    if (window.__melronexPromptMode !== 'inject' || melronex.passing || handoff()) return false;
    event.preventDefault();
    event.stopImmediatePropagation();
    if (!melronex.flow) run();
    return true;
  };
  window.addEventListener('keydown', event => {
    if (event.key !== 'Enter' || event.shiftKey || event.altKey || event.isComposing || event.keyCode === 229) return;
    const target = event.target instanceof Node ? event.target : null;
    if (target && melronex.editors().some(editor => editor.contains(target))) hold(event);
  }, true);
  window.addEventListener('click', event => {
    const button = event.target instanceof Element ? event.target.closest('button') : null;
    if (button && melronex.buttons().includes(button)) hold(event);
  }, true);
  state('ready');
}
