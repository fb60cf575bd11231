// The page's own rules (layout tree, saved layout, Codex title identity), shared with the node tests.
(function (exports) {
  'use strict';
  const isSplit = node => !!node && node.kind === 'split';

  /** A random version 4 GUID in "D" form, the shape the host's Guid.Parse expects for paneKey. */
  function newKey() {
    const b = crypto.getRandomValues(new Uint8Array(16));
    b[6] = (b[6] & 15) | 64;
    b[8] = (b[8] & 63) | 128;
    const h = Array.from(b, x => x.toString(16).padStart(2, '0')).join('');
    return `${h.slice(0, 8)}-${h.slice(8, 12)}-${h.slice(12, 16)}-${h.slice(16, 20)}-${h.slice(20)}`;
  }

  /** Pane leaves in reading order. */
  const leaves = node => !node ? [] : isSplit(node) ? [...leaves(node.first), ...leaves(node.second)] : [node];

  /** The leaf `key` becomes a split with itself first and `leaf` second; direction is "row" (right) or "column" (down). */
  function split(node, key, direction, leaf) {
    if (isSplit(node)) return { ...node, first: split(node.first, key, direction, leaf), second: split(node.second, key, direction, leaf) };
    return node && node.paneKey === key ? { kind: 'split', direction, ratio: 0.5, first: node, second: leaf } : node;
  }

  /** Drops the leaf `key`; its sibling takes the parent split's place. Null once no pane is left. */
  function remove(node, key) {
    if (!isSplit(node)) return node && node.paneKey === key ? null : node || null;
    const first = remove(node.first, key), second = remove(node.second, key);
    return first && second ? { ...node, first, second } : first || second;
  }

  /** A divider keeps each side at least a tenth of the split; anything unreadable is an even split. */
  const clampRatio = ratio => Number.isFinite(ratio) ? Math.min(0.9, Math.max(0.1, ratio)) : 0.5;

  /** The ratio a divider dragged to `point` gives in a box starting at `start` of length `size`. */
  const ratioAt = (start, size, point) => clampRatio(size > 0 ? (point - start) / size : NaN);

  const clampIndex = (index, count) => Number.isInteger(index) && index >= 0 && index < count ? index : 0;

  /** The layout WorkspaceStore keeps: version 1, workspaces with tabs whose root is the pane tree. */
  function snapshot(state) {
    return JSON.parse(JSON.stringify({
      version: 1, current: state.current,
      workspaces: state.workspaces.map(w => ({
        name: w.name, vertical: !!w.vertical, current: w.current,
        tabs: w.tabs.map(t => ({ name: t.name, root: t.root, active: t.active }))
      }))
    }));
  }

  /** Reads a saved layout back; anything but version 1 gives no workspaces, and broken parts are dropped. */
  function restore(layout) {
    const saved = layout && layout.version === 1 && Array.isArray(layout.workspaces) ? layout.workspaces : [];
    const fix = node => isSplit(node)
      ? ((node.first = fix(node.first)), (node.second = fix(node.second)), (node.ratio = clampRatio(node.ratio)),
        node.first && node.second ? node : node.first || node.second)
      : node && typeof node === 'object' ? ((node.paneKey = node.paneKey || newKey()), node) : null;
    const workspaces = saved.filter(w => w && Array.isArray(w.tabs)).map(w => {
      const tabs = w.tabs.map(t => t && { name: String(t.name || ''), root: fix(t.root), active: t.active }).filter(t => t && t.root);
      return { name: String(w.name || ''), vertical: w.vertical === true, tabs, current: clampIndex(w.current, tabs.length) };
    });
    return { workspaces, current: clampIndex(layout && layout.current, workspaces.length) };
  }

  const uuid = /^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/i;
  /** As MainWindow.ValidPrefix: 20 to 35 hex digits and hyphens; a full GUID is never a prefix. */
  const validPrefix = prefix => typeof prefix === 'string' && prefix.length >= 20 && prefix.length < 36 && /^[0-9a-f-]+$/i.test(prefix);

  /**
   * Codex runs with terminal_title ["thread-id","thread-title"]: a leading full UUID gives
   * {sessionId}, a cut one of 20 to 35 characters {prefix}; the rest is the session name.
   */
  function titleIdentity(title) {
    const m = /^\s*([0-9a-f-]+)(?![\p{L}\p{N}-])(.*)$/isu.exec(title || '');
    if (!m) return null;
    const sessionName = m[2].replace(/^[^\p{L}\p{N}]+/u, '').trim();
    if (uuid.test(m[1])) return { sessionId: m[1].toLowerCase(), sessionName };
    return validPrefix(m[1]) ? { prefix: m[1], sessionName } : null;
  }

  Object.assign(exports, { newKey, leaves, split, remove, clampRatio, ratioAt, snapshot, restore, validPrefix, titleIdentity });
})(typeof module === 'object' && module.exports ? module.exports : (window.deckCore = {}));
