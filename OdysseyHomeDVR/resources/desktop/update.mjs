// Update DVR... and Repair Interrupted Update...: update.mjs upgrade|repair --home <home>, run by the bundled
// runtime. Replaces the installation's runtime and server with those of the bundle beside this script, keeps
// configuration and recordings and a rollback copy in rollback/, and never starts the service.
import fs from 'node:fs';
import path from 'node:path';
import { alive, answer, at, bundle, exists, installed, pidOf, readJSON, run, runtimeVersion, updateMarker, writeJSON } from './common.mjs';

const action = process.argv[2], parts = ['runtime', 'server'], node = at('runtime', 'bin', 'node.exe');
const mark = stage => writeJSON(at('run', 'update.json'), { pid: process.pid, stage });

const size = folder => fs.readdirSync(folder, { withFileTypes: true, recursive: true })
  .filter(entry => entry.isFile()).reduce((total, entry) => total + fs.statSync(path.join(entry.parentPath, entry.name)).size, 0);

function finish() {
  const installation = readJSON(at('installation.json'));
  writeJSON(at('installation.json'), { ...installation, version: runtimeVersion(node) }, 0o644);
  fs.rmSync(at('staging'), { recursive: true, force: true });
  fs.rmSync(at('run', 'update.json'));
}

async function upgrade() {
  const marker = updateMarker();
  if (marker) return answer(false, marker.running ? 'update_in_progress' : 'repair_pending_update');
  if (alive(pidOf('server')) || alive(pidOf('gateway'))) return answer(false, 'stop_services_first');
  if (alive(pidOf('first-run'))) return answer(false, 'close_enrollment_first');
  const space = fs.statfsSync(at());
  if (space.bavail * space.bsize < 2 * size(bundle)) return answer(false, 'insufficient_update_space');
  mark('staging');
  fs.rmSync(at('staging'), { recursive: true, force: true });
  fs.rmSync(at('rollback'), { recursive: true, force: true });
  for (const part of parts) fs.cpSync(path.join(bundle, part), at('staging', part), { recursive: true });
  mark('swapping');
  fs.mkdirSync(at('rollback'));
  for (const part of parts) fs.renameSync(at(part), at('rollback', part));
  for (const part of parts) fs.renameSync(at('staging', part), at(part));
  mark('swapped');
  finish();
  return answer(true, 'updated_stopped', { node });
}

function repair() {
  const marker = updateMarker();
  if (!marker) return answer(false, 'no_pending_update');
  if (marker.running) return answer(false, 'update_in_progress');
  if (marker.stage === 'swapped') { finish(); return answer(true, 'update_repaired_stopped', { node }); }
  for (const part of parts) {
    if (!exists('rollback', part)) continue;
    fs.rmSync(at(part), { recursive: true, force: true });
    fs.renameSync(at('rollback', part), at(part));
  }
  fs.rmSync(at('staging'), { recursive: true, force: true });
  fs.rmSync(at('run', 'update.json'));
  return answer(true, 'update_rolled_back_stopped');
}

await run('operator_failed', async () => {
  if (!installed()) return answer(false, 'installation_not_ready');
  if (action === 'upgrade') return await upgrade();
  return action === 'repair' ? repair() : answer(false, 'operator_failed');
});
