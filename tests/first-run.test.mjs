import assert from 'node:assert/strict';
import fs from 'node:fs';
import path from 'node:path';
import net from 'node:net';
import { execFileSync, spawn } from 'node:child_process';
import { once } from 'node:events';
import { after, before, test } from 'node:test';
import { broker, call, install, temporary } from './helpers.mjs';

const origin = 'https://localhost:8443', certificates = temporary();
let account, accountOrigin;

// A local CA and certificates from it, with openssl.
function certificate(name, host, ca) {
  const file = part => path.join(certificates, `${name}.${part}`);
  execFileSync('openssl', ['req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:P-256', '-nodes', '-days', '30', '-subj', `/CN=${host}`, '-keyout', file('key'), '-out', file('pem'),
    ...(ca ? ['-CA', path.join(certificates, `${ca}.pem`), '-CAkey', path.join(certificates, `${ca}.key`), '-addext', `subjectAltName=DNS:${host}`] : ['-addext', 'basicConstraints=critical,CA:TRUE'])], { stdio: 'ignore' });
  fs.chmodSync(file('key'), 0o600);
  return { certificateChain: file('pem'), privateKey: file('key') };
}

before(async () => {
  account = spawn(process.execPath, [new URL('../stubs/account-service.mjs', import.meta.url).pathname, '0']);
  const [port] = await once(account.stdout, 'data');
  accountOrigin = `http://127.0.0.1:${String(port).trim()}`;
});
after(() => account.kill());

async function installed(tlsOrigin = origin) {
  const home = temporary();
  install(home, tlsOrigin);
  const file = path.join(home, 'config', 'settings.json');
  fs.writeFileSync(file, JSON.stringify({ ...JSON.parse(fs.readFileSync(file)), DVR_ACCOUNT_ORIGIN: accountOrigin }));
  return home;
}

test('TLS: good chain with trusted local CA, key mismatch, other host, untrusted CA, then the gateway runs', async () => {
  certificate('ca', 'Local DVR CA');
  const good = certificate('good', 'localhost', 'ca'), other = certificate('other', 'other.example.test', 'ca');
  const ca = path.join(certificates, 'ca.pem');
  const home = await installed(), { child, request } = broker(home);
  assert.equal((await request('tls.configure', { publicOrigin: origin, ...good, privateKey: other.privateKey, caCertificate: ca, trustLocalCA: true })).code, 'tls_key_mismatch');
  assert.equal((await request('tls.configure', { publicOrigin: origin, ...other, caCertificate: ca, trustLocalCA: true })).code, 'tls_hostname_mismatch');
  assert.equal((await request('tls.configure', { publicOrigin: origin, ...good, caCertificate: ca, trustLocalCA: false })).code, 'tls_untrusted_issuer');
  assert.equal((await request('tls.configure', { publicOrigin: 'https://localhost', ...good, caCertificate: ca, trustLocalCA: true })).code, 'unprivileged_tls_port_required');
  fs.chmodSync(good.privateKey, 0o644);
  assert.equal((await request('tls.configure', { publicOrigin: origin, ...good, caCertificate: ca, trustLocalCA: true })).code, 'tls_key_permissions');
  fs.chmodSync(good.privateKey, 0o600);
  assert.equal((await request('tls.configure', { publicOrigin: origin, ...good, caCertificate: ca, trustLocalCA: true })).code, 'tls_configured_stopped');
  assert.equal((await request('tls.configure', { publicOrigin: origin, ...good, caCertificate: ca, trustLocalCA: true })).code, 'existing_tls_configuration');
  assert.equal((await request('close')).code, 'closed');
  await once(child, 'exit');
  assert.equal(fs.existsSync(path.join(home, 'run', 'first-run.pid')), false);
  const taken = net.createServer().listen(8443);
  await once(taken, 'listening');
  assert.equal(call('service.mjs', 'start', home).code, 'gateway_port_unavailable');
  assert.equal(call('service.mjs', 'status', home).code, 'stopped_or_unhealthy');
  taken.close();
  try {
    assert.equal(call('service.mjs', 'start', home).code, 'started');
    assert.equal(call('service.mjs', 'status', home).code, 'running');
  } finally { call('service.mjs', 'stop', home); }
});

test('account approval: start, approve, poll, resume, renew; login once; no saved peer', async () => {
  const home = await installed(), { child, request } = broker(home);
  assert.equal((await request('enrollment.resume')).code, 'saved_peer_missing');
  const pending = await request('enrollment.start', { deviceName: 'Desktop DVR', publicReachability: 'private' });
  assert.equal(pending.code, 'enrollment_pending');
  assert.deepEqual(await request('enrollment.poll'), { ok: true, code: 'enrollment_pending' });
  await fetch(`${accountOrigin}/approve`, { method: 'POST', body: JSON.stringify({ userCode: pending.userCode }) });
  assert.equal((await request('enrollment.poll')).code, 'enrollment_paired');
  assert.equal((fs.statSync(path.join(home, 'config', 'peer.json')).mode & 0o777), 0o600);
  assert.equal((await request('enrollment.resume')).code, 'enrollment_paired');
  assert.equal((await request('enrollment.renew')).code, 'enrollment_paired');
  assert.equal((await request('enrollment.start', { deviceName: 'Desktop DVR', publicReachability: 'private' })).code, 'existing_state_requires_dashboard');
  const login = { username: 'owner', password: 'a long enough password', loopbackTLSGateway: true };
  assert.equal((await request('password.configure', login)).code, 'login_configured');
  assert.equal((await request('password.configure', login)).code, 'existing_login_requires_dashboard');
  assert.equal(JSON.parse(fs.readFileSync(path.join(home, 'config', 'settings.json'))).DVR_LOOPBACK_TLS_GATEWAY, 'true');
  child.stdin.end();
  await once(child, 'exit');
});

test('saved approval refused: another installation, unknown peer, expired lease', async () => {
  const home = await installed(), file = path.join(home, 'config', 'peer.json'), { child, request } = broker(home);
  const installationId = JSON.parse(fs.readFileSync(path.join(home, 'installation.json'))).id;
  const peer = { id: 'unknown', secret: 'x', installationId, origin, leaseExpiresAt: new Date(Date.now() + 60000).toISOString() };
  fs.writeFileSync(file, JSON.stringify({ ...peer, installationId: 'another' }));
  assert.equal((await request('enrollment.renew')).code, 'saved_peer_scope_mismatch');
  fs.writeFileSync(file, JSON.stringify(peer));
  assert.equal((await request('enrollment.resume')).code, 'saved_peer_lease_invalid');
  assert.equal((await request('enrollment.renew')).code, 'saved_peer_reapproval_required');
  fs.writeFileSync(file, JSON.stringify({ ...peer, leaseExpiresAt: '2000-01-01T00:00:00Z' }));
  assert.equal((await request('enrollment.resume')).code, 'saved_peer_lease_invalid');
  child.kill();
});
