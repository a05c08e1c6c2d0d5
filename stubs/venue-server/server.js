// Stand-in for the venue server, which is not ours and commands the PCs: a plain in-memory
// server with the routes and Socket.IO events that the agent (PCController) and the
// uninstall gate (GarvoVel) call. Binds 127.0.0.1; settings come from the environment:
// PORT (3000), VENUE_API_KEY, VENUE_ENROLLMENT_TOKEN, VENUE_EXIT_PASSCODE,
// VENUE_HIBERNATE_AFTER_LOCK (1 or unset), VENUE_SOCKET (off leaves the Socket.IO side out).
'use strict';
const http = require('http');
const crypto = require('crypto');

const env = process.env;
const port = Number(env.PORT || 3000);
const devices = new Map(); // deviceCode -> { deviceCode, deviceIdentity, deviceName, tableId, hardwareFingerprint, lastHeartbeat, queue, socket }

function makePasscodeSync() {
  if (!env.VENUE_EXIT_PASSCODE) return null;
  const salt = crypto.randomBytes(16).toString('hex');
  const passcodeHash = crypto.createHash('sha256').update(salt + '\0' + env.VENUE_EXIT_PASSCODE, 'utf8').digest('hex');
  return { version: 1, salt, passcodeHash };
}
const passcodeSync = makePasscodeSync();

const send = (res, status, body) => {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
};
const isOperator = (req) => !!env.VENUE_API_KEY && req.headers['x-api-key'] === env.VENUE_API_KEY;
const mayEnroll = (req) => isOperator(req)
  || (!!env.VENUE_ENROLLMENT_TOKEN && req.headers['x-enrollment-token'] === env.VENUE_ENROLLMENT_TOKEN);
const publicDevice = (d) => ({ deviceCode: d.deviceCode, deviceIdentity: d.deviceIdentity, deviceName: d.deviceName, tableId: d.tableId });
const connectedInfo = (d) => ({ deviceCode: d.deviceCode, deviceName: d.deviceName, tableId: d.tableId });

// Answers 404 or 401 itself and returns null when the code or identity is wrong.
function checkDevice(res, code, identity) {
  const device = devices.get(code);
  if (!device) { send(res, 404, { success: false, error: 'Device not found' }); return null; }
  if (identity !== device.deviceIdentity) { send(res, 401, { success: false, error: 'Invalid device identity' }); return null; }
  return device;
}

function makeCommand(body, device) {
  const pick = (name) => body[name] ?? body[name.charAt(0).toUpperCase() + name.slice(1)] ?? null;
  const command = { timestamp: new Date().toISOString() };
  for (const name of ['action', 'tableId', 'tableName', 'qrCodeBase64', 'lockTitle', 'lockMessage', 'qrHint', 'lockKind', 'mac', 'macAddress', 'localIp'])
    command[name] = pick(name);
  command.tableId = command.tableId ?? device.tableId;
  return command;
}

