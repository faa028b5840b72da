// The TLS / Account window's broker: first-run.mjs --home <home>. Reads one JSON request a line on stdin,
// {"action","values"}, and answers one JSON line on stdout; ends on close or at the end of stdin.
import crypto, { X509Certificate } from 'node:crypto';
import fs from 'node:fs';
import net from 'node:net';
import readline from 'node:readline';
import tls from 'node:tls';
import { answer, at, exists, readJSON, settings, writeJSON } from './common.mjs';

const certificates = file => (fs.readFileSync(file, 'utf8').match(/-----BEGIN CERTIFICATE-----[^-]+-----END CERTIFICATE-----/g) ?? []).map(pem => new X509Certificate(pem));
const issues = (certificate, issuer) => certificate.checkIssued(issuer) && certificate.verify(issuer.publicKey);

// Follows the chain from its leaf until a certificate is issued by, or is, a trust anchor.
function trusted(chain, anchors) {
  for (let certificate = chain[0], depth = 0; certificate && depth < 10; depth++) {
    if (anchors.some(anchor => anchor.fingerprint256 === certificate.fingerprint256 || issues(certificate, anchor))) return true;
    certificate = chain.find(next => next !== certificate && issues(certificate, next));
  }
  return false;
}

function configureTLS({ publicOrigin, certificateChain, privateKey, caCertificate, trustLocalCA }) {
  if (exists('config', 'tls.json')) return answer(false, 'existing_tls_configuration');
  const origin = new URL(publicOrigin), port = Number(origin.port || 443);
  if (port <= 1023) return answer(false, 'unprivileged_tls_port_required');
  if (port === 3000) return answer(false, 'gateway_port_conflicts_backend');
  const keyFile = fs.statSync(privateKey);
  if (process.platform !== 'win32' && (keyFile.uid !== process.getuid() || (keyFile.mode & 0o077) !== 0)) return answer(false, 'tls_key_permissions');
  const chain = certificates(certificateChain);
  if (!chain[0].checkPrivateKey(crypto.createPrivateKey(fs.readFileSync(privateKey)))) return answer(false, 'tls_key_mismatch');
  const host = origin.hostname.replace(/^\[|\]$/g, '');
  if (!(net.isIP(host) ? chain[0].checkIP(host) : chain[0].checkHost(host))) return answer(false, 'tls_hostname_mismatch');
  const anchors = tls.rootCertificates.map(pem => new X509Certificate(pem));
  if (trustLocalCA && caCertificate) anchors.push(...certificates(caCertificate));
  if (!trusted(chain, anchors)) return answer(false, 'tls_untrusted_issuer');
  writeJSON(at('config', 'tls.json'), { certificateChain, privateKey, caCertificate: trustLocalCA ? caCertificate : null, port });
  return answer(true, 'tls_configured_stopped');
}

// Calls the account service at DVR_ACCOUNT_ORIGIN; a request that gets no answer throws.
async function account(route, body, secret) {
  const response = await fetch(new URL(route, settings().DVR_ACCOUNT_ORIGIN), {
    method: body ? 'POST' : 'GET', signal: AbortSignal.timeout(15000),
    headers: { 'content-type': 'application/json', ...(secret ? { authorization: `Bearer ${secret}` } : {}) },
    body: body && JSON.stringify(body),
  });
  return { status: response.status, ok: response.ok, value: response.ok ? await response.json() : null };
}

// The saved peer, or the code that refuses it: missing, or saved for another installation or origin.
function savedPeer() {
  if (!exists('config', 'peer.json')) return { refusal: 'saved_peer_missing' };
  const peer = readJSON(at('config', 'peer.json'));
  if (peer.installationId !== readJSON(at('installation.json')).id || peer.origin !== settings().DVR_PUBLIC_ORIGIN) return { refusal: 'saved_peer_scope_mismatch' };
  return { peer };
}

const actions = {
  'tls.configure': configureTLS,
  async 'enrollment.start'({ deviceName, publicReachability }) {
    if (exists('config', 'peer.json') || exists('config', 'login.json')) return answer(false, 'existing_state_requires_dashboard');
    const { ok, value } = await account('/enrollments', { deviceName, publicReachability, installationId: readJSON(at('installation.json')).id, origin: settings().DVR_PUBLIC_ORIGIN });
    if (!ok) return answer(false, 'setup_failed');
    writeJSON(at('config', 'enrollment.json'), value);
    return answer(true, 'enrollment_pending', { userCode: value.userCode });
  },
  async 'enrollment.poll'() {
    const { ok, value } = await account(`/enrollments/${encodeURIComponent(readJSON(at('config', 'enrollment.json')).id)}`);
    if (!ok) return answer(false, 'setup_failed');
    if (value.status !== 'approved') return answer(true, 'enrollment_pending');
    writeJSON(at('config', 'peer.json'), value.peer);
    fs.rmSync(at('config', 'enrollment.json'));
    return answer(true, 'enrollment_paired');
  },
  async 'enrollment.resume'() {
    const { peer, refusal } = savedPeer();
    if (refusal) return answer(false, refusal);
    if (!(Date.parse(peer.leaseExpiresAt) > Date.now()) || !(await account(`/peers/${encodeURIComponent(peer.id)}/validate`, {}, peer.secret)).ok) return answer(false, 'saved_peer_lease_invalid');
    return answer(true, 'enrollment_paired');
  },
  async 'enrollment.renew'() {
    const { peer, refusal } = savedPeer();
    if (refusal) return answer(false, refusal);
    let renewal;
    try { renewal = await account(`/peers/${encodeURIComponent(peer.id)}/renew`, {}, peer.secret); } catch { return answer(false, 'saved_peer_renewal_retry'); }
    if (renewal.status >= 500) return answer(false, 'saved_peer_renewal_retry');
    if (!renewal.ok) return answer(false, 'saved_peer_reapproval_required');
    writeJSON(at('config', 'peer.json'), { ...peer, leaseExpiresAt: renewal.value.leaseExpiresAt });
    return answer(true, 'enrollment_paired');
  },
  'password.configure'({ username, password, loopbackTLSGateway }) {
    if (exists('config', 'login.json')) return answer(false, 'existing_login_requires_dashboard');
    const salt = crypto.randomBytes(16);
    writeJSON(at('config', 'login.json'), { username, salt: salt.toString('base64'), hash: crypto.scryptSync(password, salt, 64).toString('base64') });
    writeJSON(at('config', 'settings.json'), { ...settings(), DVR_LOOPBACK_TLS_GATEWAY: String(loopbackTLSGateway === true) });
    return answer(true, 'login_configured');
  },
};

fs.mkdirSync(at('run'), { recursive: true });
fs.writeFileSync(at('run', 'first-run.pid'), String(process.pid));
for await (const line of readline.createInterface({ input: process.stdin })) {
  let request = {}, result;
  try {
    request = JSON.parse(line);
    result = request.action === 'close' ? answer(true, 'closed') : actions[request.action] ? await actions[request.action](request.values ?? {}) : answer(false, 'setup_failed');
  } catch { result = answer(false, 'setup_failed'); }
  process.stdout.write(JSON.stringify(result) + '\n');
  if (request?.action === 'close') break;
}
fs.rmSync(at('run', 'first-run.pid'), { force: true });
process.stdout.write('', () => process.exit(0));
