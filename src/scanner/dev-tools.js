'use strict';
// The device (printer) list and its credential prompt. scanner.js hands in its text and send.
window.devTools = (function () {
  // The fields that the window reads for each protocol; any other protocol sends api_key.
  const protocolFields = {
    bambu: ['access_code'],
    elegoo_cc2: ['access_code'],
    anycubic_kobra_signed: ['username', 'password', 'device_id', 'fingerprint'],
    prusalink: ['username', 'password', 'api_key']
  };
  const labels = { access_code: 'accessCode', username: 'username', password: 'password', device_id: 'deviceId', fingerprint: 'fingerprint', api_key: 'apiKey' };
  const secret = ['access_code', 'password', 'api_key'];
  let text = key => key, send = () => {};
  let request = null, submitted = false, error = null;
  const $ = id => document.getElementById(id);

  function element(tag, properties, ...children) {
    const node = Object.assign(document.createElement(tag), properties);
    node.append(...children);
    return node;
  }

  function init(textOf, sendTo) { text = textOf; send = sendTo; }

  function reset() {
    $('printers').replaceChildren();
    $('noPrinters').hidden = false;
    close();
  }

  function addPrinter(printer) {
    const where = printer.host ? ' (' + printer.host + (printer.port ? ':' + printer.port : '') + ')' : '';
    $('printers').append(element('li', { textContent: [printer.name, printer.model, printer.protocol].filter(Boolean).join(' · ') + where }));
    $('noPrinters').hidden = true;
  }

  // One prompt at a time: a new request replaces the open one.
  function ask(message) {
    request = message; submitted = false;
    const prompt = $('prompt');
    const names = protocolFields[message.protocol] || ['api_key'];
    const inputs = {};
    const rows = names.map(name => {
      inputs[name] = element('input', { name, type: secret.includes(name) ? 'password' : 'text', autocomplete: 'off' });
      return element('label', {}, element('span', { textContent: text(labels[name]) }), inputs[name]);
    });
    let mode = null, choice = [];
    if (message.protocol === 'prusalink') {
      mode = element('select', { name: 'mode' },
        element('option', { value: 'api_key', textContent: text('apiKey') }),
        element('option', { value: 'digest', textContent: text('digest') }));
      const choose = () => rows.forEach((row, index) => { row.hidden = (names[index] === 'api_key') === (mode.value === 'digest'); });
      mode.addEventListener('change', choose);
      choose();
      choice = [element('label', {}, element('span', { textContent: text('mode') }), mode)];
    }
    error = element('p', { className: 'error', hidden: true });
    const submit = element('button', { type: 'button', textContent: text('submit') });
    const skip = element('button', { type: 'button', textContent: text('skip') });
    submit.addEventListener('click', () => {
      const reply = { type: 'credential', printer_id: request.printer_id };
      if (mode) reply.mode = mode.value;
      const chosen = !mode ? names : mode.value === 'digest' ? ['username', 'password'] : ['api_key'];
      chosen.forEach(name => { reply[name] = inputs[name].value; });
      error.hidden = true;
      submitted = true;
      send(reply);
    });
    skip.addEventListener('click', () => {
      send({ type: 'credential', printer_id: request.printer_id, skip: true });
      close();
    });
    prompt.replaceChildren(element('strong', { textContent: text('credentials') + ' ' + (message.name || '#' + message.printer_id) }),
      ...choice, ...rows, error, element('div', { className: 'buttons' }, submit, skip));
    prompt.hidden = false;
  }

  // A submitted prompt closes once the window moves on without an actionError.
  function settle() { if (submitted) close(); }

  function close() {
    request = null; submitted = false;
    $('prompt').hidden = true;
    $('prompt').replaceChildren();
  }

  // True when the error belongs to the open prompt, which stays open for another try.
  function actionError() {
    if (!request) return false;
    error.textContent = text('credentialError');
    error.hidden = false;
    submitted = false;
    return true;
  }

  return { init, reset, addPrinter, ask, settle, close, actionError };
})();
