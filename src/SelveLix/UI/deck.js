// The terminal page: workspaces, tabs and split panes of xterm.js terminals; the host runs the processes.
'use strict';
const core = window.deckCore;
const query = new URLSearchParams(location.search);
const table = window.deckStrings || {};
// Words come from the Web_* entries of Strings.resx (strings.js, written at build time); English fills gaps.
const words = Object.assign({}, table.en, table[query.get('lang')]);
const t = (key, ...args) => (words[key] || key).replace(/\{(\d)\}/g, (_, i) => args[i] ?? '');

const titles = { shell: query.get('shell') || 'shell', bash: 'bash', 'claude-new': 'Claude-New', 'claude-resume': 'Claude-Resume',
  'chatgpt-new': 'ChatGPT-New', 'chatgpt-resume': 'ChatGPT-Resume', ssh: 'ssh', sftp: 'sftp', scp: 'scp', ftp: 'ftp' };
const consoles = ['shell', ...(query.get('bash') === '1' && titles.shell !== 'bash' ? ['bash'] : []), 'claude-new', 'claude-resume', 'chatgpt-new', 'chatgpt-resume'];
const groups = [['Web_GroupLocal', consoles], ['Web_GroupRemote', ['ssh', 'sftp']], ['Web_GroupTransfer', ['scp', ...(query.get('ftp') === '1' ? ['ftp'] : [])]]];
const themes = [['default', t('Web_ThemeDefault')], ['deck', 'Ion Storm'], ['forest', 'Phosphor'], ['ember', 'Solar Flare'], ['violet', 'Ultraviolet'], ['graphite', 'Hologram']];
const palettes = {
  light: { background: '#ffffff', foreground: '#1e1e1e', cursor: '#1e1e1e', selectionBackground: '#add6ff' },
  dark: { background: '#1e1e1e', foreground: '#d4d4d4', cursor: '#d4d4d4', selectionBackground: '#264f78' },
  deck: { background: '#0b1a2e', foreground: '#cfe3ff', cursor: '#5cc8ff', selectionBackground: '#1f4a7a' },
  forest: { background: '#08140b', foreground: '#a8f0b0', cursor: '#4cff6a', selectionBackground: '#1e4a26' },
  ember: { background: '#1c0f08', foreground: '#ffd9b8', cursor: '#ff8a3d', selectionBackground: '#5a2a12' },
  violet: { background: '#150c24', foreground: '#e2d4ff', cursor: '#b07cff', selectionBackground: '#3e2670' },
  graphite: { background: '#101417', foreground: '#d6e4ea', cursor: '#7fd6e8', selectionBackground: '#2c3a42' }
};

let settings = { defaultProfile: 'shell', defaultDirectory: '', terminalTheme: 'default', profiles: {} };
let state = { workspaces: [], current: 0 };
const panes = new Map(), byId = new Map(), views = new Map(), requests = new Map();
let nextId = 1, lastBar = '';
const deck = document.getElementById('deck'), tabbar = document.getElementById('tabbar'), stage = document.getElementById('stage');

function h(tag, props, ...children) {
  const el = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (k in el) el[k] = v;
    else if (v != null) el.setAttribute(k, v);
  }
  return fill(el, ...children);
}
function fill(el, ...children) {
  el.replaceChildren(...children.flat(2).filter(c => c != null && c !== false));
  return el;
}

function send(message) { if (window.invokeCSharpAction) window.invokeCSharpAction(message); }
window.chrome = window.chrome || {};
window.chrome.webview = window.chrome.webview || { postMessage: send };
window.deckSnapshot = () => core.snapshot(state);
const save = () => send({ type: 'saveWorkspace', workspace: core.snapshot(state) });
const saveSetting = (name, value, profile) => send({ type: 'saveSetting', name, value, profile });

function banner(text) {
  const b = document.getElementById('banner');
  b.firstChild.textContent = text;
  b.hidden = false;
  b.lastChild.onclick = () => { b.hidden = true; };
}

