// Stand-in for the web page: it loads the libfmmedia stand-in as ModuleLibfmmedia, reads a JSON
// array of scripts from standard input and runs each in turn, as separate script elements run, so
// that the top-level let and class declarations of one are seen by the next. Run it as
// `node --single-threaded page.js`: with V8's background compiler threads, node 20 can hang at
// exit after the WebAssembly codecs ran.
'use strict';

const vm = require('vm');
const createModule = require('./libfmmedia');

async function main()
{
    globalThis.ModuleLibfmmedia = await createModule();
    const chunks = [];
    for await (const chunk of process.stdin) chunks.push(chunk);
    for (const script of JSON.parse(Buffer.concat(chunks).toString('utf8')))
    {
        vm.runInThisContext(script);
    }
}

main().catch(error =>
{
    console.error(error && error.stack || String(error));
    process.exitCode = 1;
});
