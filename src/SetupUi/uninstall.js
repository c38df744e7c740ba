// The uninstall page; app.js, loaded before it, gives the connection part and the message helpers.
'use strict';
let plannedTarget = '';

initialize(reply => { if (reply.profile) $('destination').value = reply.profile.Destination; });

async function plan() {
  const target = $('destination').value.trim();
  $('planPart').hidden = $('reportPart').hidden = true;
  const reply = await post('uninstallPlan', Object.assign(login(), { destination: target }), $('planOut'));
  if (!reply) return;
  if (reply.installations) {
    $('planOut').textContent = reply.installations.length
      ? t('Mehrere Installationen gefunden. Bitte eine auswählen.', 'Several installations found. Choose one.')
      : t('Keine Installation gefunden. Bitte den Ordner eingeben.', 'No installation found. Enter the folder.');
    list($('installations'), reply.installations, (li, path) => {
      const button = document.createElement('button');
      button.textContent = path;
      button.addEventListener('click', () => { $('destination').value = path; plan(); });
      li.append(button);
    });
    return;
  }
  const found = reply.plan;
  plannedTarget = target || found.root;
  $('destination').value = plannedTarget;
  $('installations').replaceChildren();
  $('planRoot').textContent = found.root;
  $('planDomain').textContent = found.domain;
  $('planDatabase').textContent = found.database;
  $('planCron').textContent = found.cron;
  list($('planItems'), found.items || [], (li, item) => { li.textContent = item.item + ': ' + item.target; });
  $('subdomainPart').hidden = !found.subdomain_parent;
  $('removeSubdomain').checked = false;
  $('databasePart').hidden = !found.database;
  $('removeDatabase').checked = false;
  $('planPart').hidden = false;
}
$('plan').addEventListener('click', plan);

$('execute').addEventListener('click', async () => {
  const reply = await post('uninstallExecute', Object.assign(login(), {
    destination: plannedTarget, confirmation: $('confirmation').value.trim(),
    removeSubdomain: !$('subdomainPart').hidden && $('removeSubdomain').checked, removeDatabase: $('removeDatabase').checked,
  }), $('executeOut'));
  if (!reply) return;
  const report = reply.report;
  $('success').textContent = report.success
    ? t('MailGuard wurde vollständig entfernt.', 'MailGuard was removed completely.')
    : t('Nicht alles konnte entfernt werden.', 'Not everything could be removed.');
  list($('results'), report.results || [], (li, result) => { li.textContent = result.item + ': ' + result.status; });
  list($('remaining'), report.remaining || [], (li, path) => { li.textContent = path; });
  $('planPart').hidden = true;
  $('reportPart').hidden = false;
});
$('saveReport').addEventListener('click', () => post('saveUninstallReport', {}, $('reportOut')));
// The window closes without a reply, so nothing waits for one.
$('close').addEventListener('click', () => window.chrome.webview.postMessage({ id: String(++nextId), action: 'closeUninstaller', language }));