/** A modal question; with `value` it asks for a name and answers the trimmed text, else true. Null when cancelled. */
function ask(text, value) {
  return new Promise(done => {
    const input = value != null && h('input', { value, 'aria-label': text });
    const d = h('dialog', {}, h('form', { method: 'dialog' }, h('p', {}, text), input,
      h('menu', {}, h('button', { value: 'ok', className: 'primary' }, t(input ? 'Web_Rename' : 'Web_Close')), h('button', { value: 'cancel' }, t('Web_Cancel')))));
    d.addEventListener('close', () => { d.remove(); done(d.returnValue !== 'ok' ? null : input ? input.value.trim() || null : true); });
    document.body.append(d);
    d.showModal();
    if (input) input.select();
  });
}

const ws = () => state.workspaces[state.current];
const currentTab = () => ws() && ws().tabs[ws().current];
const tabOf = key => state.workspaces.flatMap(w => w.tabs).find(tb => core.leaves(tb.root).some(l => l.paneKey === key));
const tabName = tb => tb.name || titles[(core.leaves(tb.root)[0] || {}).profile] || t('Web_NewTab');
const newTab = () => { const leaf = { paneKey: core.newKey() }; return { name: '', root: leaf, active: leaf.paneKey }; };
const folderFor = profile => ((settings.profiles || {})[profile] || {}).directory || settings.defaultDirectory || '';

/** Redraws the bar and every tab view, sends the workspace bar to the host and saves the layout. */
function changed() {
  render();
  const w = ws(), bar = { type: 'workspaces', items: state.workspaces.map(x => x.name), current: w ? state.current : -1, vertical: !!(w && w.vertical) };
  // Only a changed bar is sent: the host redraws its tabs from it, which would swallow a double click.
  if (JSON.stringify(bar) !== lastBar) send(bar), (lastBar = JSON.stringify(bar));
  save();
}

function render() {
  const w = ws();
  deck.classList.toggle('vertical', !!(w && w.vertical));
  tabbar.setAttribute('aria-label', t('Web_SessionTabs'));
  fill(tabbar, ...(w ? w.tabs.map((tb, i) => h('div', {
    className: 'tab' + (i === w.current ? ' on' : ''), title: tabName(tb), role: 'tab',
    onclick: () => selectTab(i), ondblclick: () => renameTab(i), onauxclick: e => e.button === 1 && closeTab(i)
  }, h('span', {}, tabName(tb)), h('button', { className: 'icon', title: t('Web_CloseTab'), onclick: e => { e.stopPropagation(); closeTab(i); } }, '\uf368'))) : []),
  w ? h('button', { className: 'icon', title: t('Web_NewTabShortcut'), 'aria-label': t('Web_NewTab'), onclick: addTab }, '\uf109') : null);
  const all = state.workspaces.flatMap(x => x.tabs);
  for (const [tb, view] of views) if (!all.includes(tb)) { view.remove(); views.delete(tb); }
  for (const tb of all) {
    if (!views.has(tb)) stage.append(views.set(tb, h('div', { className: 'view' })).get(tb));
    views.get(tb).replaceChildren(build(tb.root));
    views.get(tb).classList.toggle('on', tb === currentTab());
  }
  stage.querySelector('.empty')?.remove();
  if (!currentTab()) stage.append(w ? h('div', { className: 'empty' }, h('p', {}, t('Web_NoOpenTabs')), h('button', { onclick: addTab }, t('Web_NewTab')))
    : h('div', { className: 'empty' }, h('p', {}, t('Web_NoOpenWorkspaces')), h('button', { onclick: () => workspaceCommand({ command: 'add' }) }, t('Web_NewWorkspace'))));
  for (const p of panes.values()) {
    p.el.classList.toggle('active', (tabOf(p.leaf.paneKey) || {}).active === p.leaf.paneKey);
    if (p.fresh) { p.fresh = false; p.leaf.profile ? start(p) : showForm(p); }
  }
  const active = currentTab() && panes.get(currentTab().active);
  if (active && active.term && !document.querySelector('dialog')) active.term.focus();
}

function build(node) {
  if (node.kind !== 'split') return paneOf(node).el;
  const first = h('div', { className: 'part' }, build(node.first)), second = h('div', { className: 'part' }, build(node.second));
  const box = h('div', { className: 'split ' + node.direction });
  const size = () => { first.style.flex = `${node.ratio} 1 0`; second.style.flex = `${1 - node.ratio} 1 0`; };
  const bar = h('div', { className: 'divider', role: 'separator', title: t('Web_ResizePanes') });
  bar.onpointerdown = e => {
    e.preventDefault();
    bar.setPointerCapture(e.pointerId);
    bar.onpointermove = m => {
      const r = box.getBoundingClientRect(), row = node.direction === 'row';
      node.ratio = core.ratioAt(row ? r.left : r.top, row ? r.width : r.height, row ? m.clientX : m.clientY);
      size();
    };
    bar.onpointerup = () => { bar.onpointermove = bar.onpointerup = null; save(); };
  };
  size();
  box.append(first, bar, second);
  return box;
}