async function route(req, res, url, body) {
  const parts = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  const [api, group, code, sub] = parts;
  if (api !== 'api') return send(res, 404, { success: false, error: 'Not found' });

  if (group === 'tables' && sub === 'countdown' && req.method === 'POST') {
    if (!isOperator(req)) return send(res, 401, { success: false, error: 'Invalid or missing API key' });
    const remainingMs = Number(body.remainingMs || 0);
    const payload = { ...body, tableId: code, remainingSeconds: Math.max(0, Math.ceil(remainingMs / 1000)), serverTime: Date.now() };
    let sent = 0;
    for (const d of devices.values()) if (d.socket) { d.socket.emit('table:pc-countdown', payload); sent++; }
    return send(res, 200, { success: true, sent });
  }
  if (group !== 'pc-devices') return send(res, 404, { success: false, error: 'Not found' });

  if (!code && req.method === 'GET') {
    if (!isOperator(req)) return send(res, 401, { success: false, error: 'Invalid or missing API key' });
    return send(res, 200, { success: true, devices: [...devices.values()].map((d) => ({
      ...publicDevice(d), hardwareFingerprint: d.hardwareFingerprint, socketConnected: !!d.socket,
      lastHeartbeat: d.lastHeartbeat, queue: d.queue })) });
  }
  if (code === 'health' && req.method === 'GET') {
    return mayEnroll(req) ? send(res, 200, { success: true }) : send(res, 401, { success: false, error: 'Invalid or missing API key' });
  }
  if (code === 'register' && req.method === 'POST') {
    if (!mayEnroll(req)) return send(res, 401, { success: false, error: 'Invalid or missing API key' });
    if (!body.deviceName) return send(res, 400, { success: false, error: 'deviceName is required' });
    let device = body.deviceCode ? devices.get(body.deviceCode) : null;
    if (device) {
      const current = body.currentDeviceIdentity || body.deviceIdentity;
      if (current !== device.deviceIdentity) return send(res, 401, { success: false, error: 'Invalid device identity' });
    } else {
      device = { deviceCode: 'PC-' + crypto.randomBytes(4).toString('hex').toUpperCase(), tableId: null, queue: [], socket: null, lastHeartbeat: null };
      devices.set(device.deviceCode, device);
    }
    device.deviceIdentity = crypto.randomBytes(24).toString('hex');
    device.deviceName = body.deviceName;
    device.hardwareFingerprint = body.hardwareFingerprint || null;
    return send(res, 200, { success: true, device: publicDevice(device) });
  }
  if (code === 'validate-exit-passcode' && req.method === 'POST') {
    if (body.deviceCode && body.deviceIdentity && !body.uninstallRecovery && !checkDevice(res, body.deviceCode, body.deviceIdentity)) return;
    if (!env.VENUE_EXIT_PASSCODE || body.passcode !== env.VENUE_EXIT_PASSCODE)
      return send(res, 401, { success: false, error: 'Invalid exit passcode' });
    return send(res, 200, { success: true, passcodeSync });
  }

  const identity = req.headers['x-device-identity'] || body.deviceIdentity || body.DeviceIdentity || url.searchParams.get('deviceIdentity');
  if (sub === 'commands' && req.method === 'GET') {
    const device = checkDevice(res, code, identity);
    if (!device) return;
    const commands = device.queue.splice(0);
    return send(res, 200, { success: true, commands, device: publicDevice(device), passcodeSync });
  }
  if (sub === 'heartbeat' && req.method === 'POST') {
    const device = checkDevice(res, code, identity);
    if (!device) return;
    device.lastHeartbeat = { ...body, receivedAt: new Date().toISOString() };
    return send(res, 200, { success: true, passcodeSync, tableLinked: !!device.tableId, hibernateAfterLock: env.VENUE_HIBERNATE_AFTER_LOCK === '1' });
  }
  if (sub === 'control' && req.method === 'POST') {
    const device = isOperator(req) ? devices.get(code) : checkDevice(res, code, identity);
    if (!device) return res.writableEnded || send(res, 404, { success: false, error: 'Device not found' });
    const command = makeCommand(body, device);
    if (!command.action) return send(res, 400, { success: false, error: 'action is required' });
    if (device.socket) device.socket.emit('command', command); else device.queue.push(command);
    return send(res, 200, { success: true, delivered: device.socket ? 'socket' : 'queued', command });
  }
  if (sub === 'table' && req.method === 'POST') {
    if (!isOperator(req)) return send(res, 401, { success: false, error: 'Invalid or missing API key' });
    const device = devices.get(code);
    if (!device) return send(res, 404, { success: false, error: 'Device not found' });
    device.tableId = body.tableId ?? null;
    if (device.socket) device.socket.emit('connected', connectedInfo(device));
    return send(res, 200, { success: true, device: publicDevice(device) });
  }
  if (!sub && code && req.method === 'DELETE') {
    const device = checkDevice(res, code, identity);
    if (!device) return;
    devices.delete(code);
    if (device.socket) device.socket.disconnect(true);
    return send(res, 200, { success: true });
  }
  return send(res, 404, { success: false, error: 'Not found' });
}

const server = http.createServer((req, res) => {
  if (req.url.startsWith('/socket.io')) return; // left to Socket.IO when it is attached
  let raw = '';
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => {
    let body = {};
    try { body = raw ? JSON.parse(raw) : {}; } catch { return send(res, 400, { success: false, error: 'Invalid JSON' }); }
    console.log(`${req.method} ${req.url}`);
    route(req, res, new URL(req.url, 'http://127.0.0.1'), body || {}).catch((err) => send(res, 500, { success: false, error: String(err) }));
  });
});

if (env.VENUE_SOCKET === 'off') {
  server.prependListener('request', (req, res) => { if (req.url.startsWith('/socket.io')) send(res, 404, { success: false, error: 'Not found' }); });
} else {
  const { Server } = require('socket.io');
  const io = new Server(server, { path: '/socket.io' });
  io.on('connection', (socket) => {
    const { deviceCode, deviceIdentity } = socket.handshake.query;
    const device = devices.get(deviceCode);
    if (!device || device.deviceIdentity !== deviceIdentity) {
      console.log(`socket refused for ${deviceCode}`);
      return socket.disconnect(true);
    }
    if (device.socket && device.socket !== socket) device.socket.disconnect(true);
    device.socket = socket;
    console.log(`socket connected ${deviceCode}`);
    socket.emit('connected', connectedInfo(device));
    if (passcodeSync) socket.emit('passcode-sync', passcodeSync);
    socket.on('disconnect', () => { if (device.socket === socket) device.socket = null; console.log(`socket closed ${deviceCode}`); });
  });
}

server.listen(port, '127.0.0.1', () => console.log(`venue server stand-in on http://127.0.0.1:${port}`));
