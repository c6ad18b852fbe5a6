// The three pages as the build ships them, in headless Chromium. chrome.webview is replaced by a
// recorder of the posted messages and speechSynthesis by one that has two voices and logs what it says.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const path = require('node:path');
const { chromium } = require('playwright-core');

const out = path.join(__dirname, '..', '..', 'bin', process.env.CONFIGURATION || 'Debug', 'net48');
let browser;
before(async () => {
  browser = await chromium.launch({ executablePath: process.env.CHROMIUM || '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync', '--allow-file-access-from-files'] });
});
after(() => browser && browser.close());

async function open(page, storage) {
  const p = await browser.newPage();
  await p.addInitScript(storage => {
    for (const k in storage || {}) localStorage.setItem(k, JSON.stringify(storage[k]));
    window.posted = [];
    window.chrome = { webview: { postMessage: m => { if (typeof m !== 'string') throw new Error('not a string'); posted.push(JSON.parse(m)); } } };
    window.spoken = [];
    const voices = [{ name: 'Zira', lang: 'en-US' }, { name: 'George', lang: 'en-GB' }];
    window.SpeechSynthesisUtterance = function (text) { this.text = text; };
    Object.defineProperty(window, 'speechSynthesis', { value: {
      getVoices: () => voices, cancel: () => { spoken.push('<cancel>'); },
      speak: u => { spoken.push((u.voice ? u.voice.name : '-') + ': ' + u.text); setTimeout(() => u.onend(), 50); } } });
  }, storage);
  await p.goto('file://' + path.join(out, page));
  return p;
}
const posted = (p, type) => p.evaluate(t => posted.filter(m => !t || m.type === t), type);
const clear = p => p.evaluate(() => { posted.length = 0; });

test('speak: replies are read in turn, with the session voice and name, and the entry marked', async () => {
  const p = await open('speak.html');
  // The host's order: each reply is pushed into history, then speakText reads it. s2's reply reaches
  // history only with the next push, so the page adds it once and the push replaces that copy.
  const marks = await p.evaluate(() => {
    const log = () => [...document.querySelectorAll('#log .entry')].map(d => d.dataset.id + ' ' + d.style.background);
    const push = s2 => loadHistoryData([{ sid: 's1', name: 'One', voice: '', entries: [{ id: 'h1', dir: 'received', text: 'First reply' }] },
      { sid: 's2', name: 'Two', voice: 'George', entries: s2 }]);
    push([]);
    setActiveSession('s1');
    speakText('First reply', 's1', 'One', '', false);
    speakText('Second reply', 's2', 'Two', 'George', true);
    const first = log(), added = hist.s2.length;
    push([{ id: 'h2', dir: 'received', text: 'Second reply' }]);
    return [first, added, log()];
  });
  assert.deepStrictEqual(marks, [['h1 rgb(9, 71, 113)'], 1, ['h1 rgb(9, 71, 113)']]);
  await p.waitForTimeout(250);
  assert.deepStrictEqual(await p.evaluate(() => spoken), ['-: First reply', 'George: Two. Second reply']);
  assert.deepStrictEqual((await posted(p, 'speaking')).map(m => m.sid), ['s1', 's2', '']);
  assert.strictEqual(await p.evaluate(() => document.querySelector('#log .entry').style.background), '');
  await p.close();
});

test('speak: mute drops only that session\'s replies, and a switched-off listen stops all', async () => {
  const p = await open('speak.html');
  await p.evaluate(() => {
    setSessionMute('s2', true); speakText('Muted', 's2', 'Two', '', false);
    speakText('M', 's1', 'One', '', false); speakText('T', 's3', 'Three', '', false); setSessionMute('s3', true);
    speakText('T2', 's4', 'Four', '', false); setSessionMute('s1', true);
  });
  await p.waitForTimeout(150);
  await p.click('#listen');
  await p.evaluate(() => speakText('Not heard', 's4', 'Four', '', false));
  await p.waitForTimeout(150);
  assert.deepStrictEqual(await p.evaluate(() => spoken), ['-: M', '<cancel>', '-: T2', '<cancel>']);
  assert.strictEqual((await posted(p, 'uiconfig')).pop().lsnEnable, false);
  await p.close();
});

test('speak: settings are kept, posted at load and on change', async () => {
  const p = await open('speak.html', { claudeconfig: { termType: 'powershell', workDir: 'C:\\w' }, uiconfig: { micTimeout: 3 } });
  const load = (await posted(p)).map(m => m.type);
  assert.deepStrictEqual(load.slice(0, 6), ['uiReady', 'historyGet', 'syncActiveSession', 'claudeconfig', 'uiconfig', 'termstyle']);
  const cc = (await posted(p, 'claudeconfig'))[0];
  assert.deepStrictEqual([cc.termType, cc.workDir, cc.sessionResume, cc.restart], ['powershell', 'C:\\w', 'manual', false]);
  assert.strictEqual((await posted(p, 'uiconfig'))[0].micTimeout, 3);
  assert.deepStrictEqual((await posted(p, 'voiceList'))[0].voices.map(v => v.name), ['Zira', 'George']);
  await clear(p);
  await p.evaluate(() => { selectTab('settings'); });
  await p.fill('#u_micTimeout', '25');
  await p.dispatchEvent('#u_micTimeout', 'change');
  await p.click('#saveRestart');
  assert.strictEqual((await posted(p, 'uiconfig'))[0].micTimeout, 10);
  assert.strictEqual((await posted(p, 'claudeconfig'))[0].restart, true);
  assert.strictEqual(JSON.parse(await p.evaluate(() => localStorage.getItem('uiconfig'))).micTimeout, 10);
  await p.close();
});

