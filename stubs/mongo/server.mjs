// Stands in for the MongoDB server for tries and tests of the ValraNix back end.
// It runs CongoDB, the in-memory wire-protocol MongoDB server of @push.rocks/smartmongo,
// on a loopback port; the data lives only as long as the process.
// Usage: node server.mjs [port]   (port: argv[2], else env MONGO_PORT, else 27017)
import { CongoServer, ObjectId, UpdateEngine, MemoryStorageAdapter } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';
import { CommandRouter } from '@push.rocks/smartmongo/dist_ts/congodb/server/index.js';
import { bson } from '@push.rocks/smartmongo/dist_ts/congodb/congodb.plugins.js';

// CongoDB turns every _id into an ObjectId when it stores a document, where MongoDB keeps a string _id a
// string. The program's ids are ObjectId strings, so _id values are turned into ObjectIds on the way in
// (documents and filters alike) and back into strings on the way out: clients see MongoDB's behaviour.
const HEX_ID = /^[0-9a-fA-F]{24}$/;
function walk(value, underId, convert) {
  if (Array.isArray(value)) return value.map(v => walk(v, underId, convert));
  if (value && typeof value === 'object' && value.constructor === Object) {
    const out = {};
    for (const [k, v] of Object.entries(value)) out[k] = walk(v, k === '_id' || (underId && k.startsWith('$')), convert);
    return out;
  }
  return underId ? convert(value) : value;
}
const idIn = v => (typeof v === 'string' && HEX_ID.test(v) ? new ObjectId(v) : v);
const idOut = v => (v instanceof ObjectId ? v.toHexString() : v);
// MongoDB's $avg always gives a double; CongoDB's gives a plain number, which goes out as an int32 when it is
// whole (an average of 60.0, say). The fields that a $group stage makes with $avg are sent as doubles.
const avgFields = pipeline => (Array.isArray(pipeline) ? pipeline : []).flatMap(stage =>
  Object.entries(stage?.$group ?? {}).filter(([, acc]) => acc && typeof acc === 'object' && '$avg' in acc).map(([field]) => field));
const route = CommandRouter.prototype.route;
CommandRouter.prototype.route = async function (parsed) {
  parsed.command = walk(parsed.command, false, idIn);
  if (parsed.documentSequences) {
    for (const [name, docs] of parsed.documentSequences) parsed.documentSequences.set(name, walk(docs, false, idIn));
  }
  const result = walk(await route.call(this, parsed), false, idOut);
  const fields = parsed.command.aggregate !== undefined ? avgFields(parsed.command.pipeline) : [];
  for (const doc of fields.length ? result?.cursor?.firstBatch ?? [] : []) {
    for (const field of fields) if (typeof doc[field] === 'number') doc[field] = new bson.Double(doc[field]);
  }
  return result;
};
// CongoDB's update engine deep-copies values as plain objects, which turns a BSON Binary into
// {sub_type, buffer, position}: an update keeps a Binary as the binary it is.
const deepClone = UpdateEngine.deepClone;
UpdateEngine.deepClone = function (obj) { return obj instanceof bson.Binary ? obj : deepClone.call(this, obj); };
// MongoDB refuses an update or replacement that would change a stored document's _id (code 66, ImmutableField).
const updateById = MemoryStorageAdapter.prototype.updateById;
MemoryStorageAdapter.prototype.updateById = function (dbName, collName, id, doc) {
  if (String(doc._id) !== String(id)) {
    throw Object.assign(new Error(`After applying the update, the (immutable) field '_id' was found to have been altered to _id: ${doc._id}`),
      { code: 66, codeName: 'ImmutableField' });
  }
  return updateById.call(this, dbName, collName, id, doc);
};

const host = '127.0.0.1';
const port = Number(process.argv[2] ?? process.env.MONGO_PORT ?? 27017);
if (!Number.isInteger(port) || port <= 0 || port > 65535) {
  console.error(`mongo stand-in: bad port '${process.argv[2] ?? process.env.MONGO_PORT}'`);
  process.exit(2);
}

const server = new CongoServer({ port, host });

let stopping = false;
async function stop(signal) {
  if (stopping) return;
  stopping = true;
  try {
    await server.stop();
    console.log(`mongo stand-in stopped (${signal})`);
    process.exit(0);
  } catch (err) {
    console.error('mongo stand-in: error while stopping:', err);
    process.exit(1);
  }
}
process.on('SIGTERM', () => stop('SIGTERM'));
process.on('SIGINT', () => stop('SIGINT'));

try {
  await server.start();
} catch (err) {
  console.error(`mongo stand-in: cannot listen on ${host}:${port}: ${err.message}`);
  process.exit(1);
}
console.log(`mongo stand-in listening on ${host}:${port}`);
