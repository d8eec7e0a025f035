// Stand-in for the portal's websocket server: ws (npm) on 127.0.0.1 (port WS_STANDIN_PORT, 8765 by
// default) under /ws/. It prints every message it receives; it answers a register_service that
// carries a centerId and a token with {"type":"registered"} and remembers that connection as the
// center's; it forwards a "download" message, from any client, to the connection registered for
// the message's centerId.
const { WebSocketServer } = require('ws');

const port = Number(process.env.WS_STANDIN_PORT || 8765);
const centers = new Map();
const server = new WebSocketServer({ host: '127.0.0.1', port, path: '/ws/' });

server.on('connection', socket => {
  socket.on('message', data => {
    const text = data.toString();
    console.log('received ' + text);
    let message;
    try {
      message = JSON.parse(text);
    } catch (e) {
      return;
    }
    if (message.type === 'register_service' && message.centerId && message.token) {
      centers.set(message.centerId, socket);
      socket.send(JSON.stringify({ type: 'registered' }));
      console.log('registered center ' + message.centerId);
    } else if (message.type === 'download') {
      const target = centers.get(message.centerId);
      if (target && target.readyState === target.OPEN) {
        target.send(text);
        console.log('forwarded download to center ' + message.centerId);
      } else {
        console.log('no connection registered for center ' + message.centerId);
      }
    }
  });
  socket.on('close', () => {
    for (const [centerId, registered] of centers) {
      if (registered === socket) centers.delete(centerId);
    }
  });
});
server.on('listening', () => console.log('websocket stand-in listening on ws://127.0.0.1:' + port + '/ws/'));
