import assert from 'node:assert/strict';
import fs from 'node:fs';
import path from 'node:path';
import { spawnSync } from 'node:child_process';
import { test } from 'node:test';
import { call, desktop, install, temporary } from './helpers.mjs';

const bundled = fs.readFileSync(path.join(desktop, 'resources', 'bundle', 'server', 'dvr-server.mjs'), 'utf8');

// An installation whose server is marked as the old version.
function installed() {
  const home = temporary(), server = path.join(home, 'server', 'dvr-server.mjs');
  install(home);
  fs.appendFileSync(server, '// old\n');
  return { home, server, marker: path.join(home, 'run', 'update.json') };
}
const deadPid = () => spawnSync('true').pid;
const mark = (home, stage) => { fs.mkdirSync(path.join(home, 'run'), { recursive: true }); fs.writeFileSync(path.join(home, 'run', 'update.json'), JSON.stringify({ pid: deadPid(), stage })); };

test('upgrade of a stopped installation replaces runtime and server and keeps configuration and a rollback', () => {
  const { home, server, marker } = installed(), settings = fs.readFileSync(path.join(home, 'config', 'settings.json'), 'utf8');
  assert.deepEqual(call('update.mjs', 'upgrade', home), { ok: true, code: 'updated_stopped', node: path.join(home, 'runtime', 'bin', 'node.exe') });
  assert.equal(fs.readFileSync(server, 'utf8'), bundled);
  assert.match(fs.readFileSync(path.join(home, 'rollback', 'server', 'dvr-server.mjs'), 'utf8'), /old/);
  assert.equal(fs.readFileSync(path.join(home, 'config', 'settings.json'), 'utf8'), settings);
  assert.equal(fs.existsSync(marker), false);
});

test('upgrade refuses while the server runs, enrollment is open or a marker is left; repair with no marker', () => {
  const { home } = installed();
  assert.equal(call('update.mjs', 'repair', home).code, 'no_pending_update');
  try {
    assert.equal(call('service.mjs', 'start', home).code, 'started');
    assert.equal(call('update.mjs', 'upgrade', home).code, 'stop_services_first');
  } finally { call('service.mjs', 'stop', home); }
  fs.writeFileSync(path.join(home, 'run', 'first-run.pid'), String(process.pid));
  assert.equal(call('update.mjs', 'upgrade', home).code, 'close_enrollment_first');
  fs.rmSync(path.join(home, 'run', 'first-run.pid'));
  mark(home, 'staging');
  assert.equal(call('update.mjs', 'upgrade', home).code, 'repair_pending_update');
  assert.equal(call('service.mjs', 'start', home).code, 'repair_pending_update');
});

test('repair rolls back an upgrade interrupted before the swap', () => {
  const { home, server, marker } = installed();
  mark(home, 'swapping');
  fs.mkdirSync(path.join(home, 'rollback'));
  fs.renameSync(path.join(home, 'server'), path.join(home, 'rollback', 'server'));
  fs.cpSync(path.join(desktop, 'resources', 'bundle', 'server'), path.join(home, 'server'), { recursive: true });
  assert.equal(call('update.mjs', 'repair', home).code, 'update_rolled_back_stopped');
  assert.match(fs.readFileSync(server, 'utf8'), /old/);
  assert.equal(fs.existsSync(marker), false);
});

test('repair finishes an upgrade interrupted after the swap', () => {
  const { home, marker } = installed(), file = path.join(home, 'installation.json');
  fs.writeFileSync(file, JSON.stringify({ ...JSON.parse(fs.readFileSync(file)), version: '0.0.0' }));
  mark(home, 'swapped');
  assert.equal(call('update.mjs', 'repair', home).code, 'update_repaired_stopped');
  assert.equal(JSON.parse(fs.readFileSync(file)).version, process.versions.node);
  assert.equal(fs.existsSync(marker), false);
});
