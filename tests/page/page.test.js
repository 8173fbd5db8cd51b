'use strict';
// The scanner page as the window serves it, with a stand-in for window.chrome.webview.
const { test, before, after } = require('node:test');
const assert = require('node:assert/strict');
const http = require('node:http');
const fs = require('node:fs');
const path = require('node:path');
const zlib = require('node:zlib');
const { JSDOM } = require('jsdom');

const folder = path.join(__dirname, '..', '..', 'src', 'scanner');
const types = { 'index.html': 'text/html; charset=utf-8', 'logo.png': 'image/png', 'scanner.css': 'text/css', 'strings.json': 'application/json', 'dev-tools.js': 'application/javascript', 'scanner.js': 'application/javascript', 'capture.js': 'application/javascript' };
const strings = JSON.parse(fs.readFileSync(path.join(folder, 'strings.json'), 'utf8'));
let server, base;

before(async () => {
  server = http.createServer((request, response) => {
    const name = request.url.slice(1);
    if (!types[name]) { response.writeHead(404).end(); return; }
    response.writeHead(200, { 'Content-Type': types[name] }).end(fs.readFileSync(path.join(folder, name)));
  });
  await new Promise(resolve => server.listen(0, '127.0.0.1', resolve));
  base = `http://127.0.0.1:${server.address().port}/`;
});
after(() => server.close());

async function until(check) {
  for (let i = 0; i < 200 && !check(); i++) await new Promise(resolve => setTimeout(resolve, 25));
  assert.ok(check());
}

async function open(language = 'en-US') {
  const sent = [], listeners = [];
  const dom = await JSDOM.fromURL(base + 'index.html', {
    runScripts: 'dangerously', resources: 'usable',
    beforeParse(window) {
      window.chrome = { webview: { postMessage: message => sent.push(JSON.parse(JSON.stringify(message))), addEventListener: (type, listener) => listeners.push(listener) } };
      window.fetch = url => fetch(new URL(url, window.location.href));
      Object.defineProperty(window.navigator, 'language', { value: language });
    }
  });
  await until(() => sent.some(message => message.type === 'ready'));
  const document = dom.window.document;
  return { window: dom.window, document, sent, $: id => document.getElementById(id), deliver: message => listeners.forEach(listener => listener({ data: message })) };
}

test('a scan: ready, session, scan keys, acks, credentials, then a saved ZIP of the report', async () => {
  const { window, sent, $, deliver } = await open();
  assert.equal(sent.filter(message => message.type === 'ready').length, 1);
  deliver({ type: 'session', status: 'ready', account: 'user@example.com' });
  assert.equal($('accountName').textContent, 'user@example.com');
  assert.equal($('signOut').hidden, false);

  $('target').value = '127.0.0.1';
  $('media').checked = true;
  $('scan').click();
  assert.deepEqual(sent.at(-1), { type: 'scan', target: '127.0.0.1', media: true, formlabsId: '', formlabsSecret: '' });

  const printer = { kind: 'printer', id: 1, name: 'Voron', model: 'Klipper', protocol: 'moonraker', host: '127.0.0.1', port: 7125 };
  deliver({ type: 'begin', mode: 'manual_target' });
  deliver({ type: 'record', line: JSON.stringify(printer) });
  deliver({ type: 'progress', phase: 'moonraker' });
  assert.equal($('printers').children.length, 1);

  deliver({ type: 'credentialRequest', printer_id: 2, protocol: 'bambu', name: 'X1' });
  $('prompt').querySelector('[name=access_code]').value = 'bad';
  $('prompt').querySelector('button').click();
  assert.deepEqual(sent.at(-1), { type: 'credential', printer_id: 2, access_code: 'bad' });
  deliver({ type: 'action', result: 'actionError' });
  assert.equal($('prompt').hidden, false);
  assert.equal($('prompt').querySelector('.error').textContent, strings.credentialError[0]);
  assert.equal($('message').textContent, '');

  deliver({ type: 'credentialRequest', printer_id: 3, protocol: 'prusalink', name: 'MK4' });
  const prompt = $('prompt');
  prompt.querySelector('select').value = 'digest';
  prompt.querySelector('[name=username]').value = 'maker';
  prompt.querySelector('[name=password]').value = 'pass';
  prompt.querySelector('button').click();
  assert.deepEqual(sent.at(-1), { type: 'credential', printer_id: 3, mode: 'digest', username: 'maker', password: 'pass' });
  deliver({ type: 'credentialRequest', printer_id: 4, protocol: 'octoprint', name: 'Ender' });
  prompt.querySelectorAll('button')[1].click();
  assert.deepEqual(sent.at(-1), { type: 'credential', printer_id: 4, skip: true });
  assert.equal(prompt.hidden, true);

  deliver({ type: 'cameraEvidence', printerId: 1, value: { transport: 'http', path: '/snapshot.jpg', variant: 'discovery', details: { result: 'jpeg' }, jpeg: 'AAA=', encoded: null, codec: null } });
  deliver({ type: 'creality', value: { host: '127.0.0.1', outcome: 'unreachable' } });
  deliver({ type: 'formlabs', outcome: 'empty', printers: 0 });
  deliver({ type: 'end', outcome: 'finished' });
  assert.equal(sent.filter(message => message.type === 'ack').length, 3);
  assert.equal($('status').textContent, strings.finished[0]);

  $('save').click();
  const save = sent.at(-1);
  assert.equal(save.type, 'save');
  assert.equal(save.part, 1);
  assert.match(save.scanId, /^desktop-[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/);
  const bytes = Buffer.from(window.readZipChunk(0, save.length), 'base64');
  assert.equal(bytes.length, save.length);
  // Local header, stored data with its CRC-32, and an end record that points at the central directory.
  assert.equal(bytes.readUInt32LE(0), 0x04034b50);
  assert.equal(bytes.readUInt16LE(8), 0);
  const nameLength = bytes.readUInt16LE(26), size = bytes.readUInt32LE(18);
  assert.equal(bytes.toString('latin1', 30, 30 + nameLength), 'report.json');
  const data = bytes.subarray(30 + nameLength, 30 + nameLength + size);
  assert.equal(zlib.crc32(data), bytes.readUInt32LE(14));
  const end = bytes.length - 22;
  assert.equal(bytes.readUInt32LE(end), 0x06054b50);
  assert.equal(bytes.readUInt32LE(bytes.readUInt32LE(end + 16)), 0x02014b50);
  const report = JSON.parse(data.toString('utf8'));
  assert.deepEqual(report.records, [printer]);
  assert.equal(report.cameraEvidence.length, 1);
  assert.equal(report.outcome, 'finished');
  assert.equal(report.scanId, save.scanId);

  deliver({ type: 'action', result: 'saved' });
  assert.equal($('message').textContent, strings.saved[0]);
  deliver({ type: 'denied', message: 'targetError' });
  assert.equal($('message').textContent, strings.targetError[0]);
  deliver({ type: 'action', result: 'actionError' });
  assert.equal($('message').textContent, strings.actionError[0]);
  assert.equal(sent.filter(message => message.type === 'ack').length, 3);
});

test('the form shows the browser language, English when it is not listed', async () => {
  assert.equal((await open('pl-PL')).$('scan').textContent, strings.scan[1]);
  assert.equal((await open('sv-SE')).$('scan').textContent, strings.scan[0]);
});
