// Thread Markdown export from the first turn on screen to the latest. The conversation is
// scrolled down step by step; every capture must overlap the turns already read, otherwise the
// range is reported incomplete and the host saves nothing. The host waits at most 615 s.
async capture => {
    // A page without a title gives null, so the host heads the file with the provider's name.
    const started = Date.now(), title = (document.title || '').trim() || null;
    const wait = ms => new Promise(done => setTimeout(done, ms));
    const progress = count => { try { window.chrome.webview.postMessage({ type: 'melronex-thread-export-progress', count }); } catch { } };
    const result = (error, turns, rangeComplete, issue, diagnostics, images, attachments) =>
        ({ error, url: location.href, title, turns, rangeComplete, issue, diagnostics, images: images || [], attachments: attachments || [] });
    const identity = turn => turn.key + '\n' + turn.prompt;
    window.__melronexExportGeometry = true;
    window.__melronexImageTurnKeys = true;
    window.__melronexAttachmentTurnKeys = true;
    // The conversation's scrolling element: the largest scrollable area across the middle of the
    // view, which leaves out the history sidebar. Gemini in Workspace may keep it in a same-origin
    // frame.
    const docs = [document, ...[...document.querySelectorAll('iframe')].map(frame => { try { return frame.contentDocument; } catch { return null; } }).filter(Boolean)];
    const across = el => { const rect = el.getBoundingClientRect(), middle = el.ownerDocument.defaultView.innerWidth / 2; return rect.left <= middle && rect.right >= middle; };
    const scroller = docs.flatMap(doc => [doc.scrollingElement, ...doc.querySelectorAll('*')])
        .filter(el => el && el.scrollHeight > el.clientHeight + 20
            && (el === el.ownerDocument.scrollingElement || /auto|scroll/.test(el.ownerDocument.defaultView.getComputedStyle(el).overflowY)) && across(el))
        .sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0] || null;
    let snapshot = capture();
    if (snapshot.error) return result(snapshot.error, [], false, snapshot.error, null);
    const box = scroller && scroller !== scroller.ownerDocument.scrollingElement ? scroller.getBoundingClientRect() : { top: 0, bottom: innerHeight };
    const first = snapshot.turns || [];
    const start = first.findIndex(turn => turn.bottom > box.top && turn.top < box.bottom);
    if (start < 0) return result(null, [], false, '画面に表示中の会話が見つかりません。出力を始める会話を表示してから押してください。', { turns: first.length });
    const list = first.slice(start);
    // Turns read again replace their earlier copy (an answer may have grown); turns after the last
    // one already read are added. No overlap means a gap.
    const merge = turns => {
        const ids = turns.map(identity), last = ids.lastIndexOf(identity(list[list.length - 1]));
        if (last < 0) return false;
        turns.forEach((turn, i) => {
            const at = list.findIndex(known => identity(known) === ids[i]);
            if (at >= 0) list[at] = turn; else if (i > last) list.push(turn);
        });
        return true;
    };
    let complete = true, issue = '', passes = 1;
    progress(list.length);
    while (scroller && scroller.scrollTop + scroller.clientHeight < scroller.scrollHeight - 4) {
        if (Date.now() - started > 480000) { complete = false; issue = '時間内に最新の会話まで取得できませんでした。'; break; }
        const before = scroller.scrollTop;
        scroller.scrollTop = before + Math.max(200, Math.floor(scroller.clientHeight * 0.8));
        await wait(800);
        snapshot = capture();
        passes++;
        if (snapshot.error) return result(snapshot.error, [], false, snapshot.error, { passes });
        if (!merge(snapshot.turns || [])) { complete = false; issue = '会話の一部を連続して取得できませんでした。読み込みが終わってからもう一度お試しください。'; break; }
        progress(list.length);
        if (scroller.scrollTop === before) break;
    }
    if (complete && snapshot.busy) { complete = false; issue = '回答の生成中です。生成が終わってからもう一度お試しください。'; }
    const turns = list.map(({ top, bottom, ...turn }) => turn);
    const text = turns.map(turn => turn.responseMarkdown || '').join('\n');
    const [images, attachments] = await Promise.all([
        window.__melronexThreadImages.take(text, 60000), window.__melronexThreadAttachments.take(text, 60000)]);
    return result(null, turns, complete && turns.length > 0, issue,
        { passes, start, scroller: !!scroller, seconds: Math.round((Date.now() - started) / 1000) }, images, attachments);
}
