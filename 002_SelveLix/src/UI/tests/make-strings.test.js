'use strict';
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs'), os = require('os'), path = require('path');
const { readStrings } = require('../make-strings.js');

test('the page words are the Web_ entries of each Strings resx, by language', () => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'deck-strings-'));
  const resx = (file, body) => fs.writeFileSync(path.join(dir, file), `<?xml version="1.0" encoding="utf-8"?><root>${body}</root>`);
  resx('Strings.resx', '<data name="Web_Close" xml:space="preserve">\n <value>Close &amp; end &lt;{0}&gt; &#x2026;</value>\n</data><data name="App_Title"><value>x</value></data>');
  resx('Strings.pt-BR.resx', '<data name="Web_Close" xml:space="preserve"><value>Fechar</value></data>');
  resx('Other.resx', '<data name="Web_Close"><value>no</value></data>');
  assert.deepStrictEqual(readStrings(dir), { en: { Web_Close: 'Close & end <{0}> …' }, 'pt-BR': { Web_Close: 'Fechar' } });
  assert.deepStrictEqual(readStrings(path.join(dir, 'missing')), {});
  fs.rmSync(dir, { recursive: true });
});
