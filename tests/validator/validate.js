// Validates a glTF 2.0 file with the Khronos validator; exits 1 when it reports an error.
const fs = require('fs');
const validator = require('gltf-validator');

const path = process.argv[2];
validator.validateBytes(new Uint8Array(fs.readFileSync(path)))
  .then((report) => {
    const issues = report.issues;
    for (const m of issues.messages.filter((m) => m.severity <= 1)) {
      console.log(`${m.severity === 0 ? 'error' : 'warning'} ${m.code} ${m.pointer || ''}: ${m.message}`);
    }
    console.log(`${path}: ${issues.numErrors} errors, ${issues.numWarnings} warnings`);
    process.exit(issues.numErrors === 0 ? 0 : 1);
  })
  .catch((error) => {
    console.log(`${path}: validation failed: ${error}`);
    process.exit(1);
  });
