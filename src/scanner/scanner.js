'use strict';
// The scanner page: messages with the window, the account area, the scan form, statuses and
// outcomes, the report and its ZIP parts, save and upload.
(function () {
  const webview = window.chrome.webview;
  const languages = ['en', 'pl', 'es', 'fr', 'de', 'zh'];
  // Unlisted languages fall back to English, as Program.Text does.
  const language = Math.max(0, languages.indexOf(String(navigator.language).slice(0, 2).toLowerCase()));
  // A part's report.json stays under 128 MiB with room for the ZIP records around it.
  const partLimit = 128 * 1024 * 1024 - 1024;
  // The window waits for an ack after each of these, and only these.
  const acked = ['begin', 'record', 'cameraEvidence'];
  const $ = id => document.getElementById(id);
  let strings = {};
  let account = null, scanning = false, report = null, zips = [], exporting = null;

  const text = key => { const entry = strings[key] || [key]; return entry[language] || entry[0]; };
  const send = message => webview.postMessage(message);
  const show = (id, key, extra) => { $(id).textContent = key ? text(key) + (extra === undefined ? '' : ' ' + extra) : ''; };

  function refresh() {
    $('scan').disabled = scanning;
    $('cancel').disabled = !scanning;
    $('save').disabled = scanning || !zips.length || !!exporting;
    $('upload').disabled = scanning || !zips.length || !!exporting || !account;
  }

  function add(list, value) { if (report) report.items.push([list, value]); }

  const handlers = {
    session(message) {
      account = message.status === 'ready' ? message.account : null;
      $('accountName').textContent = account || '';
      $('signIn').hidden = $('createAccount').hidden = !!account;
      $('signOut').hidden = !account;
      show('message', message.status === 'ready' ? '' : message.status);
    },
    preformAvailable() { show('status', 'preformAvailable'); },
    registerError() { show('message', 'registerError'); },
    denied(message) { show('message', message.message); },
    begin(message) {
      report = { scanId: 'desktop-' + crypto.randomUUID(), mode: message.mode, started: new Date().toISOString(), items: [] };
      zips = []; scanning = true;
      devTools.reset();
      show('status', 'scanning'); show('message');
    },
    record(message) {
      // Every record is kept as it came; printers are also listed.
      let value;
      try { value = JSON.parse(message.line); } catch (error) { value = message.line; }
      add('records', value);
      if (value && value.kind === 'printer') devTools.addPrinter(value);
    },
    cameraEvidence(message) { add('cameraEvidence', { printerId: message.printerId, value: message.value }); },
    progress(message) { show('status', 'progress', message.phase); },
    credentialRequest(message) { devTools.ask(message); },
    cameraProgress(message) { show('status', 'camera', message.endpoint); },
    creality(message) { add('creality', message.value); },
    formlabs(message) {
      add('formlabs', { outcome: message.outcome, printers: message.printers });
      show('status', 'formlabs', message.outcome);
    },
    end(message) {
      scanning = false;
      devTools.close();
      if (report) { report.outcome = message.outcome; zips = build(report); }
      // The engine's targetError is an address that did not answer, not a malformed one.
      show('status', message.outcome === 'targetError' ? 'unreachable' : message.outcome);
    },
    action(message) {
      const current = exporting;
      exporting = null;
      if (message.result === 'actionError') {
        if (!devTools.actionError()) show('message', 'actionError');
      } else if (current && (message.result === 'saved' || message.result === 'uploaded')) {
        // Each part goes out after the reply to the one before.
        if (current.index + 1 < zips.length) return exportPart(current.action, current.index + 1);
        show('message', message.result, message.upload || undefined);
      } else show('message');
    }
  };

  function exportPart(action, index) {
    exporting = { action, index };
    const message = { type: action, length: zips[index].length, part: index + 1, scanId: report.scanId };
    if (action === 'upload') message.account = account;
    send(message);
    refresh();
  }

  // Splits the items into parts of at most partLimit bytes of report.json, each a ZIP.
  function build(report) {
    const encoder = new TextEncoder();
    const parts = [];
    let size = 0;
    const next = () => {
      parts.push({ scanId: report.scanId, mode: report.mode, started: report.started, outcome: report.outcome, part: parts.length + 1, records: [], cameraEvidence: [], creality: [], formlabs: [] });
      size = 0;
    };
    next();
    for (const [list, value] of report.items) {
      const bytes = encoder.encode(JSON.stringify(value)).length + 1;
      if (size > 0 && size + bytes > partLimit) next();
      parts[parts.length - 1][list].push(value);
      size += bytes;
    }
    return parts.map(value => zip('report.json', encoder.encode(JSON.stringify(value))));
  }

  const crcTable = Array.from({ length: 256 }, (_, n) => {
    for (let k = 0; k < 8; k++) n = n & 1 ? 0xEDB88320 ^ (n >>> 1) : n >>> 1;
    return n >>> 0;
  });

  function crc32(bytes) {
    let crc = -1;
    for (let i = 0; i < bytes.length; i++) crc = crcTable[(crc ^ bytes[i]) & 255] ^ (crc >>> 8);
    return (crc ^ -1) >>> 0;
  }

  // One stored (uncompressed) entry: local header, data, central directory, end record.
  function zip(name, data) {
    const file = new TextEncoder().encode(name);
    const central = 30 + file.length + data.length;
    const end = central + 46 + file.length;
    const bytes = new Uint8Array(end + 22);
    const view = new DataView(bytes.buffer);
    const now = new Date();
    const time = now.getHours() << 11 | now.getMinutes() << 5 | now.getSeconds() >> 1;
    const date = (now.getFullYear() - 1980) << 9 | (now.getMonth() + 1) << 5 | now.getDate();
    const crc = crc32(data);
    // Version needed, UTF-8 flag, method 0 (stored), time, date, CRC-32, both sizes and the name
    // length stand alike in the local and the central header.
    const common = at => {
      view.setUint16(at, 20, true);
      view.setUint16(at + 2, 0x0800, true);
      view.setUint16(at + 6, time, true);
      view.setUint16(at + 8, date, true);
      view.setUint32(at + 10, crc, true);
      view.setUint32(at + 14, data.length, true);
      view.setUint32(at + 18, data.length, true);
      view.setUint16(at + 22, file.length, true);
    };
    view.setUint32(0, 0x04034b50, true);
    common(4);
    bytes.set(file, 30);
    bytes.set(data, 30 + file.length);
    view.setUint32(central, 0x02014b50, true);
    view.setUint16(central + 4, 20, true);
    common(central + 6);
    bytes.set(file, central + 46);
    view.setUint32(end, 0x06054b50, true);
    view.setUint16(end + 8, 1, true);
    view.setUint16(end + 10, 1, true);
    view.setUint32(end + 12, 46 + file.length, true);
    view.setUint32(end + 16, central, true);
    return bytes;
  }

  // Base64 of the exported part's bytes, read by the window in chunks.
  window.readZipChunk = (offset, count) => {
    const bytes = exporting ? zips[exporting.index].subarray(offset, offset + count) : new Uint8Array(0);
    let binary = '';
    for (let i = 0; i < bytes.length; i += 8192) binary += String.fromCharCode.apply(null, bytes.subarray(i, i + 8192));
    return btoa(binary);
  };

  window.addEventListener('error', () => send({ type: 'viewError' }));
  webview.addEventListener('message', event => {
    const message = event.data;
    if (message.type !== 'action') devTools.settle();
    if (handlers[message.type]) handlers[message.type](message);
    refresh();
    if (acked.includes(message.type)) send({ type: 'ack' });
  });

  $('scanForm').addEventListener('submit', event => {
    event.preventDefault();
    send({ type: 'scan', target: $('target').value.trim(), media: $('media').checked, formlabsId: $('formlabsId').value.trim(), formlabsSecret: $('formlabsSecret').value.trim() });
  });
  $('cancel').addEventListener('click', () => send({ type: 'cancel' }));
  $('signIn').addEventListener('click', () => send({ type: 'login' }));
  $('signOut').addEventListener('click', () => send({ type: 'logout' }));
  $('createAccount').addEventListener('click', () => send({ type: 'register' }));
  $('save').addEventListener('click', () => exportPart('save', 0));
  $('upload').addEventListener('click', () => exportPart('upload', 0));

  fetch('strings.json').then(response => response.json()).then(data => {
    strings = data;
    document.documentElement.lang = languages[language];
    document.title = text('title');
    document.querySelectorAll('[data-text]').forEach(node => { node.textContent = text(node.dataset.text); });
    document.querySelectorAll('[data-placeholder]').forEach(node => { node.placeholder = text(node.dataset.placeholder); });
    devTools.init(text, send);
    refresh();
    send({ type: 'ready' });
  });
})();
