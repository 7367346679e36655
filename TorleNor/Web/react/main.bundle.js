// Main page script: plain JavaScript, no framework and no build step. It drives index.html
// through the JSON routes of WebAPIAuth, OAuth1Module and OAuth2Module; it adds no route.
// Property names are read in either PascalCase or camelCase (see field()), because the server's
// JSON casing is set by its response class.
(function () {
  'use strict';

  var page = {
    connector: document.body.getAttribute('data-connector') || '',
    isAdmin: document.body.getAttribute('data-admin') === 'true',
    showLogout: document.body.getAttribute('data-logout') === 'true'
  };
  var state = { user: null, tables: [], table: null, fields: [], runId: null, timer: null, cols: null };

  // ---------- helpers ----------

  function $(id) { return document.getElementById(id); }

  function field(o, name) {
    if (o === null || o === undefined) return undefined;
    if (o[name] !== undefined) return o[name];
    return o[name.charAt(0).toLowerCase() + name.slice(1)];
  }

  // el('button', {text: 'Go', onclick: f}, [children]) builds an element.
  function el(tag, props, children) {
    var e = document.createElement(tag);
    Object.keys(props || {}).forEach(function (k) {
      if (k === 'text') e.textContent = props[k];
      else if (k === 'html') e.innerHTML = props[k];
      else if (k.indexOf('on') === 0) e[k] = props[k];
      else if (k === 'checked' || k === 'value' || k === 'disabled' || k === 'multiple') e[k] = props[k];
      else e.setAttribute(k, props[k]);
    });
    (children || []).forEach(function (c) { if (c) e.appendChild(typeof c === 'string' ? document.createTextNode(c) : c); });
    return e;
  }

  function clear(e) { while (e.firstChild) e.removeChild(e.firstChild); return e; }

  function showError(msg) { $('error').textContent = msg || ''; }

  // Error text from an ApiErrorResponse (or API_Exception) body, or null when the body is no error.
  function errorOf(data) {
    if (!data || typeof data !== 'object' || Array.isArray(data)) return null;
    var user = field(data, 'UserMessage'), err = field(data, 'ErrorMessage');
    if (!user && !err) return null;
    return [user, field(data, 'AdditionalUserMessage') || err].filter(Boolean).join(': ');
  }

  // api('GET', url) / api('POST', url, body): JSON in and out. POST always sends
  // Content-Type: application/json (the API modules refuse anything else with 415).
  // body may be an object (sent as JSON) or a string (sent as is). asText skips JSON parsing.
  function api(method, url, body, asText) {
    var opts = { method: method, credentials: 'same-origin', headers: { 'Accept': 'application/json' } };
    if (method !== 'GET') {
      opts.headers['Content-Type'] = 'application/json';
      opts.body = typeof body === 'string' ? body : JSON.stringify(body === undefined ? {} : body);
    }
    return fetch(url, opts).then(function (r) {
      return r.text().then(function (text) {
        var data = text;
        if (!asText) { try { data = text ? JSON.parse(text) : null; } catch (e) { data = text; } }
        var err = asText ? null : errorOf(data);
        if (!r.ok || err) {
          if (!err && asText) { try { err = errorOf(JSON.parse(text)); } catch (e) { err = null; } }
          throw new Error(err || ('HTTP ' + r.status + ' ' + (typeof data === 'string' ? data : '')));
        }
        return data;
      });
    });
  }

  function fail(e) { showError(e.message || String(e)); }

  function enc(s) { return encodeURIComponent(s); }

  // A table from a list of objects: cols is [[heading, function(row) -> text or node]].
  function fillTable(table, cols, rows) {
    clear(table);
    table.appendChild(el('tr', {}, cols.map(function (c) { return el('th', { text: c[0] }); })));
    rows.forEach(function (row) {
      table.appendChild(el('tr', {}, cols.map(function (c) {
        var v = c[1](row);
        if (v === null || v === undefined) v = '';
        return el('td', {}, [v instanceof Node ? v : (typeof v === 'object' ? JSON.stringify(v) : String(v))]);
      })));
    });
  }

  function links(title, list) {
    if (!list || !list.length) return null;
    return el('p', {}, [title + ': '].concat(list.map(function (l) {
      return el('a', { href: field(l, 'Link'), target: '_blank', text: field(l, 'Name') + ' ' });
    })));
  }

  // ---------- tabs, user, logout ----------

  function showTab(name) {
    Array.prototype.forEach.call(document.querySelectorAll('main > section'), function (s) {
      s.hidden = s.id !== 'tab-' + name;
    });
    Array.prototype.forEach.call(document.querySelectorAll('#tabs button'), function (b) {
      b.className = b.getAttribute('data-tab') === name ? 'on' : '';
    });
    showError('');
    if (name === 'mysettings') loadMySettings();
    if (name === 'logs') loadLogs();
    if (name === 'system') loadSystemSettings();
    if (name === 'users') loadUsers();
    if (name === 'about') loadAbout();
  }

  function initTabs() {
    Array.prototype.forEach.call(document.querySelectorAll('#tabs button'), function (b) {
      b.onclick = function () { showTab(b.getAttribute('data-tab')); };
    });
    $('logout').hidden = !page.showLogout;
    document.querySelector('[data-tab=system]').hidden = !page.isAdmin;
    api('GET', '/web/api/user').then(function (u) {
      state.user = u;
      $('username').textContent = field(u, 'UserName') || '';
      document.querySelector('[data-tab=system]').hidden = !field(u, 'EnableSystemSettingsTab');
      document.querySelector('[data-tab=users]').hidden = !field(u, 'EnableUserManagementTab');
    }).catch(fail);
    showTab('connectors');
  }

  // ---------- connectors and tables ----------

  function loadConnectors() {
    var connectors = {};
    api('GET', '/web/api/connectors').then(function (list) {
      var sel = $('connector');
      (list || []).forEach(function (c) {
        connectors[field(c, 'Name')] = c;
        var id = field(c, 'Name');
        var tags = field(c, 'TagsAsString');
        sel.appendChild(el('option', { value: id, text: field(c, 'FriendlyName') + (tags ? ' [' + tags + ']' : '') }));
      });
      sel.value = page.connector;
    }).catch(fail);
    // Choosing a connector opens its page, where the server checks the disabled list and the beta
    // EULA; a beta connector's page is refused until the beta EULA is accepted, so that is asked here.
    $('connector').onchange = function () {
      var id = this.value;
      if (!id) return;
      var open = function () { location.href = '/web/connector/' + enc(id); };
      if ((field(connectors[id], 'Tags') || []).indexOf('Beta') < 0) return open();
      api('GET', '/web/api/beta/eula/accepted').then(function (kv) {
        if (field(kv, 'Value') === true) return open();
        $('beta').hidden = false;
        $('beta-accept').onclick = function () {
          api('POST', '/web/api/beta/eula/accept/latest').then(open).catch(fail);
        };
      }).catch(fail);
    };
    if (page.connector) loadConnector(page.connector);
  }

  function loadConnector(id) {
    $('connector-info').hidden = false;
    api('GET', '/web/api/connectors/' + enc(id)).then(function (c) {
      $('connector-description').innerHTML = field(c, 'Description') || '';
      $('connector-version').textContent = 'Version ' + field(c, 'VersionAsString') + ', tags: ' + (field(c, 'TagsAsString') || '-');
    }).catch(fail);
    api('GET', '/web/api/connectorTables/' + enc(id)).then(function (r) {
      state.tables = field(r, 'Tables') || [];
      var sel = $('table');
      state.tables.forEach(function (t) {
        sel.appendChild(el('option', { value: field(t, 'Name'), text: field(t, 'FriendlyName') || field(t, 'Name') }));
      });
      var wanted = new URLSearchParams(location.search).get('table');
      if (wanted) { sel.value = wanted; selectTable(wanted); }
    }).catch(fail);
    $('table').onchange = function () { selectTable(this.value); };
    $('clear-cache').onclick = function () {
      api('POST', '/web/api/clearCache/' + enc(id)).then(function () { alert('Cache cleared.'); }).catch(fail);
    };
    $('clear-settings').onclick = function () {
      if (!confirm('Delete all saved settings (parameters and tokens) of this connector?')) return;
      api('POST', '/web/api/clearSettings/' + enc(id)).then(function () {
        if (state.table) selectTable(state.table);
      }).catch(fail);
    };
    $('connector-about').onclick = function () { showConnectorAbout(id); };
  }

  function showConnectorAbout(id) {
    var out = clear($('connector-about-out'));
    api('GET', '/web/api/connectoraboutinfo/' + enc(id)).then(function (a) {
      out.appendChild(el('p', { text: 'Version ' + field(a, 'Version') + (field(a, 'IsBeta') ? ' (beta)' : '') }));
      if (field(a, 'WikiPage')) out.appendChild(el('p', {}, [el('a', { href: field(a, 'WikiPage'), target: '_blank', text: 'Help page' })]));
      [['API documentation', 'ApiDocs'], ['API status', 'ApiStatusPage'], ['API terms of use', 'ApiTermsOfUse'],
        ['Demo apps', 'DemoApps'], ['API change log', 'ApiChangeLog'], ['Revoke access', 'RevokeAccessList']]
        .forEach(function (p) { out.appendChild(links(p[0], field(a, p[1])) || document.createTextNode('')); });
      var perms = field(a, 'Permissions');
      if (perms && perms.length) out.appendChild(el('p', { class: 'note', text: 'API end points used: ' + perms.join(', ') }));
      return api('GET', '/web/api/changelog/' + enc(id));
    }).then(function (cl) {
      out.appendChild(el('details', {}, [el('summary', { text: 'Change log' }), el('div', { class: 'script', html: field(cl, 'ChangeLogText') || '' })]));
    }).catch(fail);
    api('GET', '/web/api/notifications/connector/' + enc(id)).then(function (list) {
      (list || []).forEach(function (n) { out.appendChild(el('p', { class: 'note', text: field(n, 'Title') + ': ' + field(n, 'Description') })); });
    }).catch(function () { /* notifications are optional */ });
  }

  function selectTable(name) {
    state.table = name || null;
    $('table-area').hidden = !name;
    resetRun();
    if (!name) return;
    var t = state.tables.filter(function (x) { return field(x, 'Name') === name; })[0] || {};
    $('table-notes').innerHTML = field(t, 'Notes') || '';
    $('run-raw').hidden = !field(t, 'IsRaw');
    history.replaceState(null, '', location.pathname + '?table=' + enc(name));
    loadParams();
  }

  // ---------- parameters ----------

  // UIType arrives as a number or as one of the enum's names (several names share a value).
  function uiKind(ui) {
    if (typeof ui === 'number') return ['text', 'select', 'combo', 'password', 'multiline', 'multi', 'text', 'multiline'][ui] || 'text';
    var s = String(ui || '').toLowerCase();
    if (/combo|allow|editable/.test(s)) return 'combo';
    if (/checked|multiselect|multilist/.test(s)) return 'multi';
    if (/multi|large|long|huge|code|textarea/.test(s)) return 'multiline';
    if (/drop|list|select/.test(s)) return 'select';
    if (/password|credential|basicauth|encrypted/.test(s)) return 'password';
    return 'text';
  }

  function loadParams() {
    var c = page.connector, t = state.table;
    var box = clear($('params'));
    clear($('auth')).appendChild(el('legend', { text: 'Authorisation' }));
    $('auth').hidden = true;
    $('save-status').textContent = '';
    state.fields = [];
    api('GET', '/web/api/connectorTableParameters/' + enc(c) + '/' + enc(t)).then(function (list) {
      (list || []).forEach(function (p) {
        var cls = String(field(p, 'ClassName') || field(p, 'Type') || '');
        if (/OAuth1/.test(cls)) authBlock(p, 1);
        else if (/OAuth2/.test(cls)) authBlock(p, 2);
        else box.appendChild(paramInput(p));
      });
      if (!state.fields.length) box.appendChild(el('p', { class: 'note', text: 'This table has no parameters.' }));
    }).catch(fail);
  }

  function paramInput(p) {
    var key = field(p, 'Key'), type = String(field(p, 'Type') || ''), cur = field(p, 'CurrentValue');
    var kind = uiKind(field(p, 'UIType'));
    var values = field(p, 'PossibleValues') || [];
    var input, read;
    if (/bool/i.test(type)) {
      input = el('input', { type: 'checkbox', checked: cur === true || String(cur).toLowerCase() === 'true' });
      read = function () { return input.checked; };
    } else if (values.length && (kind === 'select' || kind === 'multi')) {
      input = el('select', { multiple: kind === 'multi' });
      var chosen = String(cur === null || cur === undefined ? '' : cur).split(kind === 'multi' ? ',' : '\u0000');
      values.forEach(function (v) {
        var o = el('option', { value: field(v, 'Value'), text: field(v, 'FriendlyName') || field(v, 'Value') });
        o.selected = chosen.indexOf(String(field(v, 'Value'))) >= 0;
        input.appendChild(o);
      });
      read = function () {
        return Array.prototype.filter.call(input.options, function (o) { return o.selected; })
          .map(function (o) { return o.value; }).join(',');
      };
    } else {
      var multiline = kind === 'multiline' || /xml|json/i.test(type);
      var secret = kind === 'password' || field(p, 'Encrypted') || /secure/i.test(type);
      input = multiline ? el('textarea') : el('input', { type: secret ? 'password' : 'text' });
      input.value = cur === null || cur === undefined ? '' : String(cur);
      if (values.length) {
        var listId = 'list-' + key;
        input.setAttribute('list', listId);
        input = el('span', {}, [input, el('datalist', { id: listId }, values.map(function (v) {
          return el('option', { value: field(v, 'Value'), text: field(v, 'FriendlyName') });
        }))]);
      }
      var real = input.tagName === 'SPAN' ? input.firstChild : input;
      read = function () { return real.value; };
    }
    var err = el('div', { class: 'error' });
    state.fields.push({ key: key, read: read, error: err });
    return el('div', {}, [
      el('label', { text: (field(p, 'Label') || key) + (field(p, 'Required') ? ' *' : '') }),
      input,
      el('div', { class: 'note', html: field(p, 'Notes') || '' }),
      err
    ]);
  }

  // Saves every field; resolves to true when the server reported no validation error.
  function saveParams() {
    var pairs = state.fields.map(function (f) { f.error.textContent = ''; return { Key: f.key, Value: f.read() }; });
    $('save-status').textContent = 'Saving...';
    return api('POST', '/web/api/connectorTableParameters/' + enc(page.connector) + '/' + enc(state.table), pairs)
      .then(function (saved) {
        var ok = true;
        (saved || []).forEach(function (s) {
          var errs = field(s, 'ValidationErrors') || [];
          var key = field(field(s, 'KeyValuePair'), 'Key');
          if (errs.length) {
            ok = false;
            state.fields.filter(function (f) { return f.key === key; })
              .forEach(function (f) { f.error.textContent = errs.join(' '); });
          }
        });
        $('save-status').textContent = ok ? 'Saved.' : 'Not all values were saved: see the messages above.';
        $('save-status').className = ok ? 'ok' : 'error';
        return ok;
      });
  }

  // ---------- authorisation (OAuth1 and OAuth2) ----------

  function authBlock(p, version) {
    var c = page.connector, box = $('auth');
    box.hidden = false;
    var token = field(p, 'TokenToShowInUI');
    box.appendChild(el('p', {
      class: token ? 'ok' : 'error',
      text: token ? 'A token is stored. ' + (field(p, 'ExtraInfoStringForUI') || '') : 'Not authorised yet.'
    }));
    var prevent = field(p, 'PreventEmbeddingTokenInRequestUrl');
    var include = el('input', { type: 'checkbox', checked: !!field(p, 'IncludeTokensInUrlCurrentValue'), disabled: !!prevent });
    if (!prevent) state.fields.push({ key: 'include_oauth_token_in_url', read: function () { return include.checked; }, error: el('div') });
    box.appendChild(el('label', {}, [include, ' Include the token in the load URL' + (prevent ? ' (not allowed by this connector)' : '')]));
    var deps = field(p, 'DependentParameters') || [];
    if (deps.length) box.appendChild(el('p', { class: 'note', text: 'Uses the parameters: ' + deps.join(', ') + ' (saved before authorising).' }));

    var codeInput = el('input', { type: 'text', placeholder: version === 1 ? 'PIN' : 'code, or the whole address of the redirect page' });
    var status = el('span');
    var start = el('button', { text: token ? 'Authorise again' : 'Authorise' });
    var use = el('button', { text: version === 1 ? 'Use PIN' : 'Use code' });
    var clearBtn = el('button', { text: 'Clear token', disabled: !token });

    start.onclick = function () {
      saveParams().then(function () {
        var url = version === 1 ? '/web/oauth1/' + enc(c) : '/web/oAuth2LoginScreenDetails/' + enc(c) + '/' + enc(state.table);
        return api('GET', url);
      }).then(function (info) {
        var target = field(info, 'UrlLoginScreen');
        // The OAuth2 redirect page reads the connector id from here to hand the code back.
        if (version === 2) localStorage.setItem('oauth2Connector', c);
        window.open(target, '_blank', field(info, 'UsePopup') ? 'width=700,height=750' : '');
        status.textContent = version === 1
          ? 'Log in on the page that opened, then enter the PIN it shows.'
          : 'Log in on the page that opened. If the redirect page does not finish by itself, paste what it shows here.';
      }).catch(fail);
    };

    use.onclick = function () {
      var v = codeInput.value.trim();
      var url;
      if (version === 1) {
        url = '/web/oAuth1PinToToken/' + enc(c) + '?pin=' + enc(v);
      } else {
        // A pasted address is reduced to its query (or fragment): the route wants the whole query.
        if (/^https?:\/\//i.test(v)) v = v.indexOf('?') >= 0 ? v.slice(v.indexOf('?') + 1) : v.slice(v.indexOf('#') + 1);
        url = '/web/oAuth2CodeToToken/' + enc(c) + '?code=' + enc(v);
      }
      api('GET', url).then(function (r) {
        status.textContent = field(r, 'Message') || 'Stored.';
        loadParams();
      }).catch(fail);
    };

    clearBtn.onclick = function () {
      api('POST', '/web/oAuth' + version + '/cleartoken/' + enc(c)).then(loadParams).catch(fail);
    };

    box.appendChild(el('div', {}, [start, clearBtn]));
    box.appendChild(el('div', {}, [codeInput, use, ' ', status]));
  }

  // The redirect page (oauth_redirect/redirect.htm) signals success through localStorage.
  window.addEventListener('storage', function (e) {
    if (e.key === 'oauthDone' && state.table) loadParams();
  });

  // ---------- preview run ----------

  function resetRun() {
    if (state.timer) clearTimeout(state.timer);
    state.timer = null;
    state.runId = null;
    state.cols = null;
    clear($('rows'));
    ['run-status', 'run-info', 'run-error'].forEach(function (id) { $(id).textContent = ''; });
    $('raw-out').hidden = true;
    showLoad({});
    $('cancel').disabled = true;
    $('run').disabled = false;
  }

  function showLoad(d) {
    var url = field(d, 'LoadUrl') || '';
    $('load-url').value = url;
    $('load-url-link').href = url || '#';
    $('load-url-link').hidden = !url;
    $('load-script').innerHTML = field(d, 'LoadScript') || '';
    $('load-script-std').innerHTML = field(d, 'StandardModeLoadScript') || '';
  }

  function run() {
    resetRun();
    saveParams().then(function (ok) {
      if (!ok) throw new Error('Fix the parameters before running.');
      $('run').disabled = true;
      return api('POST', '/web/api/' + enc(page.connector) + '/' + enc(state.table) + '/run');
    }).then(function (r) {
      state.runId = field(r, 'Id');
      $('cancel').disabled = false;
      poll();
    }).catch(function (e) { $('run').disabled = false; fail(e); });
  }

  // Polls status and data once a second. Each data call returns only the rows not yet returned,
  // so rows are appended; the last call (IsComplete) carries the load script and load URL.
  function poll() {
    var id = state.runId;
    if (!id) return;
    api('GET', '/web/api/connector/run/status/' + enc(id)).then(function (s) {
      if (id !== state.runId) return null;
      $('run-status').textContent = field(s, 'Status') + ' ' + (field(s, 'PercentageComplete') || 0) + '% ' +
        (field(s, 'ConnectorStatus') || '');
      return api('GET', '/web/api/connector/run/data/' + enc(id));
    }).then(function (d) {
      if (!d || id !== state.runId) return;
      addRows(d);
      if (field(d, 'ExtraInfo')) $('run-info').textContent = field(d, 'ExtraInfo');
      var ex = field(d, 'Exception');
      if (ex) $('run-error').textContent = (field(ex, 'UserMessage') || '') + ': ' + (field(ex, 'Message') || '');
      if (field(d, 'IsComplete')) {
        showLoad(d);
        finishRun();
      } else {
        state.timer = setTimeout(poll, 1000);
      }
    }).catch(function (e) { finishRun(); fail(e); });
  }

  function finishRun() {
    state.runId = null;
    $('cancel').disabled = true;
    $('run').disabled = false;
  }

  // Cell values are HTML made by the server (encoded unless the user allows sensitive content).
  function addRows(d) {
    var table = $('rows');
    var cols = field(d, 'Cols') || [];
    if (!state.cols && cols.length) {
      state.cols = cols;
      table.appendChild(el('tr', {}, cols.map(function (c) { return el('th', { text: field(c, 'Value') || field(c, 'Key') }); })));
    }
    (field(d, 'Rows') || []).forEach(function (row) {
      table.appendChild(el('tr', {}, (state.cols || []).map(function (c) {
        var v = field(row, field(c, 'Key'));
        return el('td', { html: v === null || v === undefined ? '' : String(v) });
      })));
    });
  }

  function cancel() {
    var id = state.runId;
    if (!id) return;
    finishRun();
    api('POST', '/web/api/connector/run/cancel/' + enc(id)).then(function (r) {
      $('run-status').textContent = 'cancelled';
      showLoad(r);
    }).catch(fail);
  }

  function runRaw() {
    var c = enc(page.connector), t = enc(state.table);
    resetRun();
    saveParams().then(function () {
      $('run-status').textContent = 'running (raw)...';
      return api('GET', '/web/api/' + c + '/' + t + '/runRaw', undefined, true);
    }).then(function (text) {
      $('raw-out').hidden = false;
      $('raw-out').textContent = text;
      $('run-status').textContent = 'complete';
      return api('GET', '/web/api/' + c + '/' + t + '/runRawLoadUrl', undefined, true);
    }).then(function (url) {
      showLoad({ LoadUrl: url });
    }).catch(function (e) { $('run-status').textContent = ''; fail(e); });
  }

  // ---------- my settings ----------

  function loadMySettings() {
    api('GET', '/web/api/mysettings').then(showMySettings).catch(fail);
    api('GET', '/web/api/connectorsettings').then(function (pairs) {
      fillTable($('connector-settings'), [['Key', function (p) { return field(p, 'Key'); }],
        ['Value', function (p) { return field(p, 'Value'); }]], pairs || []);
    }).catch(fail);
  }

  function showMySettings(s) {
    var info = clear($('mysettings-info'));
    var lines = [
      'Authentication: ' + field(s, 'AuthenticationName') + (field(s, 'AuthenticationInUse') ? '' : ' (none)'),
      'Remote access allowed: ' + (field(s, 'AllowRemoteAccess') ? 'yes' : 'no'),
      'Your IP address: ' + field(s, 'YourIpAddress') + (field(s, 'YourIpAddressIsLocal') ? ' (local)' : '') +
        (field(s, 'YourIpIsInWhitelist') ? ', in your allowed list' : ', not in your allowed list'),
      'Your access token (for load URLs): ' + (field(s, 'AccessToken') || '(none)')
    ];
    lines.forEach(function (l) { info.appendChild(el('p', { text: l })); });
    $('ms-sensitive').checked = !!field(s, 'AllowSensitiveContent');
    $('ms-ips').value = field(s, 'IpAddresses') || '';
  }

  function saveMySettings() {
    var body = { AllowSensitiveContent: $('ms-sensitive').checked, IpAddresses: $('ms-ips').value };
    api('POST', '/web/api/mysettings', body).then(function (s) {
      showMySettings(s);
      $('ms-status').textContent = 'Saved.';
    }).catch(fail);
  }

  function deleteConnectorSettings() {
    if (!confirm('Delete the saved settings and tokens of every connector?')) return;
    api('POST', '/web/api/mysettings/deleteconnectorsettings').then(loadMySettings).catch(fail);
  }

  // ---------- logs ----------

  function loadLogs() {
    api('GET', '/web/api/logs/' + enc($('log-type').value) + '/list').then(showLogList).catch(fail);
  }

  function showLogList(list) {
    var type = enc($('log-type').value);
    $('log-content').hidden = true;
    fillTable($('log-list'), [
      ['Name', function (f) { return field(f, 'Name'); }],
      ['Size', function (f) { return field(f, 'Size'); }],
      ['Last written', function (f) { return field(f, 'LastWritten'); }],
      ['', function (f) {
        var id = enc(field(f, 'Name'));
        return el('span', {}, [
          el('button', { text: 'View', onclick: function () {
            api('GET', '/web/api/logs/' + type + '?id=' + id, undefined, true).then(function (text) {
              $('log-content').hidden = false;
              $('log-content').textContent = text;
            }).catch(fail);
          } }),
          el('button', { text: 'Delete', onclick: function () {
            api('POST', '/web/api/logs/' + type + '/delete?id=' + id).then(showLogList).catch(fail);
          } })
        ]);
      }]
    ], list || []);
  }

  // ---------- system settings (admin) ----------

  function loadSystemSettings() {
    api('GET', '/web/api/systemsettings').then(showSystemSettings).catch(fail);
  }

  function showSystemSettings(s) {
    var box = clear($('system-form'));
    var level = el('select');
    (field(s, 'LoggingLevelPossibleValues') || []).forEach(function (v) { level.appendChild(el('option', { value: v, text: v })); });
    level.value = field(s, 'LoggingLevel');
    var useProxy = el('input', { type: 'checkbox', checked: !!field(s, 'UseProxy') });
    var inputs = {};
    box.appendChild(el('label', { text: 'Logging level' }));
    box.appendChild(level);
    box.appendChild(el('div', { class: 'error', text: field(s, 'LoggingLevelValidationError') || '' }));
    box.appendChild(el('label', {}, [useProxy, ' Use a proxy']));
    [['ProxyAddress', 'Proxy address'], ['ProxyDomain', 'Proxy domain'], ['ProxyUsername', 'Proxy user name'],
      ['ProxyPassword', 'Proxy password']].forEach(function (f) {
      inputs[f[0]] = el('input', { type: f[0] === 'ProxyPassword' ? 'password' : 'text', value: field(s, f[0]) || '' });
      box.appendChild(el('label', { text: f[1] }));
      box.appendChild(inputs[f[0]]);
    });
    var status = el('span', { class: 'ok', text: field(s, 'IsUpdated') ? 'Saved. Some changes apply after a restart.' : '' });
    box.appendChild(el('div', {}, [el('button', { text: 'Save system settings', onclick: function () {
      var body = { LoggingLevel: level.value, UseProxy: useProxy.checked };
      Object.keys(inputs).forEach(function (k) { body[k] = inputs[k].value; });
      api('POST', '/web/api/systemsettings', body).then(showSystemSettings).catch(fail);
    } }), status]));
  }

  function showDeploy() {
    api('GET', '/web/api/deploy').then(function (d) {
      $('deploy-out').hidden = false;
      $('deploy-out').textContent = field(d, 'Path') + '\n\n' + field(d, 'DeployConfig');
    }).catch(fail);
  }

  function showDiagnostics() {
    $('diag-show').disabled = true;
    api('GET', '/web/api/diagnostics/metrics').then(function (d) {
      $('diag-show').disabled = false;
      fillTable($('diag-out'), [
        ['Metric', function (m) { return field(m, 'Name'); }],
        ['Value', function (m) { return field(m, 'Value'); }],
        ['Units', function (m) { return field(m, 'Units'); }]
      ], (field(d, 'Metrics') || []).concat([{ Name: 'Last updated', Value: field(d, 'LastUpdated'), Units: '' }]));
    }).catch(function (e) { $('diag-show').disabled = false; fail(e); });
  }

  // ---------- forms users (admin) ----------

  function loadUsers() {
    var table = clear($('users-list'));
    if (state.user && !field(state.user, 'EnableUserManagementTabContent')) {
      $('users-note').textContent = 'User management is only available from this machine or over HTTPS.';
      $('user-add').disabled = true;
      return;
    }
    api('GET', '/web/api/formsusers').then(function (r) {
      $('users-note').textContent = 'User limit: ' + field(r, 'UserLimit');
      table.appendChild(el('tr', {}, ['User name', 'Password', 'Access token', 'Admin', ''].map(function (h) { return el('th', { text: h }); })));
      (field(r, 'Users') || []).forEach(function (u) { table.appendChild(userRow(u)); });
    }).catch(fail);
  }

  function userRow(u) {
    var name = el('input', { type: 'text', value: field(u, 'UserName') || '' });
    var password = el('input', { type: field(u, 'CanShowPassword') ? 'text' : 'password', value: field(u, 'Password') || '' });
    var token = el('input', { type: 'text', value: field(u, 'Token') || '' });
    var admin = el('input', { type: 'checkbox', checked: !!field(u, 'IsAdmin') });
    var errors = el('div', { class: 'error' });
    var tr;

    function current() {
      return {
        Guid: field(u, 'Guid'), UserName: name.value, Password: password.value, Token: token.value,
        IsAdmin: admin.checked, CanShowPassword: !!field(u, 'CanShowPassword'),
        RequiresPassword: !!field(u, 'RequiresPassword'), IsCurrentUser: !!field(u, 'IsCurrentUser')
      };
    }
    function generate(what, input) {
      api('GET', '/web/api/formsuser/generate/' + what).then(function (r) { input.value = field(r, 'Value'); }).catch(fail);
    }
    var buttons = el('td', {}, [
      el('button', { text: 'New password', onclick: function () { generate('password', password); } }),
      el('button', { text: 'New token', onclick: function () { generate('token', token); } }),
      el('button', { text: 'Save', onclick: function () {
        api('POST', '/web/api/formsuser/save', current()).then(function (saved) {
          var errs = [field(saved, 'UserNameErrorText'), field(saved, 'PasswordErrorText'), field(saved, 'TokenErrorText')].filter(Boolean);
          errors.className = errs.length ? 'error' : 'ok';
          errors.textContent = errs.length ? errs.join(' ') : 'Saved.';
        }).catch(fail);
      } }),
      el('button', { text: 'Delete', disabled: !!field(u, 'IsCurrentUser'), onclick: function () {
        if (!confirm('Delete user ' + name.value + ' and all their settings?')) return;
        api('POST', '/web/api/formsuser/delete', current()).then(function () { tr.parentNode.removeChild(tr); }).catch(fail);
      } }),
      errors
    ]);
    tr = el('tr', {}, [el('td', {}, [name]), el('td', {}, [password]), el('td', {}, [token]), el('td', {}, [admin]), buttons]);
    return tr;
  }

  function addUser() {
    api('GET', '/web/api/formsuser/create').then(function (u) {
      $('users-list').appendChild(userRow(u));
    }).catch(fail);
  }

  // ---------- about ----------

  function loadAbout() {
    api('GET', '/web/api/aboutinfo').then(function (a) {
      var box = clear($('about-info'));
      box.appendChild(el('p', { text: 'Version ' + field(a, 'MonthYearVersion') + ', engine ' + field(a, 'EngineVersion') }));
      if (field(a, 'LatestVersion')) {
        box.appendChild(el('p', {}, ['Latest version: ' + field(a, 'LatestVersion') + ' ',
          el('a', { href: field(a, 'UpdateUrl') || '#', target: '_blank', text: 'update' })]));
      }
    }).catch(fail);
    api('GET', '/web/api/changelog').then(function (cl) {
      $('changelog').innerHTML = field(cl, 'ChangeLogText') || '';
    }).catch(fail);
    api('GET', '/web/api/notifications/app').then(function (list) {
      var box = clear($('notifications'));
      (list || []).forEach(function (n) { box.appendChild(el('p', { class: 'note', text: field(n, 'Title') + ': ' + field(n, 'Description') })); });
    }).catch(function () { /* notifications are optional */ });
  }

  // The body is sent as plain text (the route reads it raw), still labelled application/json.
  function urlTool(what) {
    api('POST', '/web/api/url' + what, $('url-text').value).then(function (r) {
      $('url-text').value = field(r, 'Value');
    }).catch(fail);
  }

  // ---------- start ----------

  $('save').onclick = function () { saveParams().catch(fail); };
  $('run').onclick = run;
  $('cancel').onclick = cancel;
  $('run-raw').onclick = runRaw;
  $('ms-save').onclick = saveMySettings;
  $('ms-delete').onclick = deleteConnectorSettings;
  $('log-type').onchange = loadLogs;
  $('log-refresh').onclick = loadLogs;
  $('deploy-show').onclick = showDeploy;
  $('diag-show').onclick = showDiagnostics;
  $('user-add').onclick = addUser;
  $('url-encode').onclick = function () { urlTool('encode'); };
  $('url-decode').onclick = function () { urlTool('decode'); };

  initTabs();
  loadConnectors();
})();
