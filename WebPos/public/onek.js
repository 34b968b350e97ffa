// Adres öneki: sayfa bulut yolundan (<adres>/r/<kısa ad>/...) açıldıysa API ve medya
// çağrıları aynı önekle yapılır; restoranın ağında (kökten) açıldıysa önek boştur.
(function () {
  var m = location.pathname.match(/^\/r\/[^\/]+/);
  window.ONEK = m ? m[0] : '';
  // Sunucunun verdiği köke göre adresleri (/resim/..., /qrmedya/..., /api/...) öneke bağlar.
  window.onekUrl = function (u) {
    if (!u || u.charAt(0) !== '/' || u.charAt(1) === '/') return u;
    return window.ONEK && u.indexOf(window.ONEK + '/') !== 0 ? window.ONEK + u : u;
  };
  // JSON isteği: hata gövdesindeki {"error": ...} iletisi Error olarak fırlatılır.
  window.onekApi = function (yol, govde, token) {
    var h = { 'Accept': 'application/json' };
    if (govde !== undefined) h['Content-Type'] = 'application/json';
    if (token) h['Authorization'] = 'Bearer ' + token;
    return fetch(window.onekUrl(yol), { method: govde !== undefined ? 'POST' : 'GET', headers: h, body: govde !== undefined ? JSON.stringify(govde) : undefined })
      .then(function (r) {
        return r.text().then(function (t) {
          var j = null; try { j = t ? JSON.parse(t) : {}; } catch (e) { j = null; }
          if (!r.ok) { var e = new Error((j && j.error) || t || ('HTTP ' + r.status)); e.status = r.status; throw e; }
          return j || {};
        });
      });
  };
})();
