// Stand-in for the LANTEVEX release server (www.releases.example), for the tray's "Rechercher les mises à jour…".
// Usage: node stubs/releases.mjs PORT VERSION — serves on 127.0.0.1:PORT the published VERSION and a download; start the tray with --releases=http://127.0.0.1:PORT
import http from "node:http";

const [port, version] = process.argv.slice(2);
http.createServer((request, response) => {
  console.log(request.method + " " + request.url);
  if (request.url === "/api/releases/server") { response.writeHead(200, { "Content-Type": "application/json" }); return response.end(JSON.stringify({ version })); }
  if (request.url === "/downloads/server-setup") { response.writeHead(200, { "Content-Type": "application/octet-stream", "Content-Disposition": "attachment; filename=lantevex-server-setup-" + version + ".txt" }); return response.end("LANTEVEX Server " + version + " (programme d’installation de remplacement)\n"); }
  response.writeHead(404); response.end();
}).listen(Number(port), "127.0.0.1", () => console.log("serveur de publication sur http://127.0.0.1:" + port + " (version " + version + ")"));
