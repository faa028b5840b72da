// Start DVR, Stop DVR and Refresh Status: service.mjs start|stop|status --home <home>. Starts the installed
// server, and its TLS gateway where config/tls.json exists, as detached processes recorded in run/*.pid.
import fs from 'node:fs';
import net from 'node:net';
import { spawn } from 'node:child_process';
import { alive, answer, at, exists, healthy, installed, pidOf, readJSON, run, settings, sleep, updateMarker } from './common.mjs';

const action = process.argv[2], backend = 'http://127.0.0.1:3000/health';
const gatewayURL = (port = readJSON(at('config', 'tls.json')).port) => `https://127.0.0.1:${port}/health`;

async function waitFor(check, ms = 15000) {
  for (const end = Date.now() + ms; Date.now() < end; await sleep(200)) if (await check()) return true;
  return false;
}

function launch(name, args, env) {
  const child = spawn(readJSON(at('installation.json')).node, [at('server', 'dvr-server.mjs'), ...args], { detached: true, stdio: 'ignore', env: { ...process.env, ...env } });
  child.unref();
  fs.mkdirSync(at('run'), { recursive: true });
  fs.writeFileSync(at('run', name + '.pid'), String(child.pid));
  return child;
}

async function stop(names) {
  for (const name of names) {
    const pid = pidOf(name);
    if (alive(pid)) {
      process.kill(pid, 'SIGTERM');
      if (!await waitFor(async () => !alive(pid), 5000)) process.kill(pid, 'SIGKILL');
    }
    fs.rmSync(at('run', name + '.pid'), { force: true });
  }
}

const portTaken = port => new Promise(resolve => {
  const probe = net.createServer().once('error', () => resolve(true)).listen(port, () => probe.close(() => resolve(false)));
});

async function start() {
  const marker = updateMarker();
  if (marker) return answer(false, marker.running ? 'update_in_progress' : 'repair_pending_update');
  const values = settings();
  if (!values.DVR_PUBLIC_ORIGIN) return answer(false, 'origin_required');
  if (await healthy(backend)) return answer(true, 'running');
  launch('server', [], values);
  if (!await waitFor(() => healthy(backend))) { await stop(['server']); return answer(false, 'stopped_or_unhealthy'); }
  if (exists('config', 'tls.json')) {
    const { port } = readJSON(at('config', 'tls.json'));
    if (await portTaken(port)) { await stop(['server']); return answer(false, 'gateway_port_unavailable'); }
    const gateway = launch('gateway', ['--gateway', '--home', at()], values);
    const exited = new Promise(resolve => gateway.once('exit', () => resolve(true)));
    const failure = await Promise.race([exited, sleep(1000).then(() => false)]) ? 'gateway_configuration_invalid'
      : !await waitFor(() => healthy(gatewayURL(port))) ? 'gateway_unhealthy' : null;
    if (failure) { await stop(['gateway', 'server']); return answer(false, failure); }
  }
  return answer(true, 'started');
}

await run('operator_failed', async () => {
  if (!installed()) return answer(false, 'installation_not_ready');
  if (action === 'start') return await start();
  if (action === 'stop') {
    await stop(exists('run') ? fs.readdirSync(at('run')).filter(file => file.endsWith('.pid')).map(file => file.slice(0, -4)) : []);
    return answer(true, 'stopped');
  }
  if (action !== 'status') return answer(false, 'operator_failed');
  const running = await healthy(backend) && (!exists('config', 'tls.json') || await healthy(gatewayURL()));
  return answer(running, running ? 'running' : 'stopped_or_unhealthy');
});
