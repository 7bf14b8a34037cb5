// 替身：代替「待办工作台」真正的本地 Node 服务（那份代码不在本仓库里）。
// 只做启动器用到的部分：在 127.0.0.1 的 7861–7871 里取第一个空闲端口监听；
// GET /api/health 回 200 和 {"ok":true,"app":"todo-workbench",...}；GET / 给 public/index.html；
// 把自己的 pid 写进数据目录（WB_LOG / WB_DB 所在的目录）的 server.pid；往 WB_LOG 追加日志行。
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const appDir = path.join(path.dirname(fileURLToPath(import.meta.url)), '..');
const logFile = process.env.WB_LOG || '';
const dataDir = path.dirname(logFile || process.env.WB_DB || path.join(appDir, 'data', 'server.log'));
const first = 7861, last = 7871;

function log(line) {
  if (logFile) fs.appendFileSync(logFile, new Date().toISOString() + '  ' + line + '\n');
}

const server = http.createServer((req, res) => {
  log(req.method + ' ' + req.url);
  if (req.method === 'GET' && req.url === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' });
    res.end(JSON.stringify({ ok: true, app: 'todo-workbench', pid: process.pid }));
  } else if (req.method === 'GET' && (req.url === '/' || req.url === '/index.html')) {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(fs.readFileSync(path.join(appDir, 'public', 'index.html')));
  } else {
    res.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end('not found');
  }
});

function listen(port) {
  if (port > last) { log('no free port in ' + first + '-' + last); process.exit(2); }
  server.once('error', (e) => { if (e.code === 'EADDRINUSE') listen(port + 1); else throw e; });
  server.listen(port, '127.0.0.1', () => {
    fs.mkdirSync(dataDir, { recursive: true });
    fs.writeFileSync(path.join(dataDir, 'server.pid'), String(process.pid));
    log('listening on 127.0.0.1:' + port + ' app=' + appDir);
  });
}

listen(first);
