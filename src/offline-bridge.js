// The page's half of the desktop bridge (WorkspaceWindow.HandleMessage). The app injects this script into every
// document after "const vuDesktopOrigin=...;". Only documents of that origin get window.vuDesktop: each call is
// posted with an id and settled by the app's reply carrying that id. The app's own messages (connection, sync,
// prepare, outbox) reach the page as a "vu-desktop" event whose detail is the message.
(() => {
  const view = window.chrome && window.chrome.webview;
  if (!view || window.location.origin !== vuDesktopOrigin) return;
  const waiting = new Map();
  let last = 0;
  const call = (command, fields) => new Promise((resolve, reject) => {
    const id = String(++last);
    waiting.set(id, { resolve, reject });
    view.postMessage(Object.assign({}, fields, { command, id }));
  });
  view.addEventListener('message', event => {
    const message = event.data || {};
    const pending = waiting.get(message.id);
    if (pending) {
      waiting.delete(message.id);
      if ('error' in message) pending.reject(new Error(message.error)); else pending.resolve(message.result);
    } else if (message.command) {
      window.dispatchEvent(new CustomEvent('vu-desktop', { detail: message }));
    }
  });
  window.vuDesktop = Object.freeze({
    read: key => call('read', { key }),
    write: (key, value) => call('write', { key, value }),
    mode: () => call('mode'),
    unreachable: () => call('unreachable'),
    status: text => call('status', { text }),
    fullscreen: () => call('fullscreen'),
  });
})();
