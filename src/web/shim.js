// Bridge that the launcher injects before any page script, with the tier, the version and the
// session token filled in: am.call reaches the /__ endpoints, the heartbeat keeps the launcher
// serving, and the window place is posted so that the next start opens the window there.
(function () {
  var token = "__TOKEN__";
  var am = window.am = {
    tier: "__TIER__",
    version: "__VER__",
    // fetch with the session token; opts.method and opts.body as fetch takes them
    call: function (path, opts) {
      opts = opts || {};
      return fetch(path, { method: opts.method || "GET", body: opts.body, keepalive: opts.keepalive,
        headers: { "X-AM-Token": token }, cache: "no-store" });
    }
  };

  function beat() { fetch("/__alive", { cache: "no-store" }).catch(function () {}); }
  beat();
  setInterval(beat, 20000);

  var last = "";
  function place(closing) {
    var max = window.outerWidth >= screen.availWidth && window.outerHeight >= screen.availHeight;
    var q = "x=" + window.screenX + "&y=" + window.screenY + "&w=" + window.outerWidth + "&h=" + window.outerHeight + "&max=" + (max ? 1 : 0);
    if (q === last) return;
    last = q;
    am.call("/__winpos?" + q, { method: "POST", keepalive: closing }).catch(function () {});
  }
  // Browsers tell of a resize but not of a move, so the place is checked every two seconds.
  setInterval(place, 2000);
  window.addEventListener("pagehide", function () { last = ""; place(true); });
})();
