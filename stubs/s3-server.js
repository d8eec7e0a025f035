// Stand-in for Amazon S3: s3rver (npm) on 127.0.0.1 (port S3_STANDIN_PORT, 4568 by default), with
// the buckets that config.xml names and the update bucket dorrono-update-new. It registers the
// key pair that the uploader holds, and decodes the SDK's aws-chunked upload bodies before s3rver
// stores them, so an object holds the bytes of the uploaded file. Point the S3 client at it with
// AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568
const fs = require('fs');
const os = require('os');
const path = require('path');
const { PassThrough } = require('stream');
const S3rver = require('s3rver');
const { DUMMY_ACCOUNT } = require('s3rver/lib/models/account');
const objectController = require('s3rver/lib/controllers/object');

const port = Number(process.env.S3_STANDIN_PORT || 4568);
const config = fs.readFileSync(path.join(__dirname, 'config.xml'), 'utf8');
const setting = key => config.match(new RegExp('key="' + key + '"\\s+value="([^"]*)"'))[1];

DUMMY_ACCOUNT.createKeyPair('YOUR_AWS_ACCESS_KEY_ID', 'YOUR_AWS_SECRET_ACCESS_KEY');

// "<hex size>[;chunk-signature=...]\r\n<data>\r\n" ... "0...\r\n<trailers>\r\n\r\n" -> the data
function decodeChunks(body) {
  const parts = [];
  let pos = 0;
  for (;;) {
    const end = body.indexOf('\r\n', pos);
    const size = parseInt(body.toString('latin1', pos, end).split(';')[0], 16);
    if (!size) return Buffer.concat(parts);
    parts.push(body.subarray(end + 2, end + 2 + size));
    pos = end + 2 + size + 2;
  }
}

// Object bodies (PUT Object, and Upload Part for the SDK's multipart uploads of large files).
for (const name of ['putObject', 'uploadPart']) {
  const store = objectController[name];
  objectController[name] = async ctx => {
    const headers = ctx.req.headers;
    if (/^STREAMING-/.test(headers['x-amz-content-sha256'] || '')) {
      const chunks = [];
      for await (const chunk of ctx.req) chunks.push(chunk);
      ctx.req = new PassThrough().end(decodeChunks(Buffer.concat(chunks)));
      const encoding = (headers['content-encoding'] || '').split(',').map(e => e.trim()).filter(e => e && e !== 'aws-chunked');
      if (encoding.length) headers['content-encoding'] = encoding.join(',');
      else delete headers['content-encoding'];
    }
    return store(ctx);
  };
}

new S3rver({
  address: '127.0.0.1',
  port,
  directory: process.env.S3_STANDIN_DIR || path.join(os.tmpdir(), 's3-standin'),
  configureBuckets: [setting('bucket'), setting('bucket-test'), 'dorrono-update-new'].map(name => ({ name })),
}).run().then(() => console.log('S3 stand-in listening on http://127.0.0.1:' + port));
