// Stand-in for the LANTEVEX/Maison engine's bootstrap.mjs (the real one is a whole Node.js media server, not in this repository).
// It speaks the protocol that the tray drives: --root="ROOT" with --background, --stop or --status, and GET /api/health on 127.0.0.1.
import { createHash } from "node:crypto";
import { spawn } from "node:child_process";
import fs from "node:fs";
import http from "node:http";
import path from "node:path";

const version = "0.14.2";
const option = (name) => process.argv.find((a) => a.startsWith(name));
const root = (option("--root=") ?? "").slice("--root=".length);
const data = path.join(root, "data"), log = path.join(data, "server.log"), pidFile = path.join(data, "server.pid"), networkFile = path.join(data, "network.json");
const instance = createHash("sha256").update(root.replaceAll("\\", "/").toLowerCase()).digest("hex").slice(0, 16);
const write = (line) => fs.appendFileSync(log, new Date().toISOString() + " " + line + "\n");
const sleep = (ms) => new Promise((done) => setTimeout(done, ms));

fs.mkdirSync(data, { recursive: true });
if (!fs.existsSync(networkFile)) fs.writeFileSync(networkFile, JSON.stringify({ port: 3210 }));
const port = JSON.parse(fs.readFileSync(networkFile, "utf8")).port;

function health() {
  return new Promise((done) => {
    const request = http.get({ host: "127.0.0.1", port, path: "/api/health", timeout: 1000 }, (response) => {
      let body = ""; response.on("data", (chunk) => (body += chunk));
      response.on("end", () => { try { const answer = JSON.parse(body); done(answer.product === "Maison Server" && answer.instance === instance ? answer : null); } catch { done(null); } });
    });
    request.on("timeout", () => request.destroy()); request.on("error", () => done(null));
  });
}
async function until(wanted, what, child) {
  for (let i = 0; i < 100 && child?.exitCode == null; i++) { if (Boolean(await health()) === wanted) return; await sleep(100); }
  throw new Error(what + " (port " + port + ", voir " + log + ")");
}

try {
  if (option("--serve")) {
    const server = http.createServer((request, response) => {
      write(request.method + " " + request.url);
      if (request.url !== "/api/health") { response.writeHead(404); return response.end(); }
      response.writeHead(200, { "Content-Type": "application/json" });
      response.end(JSON.stringify({ product: "Maison Server", instance, version }));
    });
    server.on("error", (error) => { write("erreur : " + error.message); process.exit(1); });
    server.listen(port, "127.0.0.1", () => { fs.writeFileSync(pidFile, String(process.pid)); write("démarré sur le port " + port); });
    process.on("SIGTERM", () => { write("arrêté"); fs.rmSync(pidFile, { force: true }); process.exit(0); });
  } else if (option("--background")) {
    if (!(await health())) {
      const output = fs.openSync(log, "a");
      const child = spawn(process.execPath, [process.argv[1], "--root=" + root, "--serve"], { detached: true, stdio: ["ignore", output, output] }); child.unref();
      await until(true, "Le serveur n’a pas démarré", child);
    }
  } else if (option("--stop")) {
    if (fs.existsSync(pidFile)) { try { process.kill(Number(fs.readFileSync(pidFile, "utf8")), "SIGTERM"); } catch (error) { if (error.code !== "ESRCH") throw error; } }
    await until(false, "Le serveur ne s’est pas arrêté");
    fs.rmSync(pidFile, { force: true });
  } else if (option("--status")) {
    const answer = await health();
    console.log(JSON.stringify({ port, ready: Boolean(answer), version: answer ? answer.version : version }));
  } else throw new Error("Usage : bootstrap.mjs --root=DOSSIER --background | --stop | --status");
} catch (error) { process.stderr.write(error.message + "\n"); process.exit(1); }
