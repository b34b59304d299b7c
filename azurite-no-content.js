// Loaded into Azurite by run.sh (node --require). Azurite's 204 replies carry no Content-Length, and
// Mono's HttpWebRequest closes the connection after such a reply while the thread that sent the
// request may still count as blocked on the socket: the request is then reported as failed though it
// was carried out, and the storage client's retry gets 409 or 404. A Content-Length of 0 keeps the
// connection open.
const http = require('http');
const writeHead = http.ServerResponse.prototype.writeHead;
http.ServerResponse.prototype.writeHead = function (statusCode, ...rest) {
  if (statusCode === 204 && !this.hasHeader('content-length')) {
    this.setHeader('Content-Length', '0');
  }
  return writeHead.call(this, statusCode, ...rest);
};
