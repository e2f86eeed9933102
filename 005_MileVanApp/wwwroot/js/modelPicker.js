// The model picker's page side (ModelPicker imports it as ./js/modelPicker.js).
const pickers = new Map();

/** Keeps the arrow keys in the picker's input from moving the caret while they move the highlight. */
export function initialize(element, listId) {
    const input = element?.querySelector('input');
    if (!input) return;
    const keydown = event => {
        if (event.key === 'ArrowDown' || event.key === 'ArrowUp') event.preventDefault();
    };
    input.addEventListener('keydown', keydown);
    pickers.set(listId ?? element, { input, keydown });
}

/** Scrolls the highlighted option of the open list into view. */
export function scrollActive(element) {
    const input = element?.querySelector('input');
    const id = input?.getAttribute('aria-activedescendant');
    const option = id ? document.getElementById(id) : element?.querySelector('.is-active');
    option?.scrollIntoView({ block: 'nearest' });
}

export function dispose(listId) {
    const picker = pickers.get(listId);
    if (!picker) return;
    picker.input.removeEventListener('keydown', picker.keydown);
    pickers.delete(listId);
}
