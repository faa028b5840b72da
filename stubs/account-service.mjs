// Stand-in for the account-approval service, an outside program: node account-service.mjs <port> listens on
// 127.0.0.1 (port 0 takes a free one) and prints the port it took. Keeps enrollments and peers in memory;
// POST /approve {userCode} stands for the owner's approval on the account site.
import http from 'node:http';
import { randomBytes, randomUUID } from 'node:crypto';

const enrollments = new Map(), peers = new Map(), hour = 3600000;
const lease = () => new Date(Date.now() + hour).toISOString();

function route(method, url, body, authorization) {
  const [, kind, id, verb] = url.split('/');
  if (method === 'POST' && kind === 'enrollments' && !id) {
    const enrollment = { id: randomUUID(), userCode: randomBytes(4).toString('hex').toUpperCase(), interval: 5, request: body };
    enrollments.set(enrollment.id, enrollment);
    return [200, { id: enrollment.id, userCode: enrollment.userCode, interval: enrollment.interval }];
  }
  if (method === 'POST' && kind === 'approve') {
    const enrollment = [...enrollments.values()].find(item => item.userCode === body.userCode && !item.peer);
    if (!enrollment) return [404, {}];
    enrollment.peer = { id: randomUUID(), secret: randomBytes(24).toString('hex'), installationId: enrollment.request.installationId, origin: enrollment.request.origin, leaseExpiresAt: lease() };
    peers.set(enrollment.peer.id, enrollment.peer);
    return [200, {}];
  }
  if (method === 'GET' && kind === 'enrollments' && enrollments.has(id)) {
    const { peer } = enrollments.get(id);
    return [200, peer ? { status: 'approved', peer } : { status: 'pending' }];
  }
  if (method === 'POST' && kind === 'peers' && ['validate', 'renew'].includes(verb)) {
    const peer = peers.get(id);
    if (!peer) return [403, {}];
    if (authorization !== `Bearer ${peer.secret}`) return [401, {}];
    if (verb === 'renew') peer.leaseExpiresAt = lease();
    else if (Date.parse(peer.leaseExpiresAt) <= Date.now()) return [403, {}];
    return [200, { leaseExpiresAt: peer.leaseExpiresAt }];
  }
  return [404, {}];
}

const server = http.createServer(async (request, response) => {
  let text = '';
  for await (const chunk of request) text += chunk;
  let status = 400, value = {};
  try { [status, value] = route(request.method, request.url, text ? JSON.parse(text) : {}, request.headers.authorization); } catch { }
  response.writeHead(status, { 'content-type': 'application/json' });
  response.end(JSON.stringify(value));
});
server.listen(Number(process.argv[2] ?? 0), '127.0.0.1', () => console.log(server.address().port));
