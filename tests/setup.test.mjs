import assert from 'node:assert/strict';
import fs from 'node:fs';
import path from 'node:path';
import { spawn, spawnSync } from 'node:child_process';
import { test } from 'node:test';
import { fileURLToPath } from 'node:url';
import { sleep } from '../OdysseyHomeDVR/resources/desktop/common.mjs';
import { temporary } from './helpers.mjs';

const setup = fileURLToPath(new URL('../Setup/bin/Debug/net48/Setup.exe', import.meta.url));

test('Setup.exe under Xvfb: Install unpacks a new version folder, writes the shortcut and starts the desktop', async () => {
  const home = temporary(), versions = path.join(home, '.local', 'share', 'OdysseyHomeDVRDesktop', 'versions');
  const { XDG_DATA_HOME, ...env } = process.env;
  const press = `xdotool search --sync --name "Odyssey Home DVR Setup" | head -1 | (read window; sleep 1; xdotool windowfocus --sync $window key Tab Return)`;
  const session = spawn('xvfb-run', ['-a', 'bash', '-c', `mono "${setup}" & ${press}; wait`], { cwd: home, env: { ...env, HOME: home }, detached: true, stdio: 'ignore' });
  try {
    let started = false;
    for (const end = Date.now() + 120000; !started && Date.now() < end; await sleep(500)) started = spawnSync('pgrep', ['-f', versions]).status === 0;
    assert.ok(started, 'the desktop was not started');
    const [version] = fs.readdirSync(versions);
    assert.match(version, /^[0-9a-f]{32}$/);
    assert.ok(fs.existsSync(path.join(versions, version, 'OdysseyHomeDVR.exe')) && fs.existsSync(path.join(versions, version, 'resources', 'desktop', 'service.mjs')));
    assert.match(fs.readFileSync(path.join(home, `Odyssey Home DVR QA ${version.slice(0, 8)}.lnk`), 'utf8'), /OdysseyHomeDVR\.exe/);
  } finally { process.kill(-session.pid, 'SIGKILL'); spawnSync('pkill', ['-f', versions]); }
});