function paneOf(leaf) {
  let p = panes.get(leaf.paneKey);
  if (p) return (p.leaf = leaf), p;
  p = { leaf, fresh: true, head: h('header'), box: h('div', { className: 'term', hidden: true }), form: h('div', { className: 'form', hidden: true }), notice: h('div', { className: 'notice', hidden: true }) };
  p.el = h('section', { className: 'pane', onfocusin: () => activate(p), onpointerdown: () => activate(p) }, p.head, p.box, p.form, p.notice);
  panes.set(leaf.paneKey, p);
  return p;
}

function activate(p) {
  const tb = tabOf(p.leaf.paneKey);
  if (!tb || tb.active === p.leaf.paneKey) return;
  tb.active = p.leaf.paneKey;
  for (const q of panes.values()) q.el.classList.toggle('active', q === p);
  save();
}

/** Header: profile, folder, session name, state and the pane's tools. */
function head(p, status) {
  if (status) p.status = status;
  const l = p.leaf, tool = (glyph, key, action) => h('button', { className: 'icon', title: t(key), 'aria-label': t(key), onclick: action }, glyph);
  fill(p.head, h('b', {}, titles[l.profile] || t('Web_ChooseProfile')), h('span', { title: l.directory || '' }, l.directory || ''),
    l.sessionName ? h('span', {}, l.sessionName) : null, h('span', { className: 'state' }, t('Web_State' + p.status)),
    p.term && p.form.hidden ? [tool('\uf32b', 'Web_Copy', () => copy(p)), tool('\uf2d5', 'Web_Paste', () => paste(p))] : null,
    tool('\ueb60', 'Web_SplitRightTitle', () => splitPane(p, 'row')), tool('\ueb59', 'Web_SplitDownTitle', () => splitPane(p, 'column')),
    tool('\uf369', 'Web_ClosePane', () => closePane(p)));
}

function palette() {
  const name = settings.terminalTheme in palettes && settings.terminalTheme !== 'default' ? settings.terminalTheme : document.documentElement.dataset.theme === 'dark' ? 'dark' : 'light';
  return palettes[name];
}

function paint() {
  for (const p of panes.values()) if (p.term) { p.term.options.theme = palette(); p.box.style.background = palette().background; }
}

/** Starts (or restarts) the leaf's profile under a fresh id, so late messages of an earlier run are ignored. */
function start(p) {
  p.form.hidden = p.notice.hidden = true;
  p.form.replaceChildren();
  p.box.hidden = false;
  if (!p.term) {
    p.term = new Terminal({ fontFamily: 'monospace', fontSize: 13, cursorBlink: true, theme: palette() });
    p.fit = new FitAddon.FitAddon();
    p.term.loadAddon(p.fit);
    p.term.open(p.box);
    p.box.style.background = palette().background;
    p.term.onData(data => {
      if (!p.live) return;
      send({ type: 'input', id: p.id, data });
      // A chat the user wrote to is no longer untouched, so its saved id is resumed as it is.
      if (p.leaf.untouchedChat && data.includes('\r')) { delete p.leaf.untouchedChat; save(); }
    });
    p.term.onResize(({ cols, rows }) => p.live && send({ type: 'resize', id: p.id, cols, rows }));
    p.term.onTitleChange(title => codexTitle(p, title));
    new ResizeObserver(() => { if (p.box.clientWidth && p.box.clientHeight) p.fit.fit(); }).observe(p.box);
  } else p.term.reset();
  if (p.box.clientWidth) p.fit.fit();
  byId.delete(p.id);
  p.id = 'pane-' + nextId++;
  p.live = false;
  byId.set(p.id, p);
  head(p, 'Starting');
  // An untouched chat known only by a cut id has no thread to resume yet: it starts afresh.
  if (p.leaf.untouchedChat && !p.leaf.sessionId) delete p.leaf.sessionPrefix;
  send({ ...p.leaf, type: 'start', id: p.id, cols: p.term.cols, rows: p.term.rows });
}

