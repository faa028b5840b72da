// Stand-in for the DVR server, an outside program: HTTP on port 3000 on all interfaces with GET /health and a
// plain /manage page. With --gateway --home <home>: the HTTPS gateway on config/tls.json's port with its chain
// and key, passing requests on to 127.0.0.1:3000; it exits non-zero when it cannot load them.
import fs from 'node:fs';
import http from 'node:http';
import https from 'node:https';
import path from 'node:path';

const args = process.argv.slice(2);
if (args.includes('--gateway')) {
  const tls = JSON.parse(fs.readFileSync(path.join(args[args.indexOf('--home') + 1], 'config', 'tls.json'), 'utf8'));
  https.createServer({ cert: fs.readFileSync(tls.certificateChain), key: fs.readFileSync(tls.privateKey) }, (request, response) => {
    const backend = http.request({ host: '127.0.0.1', port: 3000, path: request.url, method: request.method, headers: request.headers }, answer => {
      response.writeHead(answer.statusCode, answer.headers);
      answer.pipe(response);
    });
    backend.on('error', () => { response.writeHead(502); response.end(); });
    request.pipe(backend);
  }).on('error', () => process.exit(1)).listen(tls.port);
} else {
  http.createServer((request, response) => {
    const route = request.url.split(/[?#]/)[0];
    if (route === '/health') { response.writeHead(200, { 'content-type': 'application/json' }); response.end('{"status":"ok"}'); }
    else if (route === '/manage') { response.writeHead(200, { 'content-type': 'text/html' }); response.end('<!doctype html><title>DVR</title><h1>DVR management</h1>'); }
    else { response.writeHead(404); response.end(); }
  }).listen(3000);
}
