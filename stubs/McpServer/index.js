// Stand-in for the assistant's Revit MCP server (<Root>/server/build/index.js), which the chat's
// clients start with REVIT_CHAT_PORT and REVIT_CHAT_TOKEN. Node, no dependencies. MCP over stdio
// (one JSON-RPC 2.0 message per line): initialize, tools/list built from the command set's
// command.json, tools/call forwarded as one JSON-RPC line with the token to the add-in's local
// socket on 127.0.0.1:REVIT_CHAT_PORT. The tool execute_revit_code goes to send_code_to_revit.
'use strict';
const fs = require('fs');
const net = require('net');
const path = require('path');
const readline = require('readline');

const port = Number(process.env.REVIT_CHAT_PORT);
const token = process.env.REVIT_CHAT_TOKEN || '';
const CODE_TOOL = 'execute_revit_code';
const CODE_METHOD = 'send_code_to_revit';

// The command sets sit beside the add-in as Commands/<Set>/command.json; the add-in folder is
// this script's root (<Root>/server/build) or one of its ancestors.
function loadTools() {
  const tools = new Map();
  for (let dir = path.resolve(__dirname, '..', '..'); ; dir = path.dirname(dir)) {
    const commands = path.join(dir, 'Commands');
    if (fs.existsSync(commands)) {
      for (const set of fs.readdirSync(commands).sort()) {
        const file = path.join(commands, set, 'command.json');
        if (!fs.existsSync(file)) continue;
        const json = JSON.parse(fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, ''));
        for (const c of json.commands || json.Commands || []) {
          const name = c.commandName || c.CommandName;
          if (!name) continue;
          tools.set(name === CODE_METHOD ? CODE_TOOL : name, {
            name: name === CODE_METHOD ? CODE_TOOL : name,
            description: c.description || c.Description || name,
            inputSchema: { type: 'object', additionalProperties: true }
          });
        }
      }
      break;
    }
    if (path.dirname(dir) === dir) break;
  }
  return [...tools.values()];
}

let nextId = 0;
// One connection per call: a refused token closes the socket, and a fresh connection keeps calls apart.
function callRevit(method, params) {
  return new Promise((resolve, reject) => {
    const socket = net.connect(port, '127.0.0.1');
    let buffer = '';
    socket.setEncoding('utf8');
    socket.on('connect', () => socket.write(JSON.stringify({ jsonrpc: '2.0', id: String(++nextId), method, params, token }) + '\n'));
    socket.on('data', chunk => {
      buffer += chunk;
      const newline = buffer.indexOf('\n');
      if (newline < 0) return;
      socket.end();
      try { resolve(JSON.parse(buffer.slice(0, newline))); } catch (e) { reject(e); }
    });
    socket.on('error', reject);
    socket.on('close', () => reject(new Error('Revit closed the connection without a reply.')));
  });
}

async function handle(msg) {
  switch (msg.method) {
    case 'initialize':
      return { protocolVersion: (msg.params && msg.params.protocolVersion) || '2024-11-05',
        capabilities: { tools: {} }, serverInfo: { name: 'revit', version: '0.0.0-stand-in' } };
    case 'ping': return {};
    case 'tools/list': return { tools: loadTools() };
    case 'tools/call': {
      const name = msg.params && msg.params.name;
      const method = name === CODE_TOOL ? CODE_METHOD : name;
      let reply;
      try { reply = await callRevit(method, (msg.params && msg.params.arguments) || {}); }
      catch (e) { return { isError: true, content: [{ type: 'text', text: String(e.message || e) }] }; }
      if (reply.error) return { isError: true, content: [{ type: 'text', text: reply.error.message || JSON.stringify(reply.error) }] };
      const result = reply.result;
      return { content: [{ type: 'text', text: typeof result === 'string' ? result : JSON.stringify(result) }] };
    }
    default: {
      const error = new Error('Method not found: ' + msg.method);
      error.code = -32601;
      throw error;
    }
  }
}

function send(obj) { process.stdout.write(JSON.stringify(obj) + '\n'); }

if (!(port >= 1 && port <= 65535) || token.length < 32) {
  process.stderr.write('REVIT_CHAT_PORT and REVIT_CHAT_TOKEN are required.\n');
  process.exit(1);
}
readline.createInterface({ input: process.stdin }).on('line', line => {
  if (!line.trim()) return;
  let msg;
  try { msg = JSON.parse(line); } catch { return send({ jsonrpc: '2.0', id: null, error: { code: -32700, message: 'Parse error' } }); }
  if (msg.id === undefined || msg.id === null) return; // notifications (notifications/initialized...) need no reply
  handle(msg).then(
    result => send({ jsonrpc: '2.0', id: msg.id, result }),
    e => send({ jsonrpc: '2.0', id: msg.id, error: { code: e.code || -32603, message: String(e.message || e) } }));
});
