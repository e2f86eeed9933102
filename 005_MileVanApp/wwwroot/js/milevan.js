// The page functions that the app's components call through IJSRuntime as "milevan.*".
window.milevan = (() => {
    let shortcuts = null;
    let activity = null;
    let fileReferences = null;

    const listen = (target, events, handler) => events.forEach(name => target.addEventListener(name, handler, true));
    const unlisten = (target, events, handler) => events.forEach(name => target.removeEventListener(name, handler, true));
    const activityEvents = ['pointerdown', 'keydown', 'wheel'];

    return {
        /** Global shortcuts: Cmd/Ctrl+N starts a new session, Cmd/Ctrl+, opens the settings. */
        registerShortcuts(layout) {
            window.milevan.unregisterShortcuts();
            shortcuts = event => {
                if (!(event.metaKey || event.ctrlKey) || event.altKey) return;
                const action = event.key === 'n' ? 'new-session' : event.key === ',' ? 'settings' : null;
                if (!action) return;
                event.preventDefault();
                layout.invokeMethodAsync('OnShortcut', action);
            };
            document.addEventListener('keydown', shortcuts);
        },

        unregisterShortcuts() {
            if (shortcuts) document.removeEventListener('keydown', shortcuts);
            shortcuts = null;
        },

        /** Reports pointer and key activity, at most once a second, for idle detection. */
        registerActivity(layout) {
            window.milevan.unregisterActivity();
            let last = 0;
            activity = () => {
                const now = Date.now();
                if (now - last < 1000) return;
                last = now;
                layout.invokeMethodAsync('OnUserActivity');
            };
            listen(document, activityEvents, activity);
        },

        unregisterActivity() {
            if (activity) unlisten(document, activityEvents, activity);
            activity = null;
        },

        /** "system", "light" or "dark": the page's colour scheme. */
        setTheme(theme) {
            document.documentElement.dataset.theme = theme;
            document.documentElement.style.colorScheme = theme === 'light' || theme === 'dark' ? theme : 'light dark';
        },

        /** The page's text size, e.g. 1.2 for 120%. */
        zoom(factor) {
            document.documentElement.style.zoom = String(factor);
        },

        openDialog(dialog) {
            if (dialog && !dialog.open) dialog.showModal();
        },

        closeDialog(dialog) {
            if (dialog && dialog.open) dialog.close();
        },

        closeDetails(details) {
            if (details) details.open = false;
        },

        /** Opens the file picker of the input with this id. */
        pickFiles(inputId) {
            document.getElementById(inputId)?.click();
        },

        /**
         * Files pasted or dropped on the intake go to its file input, as if picked. A paste that
         * names files the page cannot read (copied in the Finder) asks the app to read them.
         */
        attachFiles(root, inputId, intake) {
            if (!root) return;
            const importFiles = files => {
                const input = document.getElementById(inputId);
                if (!input || !files || files.length === 0) return false;
                const transfer = new DataTransfer();
                for (const file of files) transfer.items.add(file);
                input.files = transfer.files;
                input.dispatchEvent(new Event('change', { bubbles: true }));
                return true;
            };
            const handlers = {
                paste: event => {
                    const data = event.clipboardData;
                    if (!data) return;
                    if (importFiles(data.files)) event.preventDefault();
                    else if (data.types.includes('Files')) {
                        event.preventDefault();
                        intake.invokeMethodAsync('PasteLocalFilesAsync');
                    }
                },
                dragover: event => {
                    if (event.dataTransfer?.types.includes('Files')) event.preventDefault();
                },
                drop: event => {
                    if (importFiles(event.dataTransfer?.files)) event.preventDefault();
                },
            };
            window.milevan.detachFiles(root);
            for (const [name, handler] of Object.entries(handlers)) root.addEventListener(name, handler);
            root.milevanFiles = handlers;
        },

        detachFiles(root) {
            const handlers = root?.milevanFiles;
            if (!handlers) return;
            for (const [name, handler] of Object.entries(handlers)) root.removeEventListener(name, handler);
            delete root.milevanFiles;
        },

        /** A click on an element as fractions of its width and height, e.g. [0.5, 0.25]. */
        previewPoint(element, clientX, clientY) {
            const box = element.getBoundingClientRect();
            return [(clientX - box.left) / box.width, (clientY - box.top) / box.height];
        },

        /** Hands a base64 PDF to the pdf-preview.html frame once it has loaded. */
        showPdfPreview(frame, data) {
            return new Promise((resolve, reject) => {
                const show = () => {
                    try { frame.contentWindow.showPdf(data); resolve(); }
                    catch (error) { reject(error); }
                };
                if (frame.contentDocument?.readyState === 'complete' && frame.contentWindow?.showPdf) show();
                else frame.addEventListener('load', show, { once: true });
            });
        },

        /** A click on inline code in the page (e.g. `main.ts:42`) asks the app to open that file. */
        registerFileReferences(host) {
            window.milevan.unregisterFileReferences();
            fileReferences = event => {
                const code = event.target instanceof Element ? event.target.closest('code') : null;
                if (!code || code.closest('pre')) return;
                host.invokeMethodAsync('OpenFileReference', code.textContent.trim());
            };
            document.addEventListener('click', fileReferences);
        },

        unregisterFileReferences() {
            if (fileReferences) document.removeEventListener('click', fileReferences);
            fileReferences = null;
        },
    };
})();
