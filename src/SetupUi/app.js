// The setup page: talks to the setup window through chrome.webview messages. uninstall.html loads
// it too, for the connection part, the language switch and the message helpers.
'use strict';
const $ = id => document.getElementById(id);
let language = 'de', busy = false, nextId = 0;
const pending = {}, progressHandlers = [];
const t = (de, en) => language === 'en' ? en : de;

$('connection').innerHTML = `
<h2 data-en="Connection">Verbindung</h2>
<p><label><span data-en="Server address">Serveradresse</span> <input id="host"></label>
<label><span data-en="Port">Port</span> <input id="port" value="22" size="6"></label>
<button id="fingerprintButton" data-en="Read fingerprint">Fingerabdruck lesen</button></p>
<p><span data-en="Fingerprint:">Fingerabdruck:</span> <code id="fingerprint"></code>
<label><input type="checkbox" id="hostConfirmed"> <span data-en="The fingerprint matches my server">Der Fingerabdruck stimmt mit meinem Server überein</span></label></p>
<p class="error" id="fingerprintOut"></p>
<p><label><span data-en="Username">Benutzername</span> <input id="username" value="root"></label>
<label><span data-en="Login with">Anmeldung mit</span>
<select id="method"><option value="key" data-en="SSH key">SSH-Schlüssel</option><option value="password" data-en="Password">Passwort</option></select></label></p>
<div id="keyPart"><p><button id="chooseKey" data-en="Choose key">Schlüssel auswählen</button> <code id="keyFile"></code></p>
<p><label><span data-en="Passphrase">Passphrase</span> <input type="password" id="passphrase"></label>
<button id="validateKey" data-en="Check key">Schlüssel prüfen</button></p></div>
<p id="passwordPart" hidden><label><span data-en="Password">Passwort</span> <input type="password" id="password"></label></p>
<p class="error" id="keyOut"></p>`;

// Every text with a data-en attribute keeps its German text and switches with the language.
function translate() {
  document.documentElement.lang = language;
  for (const element of document.querySelectorAll('[data-en]')) {
    if (element.dataset.de === undefined) element.dataset.de = element.textContent;
    element.textContent = language === 'en' ? element.dataset.en : element.dataset.de;
  }
}

// Sends one message and resolves with the reply; while it runs every button waits. A failed reply
// shows its error in `out` and resolves null; `done` shows a success text there without the error style.
function post(action, fields, out) {
  if (busy) return Promise.resolve(null);
  const id = String(++nextId);
  busy = true;
  for (const button of document.querySelectorAll('button')) button.disabled = true;
  if (out) { out.textContent = ''; out.classList.add('error'); }
  return new Promise(resolve => {
    pending[id] = reply => {
      busy = false;
      for (const button of document.querySelectorAll('button')) button.disabled = false;
      if (!reply.ok) { if (out) out.textContent = reply.error; resolve(null); } else resolve(reply);
    };
    window.chrome.webview.postMessage(Object.assign({}, fields, { id, action, language }));
  });
}

function done(out, text) { out.classList.remove('error'); out.textContent = text; }

window.chrome.webview.addEventListener('message', event => {
  const reply = event.data;
  if (reply.type === 'progress') { for (const handler of progressHandlers) handler(reply); return; }
  const resolve = pending[reply.id];
  if (resolve) { delete pending[reply.id]; resolve(reply); }
});

// The login fields every server action carries.
function login() {
  return {
    host: $('host').value.trim(), port: $('port').value.trim(), username: $('username').value.trim(),
    method: $('method').value, passphrase: $('passphrase').value, password: $('password').value,
    fingerprint: $('fingerprint').textContent, hostConfirmed: $('hostConfirmed').checked,
  };
}

function showMethod() {
  $('keyPart').hidden = $('method').value !== 'key';
  $('passwordPart').hidden = $('method').value !== 'password';
}

function list(element, items, render) {
  element.replaceChildren(...items.map(item => { const li = document.createElement('li'); render(li, item); return li; }));
}

$('method').addEventListener('change', showMethod);
$('fingerprintButton').addEventListener('click', async () => {
  const reply = await post('fingerprint', { host: $('host').value.trim(), port: $('port').value.trim() }, $('fingerprintOut'));
  if (reply) { $('fingerprint').textContent = reply.fingerprint; $('hostConfirmed').checked = false; }
});
$('chooseKey').addEventListener('click', async () => {
  const reply = await post('chooseKey', {}, $('keyOut'));
  if (reply) $('keyFile').textContent = reply.keyFile;
});
$('validateKey').addEventListener('click', async () => {
  const reply = await post('validateKey', { passphrase: $('passphrase').value }, $('keyOut'));
  if (reply) done($('keyOut'), t('Der Schlüssel lässt sich öffnen.', 'The key opens.'));
});
$('language').addEventListener('change', () => { language = $('language').value; translate(); });

