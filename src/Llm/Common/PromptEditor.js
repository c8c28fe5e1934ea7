// Chat input helpers shared by the prompt runtime and the history transfer. Each site's composer
// is named by its own selectors, so a page with several editable areas (mail, documents) is only
// touched where its chat input is. Only the https hosts whose prompt messages the host answers
// (CaptureProvider.ForPromptUrl) are sites: elsewhere no chat input is found and the prompt
// runtime stays out of the page.
melronex.site = () => {
  const host = location.hostname;
  if (location.protocol !== 'https:') return null;
  if (/^(gemini|mail|docs|admin)\.google\.com$/.test(host)) return 'gemini';
  if (host === 'chatgpt.com') return 'chatgpt';
  if (host === 'copilot.microsoft.com' || host === 'copilot.com') return 'copilot';
  if (host === 'muse.ai') return 'muse';
  return null;
};
melronex.selectors = {
  gemini: {
    editors: ['rich-textarea .ql-editor[contenteditable="true"]'],
    buttons: ['button.send-button', 'button[aria-label*="送信"]', 'button[aria-label*="Send"]'],
  },
  chatgpt: {
    editors: ['#prompt-textarea'],
    buttons: ['button[data-testid="send-button"]', '#composer-submit-button'],
  },
  copilot: {
    editors: ['textarea#userInput', 'textarea[data-testid="composer-input"]'],
    buttons: ['button[data-testid="submit-button"]'],
  },
  muse: {
    editors: ['textarea', '[contenteditable="true"][role="textbox"]'],
    buttons: ['button[type="submit"]', 'button[aria-label*="送信"]', 'button[aria-label*="Send"]'],
  },
};
melronex.visible = element => element.isConnected && element.getClientRects().length > 0
  && getComputedStyle(element).visibility !== 'hidden';
melronex.find = kind => {
  const found = new Set();
  for (const selector of melronex.selectors[melronex.site()]?.[kind] ?? []) {
    for (const element of document.querySelectorAll(selector)) {
      if (melronex.visible(element)) found.add(element);
    }
  }
  // Gemini's send selectors may name the same button twice, and the aria-label ones may also
  // match unrelated buttons outside the input area, so buttons stay inside the composer.
  const list = [...found];
  if (kind !== 'buttons') return list;
  const editor = melronex.find('editors')[0];
  const area = editor?.closest('form, input-area-v2, .input-area, [data-testid*="composer"], footer') ?? null;
  const inside = area ? list.filter(button => area.contains(button)) : list;
  return inside.length > 0 ? inside : list;
};
melronex.editors = () => melronex.find('editors');
melronex.buttons = () => melronex.find('buttons');
melronex.enabled = button => !button.disabled && button.getAttribute('aria-disabled') !== 'true';
melronex.isField = element => element instanceof HTMLTextAreaElement || element instanceof HTMLInputElement;
melronex.read = element => {
  const text = melronex.isField(element) ? element.value : element.innerText;
  return String(text ?? '').replace(/\r\n?/g, '\n').replace(/\u00a0/g, ' ');
};
// Editors render line breaks as paragraphs or <br>, so texts compare with whitespace runs folded.
melronex.fold = text => String(text ?? '').replace(/\s+/g, ' ').trim();
melronex.same = (actual, expected) => melronex.fold(actual) === melronex.fold(expected);
melronex.selectAll = element => {
  element.focus();
  if (melronex.isField(element)) {
    element.select();
    return;
  }
  const range = document.createRange();
  range.selectNodeContents(element);
  const selection = getSelection();
  selection.removeAllRanges();
  selection.addRange(range);
};
// insertText goes through the editor's own input handling (Quill, ProseMirror, React), so the
// page state follows the text. A plain field falls back to its native setter.
melronex.write = (element, text) => {
  melronex.selectAll(element);
  if (text.length > 0) document.execCommand('insertText', false, text);
  else document.execCommand('delete');
  if (melronex.same(melronex.read(element), text) || !melronex.isField(element)) return;
  const setter = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(element), 'value')?.set;
  setter?.call(element, text);
  element.dispatchEvent(new Event('input', { bubbles: true }));
};
