// Install DVR: copies the bundled runtime and server into the chosen installation folder from the JSON on
// stdin ({home, storage, origin, retentionDays}); never replaces an existing installation; the DVR stays stopped.
import fs from 'node:fs';
import path from 'node:path';
import { randomUUID } from 'node:crypto';
import { answer, bundle, run, runtimeVersion, writeJSON } from './common.mjs';

await run('bundle_setup_failed', async () => {
  const input = JSON.parse(fs.readFileSync(0, 'utf8'));
  const days = String(input.retentionDays ?? '').trim();
  if (!/^\d+$/.test(days) || +days < 1 || +days > 3650) return answer(false, 'invalid_retention');
  let origin = '';
  if (input.origin) {
    const url = new URL(input.origin);
    if (url.protocol !== 'https:' || url.username || url.password || url.pathname !== '/' || url.search || url.hash) return answer(false, 'bundle_setup_failed');
    origin = url.origin;
  }
  const home = path.resolve(input.home), storage = path.resolve(input.storage);
  if (fs.existsSync(path.join(home, 'installation.json'))) return answer(false, 'existing_installation');
  const fromStorage = path.relative(storage, home);
  if (!fromStorage.startsWith('..') && !path.isAbsolute(fromStorage)) return answer(false, 'unsafe_storage');
  if (fs.existsSync(storage) && fs.readdirSync(storage).length) return answer(false, 'storage_not_empty');
  for (const part of ['runtime', 'server']) fs.cpSync(path.join(bundle, part), path.join(home, part), { recursive: true });
  for (const folder of [storage, path.join(home, 'config')]) { fs.mkdirSync(folder, { recursive: true }); fs.chmodSync(folder, 0o700); }
  writeJSON(path.join(home, 'config', 'settings.json'), { DVR_PUBLIC_ORIGIN: origin, DVR_STORAGE: storage, DVR_RETENTION_DAYS: days, DVR_ACCOUNT_ORIGIN: 'https://dvr-account.example' });
  const node = path.join(home, 'runtime', 'bin', 'node.exe'), version = runtimeVersion(node);
  if (!(parseInt(version) >= 22)) return answer(false, 'runtime_check_failed');
  writeJSON(path.join(home, 'installation.json'), { id: randomUUID(), node, storage, version }, 0o644);
  return answer(true, 'installed_stopped', { node });
});
