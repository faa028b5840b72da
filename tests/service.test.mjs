import assert from 'node:assert/strict';
import fs from 'node:fs';
import path from 'node:path';
import { test } from 'node:test';
import { call, install, temporary } from './helpers.mjs';

test('install once, start, status, dashboard, stop; check and inspect', async () => {
  const home = temporary();
  assert.deepEqual(install(home), { ok: true, code: 'installed_stopped', node: path.join(home, 'runtime', 'bin', 'node.exe') });
  assert.equal(install(home).code, 'existing_installation');
  try {
    assert.equal(call('service.mjs', 'start', home).code, 'started');
    assert.equal(call('service.mjs', 'status', home).code, 'running');
    assert.equal((await fetch('http://127.0.0.1:3000/health')).status, 200);
    assert.equal(call('controller.mjs', 'recordings', home).url, 'https://dvr.example.test:8443/manage#recordings');
  } finally { assert.equal(call('service.mjs', 'stop', home).code, 'stopped'); }
  assert.equal(call('service.mjs', 'status', home).code, 'stopped_or_unhealthy');
  assert.equal(call('controller.mjs', 'check', home).code, 'checked');
  assert.deepEqual(call('controller.mjs', 'inspect', home), { ok: true, code: 'ready', configurationPath: path.join(home, 'config') });
  fs.chmodSync(path.join(home, 'config'), 0o755);
  assert.equal(call('controller.mjs', 'check', home).code, 'configuration_invalid');
});

test('install refuses bad retention, a non-https origin, storage holding home, storage in use', () => {
  const home = temporary(), storage = temporary();
  assert.equal(install(home, '', '0').code, 'invalid_retention');
  assert.equal(install(home, '', '30 days').code, 'invalid_retention');
  assert.equal(install(home, 'http://dvr.example.test').code, 'bundle_setup_failed');
  assert.equal(install(home, 'https://dvr.example.test/manage').code, 'bundle_setup_failed');
  fs.writeFileSync(path.join(storage, 'recording'), '');
  for (const [folder, code] of [[path.dirname(home), 'unsafe_storage'], [home, 'unsafe_storage'], [storage, 'storage_not_empty']]) assert.equal(install(home, '', '30', folder).code, code);
  assert.equal(fs.existsSync(path.join(home, 'installation.json')), false);
});

test('actions on no installation, and start with no origin', () => {
  const home = temporary();
  for (const [name, action] of [['service.mjs', 'start'], ['controller.mjs', 'overview'], ['update.mjs', 'upgrade']]) assert.equal(call(name, action, home).code, 'installation_not_ready');
  install(home, '');
  assert.equal(call('service.mjs', 'start', home).code, 'origin_required');
  assert.equal(call('controller.mjs', 'shares', home).code, 'origin_required');
});
