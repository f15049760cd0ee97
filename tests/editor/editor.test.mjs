// The editor page as the app drives it, in headless Chromium, with a stand-in for WebView2's
// window.chrome.webview injected by the test.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { chromium } from 'playwright-core';

const folder = path.resolve(import.meta.dirname, '../../TextExpander/Editor');
let server, browser, page;

before(async () => {
  server = http.createServer((req, res) => {
    const file = path.join(folder, new URL(req.url, 'http://localhost').pathname);
    if (!file.startsWith(folder) || !fs.existsSync(file)) { res.writeHead(404); res.end(); return; }
    res.writeHead(200, { 'Content-Type': { '.html': 'text/html', '.js': 'text/javascript', '.css': 'text/css' }[path.extname(file)] });
    res.end(fs.readFileSync(file));
  }).listen(0, '127.0.0.1');
  await new Promise(resolve => server.once('listening', resolve));
  browser = await chromium.launch({
    executablePath: process.env.CHROMIUM ?? '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'],
  });
  page = await browser.newPage();
  await page.addInitScript(() => {
    const listeners = [];
    window.sent = [];
    window.chrome = window.chrome || {};
    window.chrome.webview = {
      postMessage: message => window.sent.push(JSON.parse(JSON.stringify(message))),
      addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); },
    };
    window.fromApp = data => listeners.forEach(listener => listener({ data }));
    // Registered before the page's own listener, so the page has seen a selection once this has.
    document.addEventListener('selectionchange', () => { window.selected = String(window.getSelection()); });
  });
  await page.goto(`http://127.0.0.1:${server.address().port}/editor-host.html`);
});

after(async () => {
  await browser?.close();
  server?.close();
});

const sent = () => page.evaluate(() => window.sent.splice(0));
// The newest message, once the page has sent one: input events can trail the keystroke.
const lastSent = async () => {
  for (let tries = 0; tries < 50; tries++) {
    const messages = await sent();
    if (messages.length > 0) return messages.at(-1);
    await new Promise(resolve => setTimeout(resolve, 20));
  }
  return undefined;
};
const send = message => page.evaluate(message => window.fromApp(message), message);

test('says ready as its script starts', async () => {
  assert.deepEqual(await sent(), [{ type: 'ready' }]);
});

test('a plain snippet keeps its lines and stays plain until it gets formatting', async () => {
  await send({ type: 'load', content: 'Hi  there\n\nBye', id: 7 });
  await page.click('#editor');
  await page.keyboard.press('Control+End');
  await page.keyboard.type('!');
  assert.deepEqual((await lastSent()),
    { type: 'change', id: 7, html: '<div>Hi  there</div><div><br></div><div>Bye!</div>', plain: 'Hi  there\n\nBye!' });

  // Joining two lines moves text, and no style that the user didn't give comes with it.
  await page.keyboard.press('Home');
  await page.keyboard.press('Backspace');
  await page.keyboard.press('Backspace');
  assert.deepEqual((await lastSent()), { type: 'change', id: 7, html: '<div>Hi  thereBye!</div>', plain: 'Hi  thereBye!' });

  await page.keyboard.press('End');
  await page.keyboard.press('Shift+Control+ArrowLeft');
  await page.keyboard.press('Control+b');
  const bolded = (await lastSent());
  assert.equal(bolded.plain, null);
  assert.match(bolded.html, /<b>!<\/b>/);

  await page.keyboard.press('Control+a');
  await page.keyboard.press('Delete');
  assert.deepEqual((await lastSent()), { type: 'change', id: 7, html: '', plain: '' });
});

test('an HTML snippet is shown formatted and its changes come as HTML', async () => {
  await send({ type: 'load', content: '<p>Best regards,</p>\n<p><b>Ana</b></p>', id: 8 });
  assert.equal(await page.$eval('#editor b', b => b.textContent), 'Ana');
  await page.click('#editor b');
  await page.keyboard.press('Control+End');
  await page.keyboard.type(' Li');
  assert.deepEqual((await lastSent()),
    { type: 'change', id: 8, html: '<p>Best regards,</p><p><b>Ana Li</b></p>', plain: null });

  await page.keyboard.press('Control+a');
  await page.keyboard.press('Delete');
  assert.deepEqual((await lastSent()), { type: 'change', id: 8, html: '', plain: null });
});

test('the font picker lists the fonts sent and sets the font of the selection', async () => {
  await send({ type: 'fonts', fonts: ['Arial', 'Georgia'] });
  assert.deepEqual(await page.$$eval('#font option', options => options.map(o => o.value)), ['', 'Arial', 'Georgia']);
  await send({ type: 'load', content: 'Hello', id: 9 });
  await page.click('#editor');
  await page.keyboard.press('Control+a');
  // The page keeps the selection when selectionchange reports it, a task after the keystroke.
  await page.waitForFunction(() => window.selected === 'Hello');
  await page.selectOption('#font', 'Georgia');
  assert.match((await lastSent()).html, /font-family: Georgia/);
});

test('Ctrl+S asks the app to save, and colours reach the page', async () => {
  await page.click('#editor');
  await page.keyboard.press('Control+s');
  assert.deepEqual(await sent(), [{ type: 'save' }]);
  await send({ type: 'colors', accent: '#123456', accentText: '#abcdef' });
  assert.equal(await page.evaluate(() => getComputedStyle(document.documentElement).getPropertyValue('--accent-text')), '#abcdef');
});

test('says ready again after a reload', async () => {
  await page.reload();
  assert.deepEqual(await sent(), [{ type: 'ready' }]);
});
