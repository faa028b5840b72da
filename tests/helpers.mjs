// Runs the built desktop folder's scripts as DesktopApp.Perform and SetupWindow.Request do: the bundled runtime,
// the same arguments, JSON on stdin, the environment cut to their allow list.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import readline from 'node:readline';
import { spawn, spawnSync } from 'node:child_process';
import { after } from 'node:test';
import { fileURLToPath } from 'node:url';

export const desktop = fileURLToPath(new URL('../OdysseyHomeDVR/bin/Debug/net48/', import.meta.url));
export const resources = path.join(desktop, 'resources', 'desktop');
export const node = path.join(desktop, 'resources', 'bundle', 'runtime', 'bin', 'node.exe');
const allowed = ['PATH', 'HOME', 'USER', 'USERPROFILE', 'LOCALAPPDATA', 'APPDATA', 'SYSTEMROOT', 'WINDIR', 'COMSPEC', 'PATHEXT', 'TEMP', 'TMP', 'LANG', 'LC_ALL'];
export const env = Object.fromEntries(Object.entries(process.env).filter(([key]) => allowed.includes(key.toUpperCase())));

export function script(name, args = [], input = '') {
  const { stdout } = spawnSync(node, [path.join(resources, name), ...args], { env, input, encoding: 'utf8', timeout: 200000 });
  return JSON.parse(stdout);
}

export const call = (name, action, home) => script(name, [action, '--home', home]);
const folders = [];
after(() => folders.forEach(folder => fs.rmSync(folder, { recursive: true, force: true })));
export const temporary = () => folders[folders.push(fs.mkdtempSync(path.join(os.tmpdir(), 'dvr-'))) - 1];

export function install(home, origin = 'https://dvr.example.test:8443', retentionDays = '30', storage = path.join(home, 'data')) {
  return script('install.mjs', [], JSON.stringify({ home, storage, origin, retentionDays }));
}

// The TLS / Account window's broker: request() writes one JSON line and reads the answer line.
const brokers = [];
after(() => brokers.forEach(child => child.kill()));
export function broker(home) {
  const child = spawn(node, [path.join(resources, 'first-run.mjs'), '--home', home], { env });
  brokers.push(child);
  const lines = readline.createInterface({ input: child.stdout })[Symbol.asyncIterator]();
  const request = async (action, values = {}) => {
    child.stdin.write(JSON.stringify({ action, values }) + '\n');
    return JSON.parse((await lines.next()).value);
  };
  return { child, request };
}
