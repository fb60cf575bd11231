// Writes the page's words, the Web_* entries of Strings.resx and its translations, as strings.js (run at build time).
'use strict';
const fs = require('fs'), path = require('path');
const entities = { lt: '<', gt: '>', amp: '&', quot: '"', apos: "'" };
const decode = text => text.replace(/&(#x[0-9a-f]+|#\d+|\w+);/gi, (all, e) =>
  e[0] !== '#' ? entities[e] ?? all : String.fromCodePoint(e[1] === 'x' || e[1] === 'X' ? parseInt(e.slice(2), 16) : +e.slice(1)));

/** { en: {Web_...}, de: {...} } from Strings.resx (English) and Strings.<lang>.resx in `folder`. */
function readStrings(folder) {
  const table = {};
  for (const file of fs.existsSync(folder) ? fs.readdirSync(folder).sort() : []) {
    const culture = /^Strings(?:\.([A-Za-z-]+))?\.resx$/.exec(file);
    if (!culture) continue;
    const words = table[culture[1] || 'en'] = {};
    const xml = fs.readFileSync(path.join(folder, file), 'utf8');
    for (const [, name, value] of xml.matchAll(/<data\s+name="(Web_[^"]+)"[^>]*>\s*<value>([\s\S]*?)<\/value>/g)) words[name] = decode(value);
  }
  return table;
}

const [folder, out] = process.argv.slice(2);
fs.mkdirSync(path.dirname(out), { recursive: true });
fs.writeFileSync(out, `window.deckStrings = ${JSON.stringify(readStrings(folder))};\n`);
