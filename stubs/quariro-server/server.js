// A plain stand-in for the Quariro Pro server, which commands many lounge PCs and is not rebuilt
// here. It serves only what the agent calls: the pairing routes, the update manifest route and the
// Socket.IO namespace /agent. Its operator is standard input, one JSON line each:
//   {"claim": CODE}                         the operator claims a pairing code
//   {"accept": TOKEN}                       the socket accepts this token
//   {"emit": EVENT, "payload": {...}}       sent to every connected agent (state, session, command,
//                                           emergencyHashes, stopPassword, resumeProgram, rotate,
//                                           bye, revoked)
//   {"manifest": BASE64, "signatures": [...]} the update manifest bytes and their signatures
//   {"drop": true}                          drops every agent connection
// Every event from an agent is printed on stdout as one JSON line {"event", "payload"}.
// Start: node server.js [PORT] (or PORT in the environment; 0 takes a free one). It binds to
// 127.0.0.1 and prints {"listening": PORT}.
"use strict";

const http = require("http");
const crypto = require("crypto");
const readline = require("readline");
const { Server } = require("socket.io");

const CODE_LIFETIME_MS = 10 * 60 * 1000;

const codes = new Map(); // code -> { expiresAt, claimed }
const tokens = new Set();
let manifest = null; // { bytes, signatures }

function print(line) {
  process.stdout.write(JSON.stringify(line) + "\n");
}

function readBody(req) {
  return new Promise((resolve) => {
    const chunks = [];
    req.on("data", (chunk) => chunks.push(chunk));
    req.on("end", () => {
      try {
        resolve(JSON.parse(Buffer.concat(chunks).toString("utf8") || "{}"));
      } catch {
        resolve(null);
      }
    });
  });
}

function reply(res, status, body, headers = {}) {
  res.writeHead(status, { "Content-Type": "application/json", ...headers });
  res.end(body === undefined ? "" : JSON.stringify(body));
}

function newCode() {
  let code;
  do {
    code = String(crypto.randomInt(0, 1000000)).padStart(6, "0");
  } while (codes.has(code));
  return code;
}

async function handle(req, res) {
  const path = req.url.split("?")[0];

  if (req.method === "POST" && path === "/api/agent/v1/pair/request") {
    const body = await readBody(req);
    if (!body || typeof body.installId !== "string") return reply(res, 400, { error: "bad request" });
    const code = newCode();
    const expiresAt = Date.now() + CODE_LIFETIME_MS;
    codes.set(code, { expiresAt, claimed: false });
    return reply(res, 200, { data: { code, expiresAt: new Date(expiresAt).toISOString() } });
  }

  if (req.method === "POST" && path === "/api/agent/v1/pair/claim") {
    const body = await readBody(req);
    const entry = body && codes.get(body.code);
    if (!entry || entry.expiresAt <= Date.now()) return reply(res, 404, { error: "unknown code" });
    if (!entry.claimed) return reply(res, 202, { status: "pending" });
    if (typeof body.claimSecret !== "string" || body.claimSecret === "") return reply(res, 400, { error: "bad request" });
    tokens.add(body.claimSecret);
    return reply(res, 200, { status: "paired" });
  }

  if (req.method === "GET" && path === "/api/agent/v1/update-manifest") {
    const auth = req.headers.authorization || "";
    if (!auth.startsWith("Bearer ") || !tokens.has(auth.slice(7))) return reply(res, 401, { error: "unauthorized" });
    if (!manifest) return reply(res, 404, { error: "no manifest" });
    res.writeHead(200, {
      "Content-Type": "application/json",
      "Content-Length": manifest.bytes.length,
      "X-Manifest-Signatures": Buffer.from(JSON.stringify(manifest.signatures)).toString("base64"),
    });
    return res.end(manifest.bytes);
  }

  reply(res, 404, { error: "not found" });
}

const server = http.createServer((req, res) => {
  handle(req, res).catch(() => reply(res, 500, { error: "server error" }));
});
const io = new Server(server);
const agents = io.of("/agent");

agents.use((socket, next) => {
  const auth = socket.handshake.auth || {};
  if (typeof auth.token === "string" && tokens.has(auth.token)) return next();
  next(new Error("unauthorized"));
});

agents.on("connection", (socket) => {
  socket.onAny((event, payload) => {
    print({ event, payload: payload === undefined ? null : payload });
    if (event === "heartbeat") socket.emit("pong", { serverNow: new Date().toISOString() });
    if ((event === "programStopped" || event === "programResumed") && payload && payload.at !== undefined)
      socket.emit("stopAck", { at: payload.at });
  });
});

function operate(line) {
  let order;
  try {
    order = JSON.parse(line);
  } catch {
    return print({ error: "not JSON" });
  }
  if (typeof order.claim === "string") {
    const entry = codes.get(order.claim);
    if (!entry) return print({ error: "unknown code" });
    entry.claimed = true;
  } else if (typeof order.accept === "string") {
    tokens.add(order.accept);
  } else if (typeof order.emit === "string") {
    agents.emit(order.emit, order.payload === undefined ? {} : order.payload);
  } else if (typeof order.manifest === "string") {
    manifest = { bytes: Buffer.from(order.manifest, "base64"), signatures: order.signatures || [] };
  } else if (order.drop) {
    agents.disconnectSockets(true);
  } else {
    return print({ error: "unknown order" });
  }
  print({ done: Object.keys(order)[0] });
}

readline.createInterface({ input: process.stdin }).on("line", (line) => {
  if (line.trim() !== "") operate(line);
});

const port = Number(process.argv[2] ?? process.env.PORT ?? 0);
server.listen(port, "127.0.0.1", () => print({ listening: server.address().port }));
