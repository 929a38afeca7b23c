// Stand-in for the product's own Node server, started by the launcher as
// runtime\node.exe "<site>\server.js" in <site>, with its port in BRILETIA_PORT.
// It listens on 127.0.0.1, writes a fresh instance token to data\instance-token, answers
// /api/instance with its identity and /api/status with its port and library roots (from
// data\library-config.json), and serves every other path from public\.
const http = require('http'), fs = require('fs'), path = require('path'), crypto = require('crypto');

const port = Number(process.env.BRILETIA_PORT);
const dataDir = path.join(__dirname, 'data');
const publicDir = path.join(__dirname, 'public');
const token = crypto.randomBytes(32).toString('hex');
fs.mkdirSync(dataDir, { recursive: true });
fs.writeFileSync(path.join(dataDir, 'instance-token'), token);

function libraries() {
  try { return JSON.parse(fs.readFileSync(path.join(dataDir, 'library-config.json'), 'utf8')); } catch { return {}; }
}

function sendJson(response, value) {
  response.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
  response.end(JSON.stringify(value));
}

http.createServer((request, response) => {
  const { pathname } = new URL(request.url, 'http://127.0.0.1');
  if (pathname === '/api/instance') {
    return sendJson(response, { product: 'NeoX Stream', build: '2026.08.18.03-cast-smb-speed', siteDir: __dirname, pid: process.pid, instanceToken: token });
  }
  if (pathname === '/api/status') {
    const config = libraries();
    return sendJson(response, { port, libraryRoots: { anime: config.animeRoot || '', movies: config.moviesRoot || '' } });
  }
  let file = path.join(publicDir, path.normalize(decodeURIComponent(pathname)));
  if (file.startsWith(publicDir) && fs.existsSync(file) && fs.statSync(file).isDirectory()) file = path.join(file, 'index.html');
  if (!file.startsWith(publicDir) || !fs.existsSync(file)) {
    response.writeHead(404);
    return response.end();
  }
  response.writeHead(200);
  fs.createReadStream(file).pipe(response);
}).listen(port, '127.0.0.1');