// Fills the connection from the saved profile; the page's own part is filled by `fill`.
async function initialize(fill) {
  translate();
  showMethod();
  const reply = await post('initialize', {}, $('keyOut'));
  if (!reply) return;
  const profile = reply.profile;
  if (profile) {
    $('host').value = profile.Host; $('port').value = String(profile.Port); $('username').value = profile.Username;
    $('method').value = profile.Method; $('fingerprint').textContent = profile.Fingerprint;
    $('keyFile').textContent = reply.keyMissing ? '' : profile.KeyFile;
    showMethod();
  }
  $('keyOut').textContent = [reply.profileError,
    reply.keyMissing ? t('Der gespeicherte Schlüssel fehlt. Bitte den Schlüssel erneut auswählen.', 'The saved key is missing. Choose the key again.') : ''].join(' ').trim();
  fill(reply);
}

if ($('setup')) {
  initialize(reply => {
    if (reply.profile) { $('destination').value = reply.profile.Destination; $('url').value = reply.profile.ApplicationUrl; }
    $('afterUpload').hidden = !reply.profile?.Destination;
    $('packageFolder').textContent = reply.packageFolder;
  });
  let sites = [];
  const destination = () => ({ destination: $('destination').value.trim(), url: $('url').value.trim() });

  $('test').addEventListener('click', async () => {
    const reply = await post('test', login(), $('testOut'));
    if (!reply) return;
    sites = reply.hosting.Sites;
    $('home').textContent = reply.home;
    $('testOut').textContent = reply.hosting.Available ? '' : t('Plesk ist mit diesem Zugang nicht lesbar.', 'Plesk cannot be read with this login.');
    list($('sites'), sites, (li, site) => { li.textContent = site.Name + ' — ' + site.DocumentRoot; });
    $('hostingParent').replaceChildren(...sites.map(site => new Option(site.Name, site.Name)));
    $('subdomainOption').disabled = !reply.hosting.CanCreateSubdomain;
  });

  async function browse(path) {
    const reply = await post('directories', Object.assign(login(), { path }), $('directoriesOut'));
    if (!reply) return;
    $('destination').value = reply.requestedPath;
    $('missingTarget').hidden = !reply.missingTarget;
    $('listedPath').textContent = reply.path;
    const parent = reply.path === '/' ? [] : [{ name: '..', path: reply.path.slice(0, reply.path.lastIndexOf('/')) || '/' }];
    list($('directories'), parent.concat(reply.directories), (li, directory) => {
      const button = document.createElement('button');
      button.textContent = directory.name;
      button.addEventListener('click', () => browse(directory.path));
      li.append(button);
    });
  }
  $('browse').addEventListener('click', () => browse($('destination').value.trim()));

  $('choosePackage').addEventListener('click', async () => {
    const reply = await post('choosePackage', {}, $('packageOut'));
    if (reply) $('packageFolder').textContent = reply.packageFolder;
  });

  const hostingMode = () => document.querySelector('input[name=hostingMode]:checked').value;
  for (const radio of document.querySelectorAll('input[name=hostingMode]'))
    radio.addEventListener('change', () => { $('hostingPart').hidden = hostingMode() === 'none'; });

  // The stage codes of DeploymentTransfer and SetupWindow, shown as words that switch with the language.
  const stages = {
    verify: ['Prüfen', 'Verifying'], upload: ['Hochladen', 'Uploading'], permissions: ['Berechtigungen setzen', 'Setting permissions'],
    complete: ['Abschließen', 'Completing'], hosting: ['Plesk einrichten', 'Configuring Plesk'], schedule: ['Zeitplan einrichten', 'Scheduling'],
  };
  progressHandlers.push(progress => {
    $('progress').value = progress.percent;
    const [de, en] = stages[progress.stage];
    Object.assign($('stage').dataset, { de, en });
    $('stage').textContent = t(de, en);
  });

  async function upload(resume) {
    const reply = await post('upload', Object.assign(login(), destination(), {
      hostingMode: hostingMode(), hostingParent: $('hostingParent').value, hostingName: $('hostingName').value.trim(),
      hostingConfirmed: $('hostingConfirmed').checked, resume,
    }), $('uploadOut'));
    $('afterUpload').hidden = false;
    if (!reply) return;
    $('progress').value = 100;
    $('automaticChecks').textContent = reply.automaticChecks
      ? t('Update-Prüfung und Bericht laufen automatisch.', 'Update checks and reports run automatically.')
      : t('Update-Prüfung und Bericht sind nicht automatisch eingerichtet.', 'Update checks and reports are not scheduled.');
    $('inventoryStatus').textContent = reply.inventoryStatus;
  }
  $('upload').addEventListener('click', () => upload(false));
  $('resume').addEventListener('click', () => upload(true));

  $('openInstaller').addEventListener('click', () => post('openInstaller', {}, $('afterOut')));
  $('openBrowser').addEventListener('click', () => post('openBrowser', {}, $('afterOut')));
  $('syncInventory').addEventListener('click', async () => {
    const reply = await post('syncInventory', Object.assign(login(), destination()), $('afterOut'));
    if (reply) done($('afterOut'), reply.automaticInventory
      ? t('Der Mailbestand ist übernommen und wird alle 15 Minuten aktualisiert.', 'The mail inventory was imported and refreshes every 15 minutes.')
      : t('Der Mailbestand ist übernommen.', 'The mail inventory was imported.'));
  });
  for (const action of ['buyLicense', 'feedback'])
    $(action).addEventListener('click', event => { event.preventDefault(); post(action, {}, $('linksOut')); });
}
