// The task terminal's page side (TaskTerminalPanel imports it as ./js/task-terminal.js): a plain
// text screen that shows a shell's output and sends typed keys and the screen's size back.
const receiptQueuedDiscarded = 1;
const receiptDeliveryUncertain = 2;

const keyBytes = {
    Enter: '\r', Backspace: '\x7f', Tab: '\t', Escape: '\x1b',
    ArrowUp: '\x1b[A', ArrowDown: '\x1b[B', ArrowRight: '\x1b[C', ArrowLeft: '\x1b[D',
    Home: '\x1b[H', End: '\x1b[F', Delete: '\x1b[3~', PageUp: '\x1b[5~', PageDown: '\x1b[6~',
};

// Escape sequences (colours, cursor moves, titles) are dropped; the text between them is kept.
const escapes = /\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|\x1b\[[0-?]*[ -/]*[@-~]|\x1b[@-Z\\-_]/g;
const maxText = 512 * 1024;

/** Creates the renderer of one view (its key) on the screen element; the bridge receives input and size. */
export function create(screen, bridge, key, osBuild) {
    const decoder = new TextDecoder();
    const encoder = new TextEncoder();
    const output = document.createElement('pre');
    output.className = 'sess-terminal__text';
    output.tabIndex = 0;
    screen.replaceChildren(output);

    let text = '';
    let allow = false;
    let queue = [];
    let sending = false;
    let disposed = false;

    const show = () => {
        if (text.length > maxText) text = text.slice(text.length - maxText);
        output.textContent = text;
        output.scrollTop = output.scrollHeight;
    };

    const pump = async () => {
        if (sending) return;
        sending = true;
        try {
            while (queue.length > 0 && allow && !disposed) {
                const data = queue[0];
                const accepted = await bridge.invokeMethodAsync('WriteTerminal', key, data);
                queue.shift();
                if (!accepted) break;
            }
        } finally {
            sending = false;
        }
    };

    const send = chunk => {
        if (!allow || disposed) return;
        queue.push(encoder.encode(chunk));
        pump();
    };

    const keydown = event => {
        if (event.metaKey) return;
        let chunk = null;
        if (event.ctrlKey && event.key.length === 1) {
            const code = event.key.toUpperCase().charCodeAt(0) - 64;
            if (code >= 0 && code < 32) chunk = String.fromCharCode(code);
        } else if (keyBytes[event.key]) chunk = keyBytes[event.key];
        else if (event.key.length === 1 && !event.altKey) chunk = event.key;
        if (chunk === null) return;
        event.preventDefault();
        send(chunk);
    };
    const paste = event => {
        const pasted = event.clipboardData?.getData('text/plain');
        if (!pasted) return;
        event.preventDefault();
        for (let i = 0; i < pasted.length; i += 4096) send(pasted.slice(i, i + 4096));
    };
    output.addEventListener('keydown', keydown);
    output.addEventListener('paste', paste);

    // The size in characters follows the screen's size and the width of one character.
    let lastSize = '';
    const resize = () => {
        if (!allow || disposed) return;
        const probe = document.createElement('span');
        probe.textContent = 'M';
        output.appendChild(probe);
        const cell = probe.getBoundingClientRect();
        probe.remove();
        if (cell.width === 0 || cell.height === 0) return;
        const cols = Math.floor(output.clientWidth / cell.width);
        const rows = Math.floor(output.clientHeight / cell.height);
        const size = cols + 'x' + rows;
        if (size === lastSize || cols < 2 || rows < 2) return;
        lastSize = size;
        bridge.invokeMethodAsync('ResizeTerminal', key, Math.min(cols, 500), Math.min(rows, 300));
    };
    const observer = typeof ResizeObserver === 'function' ? new ResizeObserver(resize) : null;
    observer?.observe(output);

    return {
        /** Shows a page of output; a replay with reset replaces what is shown. */
        write(viewKey, bytes, replay, reset) {
            if (disposed || viewKey !== key) return false;
            if (reset) text = '';
            const data = bytes instanceof Uint8Array ? bytes : new Uint8Array(bytes ?? []);
            text += decoder.decode(data, { stream: !replay }).replace(escapes, '').replace(/\r\n/g, '\n').replace(/\r/g, '');
            show();
            return true;
        },

        /** Turns typed input on or off and optionally focuses the screen. */
        setInput(viewKey, enabled, focus) {
            if (disposed || viewKey !== key) return false;
            allow = enabled;
            if (!enabled) queue = [];
            if (enabled) { lastSize = ''; resize(); pump(); }
            if (focus) output.focus();
            return true;
        },

        /** Selects the next (or previous) match of the search in the shown text. */
        find(viewKey, search, backwards) {
            if (disposed || viewKey !== key || !search) return false;
            const selection = window.getSelection();
            const node = output.firstChild;
            if (!node) return false;
            const current = selection && selection.anchorNode === node ? selection.anchorOffset : (backwards ? text.length : -1);
            const at = backwards ? text.lastIndexOf(search, current - 1) : text.indexOf(search, current + 1);
            if (at < 0) return false;
            const range = document.createRange();
            range.setStart(node, at);
            range.setEnd(node, at + search.length);
            selection.removeAllRanges();
            selection.addRange(range);
            return true;
        },

        /** Detaches the renderer; the result says whether queued input was dropped or a write was in flight. */
        dispose() {
            disposed = true;
            observer?.disconnect();
            output.removeEventListener('keydown', keydown);
            output.removeEventListener('paste', paste);
            const receipt = (queue.length > (sending ? 1 : 0) ? receiptQueuedDiscarded : 0)
                | (sending ? receiptDeliveryUncertain : 0);
            queue = [];
            return receipt;
        },
    };
}