function notice(p, text, ...buttons) {
  p.notice.replaceChildren(h('span', {}, text), ...buttons);
  p.notice.hidden = false;
}

function copy(p) {
  const text = p.term && p.term.getSelection();
  if (text) send({ type: 'copy', text });
  p.term?.focus();
}
function paste(p) { if (p.live) send({ type: 'paste', id: p.id }); p.term?.focus(); }

/** A Codex title names its thread: a full id is its identity, a cut one is resolved by the host. */
function codexTitle(p, title) {
  const l = p.leaf, found = p.live && String(l.profile).startsWith('chatgpt-') ? core.titleIdentity(title) : null;
  if (!found) return;
  if (found.sessionId) {
    if (found.sessionId === l.sessionId && (found.sessionName || l.sessionName) === l.sessionName) return;
    l.sessionId = found.sessionId;
    delete l.sessionPrefix;
    send({ type: 'identity', id: p.id, paneKey: l.paneKey, sessionId: l.sessionId, sessionName: found.sessionName });
  } else {
    if (found.prefix === l.sessionPrefix || String(l.sessionId).startsWith(found.prefix.toLowerCase())) return;
    l.sessionPrefix = found.prefix;
    delete l.sessionId;
    send({ type: 'resolveIdentity', id: p.id, paneKey: l.paneKey, prefix: found.prefix, sessionName: found.sessionName || null });
  }
  if (found.sessionName) l.sessionName = found.sessionName;
  head(p);
  save();
}

function splitPane(p, direction) {
  const tb = tabOf(p.leaf.paneKey), leaf = { paneKey: core.newKey() };
  tb.root = core.split(tb.root, p.leaf.paneKey, direction, leaf);
  tb.active = leaf.paneKey;
  changed();
}

function endPane(p) {
  if (!p) return;
  if (p.id) send({ type: 'close', id: p.id });
  if (p.cloud) send({ type: 'cancelCloudSessions', requestId: p.cloud });
  byId.delete(p.id);
  if (p.term) p.term.dispose();
  p.el.remove();
  panes.delete(p.leaf.paneKey);
}

/** Closing running panes asks first: one question for all of them. */
async function mayEnd(leaves) {
  const running = leaves.filter(l => (panes.get(l.paneKey) || {}).live).length;
  return !running || !!(await ask(running === 1 ? t('Web_EndOneSession') : t('Web_EndSessions', running)));
}

async function closePane(p) {
  if (p.live && !(await ask(t('Web_ClosePaneQuestion')))) return;
  const tb = tabOf(p.leaf.paneKey), w = state.workspaces.find(x => x.tabs.includes(tb));
  endPane(p);
  tb.root = core.remove(tb.root, p.leaf.paneKey);
  if (!tb.root) w.tabs.splice(w.tabs.indexOf(tb), 1), (w.current = Math.min(w.current, Math.max(0, w.tabs.length - 1)));
  else if (tb.active === p.leaf.paneKey) tb.active = core.leaves(tb.root)[0].paneKey;
  changed();
}

function addTab() {
  const w = ws();
  if (!w) return;
  w.tabs.push(newTab());
  w.current = w.tabs.length - 1;
  changed();
}
function selectTab(i) { ws().current = i; changed(); }
async function renameTab(i) {
  const tb = ws().tabs[i], name = await ask(t('Web_RenameTab'), tabName(tb));
  if (name) { tb.name = name; changed(); }
}
async function closeTab(i) {
  const w = ws(), tb = w.tabs[i], leaves = core.leaves(tb.root);
  if (!(await mayEnd(leaves))) return;
  leaves.forEach(l => endPane(panes.get(l.paneKey)));
  w.tabs.splice(w.tabs.indexOf(tb), 1);
  w.current = Math.min(w.current > i ? w.current - 1 : w.current, Math.max(0, w.tabs.length - 1));
  changed();
}

