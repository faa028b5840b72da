// Shared by the desktop's scripts: the --home argument, the installation folder's files, processes,
// health checks and the one JSON answer that DesktopApp.Perform reads back.
import fs from 'node:fs';
import http from 'node:http';
import https from 'node:https';
import path from 'node:path';
import { execFileSync } from 'node:child_process';
import { fileURLToPath } from 'node:url';

export const bundle = fileURLToPath(new URL('../bundle/', import.meta.url));
const homeArgument = process.argv.indexOf('--home');
export const home = homeArgument > 0 ? path.resolve(process.argv[homeArgument + 1]) : '';
export const at = (...parts) => path.join(home, ...parts);
export const exists = (...parts) => fs.existsSync(at(...parts));
export const installed = () => exists('installation.json');
export const readJSON = file => JSON.parse(fs.readFileSync(file, 'utf8'));
export const writeJSON = (file, value, mode = 0o600) => { fs.mkdirSync(path.dirname(file), { recursive: true }); fs.writeFileSync(file, JSON.stringify(value, null, 2), { mode }); fs.chmodSync(file, mode); };
export const answer = (ok, code, extra = {}) => ({ ok, code, ...extra });

// Runs one action and prints its answer; an unexpected error answers the script's fallback code.
export async function run(fallback, action) {
  let result;
  try { result = await action(); } catch { result = answer(false, fallback); }
  process.stdout.write(JSON.stringify(result), () => process.exit(0));
}

export function settings() {
  const file = at('config', 'settings.json');
  if (fs.statSync(file).size > 65536) throw new Error('settings too large');
  return readJSON(file);
}

// The runtime's version, such as 22.1.0, or '' when it does not answer; parseInt of it is the major version.
export function runtimeVersion(node) {
  try { return execFileSync(node, ['--version'], { encoding: 'utf8', timeout: 20000 }).trim().replace(/^v/, ''); } catch { return ''; }
}

export function pidOf(name) {
  try { return Number(fs.readFileSync(at('run', name + '.pid'), 'utf8')); } catch { return 0; }
}

export function alive(pid) {
  if (!pid) return false;
  try { process.kill(pid, 0); return true; } catch (error) { return error.code === 'EPERM'; }
}

// The update marker's state: null when there is none, else whether the update that wrote it still runs.
export function updateMarker() {
  if (!exists('run', 'update.json')) return null;
  const marker = readJSON(at('run', 'update.json'));
  return { ...marker, running: alive(marker.pid) };
}

export function healthy(url) {
  return new Promise(resolve => {
    const request = (url.startsWith('https:') ? https : http).get(url, { timeout: 2000, rejectUnauthorized: false }, response => { response.resume(); resolve(response.statusCode === 200); });
    request.on('error', () => resolve(false));
    request.on('timeout', () => request.destroy());
  });
}

export const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));
