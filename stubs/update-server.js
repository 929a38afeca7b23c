// Stand-in for the update server behind https://updates.example/api/release (the launcher's
// ReleaseEndpoint). Usage: node update-server.js <setup file> <version> [installer base URL]
// It serves a release record {product, version, installer, sha256, bytes} whose size and digest are
// computed from the file at start, and serves the file itself under the installer address (by
// default https://updates.example/<file name>). To answer for updates.example it points that name
// at 127.0.0.1 in /etc/hosts and has Mono trust a certificate made for this run (no key is kept),
// then listens on 127.0.0.1:443 and prints "listening".
const fs = require('fs'), os = require('os'), path = require('path'), https = require('https'), crypto = require('crypto');
const { execFileSync } = require('child_process');

const [file, version, installerBase] = process.argv.slice(2);
const name = path.basename(file);
const content = fs.readFileSync(file);
const release = {
  product: 'NeoX Stream',
  version,
  installer: (installerBase || 'https://updates.example/') + encodeURIComponent(name),
  sha256: crypto.createHash('sha256').update(content).digest('hex'),
  bytes: content.length
};

if (!/^127\.0\.0\.1\s+updates\.example\s*$/m.test(fs.readFileSync('/etc/hosts', 'utf8'))) {
  fs.appendFileSync('/etc/hosts', '127.0.0.1 updates.example\n');
}
const folder = fs.mkdtempSync(path.join(os.tmpdir(), 'update-stand-in-'));
const keyFile = path.join(folder, 'key.pem'), certificateFile = path.join(folder, 'certificate.pem');
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1', '-subj', '/CN=updates.example',
  '-addext', 'subjectAltName=DNS:updates.example', '-keyout', keyFile, '-out', certificateFile], { stdio: 'ignore' });
// "cert-sync --user" makes Mono's user store hold just this bundle: a first run drops the
// certificate of an earlier run (same name), a second adds this one.
for (let run = 0; run < 2; run++) execFileSync('cert-sync', ['--user', certificateFile], { stdio: 'ignore' });
const tls = { key: fs.readFileSync(keyFile), cert: fs.readFileSync(certificateFile) };
fs.rmSync(folder, { recursive: true });

https.createServer(tls, (request, response) => {
  const { pathname } = new URL(request.url, 'https://updates.example');
  if (pathname === '/api/release') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    return response.end(JSON.stringify(release));
  }
  if (decodeURIComponent(pathname) === '/' + name) {
    response.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': fs.statSync(file).size });
    return fs.createReadStream(file).pipe(response);
  }
  response.writeHead(404);
  response.end();
}).listen(443, '127.0.0.1', () => console.log('listening'));