/** The host's workspace bar: add, select, rename, close and orientation. */
async function workspaceCommand({ command, index }) {
  const w = state.workspaces[index];
  if (command === 'add') {
    // "Workspace 3": the first number no workspace is named with.
    const named = n => String(words.Web_WorkspaceName).includes('{0}') ? t('Web_WorkspaceName', n) : `${t('Web_WorkspaceName')} ${n}`;
    let n = 1;
    while (state.workspaces.some(x => x.name === named(n))) n++;
    state.workspaces.push({ name: named(n), vertical: false, tabs: [newTab()], current: 0 });
    state.current = state.workspaces.length - 1;
  } else if (command === 'select' && w) state.current = index;
  else if (command === 'rename' && w) {
    const name = await ask(t('Web_RenameWorkspace'), w.name);
    if (!name) return;
    w.name = name;
  } else if (command === 'close' && w) {
    const leaves = w.tabs.flatMap(tb => core.leaves(tb.root));
    if (!(await mayEnd(leaves))) return;
    leaves.forEach(l => endPane(panes.get(l.paneKey)));
    state.workspaces.splice(state.workspaces.indexOf(w), 1);
    state.current = Math.min(state.current > index ? state.current - 1 : state.current, Math.max(0, state.workspaces.length - 1));
  } else if (command === 'orientation' && ws()) ws().vertical = !ws().vertical;
  else return;
  changed();
}

