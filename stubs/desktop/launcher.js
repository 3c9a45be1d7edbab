// Stand-in for the bundled core service (desktop/launcher.js), written from what the launcher
// expects of it: it listens on 127.0.0.1 at HEXAGON_PORT, answers GET /api/health with 200 and
// GET / with a page that shows what the launcher handed it. Node built-ins only.
const http = require('http');
const fs = require('fs');

const port = Number(process.env.HEXAGON_PORT);
const dataDir = process.env.HEXAGON_DATA_DIR;
if (dataDir) fs.mkdirSync(dataDir, { recursive: true });

const esc = (s) => String(s).replace(/[&<>"]/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);

http.createServer((req, res) => {
  const path = req.url.split('?')[0];
  if (req.method === 'GET' && path === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end('{"ok":true}');
  } else if (req.method === 'GET' && path === '/') {
    const rows = [['HEXAGON_DATA_DIR', dataDir], ['HEX_NO_WINDOW', process.env.HEX_NO_WINDOW]];
    if (process.env.HEXAGON_UPDATE_URL) rows.push(['HEXAGON_UPDATE_URL', process.env.HEXAGON_UPDATE_URL]);
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><title>core stand-in</title><h1>Core service stand-in</h1><ul>' +
      rows.map(([k, v]) => `<li>${k}: ${esc(v)}</li>`).join('') + '</ul>');
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(port, '127.0.0.1');
