// RaldaRix: funciones globales que llaman los componentes (IJSRuntime).
(function () {
  "use strict";

  function local(key) {
    return {
      get: function () { try { return localStorage.getItem(key) || ""; } catch (e) { return ""; } },
      set: function (v) { try { if (v) localStorage.setItem(key, v); else localStorage.removeItem(key); } catch (e) { } }
    };
  }

  // Grupo abierto del menú (MainLayout) y carril plegado (ClinicLayout).
  window.dfNav = local("df.nav");
  window.dfRail = local("df.rail");

  // Tema claro u oscuro (ThemeSwitch): data-theme en <html>.
  var theme = local("df.theme");
  window.dfTheme = {
    get: function () { return theme.get() || "light"; },
    set: function (v) { theme.set(v); document.documentElement.setAttribute("data-theme", v || "light"); }
  };
  if (theme.get()) document.documentElement.setAttribute("data-theme", theme.get());

  // Clic en un elemento (abrir el selector de archivos desde el teclado).
  window.dfClick = function (el) { if (el) el.click(); };

  // Historial del navegador (BrowserHistoryStore): IndexedDB, los datos y el PDF.
  var DB = "raldarix", STORE = "historial";
  function open() {
    return new Promise(function (ok, fail) {
      if (!window.indexedDB) { fail(new Error("sin IndexedDB")); return; }
      var r = indexedDB.open(DB, 1);
      r.onupgradeneeded = function () { r.result.createObjectStore(STORE, { keyPath: "key" }); };
      r.onsuccess = function () { ok(r.result); };
      r.onerror = function () { fail(r.error); };
    });
  }
  function tx(mode, work) {
    return open().then(function (db) {
      return new Promise(function (ok, fail) {
        var t = db.transaction(STORE, mode), s = t.objectStore(STORE), out = work(s);
        t.oncomplete = function () { ok(out && "value" in out ? out.value : out); };
        t.onerror = function () { fail(t.error); };
      });
    });
  }
  window.dfHistory = {
    save: function (meta, url) {
      return fetch(url).then(function (r) { return r.ok ? r.blob() : null; }).catch(function () { return null; })
        .then(function (pdf) {
          meta.key = (meta.verificationId || "doc") + "-" + Date.now();
          meta.at = new Date().toISOString();
          meta.size = pdf ? pdf.size : null;
          meta.pdf = pdf;
          return tx("readwrite", function (s) { s.put(meta); return { value: true }; });
        }).catch(function () { return false; });
    },
    annul: function (key) {
      return tx("readwrite", function (s) {
        var g = s.get(key);
        g.onsuccess = function () { if (g.result) { g.result.annulled = true; s.put(g.result); } };
        return { value: true };
      }).catch(function () { return false; });
    },
    clear: function () {
      return tx("readwrite", function (s) { s.clear(); return { value: true }; }).catch(function () { return false; });
    },
    page: function (skip, size) {
      var res = { value: null };
      return tx("readonly", function (s) {
        var all = s.getAll();
        all.onsuccess = function () {
          var items = all.result.sort(function (a, b) { return a.at < b.at ? 1 : -1; });
          res.value = {
            total: items.length,
            tz: new Date().getTimezoneOffset(),
            items: items.slice(skip, skip + size).map(function (m) { var c = Object.assign({}, m); delete c.pdf; return c; })
          };
        };
        return res;
      }).catch(function () { return null; });
    }
  };

  // Voz del navegador (BrowserVoiceOutput): speechSynthesis.
  window.dfVoice = {
    voices: function () {
      if (!window.speechSynthesis) return [];
      return speechSynthesis.getVoices().map(function (v) { return { id: v.voiceURI, name: v.name, lang: v.lang }; });
    },
    speak: function (text, voiceId, rate) {
      if (!window.speechSynthesis) return false;
      var u = new SpeechSynthesisUtterance(text);
      var v = speechSynthesis.getVoices().filter(function (x) { return x.voiceURI === voiceId; })[0];
      if (v) { u.voice = v; u.lang = v.lang; } else { u.lang = "es-PE"; }
      u.rate = rate || 1;
      speechSynthesis.cancel();
      speechSynthesis.speak(u);
      return true;
    },
    stop: function () { if (window.speechSynthesis) speechSynthesis.cancel(); }
  };
})();