/** The new-pane form: profile, folder, the profile's own fields, and the settings the page may save. */
function showForm(p, error) {
  const l = p.leaf, d = settings;
  let profile = l.profile || (consoles.includes(d.defaultProfile) ? d.defaultProfile : 'shell'), chosen = {};
  p.box.hidden = p.notice.hidden = true;
  p.form.hidden = false;
  head(p, 'Idle');
  const field = (key, name, hint, value) => h('label', {}, t(key), h('input', { name, placeholder: hint ? t(hint) : '', value: value || '' }));
  const folderRow = (name, value, key, onchange) => h('div', { className: 'row' },
    h('input', { name, value: value || '', placeholder: t('Web_FolderPathHint'), 'data-field': name + ':' + l.paneKey, 'aria-label': t(key), onchange }),
    h('button', { type: 'button', onclick: e => send({ type: 'browseFolder', field: name + ':' + l.paneKey, path: e.target.previousSibling.value }) }, t('Web_BrowseFolder')));
  const folderBox = folderRow('directory', l.directory || folderFor(profile), 'Web_WorkingFolder', () => fields()), folder = folderBox.firstChild;
  const submitLabel = () => t(profile.endsWith('-resume') ? 'Web_Resume' : ['ssh', 'sftp'].includes(profile) ? 'Web_Connect' : ['scp', 'ftp'].includes(profile) ? 'Web_RunTransfer' : 'Web_Open');
  const go = h('button', { type: 'submit', className: 'primary' }, submitLabel());
  const select = h('select', { 'aria-label': t('Web_Profile'), onchange: () => { profile = select.value; folder.value = folderFor(profile); go.textContent = submitLabel(); fields(); } },
    groups.map(([key, ids]) => h('optgroup', { label: t(key) }, ids.map(id => h('option', { value: id, selected: id === profile }, titles[id])))));
  const extra = h('div', { className: 'fields' });
  // A list of sessions or tasks; picking one marks its row.
  const choice = (items, empty, label, note, pick) => items.length ? items.map(item => h('button', { type: 'button', onclick: e => {
    e.currentTarget.parentNode.querySelectorAll('.on').forEach(b => b.classList.remove('on'));
    e.currentTarget.classList.add('on');
    pick(item, e.currentTarget);
  } }, h('span', {}, label(item)), h('small', {}, note(item)))) : empty ? h('p', {}, t(empty)) : [];
  const cancelCloud = () => { if (p.cloud) send({ type: 'cancelCloudSessions', requestId: p.cloud }), requests.delete(p.cloud); p.cloud = null; };
  function fields() {
    cancelCloud();
    chosen = {};
    const parts = [];
    if (profile === 'ssh' || profile === 'sftp') parts.push(field('Web_FieldHostOrSession', 'host', 'Web_HintHostOrSession', l.host));
    if (profile === 'ftp') parts.push(field('Web_FieldFtpHost', 'host', 'Web_HintFtpHost', l.host));
    if (profile === 'scp') parts.push(field('Web_FieldSource', 'source', null, l.source), field('Web_FieldDestination', 'destination', null, l.destination));
    if (profile.endsWith('-resume')) {
      const list = h('div', { className: 'list', role: 'listbox', 'aria-label': t('Web_SelectConversation') }, h('p', {}, t('Web_LoadingSessions')));
      const id = h('input', { name: 'sessionId', value: l.profile === profile && l.sessionId || '', oninput: () => { chosen = {}; },
        placeholder: t(profile === 'claude-resume' ? 'Web_EnterSessionId' : 'Web_EnterSessionUuid') });
      const requestId = core.newKey();
      requests.set(requestId, m => list.replaceChildren(...[].concat(m.message ? h('p', { className: 'error' }, m.message)
        : choice(m.sessions || [], 'Web_NoSavedSessions', s => s.name || t('Web_UntitledConversation'),
          s => s.updatedAt ? new Date(s.updatedAt).toLocaleString() : '', s => { id.value = s.id; chosen = s; }))));
      send({ type: 'listSessions', profile, requestId, directory: folder.value.trim() });
      parts.push(h('label', {}, t('Web_SelectConversation'), list), h('label', {}, t('Web_ConversationId'), id));
      if (profile === 'claude-resume') parts.push(h('div', {}, h('button', { type: 'button', onclick: () => open({ cloudPicker: true }) }, t('Web_BrowseCloud'))));
    }
    if (profile.startsWith('chatgpt-')) {
      const tasks = h('div', { className: 'list', hidden: true, 'aria-label': t('Web_CloudTasks') }), more = h('button', { type: 'button', hidden: true }), notes = new Map();
      const status = { applied: 'Applied', merged: 'Applied', error: 'Error', failed: 'Error', pending: 'Pending', ready: 'Ready' };
      const load = cursor => {
        Object.assign(more, { hidden: false, disabled: true, textContent: t(cursor ? 'Web_LoadingMoreTasks' : 'Web_LoadingSessions') });
        send({ type: 'listCloudSessions', requestId: p.cloud, cursor });
      };
      const shown = m => {
        if (m.type === 'openCloudSessionResult') return notes.has(m.id) && (notes.get(m.id).textContent = m.message || t('Web_OpenedInCodex'));
        tasks.append(...[].concat(m.message ? h('p', { className: 'error' }, m.message) : choice(m.sessions || [], tasks.childElementCount ? null : 'Web_NoCloudTasks',
          s => s.name || t('Web_UntitledTask'), s => status[String(s.status).toLowerCase()] ? t('Web_CloudTask' + status[String(s.status).toLowerCase()]) : s.status || '',
          (s, row) => { notes.set(s.id, row.lastChild); row.lastChild.textContent = t('Web_OpeningInCodex'); send({ type: 'openCloudSession', requestId: p.cloud, id: s.id }); })));
        Object.assign(more, { textContent: t('Web_LoadMore'), disabled: false, hidden: !m.nextCursor, onclick: () => load(m.nextCursor) });
      };
      parts.push(h('div', {}, h('button', { type: 'button', onclick: () => {
        cancelCloud();
        p.cloud = core.newKey();
        requests.set(p.cloud, shown);
        notes.clear();
        tasks.replaceChildren();
        tasks.hidden = false;
        load(null);
      } }, t('Web_CloudTasks'))), tasks, h('div', {}, more));
    }
    if (profile.includes('-')) parts.push(h('label', { className: 'check' }, h('input', { type: 'checkbox', checked: ((d.profiles || {})[profile] || {}).bypassPermissions !== false,
      onchange: e => saveSetting('bypassPermissions', e.target.checked, profile) }), t(profile.startsWith('claude-') ? 'Web_ClaudeBypass' : 'Web_CodexBypass')));
    extra.replaceChildren(...parts);
  }
  function open(more) {
    const value = name => (p.form.querySelector(`[name=${name}]`) || { value: '' }).value.trim();
    const entered = ['host', 'source', 'destination', 'sessionId'].filter(value).map(k => ({ [k]: value(k) }));
    cancelCloud();
    for (const k of Object.keys(l)) if (k !== 'paneKey') delete l[k];
    Object.assign(l, { profile, directory: value('directory') }, ...entered, chosen.name && chosen.id === value('sessionId') ? { sessionName: chosen.name } : null, more);
    p.fromForm = true;
    changed();
    start(p);
  }
  p.form.replaceChildren(h('form', { className: 'fields', onsubmit: e => { e.preventDefault(); open(); } },
    error ? h('p', { className: 'error', role: 'alert' }, error) : null,
    h('label', {}, t('Web_Profile'), select), h('label', {}, t('Web_WorkingFolder'), folderBox), extra, h('div', {}, go),
    h('details', {}, h('summary', {}, t('Web_Settings')),
      h('label', {}, t('Web_DefaultConsole'), h('select', { onchange: e => saveSetting('defaultProfile', e.target.value) },
        consoles.map(id => h('option', { value: id, selected: id === d.defaultProfile }, titles[id])))),
      h('label', {}, t('Web_StartupFolder'), folderRow('defaultDirectory', d.defaultDirectory, 'Web_StartupFolder', e => saveSetting('defaultDirectory', e.target.value.trim()))),
      h('label', {}, t('Web_TerminalTheme'), h('select', { onchange: e => saveSetting('terminalTheme', e.target.value) },
        themes.map(([id, title]) => h('option', { value: id, selected: id === d.terminalTheme }, title)))),
      h('button', { type: 'button', onclick: () => send({ type: 'openSettings' }) }, t('Web_Settings') + '…'))));
  fields();
}

