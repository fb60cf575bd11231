'use strict';
const test = require('node:test');
const assert = require('node:assert');
const core = require('../deck-core.js');

const leaf = key => ({ paneKey: key, profile: 'shell' });

test('split puts the new pane after the split one, remove gives the sibling its place', () => {
  let root = core.split(leaf('a'), 'a', 'row', leaf('b'));
  root = core.split(root, 'b', 'column', leaf('c'));
  assert.deepStrictEqual(core.leaves(root).map(l => l.paneKey), ['a', 'b', 'c']);
  assert.strictEqual(root.second.direction, 'column');
  assert.strictEqual(root.ratio, 0.5);
  root = core.remove(root, 'a');
  assert.deepStrictEqual(root, { kind: 'split', direction: 'column', ratio: 0.5, first: leaf('b'), second: leaf('c') });
  assert.deepStrictEqual(core.remove(core.remove(root, 'b'), 'c'), null);
  assert.strictEqual(core.split(leaf('a'), 'x', 'row', leaf('b')).paneKey, 'a');
});

test('divider ratio is the pointer position in the box, kept between a tenth and nine tenths', () => {
  assert.strictEqual(core.ratioAt(100, 100, 130), 0.3);
  assert.strictEqual(core.ratioAt(100, 100, 100), 0.1);
  assert.strictEqual(core.ratioAt(0, 0, 5), 0.5);
});

test('snapshot keeps the layout WorkspaceStore reads and restore reads it back', () => {
  const root = core.split(leaf('a'), 'a', 'row', { paneKey: 'b', profile: 'chatgpt-new', sessionId: 's', untouchedChat: true });
  const state = { current: 0, workspaces: [{ name: 'W', vertical: true, current: 0, tabs: [{ name: '', root, active: 'b' }] }] };
  const saved = core.snapshot(state);
  assert.strictEqual(saved.version, 1);
  assert.deepStrictEqual(saved.workspaces[0].tabs[0].root, root);
  assert.notStrictEqual(saved.workspaces[0].tabs[0].root, root);
  assert.deepStrictEqual(core.restore(saved), state);
});

test('restore drops what it cannot use', () => {
  for (const layout of [null, { version: 2, workspaces: [] }, { version: 1 }]) assert.deepStrictEqual(core.restore(layout), { workspaces: [], current: 0 });
  const r = core.restore({ version: 1, current: 7, workspaces: [null, { name: 'W', tabs: [{ root: null }, { root: {
    kind: 'split', ratio: 3, first: { profile: 'bash' }, second: { kind: 'split', first: null, second: leaf('c') } } }] }] });
  const root = r.workspaces[0].tabs[0].root;
  assert.strictEqual(r.current, 0);
  assert.strictEqual(r.workspaces[0].tabs.length, 1);
  assert.strictEqual(root.ratio, 0.9);
  assert.deepStrictEqual(root.second, leaf('c'));
  assert.match(root.first.paneKey, /^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$/);
});

test('a Codex title gives the identity from a full id and a prefix from a cut one', () => {
  const id = '0199AAAA-bbbb-7ccc-8ddd-eeeeffff0002';
  assert.deepStrictEqual(core.titleIdentity(`${id} Sort words`), { sessionId: id.toLowerCase(), sessionName: 'Sort words' });
  assert.deepStrictEqual(core.titleIdentity(id.slice(0, 30)), { prefix: id.slice(0, 30), sessionName: '' });
  assert.deepStrictEqual(core.titleIdentity(`${id.slice(0, 20)}… · Fix`), { prefix: id.slice(0, 20), sessionName: 'Fix' });
  for (const title of [id.slice(0, 19), 'Sort words', 'deadbeef-dead-beef-dead-beefdeadbeefX']) assert.strictEqual(core.titleIdentity(title), null, title);
});

test('validPrefix matches MainWindow.ValidPrefix: 20 to 35 hex digits or hyphens', () => {
  assert.strictEqual(core.validPrefix('0-'.repeat(17) + '0'), true);
  assert.strictEqual(core.validPrefix('a'.repeat(36)), false);
  assert.strictEqual(core.validPrefix('g'.repeat(20)), false);
});
