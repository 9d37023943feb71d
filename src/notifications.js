// The Notifications app on the phone: window.__slnotify.set(view) takes the list PhoneList.Json
// writes and draws it in an element of its own; every report to the game starts with
// slmod|notifications| and goes through window.vuplex.postMessage.
(function () {
  var prefix = 'slmod|notifications|';
  var state = { rows: {}, list: [], text: {}, view: null, filter: 'all', asking: false };
  var filters = ['all', 'unread', 'popup', 'msg', 'mod'];

  function post(message) {
    if (window.vuplex) window.vuplex.postMessage(prefix + message);
  }

  function word(key) {
    return state.text[key] || key;
  }

  function fill(format, values) {
    return format.replace(/\{(\d+)\}/g, function (all, at) { return String(values[at]); });
  }

  function el(tag, className, text, parent) {
    var node = document.createElement(tag);
    if (className) node.className = className;
    if (text !== undefined && text !== null) node.textContent = text;
    if (parent) parent.appendChild(node);
    return node;
  }

  function button(text, parent, onPress) {
    var node = el('button', '', text, parent);
    node.onclick = function (event) { event.stopPropagation(); onPress(); };
    return node;
  }

  function shown(row) {
    if (state.filter === 'all') return true;
    if (state.filter === 'unread') return row.unread;
    return row.cat === state.filter;
  }

  function press(row) {
    if (row.unread) post('read|' + row.seq);
    if (row.click) post('open|' + row.seq);
  }

  function drawRow(row, parent) {
    var item = el('li', 'sl-row' + (row.unread ? ' sl-unread' : '') + (row.click ? ' sl-click' : ''), null, parent);
    item.setAttribute('data-seq', row.seq);
    item.onclick = function () { press(row); };
    if (row.icon) el('img', 'sl-icon', null, item).src = row.icon;
    else el('span', 'sl-glyph sl-' + row.glyph, null, item);
    var main = el('div', 'sl-main', null, item);
    var head = el('div', 'sl-head', null, main);
    el('b', 'sl-title', row.title, head);
    if (row.count > 1) el('span', 'sl-count', 'x' + row.count, head);
    if (row.day !== undefined) el('span', 'sl-when', (row.day === state.view.today ? word('today') : 'D' + row.day) + ' ' + row.hour + ':00', head);
    if (row.unread) el('span', 'sl-dot', '\u25cf', head);
    if (row.body) el('div', 'sl-body', row.body, main);
    if (row.items.length) {
      var items = el('div', 'sl-items', null, main);
      row.items.slice(0, 6).forEach(function (stack) {
        var part = el('span', 'sl-item', null, items);
        if (stack.icon) el('img', 'sl-item-icon', null, part).src = stack.icon;
        el('span', '', stack.name + ' x' + stack.count, part);
      });
      if (row.items.length > 6) el('span', 'sl-more', fill(word('more'), [row.items.length - 6]), items);
    }
    if (row.stats.length) {
      var stats = el('div', 'sl-stats', null, main);
      row.stats.forEach(function (stat) {
        el('span', 'sl-stat' + (stat.up ? ' sl-up' : ''), stat.label + ' ' + stat.value, stats);
      });
    }
    if (row.click) {
      button(row.popup ? word('open') : word('openPlain'), main, function () { press(row); })
        .title = row.popup ? word('hintPopup') : '';
    } else if (row.popup) {
      el('div', 'sl-hint', word('hintNone'), main);
    }
  }

  function draw() {
    try {
      var view = state.view;
      var root = document.getElementById('slnotify');
      if (!root) {
        root = el('div', '', null, document.body);
        root.id = 'slnotify';
        el('style', '', '#slnotify{font:14px sans-serif}.sl-list{padding:0}.sl-row{list-style:none;display:flex;gap:8px;padding:6px 0;'
          + 'border-bottom:1px solid #ddd}.sl-click{cursor:pointer}.sl-head>*,.sl-items>*,.sl-stats>*,.sl-foot>*{margin-right:8px}'
          + '.sl-icon{width:32px;height:32px}.sl-item-icon{width:16px;height:16px}.sl-dot{color:#d33}.sl-on{font-weight:bold}', document.head);
      }
      root.textContent = '';
      var top = el('div', 'sl-top', null, root);
      el('h1', '', view.label, top);
      el('span', 'sl-badge', view.unread + ' ' + word('new'), top);
      var bar = el('div', 'sl-filters', null, root);
      filters.forEach(function (name) {
        var tab = button(word(name), bar, function () { state.filter = name; draw(); });
        if (state.filter === name) tab.className = 'sl-on';
      });
      var list = el('ul', 'sl-list', null, root);
      var rows = state.list.filter(shown);
      rows.forEach(function (row) { drawRow(row, list); });
      if (!state.list.length) {
        el('div', 'sl-empty-title', word('emptyTitle'), root);
        el('div', 'sl-empty-hint', word('emptyHint'), root);
      } else if (!rows.length) {
        el('div', 'sl-empty-title', word('emptyFilter'), root);
        button(word('seeAll'), root, function () { state.filter = 'all'; draw(); });
      }
      var foot = el('div', 'sl-foot', null, root);
      el('div', 'sl-kept', fill(word('kept'), [view.kept, view.cap]), foot);
      button(word('markRead'), foot, function () { post('seen|' + view.mark); });
      if (state.asking) {
        el('span', 'sl-ask', word('clearAsk'), foot);
        button(word('yes'), foot, function () { state.asking = false; post('clear|' + view.mark); draw(); });
        button(word('no'), foot, function () { state.asking = false; draw(); });
      } else {
        button(word('clear'), foot, function () { state.asking = true; draw(); });
      }
    } catch (error) {
      post('diag|draw:' + (error && error.message));
    }
  }

  window.__slnotify = {
    set: function (view) {
      if (view.text) state.text = view.text;
      var rows = [];
      var bySeq = {};
      for (var i = 0; i < view.rows.length; i++) {
        var row = typeof view.rows[i] === 'number' ? state.rows[view.rows[i]] : view.rows[i];
        if (!row) {
          post('resync');
          return;
        }
        rows.push(row);
        bySeq[row.seq] = row;
      }
      state.rows = bySeq;
      state.list = rows;
      state.view = view;
      draw();
    }
  };
})();
