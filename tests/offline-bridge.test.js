// Loads src/offline-bridge.js as WorkspaceWindow injects it, beside a fake window.chrome.webview.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

test('a reply settles its call and an app message reaches the page', async () => {
  const view = new EventTarget();
  const posted = [];
  view.postMessage = message => posted.push(message);
  const window = new EventTarget();
  Object.assign(window, { chrome: { webview: view }, location: { origin: 'http://127.0.0.1:9' }, CustomEvent });
  const bridge = fs.readFileSync(path.join(__dirname, '../src/offline-bridge.js'), 'utf8');
  vm.runInNewContext('const vuDesktopOrigin="http://127.0.0.1:9";\n' + bridge, { window, CustomEvent });
  const reply = data => view.dispatchEvent(Object.assign(new Event('message'), { data }));

  const read = window.vuDesktop.read('outbox/1');
  const denied = window.vuDesktop.read('bad');
  assert.strictEqual(JSON.stringify(posted[0]), JSON.stringify({ key: 'outbox/1', command: 'read', id: '1' }));
  reply({ id: posted[1].id, error: 'Windows could not access offline storage.' });
  reply({ id: posted[0].id, result: 'saved text' });
  assert.strictEqual(await read, 'saved text');
  await assert.rejects(denied, /offline storage/);

  const seen = [];
  window.addEventListener('vu-desktop', event => seen.push(event.detail));
  reply({ command: 'connection', offline: true });
  assert.deepStrictEqual(seen, [{ command: 'connection', offline: true }]);
});
