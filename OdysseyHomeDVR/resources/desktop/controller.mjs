// Dashboard, Recordings, Sharing, Check Configuration and Configuration Folder of an installed DVR:
// controller.mjs overview|recordings|shares|check|inspect --home <home>.
import fs from 'node:fs';
import { answer, at, installed, readJSON, run, runtimeVersion, settings } from './common.mjs';

const action = process.argv[2];
await run('operator_failed', async () => {
  if (!installed()) return answer(false, 'installation_not_ready');
  if (['overview', 'recordings', 'shares'].includes(action)) {
    const origin = settings().DVR_PUBLIC_ORIGIN;
    return origin ? answer(true, 'ready', { url: `${origin}/manage#${action}` }) : answer(false, 'origin_required');
  }
  if (action === 'inspect') return answer(true, 'ready', { configurationPath: at('config') });
  if (action !== 'check') return answer(false, 'operator_failed');
  try {
    const origin = settings().DVR_PUBLIC_ORIGIN;
    const config = fs.statSync(at('config'));
    const privateConfig = process.platform === 'win32' || (config.uid === process.getuid() && (config.mode & 0o077) === 0);
    if ((!origin || new URL(origin).protocol === 'https:') && parseInt(runtimeVersion(readJSON(at('installation.json')).node)) >= 22 && privateConfig) return answer(true, 'checked');
  } catch { }
  return answer(false, 'configuration_invalid');
});