test('speak: the composer sends text and files, and dictation fills it', async () => {
  const p = await open('speak.html');
  await clear(p);
  await p.fill('#draft', 'Fix it');
  await p.evaluate(() => fileAdded('C:\\a.png'));
  await p.click('#interrupt');
  await p.evaluate(() => sttMirror({ key: 's1:1', text: 'spoken words' }));
  assert.strictEqual(await p.inputValue('#draft'), 'spoken words');
  await p.evaluate(() => sttAutoSubmit({ key: 's1:1', text: 'spoken words' }));
  assert.strictEqual(await p.inputValue('#draft'), '');
  assert.deepStrictEqual(await posted(p, 'send'), [{ type: 'send', text: 'Fix it', interrupt: true, files: ['C:\\a.png'] }]);
  assert.deepStrictEqual((await posted(p, 'speakDraft')).map(m => m.draft), [true, false, true, false]);
  await p.close();
});

test('term: pty bytes show, the input box is scraped, keys and picks are typed', async () => {
  const p = await open('web/term.html');
  const write = s => p.evaluate(b => termWrite(b), Buffer.from(s).toString('base64'));
  assert.strictEqual(await p.evaluate(() => termScrapeInput()), '');
  await write('reply\r\n> typed\r\n');
  assert.match(await p.evaluate(() => termScrapeInput()), /^> typed\n/);
  await write('\u256d\u2500\u2500\u256e\r\n\u2502 > h\u00e9llo \u2502\r\n');
  assert.match(await p.evaluate(() => termScrapeInput()), /^\u256d\u2500\u2500\u256e\n\u2502 > h\u00e9llo \u2502\n/);
  await clear(p);
  await p.evaluate(() => { __lcNav(38, false, false, false); __lcNav(37, true, true, false); __lcNav(34, false, false, false); __lcNav(9, true, false, false); __lcNav(65, false, false, false); lcResumeSelect(3); });
  await p.waitForTimeout(300);
  assert.deepStrictEqual((await posted(p, 'in')).map(m => m.data), ['\x1b[A', '\x1b[1;6D', '\x1b[6~', '\x1b[Z', '\x1b[B', '\x1b[B', '\r']);
  await p.close();
});

test('term: the drawer and the session form post what the host reads', async () => {
  const p = await open('web/term.html');
  await p.evaluate(() => {
    openSessionsDrawer();
    setSessionsList({ folder: 'C:\\p', folders: ['C:\\p'], loaded: [], ledger: [{ sid: 'a', name: 'A', workDir: 'C:\\q', inT: -1, outT: -1 }],
      resume: [{ sid: 'b', name: 'B', inT: 5, outT: 6 }] });
  });
  await p.click('tr[data-sid="b"] button[data-a="open"]');
  await p.evaluate(() => openSessionsDrawer());
  await p.click('tr[data-sid="a"] button[data-a="ledger"]');
  await p.evaluate(() => openSessionSettings({ sid: 'a', name: 'A', voices: '[{"name":"Zira"}]', termType: 'cmd', voice: 'Zira' }));
  await p.click('#save');
  await p.evaluate(() => openSessionSettings({ createMode: true, suggestedName: 'Claude 2' }));
  await p.click('#f_claudeOverride');
  await p.selectOption('#f_termType', 'powershell');
  await p.click('#create');
  const m = await posted(p);
  assert.deepStrictEqual(m.filter(x => /^(openSessionTab|deleteLedger|sessionsList)$/.test(x.type)), [
    { type: 'sessionsList', workDir: '' }, { type: 'openSessionTab', sid: 'b', name: 'B', workDir: 'C:\\p' },
    { type: 'sessionsList', workDir: 'C:\\p' }, { type: 'deleteLedger', sid: 'a', workDir: 'C:\\q' }]);
  assert.deepStrictEqual(m.filter(x => x.type.startsWith('sess') && x.type !== 'sessionsList').map(x => x.type), ['sessClaude', 'sessListen']);
  assert.strictEqual(m.find(x => x.type === 'sessListen').voice, 'Zira');
  const n = m.find(x => x.type === 'newSession');
  assert.deepStrictEqual([n.name, n.hasOverrides, n.claudeOverride, n.listenOverride, n.termType], ['Claude 2', true, true, false, 'powershell']);
  await p.close();
});

test('monaco: the file loads and Ctrl+S hands back its text', async () => {
  const p = await open('web/monaco.html');
  await p.evaluate(() => csLoadFile({ path: 'a.cs', content: 'class A { }', lang: 'csharp' }));
  await p.waitForFunction(() => window.monaco && monaco.editor.getModels().length && monaco.editor.getModels()[0].getValue() === 'class A { }');
  assert.strictEqual(await p.evaluate(() => monaco.editor.getModels()[0].getLanguageId()), 'csharp');
  await p.click('.view-lines');
  await p.keyboard.press('Control+s');
  await p.waitForTimeout(100);
  assert.deepStrictEqual(await posted(p, 'save'), [{ type: 'save', content: 'class A { }' }]);
  await p.close();
});
