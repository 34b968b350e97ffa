// QR menü (misafir): masadaki karekodla (i = işletme kodu, t = masa jetonu) ya da genel menü.
(function () {
  var $ = function (id) { return document.getElementById(id); };
  var esc = function (s) { return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]; }); };
  // i ve t: önce sorgu (?i=&t=), yoksa adres: /qr/<t>, /qr/<i>/<t>, /menu/<i>/<t>
  var q = new URLSearchParams(location.search);
  var yol = location.pathname.substring((window.ONEK || '').length).split('/').filter(function (x) { return x; });
  var kok = ['qr', 'menu', 'qrmenu', 'qr-menu', 'qrmen%c3%bc', 'qrmenü'];
  var seg = [];
  for (var n = 0; n < yol.length; n++) if (kok.indexOf(decodeURIComponent(yol[n]).toLowerCase()) >= 0 || kok.indexOf(yol[n].toLowerCase()) >= 0) { seg = yol.slice(n + 1).filter(function (x) { return !/\.(js|html)$/.test(x); }); break; }
  var I = q.get('i') || (seg.length >= 2 ? seg[0] : '');
  var T = q.get('t') || (seg.length >= 2 ? seg[1] : seg.length === 1 ? seg[0] : '');
  var M = null, sepet = [], sonSiparis = 0;
  var para = function (v) { return v == null ? '' : Number(v).toFixed(2) + ' ' + (M && M.currency || ''); };
  function hata(e) { var h = $('hata'); h.textContent = e ? (e.message || e) : ''; h.style.display = e ? 'block' : 'none'; if (e) window.scrollTo(0, 0); }
  function ileti(t) { var h = $('ileti'); h.textContent = t || ''; h.style.display = t ? 'block' : 'none'; }
  function qs(o) { return Object.keys(o).map(function (k) { return k + '=' + encodeURIComponent(o[k]); }).join('&'); }

  function yukle() {
    onekApi('/api/qr/menu?' + qs({ i: I, t: T })).then(function (m) {
      M = m; hata(null); ciz();
    }).catch(hata);
  }
  function ciz() {
    var inf = M.info || {};
    if (inf.renk) document.documentElement.style.setProperty('--renk', inf.renk);
    document.title = M.business || 'Menü';
    $('isletme').textContent = M.business || 'Menü';
    $('masa').textContent = M.table ? 'Masa: ' + M.table : (M.general ? 'Genel menü' : '');
    $('logo').innerHTML = inf.logo ? '<img alt="" src="' + esc(onekUrl(inf.logo)) + '">' : '';
    var b = [];
    if (inf.slogan) b.push('<div>' + esc(inf.slogan) + '</div>');
    if (inf.saatler) b.push('<div>Çalışma saatleri: ' + esc(inf.saatler) + '</div>');
    if (inf.adres) b.push('<div>Adres: ' + esc(inf.adres) + (inf.harita ? ' <a target="_blank" rel="noopener" href="' + esc(inf.harita) + '">Harita</a>' : '') + '</div>');
    if (M.phone || inf.telefon) b.push('<div>Telefon: <a href="tel:' + esc(M.phone || inf.telefon) + '">' + esc(M.phone || inf.telefon) + '</a></div>');
    if (inf.wifi) b.push('<div>Wi-Fi: ' + esc(inf.wifi) + (inf.wifiSifre ? ' · Şifre: ' + esc(inf.wifiSifre) : '') + '</div>');
    var sos = [['whatsapp', 'WhatsApp'], ['instagram', 'Instagram'], ['facebook', 'Facebook'], ['tiktok', 'TikTok'], ['x', 'X'], ['youtube', 'YouTube'], ['web', 'Web']]
      .filter(function (s) { return inf[s[0]]; }).map(function (s) { var u = inf[s[0]]; if (s[0] === 'whatsapp' && !/^http/.test(u)) u = 'https://wa.me/' + u.replace(/\D/g, ''); return '<a target="_blank" rel="noopener" href="' + esc(u) + '">' + s[1] + '</a>'; });
    if (sos.length) b.push('<div>' + sos.join(' ') + '</div>');
    $('bilgi').innerHTML = b.join('');
    if (inf.acilis === '0') { $('liste').innerHTML = '<p style="padding:14px">Şu an kapalıyız.</p>'; }
    $('kat').innerHTML = (M.categories || []).map(function (c, i) { return '<button data-k="' + i + '">' + esc(c.name) + '</button>'; }).join('');
    $('liste').innerHTML = (M.categories || []).map(function (c, i) {
      return '<h2 id="k' + i + '" style="margin:12px 10px 0">' + esc(c.name) + '</h2>' + c.items.map(function (it) {
        return '<div class="urun">' + (it.image ? '<img loading="lazy" alt="" src="' + esc(onekUrl(it.image)) + '">' : '') + '<div style="flex:1"><div class="ad">' + esc(it.name) + '</div>' +
          (it.description ? '<div class="acik">' + esc(it.description) + '</div>' : '') +
          '<div class="acik">' + [it.portionInfo, it.kcal ? it.kcal + ' kcal' : '', it.prepMin ? 'Hazırlama ' + it.prepMin + ' dk' : '', it.allergens && it.allergens.length ? 'Alerjen: ' + it.allergens.join(', ') : ''].filter(Boolean).map(esc).join(' · ') + '</div>' +
          (it.videoUrl ? '<video controls preload="none" style="width:100%;max-height:200px" src="' + esc(onekUrl(it.videoUrl)) + '"></video>' : '') +
          '<div class="por">' + it.portions.map(function (p) {
            var fiyat = (p.old ? '<span class="eski">' + para(p.old) + '</span>' : '') + (p.price != null ? para(p.price) : '');
            return M.canOrder ? '<button data-ekle="' + it.id + '|' + esc(p.name) + '">' + (p.name !== 'Normal' ? esc(p.name) + ' ' : '') + fiyat + ' +</button>'
              : '<span>' + (p.name !== 'Normal' ? esc(p.name) + ' ' : '') + fiyat + '</span>';
          }).join('') + '</div></div></div>';
      }).join('');
    }).join('') || '<p style="padding:14px">Menüde ürün yok.</p>';
    var masada = !!M.table;
    $('sepetBtn').style.display = M.canOrder ? '' : 'none';
    $('garsonBtn').style.display = $('hesapBtn').style.display = $('adisyonBtn').style.display = masada ? '' : 'none';
    sepetSay();
    acilis(inf.vitrin && inf.vitrin.acilis);
  }
  function acilis(a) {
    if (!a || !a.aktif || !a.url) return;
    var key = 'qracilis|' + a.url;
    if (!a.her && sessionStorage.getItem(key)) return;
    sessionStorage.setItem(key, '1');
    var el = $('acilis');
    var video = a.tur === 'video' || /\.(mp4|webm)$/i.test(a.url);
    el.innerHTML = (video ? '<video autoplay muted playsinline src="' + esc(onekUrl(a.url)) + '"></video>' : '<img alt="" src="' + esc(onekUrl(a.url)) + '">') +
      '<div style="position:absolute;inset:0;background:rgba(0,0,0,' + ((+a.karartma || 0) / 100) + ')"></div>' +
      (a.yazi ? '<div class="yazi">' + esc(a.yazi) + '</div>' : '') + '<button style="position:absolute;top:12px;right:12px">Menüye geç</button>';
    el.style.display = 'block';
    var kapat = function () { el.style.display = 'none'; el.innerHTML = ''; };
    el.onclick = kapat; var v = el.querySelector('video'); if (v) v.onended = kapat;
  }
  function urunBul(id) { var r = null; (M.categories || []).forEach(function (c) { c.items.forEach(function (it) { if (it.id == id) r = it; }); }); return r; }
  function sepetSay() { var n = sepet.reduce(function (a, x) { return a + x.qty; }, 0); $('sepetBtn').textContent = 'Sepet (' + n + ')'; }
  function panel(html) { $('panelIc').innerHTML = html; $('panel').style.display = html ? 'block' : 'none'; }
  function sepetGoster() {
    var top = 0;
    var satir = sepet.map(function (x, i) {
      var p = (urunBul(x.id) || { portions: [] }).portions.filter(function (p) { return p.name === x.portion; })[0] || {};
      if (p.price != null) top += p.price * x.qty;
      return '<tr><td>' + esc(x.name) + (x.portion !== 'Normal' ? ' (' + esc(x.portion) + ')' : '') + '<br><input data-not="' + i + '" placeholder="Not" value="' + esc(x.note) + '"></td><td style="white-space:nowrap"><button data-az="' + i + '">−</button> ' + x.qty + ' <button data-cok="' + i + '">+</button></td><td>' + (p.price != null ? para(p.price * x.qty) : '') + '</td></tr>';
    }).join('');
    panel('<h3>Sepet</h3>' + (sepet.length ? '<table>' + satir + '</table><p><b>Toplam: ' + (M.showPrices ? para(top) : '') + '</b></p><textarea id="sipNot" placeholder="Sipariş notu"></textarea>' +
      '<p><button class="ana" id="gonder">Siparişi gönder</button> <button data-kapat="1">Kapat</button></p>' : '<p>Sepet boş.</p><button data-kapat="1">Kapat</button>'));
  }
  function gonder() {
    var not = ($('sipNot') || {}).value || '';
    var btn = $('gonder'); if (btn) btn.disabled = true;
    onekApi('/api/qr/siparis', { i: I, t: T, note: not, items: sepet.map(function (x) { return { id: x.id, portion: x.portion, qty: x.qty, note: x.note }; }) }).then(function (r) {
      sepet = []; sepetSay(); panel('');
      sonSiparis = r.id;
      ileti(r.status === 'onaylandi' ? 'Siparişiniz alındı ve mutfağa iletildi.' : 'Siparişiniz alındı; garson onayı bekleniyor.');
      if (r.status === 'bekliyor') izle(r.id, 0);
    }).catch(function (e) { if (btn) btn.disabled = false; panel(''); hata(e); });
  }
  var DURUM = { bekliyor: 'Onay bekleniyor', onaylandi: 'Siparişiniz onaylandı ve mutfağa iletildi.', reddedildi: 'Siparişiniz reddedildi', tamam: 'Tamamlandı' };
  function izle(id, n) {
    if (n > 120 || id !== sonSiparis) return;
    setTimeout(function () {
      onekApi('/api/qr/durum?' + qs({ i: I, t: T, id: id })).then(function (d) {
        if (d.status === 'bekliyor') return izle(id, n + 1);
        ileti((DURUM[d.status] || d.status) + (d.reason ? ': ' + d.reason : ''));
      }).catch(hata);
    }, 5000);
  }
  function cagir(kind) {
    onekApi('/api/qr/cagir', { i: I, t: T, kind: kind }).then(function () {
      hata(null); ileti(kind === 'hesap' ? 'Hesap isteğiniz iletildi; garson geliyor.' : 'Çağrınız iletildi; garson geliyor.');
    }).catch(hata);
  }
  function adisyon() {
    onekApi('/api/qr/adisyon?' + qs({ i: I, t: T })).then(function (a) {
      var cur = a.currency || '';
      var tutar = function (v) { return v == null ? '' : Number(v).toFixed(2) + ' ' + cur; };
      var h = '<h3>Adisyonum</h3>';
      if (a.bill) {
        h += '<div>No: ' + esc(a.bill.number) + '</div><table>' + a.bill.items.map(function (o) {
          return '<tr><td>' + esc(o.qty) + ' × ' + esc(o.name) + (o.portion ? ' (' + esc(o.portion) + ')' : '') + (o.tags && o.tags.length ? '<br><small>' + esc(o.tags.join(', ')) + '</small>' : '') + (o.gift ? ' <i>ikram</i>' : '') + '</td><td>' + (o.sent ? '' : 'gönderilmedi') + '</td><td>' + tutar(o.total) + '</td></tr>';
        }).join('') + '</table>' + (a.showPrices ? '<p>Toplam: ' + tutar(a.bill.total) + ' · Ödenen: ' + tutar(a.bill.paid) + ' · <b>Kalan: ' + tutar(a.bill.remaining) + '</b></p>' : '');
      } else h += '<p>Açık adisyon yok.</p>';
      if (a.pending && a.pending.length) h += '<h4>Onay bekleyen siparişler</h4>' + a.pending.map(function (p) { return '<div>' + (p.items || []).map(function (x) { return esc(x.qty) + ' × ' + esc(x.name); }).join(', ') + '</div>'; }).join('');
      panel(h + '<p><button data-kapat="1">Kapat</button></p>');
    }).catch(hata);
  }
  document.addEventListener('click', function (ev) {
    var b = ev.target.closest ? ev.target.closest('button') : null; if (!b) { if (ev.target === $('panel')) panel(''); return; }
    if (b.dataset.k != null) { var k = $('k' + b.dataset.k); if (k) k.scrollIntoView(); }
    else if (b.dataset.ekle) {
      var parca = b.dataset.ekle.split('|'), id = +parca[0], por = parca.slice(1).join('|');
      var it = urunBul(id), ayni = sepet.filter(function (x) { return x.id === id && x.portion === por && !x.note; })[0];
      if (ayni) ayni.qty = Math.min(20, ayni.qty + 1); else sepet.push({ id: id, portion: por, qty: 1, note: '', name: it ? it.name : '' });
      sepetSay(); ileti(it ? it.name + ' sepete eklendi.' : '');
    }
    else if (b.dataset.az != null) { var x = sepet[+b.dataset.az]; x.qty--; if (x.qty < 1) sepet.splice(+b.dataset.az, 1); sepetSay(); sepetGoster(); }
    else if (b.dataset.cok != null) { var y = sepet[+b.dataset.cok]; y.qty = Math.min(20, y.qty + 1); sepetSay(); sepetGoster(); }
    else if (b.dataset.kapat) panel('');
    else if (b.id === 'gonder') gonder();
    else if (b.id === 'sepetBtn') sepetGoster();
    else if (b.id === 'garsonBtn') cagir('garson');
    else if (b.id === 'hesapBtn') cagir('hesap');
    else if (b.id === 'adisyonBtn') adisyon();
  });
  document.addEventListener('input', function (ev) { var i = ev.target.dataset && ev.target.dataset.not; if (i != null && sepet[+i]) sepet[+i].note = ev.target.value.slice(0, 100); });
  yukle();
})();
