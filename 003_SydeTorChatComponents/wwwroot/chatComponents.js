// Browser functions of the chat components (SydeTor.Chat.Components): ChatJs and the components
// call them as chatComponents.*. The host page loads this file from
// _content/SydeTor.Chat.Components/chatComponents.js.
(function () {
    'use strict';

    const scrollWatchers = new WeakMap();
    const dictations = new Map();

    function isNearBottom(element) {
        return element.scrollHeight - element.scrollTop - element.clientHeight < 48;
    }

    function autosize(textarea) {
        textarea.style.height = 'auto';
        textarea.style.height = textarea.scrollHeight + 'px';
    }

    const chatComponents = {
        // Reports to .NET (OnScrollState) whenever the reader moves to or away from the bottom.
        observeScroll(element, dotNet) {
            if (!element || scrollWatchers.has(element)) return;
            let near = isNearBottom(element);
            const report = () => {
                const now = isNearBottom(element);
                if (now === near) return;
                near = now;
                dotNet.invokeMethodAsync('OnScrollState', now);
            };
            element.addEventListener('scroll', report, { passive: true });
            scrollWatchers.set(element, report);
        },

        unobserveScroll(element) {
            const report = element && scrollWatchers.get(element);
            if (!report) return;
            element.removeEventListener('scroll', report);
            scrollWatchers.delete(element);
        },

        scrollToBottom(element, smooth) {
            if (element) element.scrollTo({ top: element.scrollHeight, behavior: smooth ? 'smooth' : 'auto' });
        },

        // Adds a copy button to each decorated code block inside the given element.
        enhanceCodeBlocks(root) {
            if (!root) return;
            root.querySelectorAll('pre.chat-code').forEach(pre => {
                if (pre.querySelector(':scope > .chat-code__copy')) return;
                const button = document.createElement('button');
                button.type = 'button';
                button.className = 'chat-code__copy';
                button.textContent = 'Copy';
                button.addEventListener('click', async () => {
                    const code = pre.querySelector('code');
                    const copied = await chatComponents.copyText(code ? code.innerText : pre.innerText);
                    button.textContent = copied ? 'Copied' : 'Copy failed';
                    setTimeout(() => { button.textContent = 'Copy'; }, 1500);
                });
                pre.appendChild(button);
            });
        },

        showDialog(dialog) {
            if (dialog && !dialog.open) dialog.showModal();
        },

        closeDialog(dialog) {
            if (dialog && dialog.open) dialog.close();
        },

        focus(element) {
            if (element) element.focus();
        },

        async copyText(text) {
            try {
                await navigator.clipboard.writeText(text ?? '');
                return true;
            } catch {
                return false;
            }
        },

        // The browser's own speech recognition, typing into the element that the selector names.
        dictation: {
            start(selector, dotNet) {
                const Recognition = window.SpeechRecognition || window.webkitSpeechRecognition;
                const target = document.querySelector(selector);
                if (!Recognition || !target) return false;
                chatComponents.dictation.stop(selector);
                const recognition = new Recognition();
                recognition.continuous = true;
                recognition.interimResults = false;
                recognition.lang = document.documentElement.lang || navigator.language;
                recognition.onresult = event => {
                    for (let i = event.resultIndex; i < event.results.length; i++) {
                        if (!event.results[i].isFinal) continue;
                        const spoken = event.results[i][0].transcript.trim();
                        if (!spoken) continue;
                        const current = target.value;
                        target.value = current && !/\s$/.test(current) ? current + ' ' + spoken : current + spoken;
                        target.dispatchEvent(new Event('input', { bubbles: true }));
                    }
                };
                recognition.onerror = event => dotNet.invokeMethodAsync('OnDictationError', event.error || 'unknown');
                recognition.onend = () => {
                    if (dictations.get(selector) === recognition) dictations.delete(selector);
                    dotNet.invokeMethodAsync('OnDictationEnded');
                };
                dictations.set(selector, recognition);
                recognition.start();
                target.focus();
                return true;
            },

            stop(selector) {
                const recognition = dictations.get(selector);
                if (!recognition) return;
                dictations.delete(selector);
                recognition.stop();
            },

            focusTarget(selector) {
                const target = document.querySelector(selector);
                if (!target) return false;
                target.focus();
                return document.activeElement === target;
            }
        }
    };

    // Composer textareas: grow with their text, and leave Enter (and the command popup's keys) to
    // the component instead of inserting a newline or moving focus.
    document.addEventListener('input', event => {
        if (event.target instanceof HTMLTextAreaElement && event.target.hasAttribute('data-sm-autosize')) autosize(event.target);
    });
    document.addEventListener('keyup', event => {
        if (event.target instanceof HTMLTextAreaElement && event.target.hasAttribute('data-sm-autosize')) autosize(event.target);
    });
    document.addEventListener('keydown', event => {
        const target = event.target;
        if (!(target instanceof HTMLTextAreaElement) || event.isComposing) return;
        if (target.getAttribute('data-chat-slash-open') === 'true' && ['ArrowUp', 'ArrowDown', 'Tab'].includes(event.key)) {
            event.preventDefault();
        } else if (event.key === 'Enter' && !event.shiftKey && target.hasAttribute('data-sm-enter-submits')) {
            event.preventDefault();
        }
    });

    window.chatComponents = chatComponents;
})();