window.deckReceive = m => {
  const p = byId.get(m.id);
  switch (m.type) {
    case 'init':
      settings = m.settings || settings;
      lastBar = '';
      state = core.restore(m.workspace);
      if (!state.workspaces.length) return workspaceCommand({ command: 'add' });
      return changed();
    case 'theme': document.documentElement.dataset.theme = m.theme; return paint();
    case 'settingsUpdated': settings = m.settings; return paint();
    case 'storageError': return banner(m.message);
    case 'workspaceCommand': return workspaceCommand(m);
    case 'folderChosen': {
      const input = document.querySelector(`[data-field="${CSS.escape(m.field)}"]`);
      if (input) { input.value = m.path; input.dispatchEvent(new Event('change')); }
      return;
    }
    case 'sessionList': case 'cloudSessionList': case 'openCloudSessionResult': return (requests.get(m.requestId) || (() => {}))(m);
  }
  if (!p) return;
  const l = p.leaf;
  switch (m.type) {
    case 'output': return p.term.write(m.data, () => send({ type: 'ack', id: m.id }));
    case 'started':
      p.live = true;
      p.fromForm = false;
      Object.assign(l, { directory: m.directory }, m.sessionId ? { sessionId: m.sessionId } : null, m.sessionName ? { sessionName: m.sessionName } : null, m.newChat ? { untouchedChat: true } : null);
      head(p, 'Running');
      send({ type: 'resize', id: p.id, cols: p.term.cols, rows: p.term.rows });
      if (currentTab() && currentTab().active === l.paneKey) p.term.focus();
      return save();
    case 'error':
      if (p.live) return banner(m.message);
      byId.delete(p.id);
      p.id = null;
      if (p.fromForm) return showForm(p, m.message);
      head(p, 'Failed');
      return notice(p, m.message, h('button', { onclick: () => start(p) }, t('Web_TryAgain')), h('button', { onclick: () => showForm(p) }, t('Web_ChooseProfile')));
    case 'exit':
      p.live = false;
      head(p, 'Exited');
      return notice(p, t('Web_ExitedWithCode', m.code), h('button', { onclick: () => start(p) }, t('Web_Restart')));
    case 'metadata':
      for (const k of ['directory', 'sessionId', 'sessionName']) if (m[k]) l[k] = m[k];
      if (m.sessionId) { delete l.sessionPrefix; delete l.untouchedChat; }
      head(p);
      return save();
    case 'pasteText': return p.term.paste(m.text);
  }
};

// Shortcuts are caught before xterm.js sees them: copy, paste, new tab, new workspace, settings.
document.addEventListener('keydown', e => {
  const p = currentTab() && panes.get(currentTab().active), key = (e.ctrlKey && e.shiftKey ? 'S-' : e.ctrlKey ? 'C-' : '') + e.code;
  const action = { 'S-KeyC': () => p && copy(p), 'S-KeyV': () => p && paste(p), 'S-KeyT': addTab, 'S-KeyN': () => workspaceCommand({ command: 'add' }), 'C-Comma': () => send({ type: 'openSettings' }) }[key];
  if (action) { e.preventDefault(); e.stopPropagation(); action(); }
}, true);

// The host adds invokeCSharpAction once the page loads; ready is sent as soon as it exists.
(function ready() { if (window.invokeCSharpAction) send({ type: 'ready' }); else setTimeout(ready, 30); })();
