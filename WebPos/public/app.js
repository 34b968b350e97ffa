// Personel web uygulaması: ortak yardımcılar, giriş, oturum, ana sayfa, ekranlar, mutfak, gün ve raporlar.
var S = { tok: localStorage.getItem('tok') || '', B: null, gorunum: '', es: null };
function $(id) { return document.getElementById(id); }
function esc(s) { return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]; }); }
function para(v) { return (v == null || v === '') ? '' : Number(v).toFixed(2) + ' ' + ((S.B && S.B.settings.currency) || ''); }
function bugun() { var d = new Date(); return d.getFullYear() + '-' + ('0' + (d.getMonth() + 1)).slice(-2) + '-' + ('0' + d.getDate()).slice(-2); }
function qs(o) { return Object.keys(o).filter(function (k) { return o[k] != null && o[k] !== ''; }).map(function (k) { return k + '=' + encodeURIComponent(o[k]); }).join('&'); }
function yetki(p) { var me = S.B && S.B.me; return !!me && (me.admin || me.perms.indexOf(p) >= 0); }

// Bildirim: yeşil ileti ya da kırmızı hata (sunucunun {"error": ...} iletisi).
function bildir(t, hata) {
  var d = document.createElement('div'); d.textContent = t; if (hata) d.className = 'hata';
  $('bildirim').appendChild(d); setTimeout(function () { d.remove(); }, hata ? 8000 : 3500);
}
function hata(e) { bildir(e && e.message ? e.message : String(e), true); }

// API: Bearer belirteciyle; 401 girişe, 402 lisans ekranına döner.
function api(yol, govde) {
  return onekApi(yol, govde, S.tok).catch(function (e) {
    if (e.status === 401 && S.tok && yol !== '/api/login') { oturumKapat(true); girisEkrani(e.message); }
    else if (e.status === 402) { oturumKapat(true); lisansEkrani(e.message); }
    throw e;
  });
}

// Modal pencere
function modal(html) { $('modalIc').innerHTML = html; $('modal').style.display = html ? 'block' : 'none'; return $('modalIc'); }
function modalKapat() { modal(''); }
function sor(baslik, alanlar, deger) {
  return new Promise(function (ok) {
    var m = modal('<h3>' + esc(baslik) + '</h3><div class="form">' + formHtml(alanlar, deger || {}) + '</div><p><button class="ana" id="sorTamam">Tamam</button> <button id="sorVazgec">Vazgeç</button></p>');
    $('sorTamam').onclick = function () { var v = formOku(m); modalKapat(); ok(v); };
    $('sorVazgec').onclick = function () { modalKapat(); ok(null); };
    var ilk = m.querySelector('input,select,textarea'); if (ilk) ilk.focus();
  });
}

// Form: alan = [anahtar, etiket, tür, seçenekler]. Tür: t metin, n sayı, c onay, s seçim, a uzun metin,
// p şifre, d tarih, j JSON, l virgüllü liste. "a.b" anahtarı iç içe nesneye yazılır.
function formHtml(alanlar, deger) {
  return alanlar.map(function (a) {
    var k = a[0], tur = a[2] || 't', v = k.split('.').reduce(function (o, x) { return o == null ? undefined : o[x]; }, deger);
    var oznitelik = ' data-k="' + esc(k) + '" data-tur="' + tur + '"';
    var g;
    if (tur === 'c') g = '<input type="checkbox"' + oznitelik + (v ? ' checked' : '') + '>';
    else if (tur === 's') g = '<select' + oznitelik + '>' + (a[3] || []).map(function (o) { var ov = Array.isArray(o) ? o[0] : o, ol = Array.isArray(o) ? o[1] : o; return '<option value="' + esc(ov) + '"' + (String(ov) === String(v == null ? '' : v) ? ' selected' : '') + '>' + esc(ol) + '</option>'; }).join('') + '</select>';
    else if (tur === 'a' || tur === 'j') g = '<textarea' + oznitelik + '>' + esc(tur === 'j' ? (v == null ? '' : JSON.stringify(v, null, 1)) : v) + '</textarea>';
    else g = '<input type="' + ({ n: 'number', p: 'password', d: 'date' }[tur] || 'text') + '"' + (tur === 'n' ? ' step="any"' : '') + oznitelik + ' value="' + esc(tur === 'l' && Array.isArray(v) ? v.join(', ') : v) + '">';
    return '<label><span>' + esc(a[1]) + '</span> ' + g + '</label>';
  }).join('');
}
function formOku(el) {
  var o = {};
  [].forEach.call(el.querySelectorAll('[data-k]'), function (i) {
    var tur = i.dataset.tur, v = i.value;
    if (tur === 'c') v = i.checked;
    else if (tur === 'n') v = v === '' ? 0 : Number(v);
    else if (tur === 'j') { try { v = v.trim() ? JSON.parse(v) : null; } catch (e) { v = null; bildir('Geçersiz JSON: ' + i.dataset.k, true); } }
    else if (tur === 'l') v = v.split(',').map(function (x) { return x.trim(); }).filter(Boolean);
    var yol = i.dataset.k.split('.'), h = o;
    for (var n = 0; n < yol.length - 1; n++) h = h[yol[n]] = h[yol[n]] || {};
    h[yol[yol.length - 1]] = v;
  });
  return o;
}

// Nesneyi tablo olarak göster (dizi alanlar tablo, sayılar/metinler kutu).
function hucre(v) {
  if (v == null) return '';
  if (typeof v === 'boolean') return v ? 'Evet' : 'Hayır';
  if (typeof v === 'object' && !Array.isArray(v) && Object.keys(v).every(function (k) { return v[k] == null || typeof v[k] !== 'object'; }))
    return esc(Object.keys(v).filter(function (k) { return v[k] != null && v[k] !== ''; }).map(function (k) { return k + ': ' + v[k]; }).join(' · ')).slice(0, 300);
  if (typeof v === 'object') return esc(Array.isArray(v) && v.every(function (x) { return typeof x !== 'object'; }) ? v.join(', ') : JSON.stringify(v)).slice(0, 300);
  return esc(v);
}
function tablo(satirlar, kolonlar, eylemler) {
  if (!satirlar || !satirlar.length) return '<p><i>Kayıt yok.</i></p>';
  if (typeof satirlar[0] !== 'object') return '<p>' + satirlar.map(esc).join(', ') + '</p>';
  kolonlar = kolonlar || Object.keys(satirlar[0]).slice(0, 12);
  return '<table class="liste"><tr>' + kolonlar.map(function (k) { return '<th>' + esc(k) + '</th>'; }).join('') + (eylemler ? '<th></th>' : '') + '</tr>' +
    satirlar.map(function (r, i) { return '<tr>' + kolonlar.map(function (k) { return '<td>' + hucre(r[k]) + '</td>'; }).join('') + (eylemler ? '<td style="white-space:nowrap">' + eylemler(r, i) + '</td>' : '') + '</tr>'; }).join('') + '</table>';
}
function ozetHtml(d) {
  if (d == null || typeof d !== 'object') return '<p>' + hucre(d) + '</p>';
  var kutu = [], diger = [];
  Object.keys(d).forEach(function (k) {
    var v = d[k];
    if (Array.isArray(v)) diger.push('<h4>' + esc(k) + '</h4>' + tablo(v));
    else if (v && typeof v === 'object') diger.push('<h4>' + esc(k) + '</h4>' + ozetHtml(v));
    else kutu.push('<div class="kutu">' + esc(k) + '<b>' + hucre(v) + '</b></div>');
  });
  return '<div>' + kutu.join('') + '</div>' + diger.join('');
}

// ---------------- giriş öncesi ----------------
function basla() {
  document.addEventListener('click', function (e) { if (e.target === $('modal')) modalKapat(); });
  if (S.tok) oturumAc().catch(function () { girisEkrani(); }); else girisEkrani();
}
function girisEkrani(ileti) {
  $('uygulama').style.display = 'none'; $('giris').style.display = 'block';
  api('/api/info').then(function (inf) {
    S.info = inf;
    if (inf.setup && inf.local) return kurulumEkrani(inf);
    if (inf.setup) { $('giris').innerHTML = '<div class="kart" style="max-width:500px;margin:40px auto"><h2>İlk kurulum</h2><p>İlk kurulum yalnızca sunucunun kurulu olduğu bilgisayardan yapılabilir.</p></div>'; return; }
    var kod = localStorage.getItem('isletme') || (inf.single ? inf.single.code : '');
    $('giris').innerHTML = '<div class="kart" style="max-width:420px;margin:40px auto;text-align:center"><h2 id="isletmeAd">' + esc(inf.single ? inf.single.name : 'MimeroPOS Gelişmiş Web') + '</h2>' +
      (inf.single ? '' : '<p><input id="isletmeKod" placeholder="İşletme kodu" value="' + esc(kod) + '"></p>') +
      '<p><input id="pin" type="password" inputmode="numeric" placeholder="PIN" autocomplete="off" style="font-size:1.4em;width:200px;text-align:center"></p>' +
      '<div class="pin">' + [1, 2, 3, 4, 5, 6, 7, 8, 9, 'Sil', 0, 'Giriş'].map(function (x) { return '<button data-pin="' + x + '"' + (x === 'Giriş' ? ' class="ana"' : '') + '>' + x + '</button>'; }).join('').replace(/(<\/button>)(?=<button data-pin="4"|<button data-pin="7"|<button data-pin="Sil")/g, '$1<br>') + '</div>' +
      (ileti ? '<p style="color:#991b1b">' + esc(ileti) + '</p>' : '') +
      '<p><small>Sürüm ' + esc(inf.version) + ' · Veritabanı: ' + esc(inf.db) + (inf.demo ? ' · Demo' : '') + '</small></p>' +
      '<p><a href="#" id="lisansBag">Lisans</a></p></div>';
    var kodKutusu = $('isletmeKod');
    if (kodKutusu) kodKutusu.onchange = function () { api('/api/tenant?code=' + encodeURIComponent(kodKutusu.value.trim())).then(function (t) { $('isletmeAd').textContent = t.name; }).catch(hata); };
    $('lisansBag').onclick = function (e) { e.preventDefault(); lisansEkrani(); };
    [].forEach.call(document.querySelectorAll('[data-pin]'), function (b) {
      b.onclick = function () { var p = $('pin'), x = b.dataset.pin; if (x === 'Sil') p.value = p.value.slice(0, -1); else if (x === 'Giriş') girisYap(); else p.value += x; };
    });
    $('pin').onkeydown = function (e) { if (e.key === 'Enter') girisYap(); };
    $('pin').focus();
  }).catch(hata);
}
function girisYap() {
  var kodKutusu = $('isletmeKod'), kod = kodKutusu ? kodKutusu.value.trim() : (S.info && S.info.single ? S.info.single.code : '');
  api('/api/login', { tenant: kod, pin: $('pin').value.trim() }).then(function (r) {
    S.tok = r.token; localStorage.setItem('tok', r.token); localStorage.setItem('isletme', r.tenant);
    return oturumAc();
  }).catch(function (e) { $('pin').value = ''; if (e.status !== 402) hata(e); });
}
function kurulumEkrani(inf) {
  $('giris').innerHTML = '<div class="kart form" style="max-width:640px;margin:30px auto" id="kurulum"><h2>İlk kurulum</h2>' +
    formHtml([['name', 'İşletme adı'], ['code', 'İşletme kodu'], ['adminName', 'Yönetici adı'], ['pin', 'Yönetici PIN\'i (4-12 rakam)', 'p'], ['sample', 'Örnek verilerle başla', 'c'],
      ['db.mode', 'Veritabanı', 's', [['sqlite', 'Dahili'], ['mssql', 'SQL Server']]], ['db.server', 'SQL Server adresi'], ['db.auth', 'Kimlik doğrulama', 's', [['windows', 'Windows'], ['sql', 'SQL kullanıcısı']]],
      ['db.user', 'SQL kullanıcı adı'], ['db.pass', 'SQL şifresi', 'p'], ['db.prefix', 'Veritabanı adı']], { adminName: 'Yönetici', db: { mode: 'sqlite', prefix: 'MimeroPOS' } }) +
    '<p><button class="ana" id="kurBtn">Kurulumu yap</button> <button id="sinaBtn">Bağlantıyı sına</button>' +
    (inf.prev && inf.prev.length ? ' <button id="donBtn">Önceki dahili veriye dön (' + esc(inf.prev.join(', ')) + ')</button>' : '') + '</p><div id="kurSonuc"></div></div>';
  $('kurBtn').onclick = function () { api('/api/setup', formOku($('kurulum'))).then(function (r) { bildir('Kurulum tamam: ' + r.name); localStorage.setItem('isletme', r.code); girisEkrani(); }).catch(hata); };
  $('sinaBtn').onclick = function () { api('/api/setup/test', formOku($('kurulum')).db).then(function (r) { $('kurSonuc').innerHTML = r.ok ? 'Bağlantı tamam: ' + esc(r.version) + (r.canCreate ? ' · veritabanı oluşturulabilir' : '') + (r.exists ? ' · veritabanı var' : '') : '<span style="color:#991b1b">' + esc(r.error) + '</span>'; }).catch(hata); };
  if ($('donBtn')) $('donBtn').onclick = function () { api('/api/setup/dahili-don', {}).then(function (r) { bildir('Dahili veriye dönüldü (' + r.tenants + ' işletme).'); girisEkrani(); }).catch(hata); };
}
function lisansEkrani(ileti) {
  $('uygulama').style.display = 'none'; $('giris').style.display = 'block';
  api('/api/lisans').then(function (l) {
    $('giris').innerHTML = '<div class="kart form" style="max-width:640px;margin:30px auto"><h2>Lisans</h2>' + (ileti ? '<p style="color:#991b1b">' + esc(ileti) + '</p>' : '') +
      ozetHtml(l) + '<h3>10 günlük deneme</h3><div id="denemeF">' + formHtml([['isletme', 'İşletme adı'], ['telefon', 'Telefon']], {}) + '</div><button class="ana" id="denemeBtn">Denemeyi başlat</button>' +
      '<h3>Lisans anahtarı</h3><div id="anahtarF">' + formHtml([['key', 'Anahtar (XXXX-XXXX-XXXX)']], {}) + '</div><button class="ana" id="anahtarBtn">Anahtarı gir</button> <button id="geriBtn">Girişe dön</button></div>';
    $('denemeBtn').onclick = function () { api('/api/lisans/deneme', formOku($('denemeF'))).then(function () { bildir('Deneme lisansı başladı.'); girisEkrani(); }).catch(hata); };
    $('anahtarBtn').onclick = function () { api('/api/lisans/anahtar', formOku($('anahtarF'))).then(function () { bildir('Lisans etkin.'); girisEkrani(); }).catch(hata); };
    $('geriBtn').onclick = function () { girisEkrani(); };
  }).catch(hata);
}

// ---------------- oturum ----------------
function cihazId() {
  var id = localStorage.getItem('cihazId');
  if (!id) { id = 'web-' + Math.random().toString(36).slice(2, 10) + Date.now().toString(36); localStorage.setItem('cihazId', id); }
  return id;
}
function oturumAc() {
  return api('/api/bootstrap').then(function (b) {
    S.B = b; $('giris').style.display = 'none'; $('uygulama').style.display = 'block';
    olaylar();
    return api('/api/cihaz/beat', { id: cihazId(), view: 'ana', agent: navigator.userAgent.slice(0, 150) }).catch(function () { return {}; });
  }).then(function (c) {
    S.cihaz = c || {};
    menuCiz();
    var ilk = { masalar: function () { var g = S.B.screens.filter(function (x) { return x.mode === 'grid' && !x.kapali; })[0]; return g ? 'ekran:' + g.id : 'ana'; }, paket: function () { var g = S.B.screens.filter(function (x) { return x.mode === 'paket' && !x.kapali; })[0]; return g ? 'ekran:' + g.id : 'ana'; }, mutfak: function () { return 'mutfak'; } }[S.cihaz.startView];
    git(ilk ? ilk() : 'ana');
    if (S.B.defaultPin) pinDegistir('Varsayılan PIN (1234) kullanılıyor. Lütfen kendi PIN\'inizi belirleyin.');
    clearInterval(S.nabiz); S.nabiz = setInterval(function () { api('/api/cihaz/beat', { id: cihazId(), view: S.gorunum.split(':')[0], agent: navigator.userAgent.slice(0, 150) }).catch(function () { }); }, 60000);
  });
}
function bootstrapYenile() { return api('/api/bootstrap').then(function (b) { S.B = b; menuCiz(); }); }
function oturumKapat(sessiz) {
  if (!sessiz && S.tok) onekApi('/api/logout', {}, S.tok).catch(function () { });
  S.tok = ''; localStorage.removeItem('tok'); S.B = null; clearInterval(S.nabiz);
  if (S.es) { S.es.close(); S.es = null; }
  if (window.D) window.D = null;
}
function pinDegistir(ileti) {
  sor(ileti || 'PIN değiştir', [['pin', 'Yeni PIN (4-12 rakam)', 'p']]).then(function (v) {
    if (v) api('/api/me/pin', v).then(function () { bildir('PIN değiştirildi.'); S.B.defaultPin = false; }).catch(hata);
  });
}
// Canlı olaylar (SSE): belirteç sorguda.
function olaylar() {
  if (S.es) S.es.close();
  var es = S.es = new EventSource(onekUrl('/api/events?token=' + encodeURIComponent(S.tok)));
  var yenile = function () { if (S.yenile) S.yenile(); };
  es.addEventListener('tickets', function () { if (!/^adisyon/.test(S.gorunum)) yenile(); });
  es.addEventListener('config', function (e) { bootstrapYenile().then(function () { if (!/^adisyon/.test(S.gorunum)) yenile(); }).catch(function () { }); });
  es.addEventListener('workperiod', function (e) { var d = JSON.parse(e.data || '{}'); bildir(d.open ? 'Gün başlatıldı.' : 'Gün sonu yapıldı.'); bootstrapYenile().then(yenile).catch(function () { }); });
  es.addEventListener('call', function (e) { cagriGeldi(JSON.parse(e.data || '{}')); });
  ['kds', 'kdsReady', 'rez', 'cihaz', 'kioskUpdate', 'qrUpdate'].forEach(function (ad) { es.addEventListener(ad, function (e) { if (ad === 'kdsReady') { var d = JSON.parse(e.data || '{}'); bildir('Hazır: #' + d.number + ' ' + (d.ents || '') + ' ' + (d.items || []).join(', ')); } if (S.gorunum === 'mutfak' || S.gorunum === 'yonetim' || S.gorunum.indexOf('ekran') === 0 || S.gorunum === 'ana') yenile(); }); });
  es.addEventListener('qrOrder', function (e) { var d = JSON.parse(e.data || '{}'); bildir('QR sipariş: ' + d.table + (d.auto ? ' (mutfağa gönderildi)' : ' - onay bekliyor')); yenile(); });
  es.addEventListener('qrCall', function (e) { var d = JSON.parse(e.data || '{}'); bildir((d.kind === 'hesap' ? 'Hesap isteniyor: ' : 'Garson çağrısı: ') + d.table); yenile(); });
  es.addEventListener('kioskOrder', function (e) { var d = JSON.parse(e.data || '{}'); bildir('Kiosk sipariş #' + d.number + (d.sent ? ' (mutfağa gönderildi)' : ' - onay bekliyor')); yenile(); });
  es.addEventListener('okc', function (e) { var d = JSON.parse(e.data || '{}'); if (d.tip === 'fis' && d.hata) bildir('ÖKC: ' + d.hata, true); else if (d.tip === 'baglanti' && !d.bagli) bildir('ÖKC: ' + (d.mesaj || 'bağlantı yok'), true); });
}
// Caller ID: gelen çağrı açılır penceresi.
function cagriGeldi(c) {
  var m = c.customer;
  modal('<h3>Gelen arama: ' + esc(c.displayName || c.phoneDisplay || c.phone) + '</h3>' + (m ? '<p>' + esc(m.name) + ' · ' + hucre(m.custom) + '</p><p>Adisyon sayısı: ' + esc(c.ticketCount || 0) + '</p>' + tablo(c.lastTickets || []) : '<p>Kayıtlı müşteri yok.</p>') +
    '<p>' + (m ? '<button class="ana" id="cagriAdisyon">Yeni paket adisyonu</button> <button id="cagriGecmis">Geçmiş</button> ' : '') + '<button onclick="modalKapat()">Kapat</button></p>');
  if (c.ui) uiKomutlari(c.ui);
  // Arayanın yaklaşan rezervasyonları
  if (S.B.settings.rezAktif && c.phone) api('/api/rez/yaklasan?telefon=' + encodeURIComponent(c.phone)).then(function (r) {
    if (r.rezervasyonlar && r.rezervasyonlar.length && $('modal').style.display === 'block') $('modalIc').insertAdjacentHTML('beforeend', '<h4>Yaklaşan rezervasyonlar</h4>' + tablo(r.rezervasyonlar, ['tarih', 'saat', 'kisi', 'masa', 'notu', 'durum']));
  }).catch(function () { });
  if (m) {
    $('cagriAdisyon').onclick = function () { modalKapat(); var paketEkran = S.B.screens.filter(function (s) { return s.mode === 'paket' && !s.kapali; })[0], tt = S.B.ticketTypes.filter(function (t) { return t.id === (S.B.yerlesik.paket || (paketEkran && paketEkran.ticketTypeId)); })[0] || S.B.ticketTypes[0], dep = S.B.departments.filter(function (d) { return tt && d.ticketTypeId === tt.id; })[0]; var musteriTur = S.B.entityTypes.filter(function (e) { return e.id === musteriTipi(); })[0]; adisyonAc({ departmentId: dep ? dep.id : 0, ticketTypeId: tt ? tt.id : 0, entity: { typeId: musteriTur ? musteriTur.id : 0, entityId: m.id } }); };
    $('cagriGecmis').onclick = function () { musteriGecmisi(m.id); };
  }
}

// ---------------- menü ve görünümler ----------------
function menuCiz() {
  var b = S.B, st = b.settings;
  var ekranlar = b.screens.filter(function (x) { return !x.kapali && (x.mode !== 'rezervasyon' || st.rezAktif); });
  var dugme = function (g, ad) { return '<button data-git="' + g + '"' + (S.gorunum === g ? ' class="sec"' : '') + '>' + esc(ad) + '</button>'; };
  $('ust').innerHTML = dugme('ana', 'Ana Menü') + ekranlar.map(function (x) { return dugme('ekran:' + x.id, x.name); }).join('') +
    dugme('yeni', 'Yeni adisyon') + dugme('mutfak', 'Mutfak') + dugme('adisyonlar', 'Adisyonlar') + dugme('gun', 'Gün / Raporlar') + dugme('bekleyen', 'QR / Kiosk') +
    (yetki('manage') || b.me.admin ? dugme('yonetim', 'Yönetim') : '') +
    '<span class="sag">' + esc(st.name) + ' · ' + esc(b.me.name) + (b.workPeriod ? ' · Gün açık' : ' · Gün kapalı') + ' <button data-git="pin">PIN</button> <button data-git="cikis">Çıkış</button></span>';
  [].forEach.call($('ust').querySelectorAll('[data-git]'), function (x) { x.onclick = function () { git(x.dataset.git); }; });
}
function git(g) {
  if (g === 'cikis') { oturumKapat(); girisEkrani(); return; }
  if (g === 'pin') { pinDegistir(); return; }
  if (window.D && window.D.draftId) { if (D.t && D.dirty && !confirm('Kaydedilmemiş değişiklikler silinsin mi?')) return; adisyonBirak(); }
  S.gorunum = g; S.yenile = null; menuCiz();
  var p = g.split(':'), el = $('icerik');
  el.innerHTML = '<p>Yükleniyor…</p>';
  var f = { ana: anaSayfa, mutfak: mutfak, adisyonlar: adisyonListesi, gun: gunRapor, yonetim: yonetim, bekleyen: bekleyenler, yeni: yeniAdisyon, ekran: ekranGoster }[p[0]];
  if (f) { S.yenile = function () { if (S.gorunum === g) f(el, p[1]); }; f(el, p[1]); }
}

// Ana Menü: özet kutuları, gün başı / gün sonu.
function anaSayfa(el) {
  api('/api/ozet').then(function (o) {
    var k = function (ad, v) { return '<div class="kutu">' + esc(ad) + '<b>' + v + '</b></div>'; };
    var h = '<h2>' + esc(S.B.settings.name) + '</h2><div>' +
      k('Gün', o.workPeriod ? 'Açık' : 'Kapalı') + k('Açık adisyon', (o.open ? o.open.tickets : 0) + (o.open && o.open.remaining != null ? ' · ' + para(o.open.remaining) : '')) +
      k('Bugün adisyon', o.day ? o.day.tickets + ' / kapanan ' + o.day.closed : '') + (o.day && o.day.total != null ? k('Bugün ciro', para(o.day.total)) : '') +
      (o.packages ? k('Paket', 'bekleyen ' + o.packages.waiting + ' · yolda ' + o.packages.onRoad) : '') + k('Çağrı', o.calls == null ? '' : hucre(o.calls)) + '</div>';
    ['rez', 'stok', 'cari', 'trendyol', 'online'].forEach(function (x) { if (o[x] != null && o[x] !== false && o[x].aktif !== false) h += '<div class="kart"><b>' + esc(x) + '</b> ' + ozetHtml(o[x]) + '</div>'; });
    if (o.day && o.day.payments) h += '<div class="kart"><b>Ödemeler</b>' + tablo(o.day.payments) + '</div>';
    if (o.recent) h += '<div class="kart"><b>Son adisyonlar</b>' + tablo(o.recent, null, function (r) { return '<button data-goster="' + r.id + '">Göster</button>'; }) + '</div>';
    h += '<div class="kart">' + (yetki('workperiod') ? (S.B.workPeriod ? '<button class="tehlike" id="gunSonu">Gün sonu</button>' : '<button class="ana" id="gunBasi">Gün başı</button>') : '') + '</div>';
    el.innerHTML = h;
    baglaAc(el);
    if ($('gunBasi')) $('gunBasi').onclick = gunBasi;
    if ($('gunSonu')) $('gunSonu').onclick = gunSonu;
  }).catch(hata);
}
function baglaAc(el) {
  [].forEach.call(el.querySelectorAll('[data-ac]'), function (b) { b.onclick = function () { adisyonAc({ ticketId: +b.dataset.ac }); }; });
  [].forEach.call(el.querySelectorAll('[data-goster]'), function (b) { b.onclick = function () { adisyonGoster(+b.dataset.goster); }; });
}
// Tek adisyon (kapalı olanlar dâhil) salt okunur.
function adisyonGoster(id) {
  api('/api/ticket?id=' + id).then(function (t) {
    modal('<h3>Adisyon #' + esc(t.number) + '</h3><p>' + esc(t.date) + ' · ' + esc((t.entities || []).map(function (e) { return e.name; }).join(', ')) + (t.note ? ' · ' + esc(t.note) : '') + '</p>' +
      tablo((t.orders || []).map(function (o) { return { adet: o.qty, ürün: o.name + (o.portion && o.portion !== 'Normal' ? ' (' + o.portion + ')' : ''), tutar: o.total, durum: o.gstatus, kullanıcı: o.user }; })) +
      '<p>Toplam: <b>' + para(t.total) + '</b> · Ödenen: ' + para(t.paid) + ' · Kalan: ' + para(t.remaining) + '</p>' + tablo(t.payments, ['name', 'amount', 'user', 'date']) +
      '<p>' + (t.closed ? '' : '<button class="ana" id="gAc">Düzenle</button> ') + '<button id="gYaz">Yazdır</button> <button id="gOkc">ÖKC\'ye gönder</button> <button onclick="modalKapat()">Kapat</button></p>');
    if ($('gAc')) $('gAc').onclick = function () { modalKapat(); adisyonAc({ ticketId: id }); };
    $('gYaz').onclick = function () { yazdir(id, t.closed ? 'receipt' : 'bill'); };
    $('gOkc').onclick = function () { api('/api/okc/gonder', { ticketId: id, zorla: false }).then(function () { bildir('Yazar kasaya gönderildi.'); }).catch(hata); };
  }).catch(hata);
}
// Gün başı ve gün sonunun bildirimi ve görünümün yeniden çizimi 'workperiod' olayından gelir.
function gunBasi() { api('/api/workperiod/start', { desc: '' }).catch(hata); }
function gunSonu() {
  if (!confirm('Gün sonu yapılsın mı?')) return;
  api('/api/workperiod/end', { desc: '' }).then(function (r) {
    bootstrapYenile(); modal('<h3>Gün sonu raporu</h3>' + raporHtml(r.report) + '<p><button onclick="modalKapat()">Kapat</button></p>');
  }).catch(hata);
}
function raporHtml(r) {
  if (!r) return '';
  var k = function (ad, v) { return '<div class="kutu">' + esc(ad) + '<b>' + esc(v) + '</b></div>'; };
  var h = '<div>' + k('Adisyon', r.ticketCount) + k('Toplam', para(r.total)) + k('Açık', r.openCount + ' · ' + para(r.openAmount)) + k('İptal', r.cancelledCount) + k('İkram', para(r.giftTotal)) + k('İade/iptal', para(r.voidTotal)) + k('Gider', para(r.expenseTotal)) + k('Kasada olması gereken', para(r.cashExpected)) + '</div>';
  ['payments', 'calculations', 'ticketTypes', 'groups', 'products', 'users', 'gifts', 'voids', 'expenses'].forEach(function (x) { if (r[x] && r[x].length) h += '<h4>' + { payments: 'Ödemeler', calculations: 'Hesaplamalar', ticketTypes: 'Adisyon tipleri', groups: 'Ürün grupları', products: 'Ürünler', users: 'Kullanıcılar', gifts: 'İkramlar', voids: 'İptaller', expenses: 'Giderler' }[x] + '</h4>' + tablo(r[x]); });
  return h;
}
function gunRapor(el) {
  var h = '<div class="kart">' + (yetki('workperiod') ? (S.B.workPeriod ? '<button class="tehlike" id="gunSonu">Gün sonu</button>' : '<button class="ana" id="gunBasi">Gün başı</button>') : '') + '</div><div id="raporAlan"></div>';
  el.innerHTML = h;
  if ($('gunBasi')) $('gunBasi').onclick = gunBasi;
  if ($('gunSonu')) $('gunSonu').onclick = gunSonu;
  if (!yetki('reports')) return;
  api('/api/reports/periods').then(function (p) {
    if (!$('raporAlan')) return;
    var sec = '<select id="donem">' + p.periods.map(function (w) { return '<option value="' + w.id + '">' + esc(w.start_at) + (w.end_at ? ' – ' + esc(w.end_at) : ' (açık)') + '</option>'; }).join('') + '</select>';
    $('raporAlan').innerHTML = '<div class="kart">Gün: ' + sec + ' <button id="raporBtn">Raporu göster</button></div><div id="rapor"></div>';
    var goster = function () { api('/api/reports/workperiod?id=' + ($('donem').value || 0)).then(function (r) { if ($('rapor')) $('rapor').innerHTML = raporHtml(r); }).catch(hata); };
    $('raporBtn').onclick = goster; goster();
  }).catch(hata);
}

// Adisyonlar: açık, kapanan, iptal; iade ve ikram satırları.
function adisyonListesi(el, tur) {
  el.innerHTML = '<div class="kart">' + '<select id="alTur">' + [['open', 'Açık'], ['closed', 'Kapanan'], ['cancel', 'İptal edilen'], ['void', 'İadeler'], ['gift', 'İkramlar'], ['*', 'Tümü']].map(function (x) { return '<option value="' + x[0] + '">' + x[1] + '</option>'; }).join('') + '</select> ' +
    '<input type="date" id="alBas" value="' + bugun() + '"> <input type="date" id="alBit" value="' + bugun() + '"> <button id="alGoster">Göster</button> <button id="alBirlestir">Seçilenleri birleştir</button> <select id="alKomut">' + (S.B.commands || []).map(function (c) { return '<option value="' + esc(c.name) + '">' + esc(c.header) + '</option>'; }).join('') + '</select> <button id="alKomutBtn">Seçilenlere komut</button></div><div id="alListe"></div>';
  var goster = function () {
    api('/api/tickets/list?' + qs({ kind: $('alTur').value, from: $('alBas').value, to: $('alBit').value })).then(function (d) {
      $('alListe').innerHTML = d.orders ? tablo(d.orders, ['number', 'name', 'portion', 'qty', 'amount', 'reason', 'user', 'date'], function (r) { return '<button data-goster="' + r.ticketId + '">Adisyon</button>'; })
        : tablo(d.tickets, ['number', 'date', 'type', 'entities', 'total', 'remaining', 'closed', 'user', 'payments'], function (r) { return (r.closed ? '' : '<input type="checkbox" data-birlestir="' + r.id + '"> <button data-ac="' + r.id + '">Aç</button> ') + '<button data-goster="' + r.id + '">Göster</button> <button data-yaz="' + r.id + '">Yazdır</button>'; });
      baglaAc($('alListe'));
      [].forEach.call($('alListe').querySelectorAll('[data-yaz]'), function (b) { b.onclick = function () { yazdir(+b.dataset.yaz, 'bill'); }; });
    }).catch(hata);
  };
  $('alGoster').onclick = goster;
  $('alBirlestir').onclick = function () {
    var ids = [].map.call(el.querySelectorAll('[data-birlestir]:checked'), function (c) { return +c.dataset.birlestir; });
    if (ids.length < 2) { bildir('Birleştirmek için en az iki açık adisyon seçin.', true); return; }
    api('/api/tickets/merge', { ids: ids }).then(function () { bildir('Adisyonlar birleştirildi.'); goster(); }).catch(hata);
  };
  $('alKomutBtn').onclick = function () {
    var ids = [].map.call(el.querySelectorAll('[data-birlestir]:checked'), function (c) { return +c.dataset.birlestir; });
    if (!ids.length || !$('alKomut').value) { bildir('Adisyon ve komut seçin.', true); return; }
    api('/api/terminal/command-tickets', { ticketIds: ids, name: $('alKomut').value, value: '' }).then(function (r) { if (r.errors && r.errors.length) bildir(r.errors.map(function (x) { return '#' + x.id + ': ' + x.error; }).join('; '), true); else bildir(r.count + ' adisyonda çalıştı.'); uiKomutlari(r.ui); goster(); }).catch(hata);
  };
  S.yenile = goster; goster();
}
function yazdir(id, kind) { api('/api/print/ticket', { ticketId: id, kind: kind }).then(function (r) { bildir(r.ok ? 'Yazdırıldı.' : 'Yazıcı tanımlı değil.', !r.ok); }).catch(hata); }

// Mutfak ekranı (KDS)
function mutfak(el) {
  var ist = S.kdsIstasyon != null ? S.kdsIstasyon : ((S.cihaz && S.cihaz.stationId) || 0);
  api('/api/kds?station=' + ist).then(function (d) {
    var h = '<div class="kart">İstasyon: <select id="kdsIst"><option value="0">Tüm mutfak</option>' + d.stations.map(function (s) { return '<option value="' + s.id + '"' + (s.id == ist ? ' selected' : '') + '>' + esc(s.name) + '</option>'; }).join('') + '</select></div><div class="kds">';
    h += d.cards.map(function (c) {
      var ids = c.items.map(function (i) { return i.id; }).join(',');
      return '<div class="kart" style="border-top:5px solid ' + ({ 'Yeni': '#dc2626', 'Hazırlanıyor': '#f59e0b', 'Hazır': '#16a34a' }[c.state] || '#999') + '"><b>#' + esc(c.number) + ' ' + esc(c.ents) + '</b> <small>' + esc(c.dep) + ' · ' + esc(c.user) + ' · ' + esc((c.date || '').slice(11, 16)) + '</small>' + (c.note ? '<div>Not: ' + esc(c.note) + '</div>' : '') +
        '<div>' + c.items.map(function (i) { return '<div style="' + (i['void'] ? 'text-decoration:line-through' : '') + '">' + esc(i.qty) + ' × ' + esc(i.name) + (i.portion ? ' (' + esc(i.portion) + ')' : '') + (i.tags && i.tags.length ? ' <small>' + esc(i.tags.join(', ')) + '</small>' : '') + (i.note ? ' <i>' + esc(i.note) + '</i>' : '') + ' <small>' + esc(i.state || 'Yeni') + '</small></div>'; }).join('') + '</div>' +
        '<p>' + c.state + ': <button data-kds="Hazırlanıyor" data-ids="' + ids + '">Hazırlanıyor</button> <button data-kds="Hazır" data-ids="' + ids + '">Hazır</button> <button data-kds="Servis" data-ids="' + ids + '">Servis</button> <button data-kds="" data-ids="' + ids + '">Yeni</button></p></div>';
    }).join('') + '</div>';
    if (!d.cards.length) h += '<p>Bekleyen sipariş yok.</p>';
    el.innerHTML = h;
    $('kdsIst').onchange = function () { S.kdsIstasyon = +$('kdsIst').value; mutfak(el); };
    [].forEach.call(el.querySelectorAll('[data-kds]'), function (b) {
      b.onclick = function () { api('/api/kds/state', { state: b.dataset.kds, ids: b.dataset.ids.split(',').map(Number) }).then(function () { mutfak(el); }).catch(hata); };
    });
  }).catch(hata);
}

// Bekleyen QR ve kiosk siparişleri (personel)
function bekleyenler(el) {
  Promise.all([api('/api/qr/bekleyen'), api('/api/kiosk/bekleyen')]).then(function (r) {
    var q = r[0], k = r[1];
    var sat = function (x) { return (x.items || []).map(function (i) { return esc(i.qty) + ' × ' + esc(i.name) + (i.portion && i.portion !== 'Normal' ? ' (' + esc(i.portion) + ')' : '') + (i.note ? ' <i>' + esc(i.note) + '</i>' : ''); }).join('<br>'); };
    el.innerHTML = '<div class="kart"><h3>QR siparişleri ve çağrılar</h3>' + (q.pending.length ? q.pending.map(function (x) {
      return '<div class="kart"><b>' + esc(x.table) + '</b> · ' + esc(x.kind === 'siparis' ? 'Sipariş' : x.kind === 'hesap' ? 'Hesap istiyor' : 'Garson çağırıyor') + ' · ' + esc(x.created) + '<div>' + sat(x) + (x.note ? '<div>Not: ' + esc(x.note) + '</div>' : '') + '</div>' +
        (x.kind === 'siparis' ? '<button class="ana" data-qronay="' + x.id + '">Onayla</button> <button data-qrred="' + x.id + '">Reddet</button>' : '<button data-qrred="' + x.id + '">Tamam</button>') + '</div>';
    }).join('') : '<p>Bekleyen yok.</p>') + '<h4>Son işlenenler</h4>' + tablo(q.recent, ['table', 'kind', 'status', 'total', 'created', 'by', 'reason']) + '</div>' +
      '<div class="kart"><h3>Kiosk siparişleri</h3>' + (k.pending.length ? k.pending.map(function (x) {
        return '<div class="kart"><b>#' + esc(x.number) + '</b> ' + esc(x.name || '') + ' · ' + esc(x.kind) + ' · ' + para(x.total) + '<div>' + sat(x) + '</div><button class="ana" data-kionay="' + x.id + '">Onayla</button> <button data-kired="' + x.id + '">İptal</button></div>';
      }).join('') : '<p>Bekleyen yok.</p>') + '<h4>Son işlenenler</h4>' + tablo(k.recent, ['number', 'name', 'kind', 'status', 'total', 'created', 'by', 'reason']) + '</div>';
    var bag = function (sec, yol, neden) { [].forEach.call(el.querySelectorAll('[data-' + sec + ']'), function (b) { b.onclick = function () { var g = { id: +b.dataset[sec] }; if (neden) { var n = prompt('Neden?', ''); if (n === null) return; g.reason = n; } api(yol, g).then(function () { bildir('Tamam.'); bekleyenler(el); }).catch(hata); }; }); };
    bag('qronay', '/api/qr/onay'); bag('qrred', '/api/qr/red', true); bag('kionay', '/api/kiosk/onay'); bag('kired', '/api/kiosk/iptal', true);
  }).catch(hata);
}

// ---------------- varlık ekranları ----------------
function ekranGoster(el, id) {
  var e = S.B.screens.filter(function (x) { return x.id == id; })[0];
  if (!e) { el.innerHTML = '<p>Ekran yok.</p>'; return; }
  var f = { grid: masaEkrani, paket: paketEkrani, search: musteriEkrani, calls: cagrilarEkrani, couriers: kuryeHesabi, adisyonlar: adisyonListesi, gider: giderEkrani, rezervasyon: rezEkrani, dashboard: gosterge, custom: gosterge }[e.mode] || masaEkrani;
  f(el, e);
}
function ekranDepartman(e) {
  var d = S.B.departments.filter(function (x) { return e.departments && e.departments.indexOf(x.id) >= 0; })[0] || S.B.departments.filter(function (x) { return x.ticketTypeId === e.ticketTypeId; })[0] || S.B.departments[0];
  return d || {};
}
// Masa ızgarası: her varlığın açık adisyonu; boş masada yeni adisyon açılır.
function masaEkrani(el, e) {
  api('/api/screen?id=' + e.id).then(function (d) {
    // Varlık durumlarının (ör. Masa durumu: Dolu) rengi bootstrap states listesinden.
    var renk = function (it) { var vs = Object.keys(it.states || {}).map(function (k) { return it.states[k]; }); var st = S.B.states.filter(function (s) { return vs.indexOf(s.name) >= 0 && s.color; })[0]; return st ? st.color : ''; };
    el.innerHTML = '<h3>' + esc(e.name) + '</h3><div class="izgara" style="' + (e.columns ? 'grid-template-columns:repeat(' + e.columns + ',1fr)' : '') + '">' + (d.items || []).map(function (it, i) {
      var tk = it.tickets || (it.ticketId ? [{ id: it.ticketId, total: it.total, remaining: it.remaining }] : []);
      var acik = tk.length > 0;
      return '<button data-m="' + i + '" style="' + (acik ? 'background:' + (renk(it) || '#fde68a') : '') + '"><b>' + esc(it.name || it.entityName) + '</b>' + (acik ? '<br>' + tk.map(function (t) { return para(t.remaining != null ? t.remaining : t.total); }).join(' + ') : '') + '</button>';
    }).join('') + '</div>';
    [].forEach.call(el.querySelectorAll('[data-m]'), function (b) {
      b.onclick = function () {
        var it = d.items[+b.dataset.m], tk = it.tickets || (it.ticketId ? [{ id: it.ticketId }] : []);
        var eid = it.entityId || it.id, dep = ekranDepartman(e);
        if (tk.length === 1) adisyonAc({ ticketId: tk[0].id });
        else if (tk.length > 1) {
          modal('<h3>' + esc(it.name) + '</h3>' + tk.map(function (t) { return '<button data-ac="' + t.id + '">#' + esc(t.number || t.id) + ' ' + para(t.remaining != null ? t.remaining : t.total) + '</button> '; }).join('') + ' <button id="masaYeni">Yeni adisyon</button>');
          [].forEach.call($('modalIc').querySelectorAll('[data-ac]'), function (x) { x.onclick = function () { modalKapat(); adisyonAc({ ticketId: +x.dataset.ac }); }; });
          $('masaYeni').onclick = function () { modalKapat(); adisyonAc({ departmentId: dep.id, ticketTypeId: e.ticketTypeId || dep.ticketTypeId, entity: { typeId: e.typeId || it.typeId, entityId: eid } }); };
        }
        else adisyonAc({ departmentId: dep.id, ticketTypeId: e.ticketTypeId || dep.ticketTypeId, entity: { typeId: e.typeId || it.typeId, entityId: eid } });
      };
    });
  }).catch(hata);
}
function yeniAdisyon(el) {
  el.innerHTML = '<h3>Yeni adisyon</h3><div class="izgara">' + S.B.departments.map(function (d) { return '<button data-dep="' + d.id + '">' + esc(d.name) + '</button>'; }).join('') + '</div><h3>Açık adisyonlar</h3><div id="acikListe"></div>';
  [].forEach.call(el.querySelectorAll('[data-dep]'), function (b) { b.onclick = function () { var d = S.B.departments.filter(function (x) { return x.id == b.dataset.dep; })[0]; adisyonAc({ departmentId: d.id, ticketTypeId: d.ticketTypeId }); }; });
  api('/api/tickets/open').then(function (r) { $('acikListe').innerHTML = tablo(r.tickets, null, function (t) { return '<button data-ac="' + (t.id) + '">Aç</button>'; }); baglaAc($('acikListe')); }).catch(hata);
}
function musteriTipi() { var t = S.B.entityTypes.filter(function (e) { return /^(Müşteri|Musteri|Customer)/i.test(e.name); })[0] || S.B.entityTypes.filter(function (e) { return JSON.stringify(e.fields || []).match(/phone|Telefon/i); })[0]; return t ? t.id : 0; }
// Paket servis panosu: bekleyen / yoldaki paketler; kurye ata / kaldır / teslim et.
function paketEkrani(el, e) {
  api('/api/paket/board?type=' + (e.ticketTypeId || 0)).then(function (b) {
    var dep = ekranDepartman(e), kuryeler = b.couriers || [];
    var secK = '<select id="paketKurye">' + kuryeler.map(function (k) { return '<option value="' + k.id + '">' + esc(k.name) + ' (' + k.open + ')</option>'; }).join('') + '</select>';
    var secO = '<select id="paketOdeme"><option value="0">(adisyondaki ödeme)</option>' + S.B.paymentTypes.map(function (p) { return '<option value="' + p.id + '">' + esc(p.name) + '</option>'; }).join('') + '</select>';
    var liste = function (durum) { return tablo(b.packages.filter(function (t) { return t.state === durum; }).map(function (t) { var c = t.customer || {}; return { id: t.id, no: t.number, müşteri: c.name, telefon: c.phone, adres: c.address, ürünler: t.items.map(function (i) { return i.qty + ' × ' + i.name; }).join(', '), kurye: t.courier ? t.courier.name : '', ödeme: t.payment, tutar: t.total, kalan: t.remaining }; }), ['no', 'müşteri', 'telefon', 'adres', 'ürünler', 'kurye', 'ödeme', 'tutar', 'kalan'],
      function (t) { return '<button data-ac="' + t.id + '">Aç</button> ' + (durum === 'waiting' ? '<button data-ata="' + t.id + '">Kurye ata</button>' : '<button data-kaldir="' + t.id + '">Kuryeyi kaldır</button> <button data-teslim="' + t.id + '">Teslim edildi</button>'); }); };
    el.innerHTML = '<h3>' + esc(e.name) + '</h3><div class="kart"><button class="ana" id="paketYeni">Yeni paket</button> Kurye: ' + secK + ' Ödeme: ' + secO + '</div><h3>Bekleyen</h3>' + liste('waiting') + '<h3>Yolda</h3>' + liste('onRoad');
    baglaAc(el);
    $('paketYeni').onclick = function () { musteriSec(function (m) { adisyonAc({ departmentId: dep.id, ticketTypeId: e.ticketTypeId || dep.ticketTypeId, entity: { typeId: musteriTipi(), entityId: m.id } }); }); };
    var islem = function (sec, yol, govde, ileti) { [].forEach.call(el.querySelectorAll('[data-' + sec + ']'), function (x) { x.onclick = function () { api(yol, govde(+x.dataset[sec])).then(function (r) { var hatalar = r && r.errors && r.errors.length ? r.errors.map(function (h) { return h.error; }).join('; ') : ''; if (hatalar) bildir(hatalar, true); else bildir(ileti); paketEkrani(el, e); }).catch(hata); }; }); };
    islem('ata', '/api/paket/assign', function (id) { return { ticketIds: [id], courierId: +$('paketKurye').value }; }, 'Kurye atandı.');
    islem('kaldir', '/api/paket/unassign', function (id) { return { ticketIds: [id] }; }, 'Kurye kaldırıldı.');
    islem('teslim', '/api/paket/deliver', function (id) { return { ticketIds: [id], paymentTypeId: +$('paketOdeme').value }; }, 'Teslim edildi.');
  }).catch(hata);
}
// Müşteri arama / kayıt / geçmiş
function musteriFormu(tip, m, sonra) {
  var et = S.B.entityTypes.filter(function (x) { return x.id === tip; })[0] || { fields: [] };
  var alanlar = [['name', 'Ad']].concat((et.fields || []).map(function (f) { return ['custom.' + (f.name || f), f.name || f]; })).concat([['notes', 'Not', 'a']]);
  sor((m && m.id ? 'Düzenle: ' : 'Yeni ') + (et.entityName || 'kayıt'), alanlar, m || {}).then(function (v) {
    if (!v) return;
    v.id = m && m.id || 0; v.typeId = tip; v.custom = v.custom || {};
    api('/api/entities/save', v).then(function (r) { bildir('Kaydedildi: ' + r.name); if (sonra) sonra(r); }).catch(hata);
  });
}
function musteriSec(sec, tip) {
  tip = tip || musteriTipi();
  var m = modal('<h3>Müşteri seç</h3><input id="msAra" placeholder="Ad ya da telefon" style="width:60%"> <button id="msYeni">Yeni müşteri</button><div id="msListe"></div><p><button onclick="modalKapat()">Vazgeç</button></p>');
  var ara = function () { api('/api/entities?' + qs({ typeId: tip, q: $('msAra').value })).then(function (r) { if (!$('msListe')) return; $('msListe').innerHTML = tablo(r.entities.map(function (x) { return { ad: x.name, bilgi: x.custom, not: x.notes, _id: x.id }; }), ['ad', 'bilgi', 'not'], function (x) { return '<button data-ms="' + x._id + '">Seç</button>'; }); [].forEach.call(m.querySelectorAll('[data-ms]'), function (b) { b.onclick = function () { modalKapat(); sec(r.entities.filter(function (x) { return x.id == b.dataset.ms; })[0]); }; }); }).catch(hata); };
  $('msAra').oninput = ara; ara(); $('msAra').focus();
  $('msYeni').onclick = function () { musteriFormu(tip, { name: $('msAra').value }, function (r) { sec({ id: r.id, name: r.name }); }); };
}
function musteriEkrani(el, e) {
  var tip = e.typeId || musteriTipi();
  el.innerHTML = '<h3>' + esc(e.name) + '</h3><div class="kart"><input id="mAra" placeholder="Ad ya da telefon" style="width:50%"> <button id="mYeni">Yeni kayıt</button></div><div id="mListe"></div>';
  var ara = function () {
    api('/api/entities?' + qs({ typeId: tip, q: $('mAra').value })).then(function (r) {
      $('mListe').innerHTML = tablo(r.entities.map(function (x) { return { ad: x.name, bilgi: x.custom, not: x.notes, _id: x.id }; }), ['ad', 'bilgi', 'not'], function (x) { return '<button data-yeni="' + x._id + '">Yeni adisyon</button> <button data-acik="' + x._id + '">Açık adisyonlar</button> <button data-gecmis="' + x._id + '">Geçmiş</button> <button data-duzenle="' + x._id + '">Düzenle</button>'; });
      var bul = function (id) { return r.entities.filter(function (x) { return x.id == id; })[0]; };
      var dep = ekranDepartman(e);
      [].forEach.call(el.querySelectorAll('[data-yeni]'), function (b) { b.onclick = function () { adisyonAc({ departmentId: dep.id, ticketTypeId: e.ticketTypeId || dep.ticketTypeId, entity: { typeId: tip, entityId: +b.dataset.yeni } }); }; });
      [].forEach.call(el.querySelectorAll('[data-gecmis]'), function (b) { b.onclick = function () { musteriGecmisi(+b.dataset.gecmis); }; });
      [].forEach.call(el.querySelectorAll('[data-duzenle]'), function (b) { b.onclick = function () { musteriFormu(tip, bul(b.dataset.duzenle), ara); }; });
      [].forEach.call(el.querySelectorAll('[data-acik]'), function (b) { b.onclick = function () { api('/api/tickets/by-entity?entityId=' + b.dataset.acik).then(function (t) { modal('<h3>Açık adisyonlar</h3>' + tablo(t.tickets, ['number', 'date', 'total', 'remaining'], function (x) { return '<button data-ac="' + x.id + '">Aç</button>'; }) + '<p><button onclick="modalKapat()">Kapat</button></p>'); [].forEach.call($('modalIc').querySelectorAll('[data-ac]'), function (x) { x.onclick = function () { modalKapat(); adisyonAc({ ticketId: +x.dataset.ac }); }; }); }).catch(hata); }; });
    }).catch(hata);
  };
  $('mAra').oninput = ara; $('mYeni').onclick = function () { musteriFormu(tip, { name: $('mAra').value }, ara); }; ara();
}
function musteriGecmisi(id) {
  api('/api/entities/history?id=' + id).then(function (h) {
    modal('<h3>' + esc(h.entity.name) + '</h3><p>' + hucre(h.entity.custom) + '</p><div><div class="kutu">Adisyon<b>' + h.count + '</b></div><div class="kutu">Toplam<b>' + para(h.total) + '</b></div><div class="kutu">Cari (hesaba)<b>' + para(h.account) + '</b></div></div>' +
      tablo(h.tickets, ['number', 'date', 'total', 'remaining', 'closed', 'payments'], function (t) { return '<button data-goster="' + t.id + '">Göster</button>'; }) + '<p><button onclick="modalKapat()">Kapat</button></p>');
    [].forEach.call($('modalIc').querySelectorAll('[data-goster]'), function (x) { x.onclick = function () { adisyonGoster(+x.dataset.goster); }; });
  }).catch(hata);
}
function cagrilarEkrani(el) {
  api('/api/calls').then(function (r) {
    el.innerHTML = '<h3>Son aramalar</h3>' + tablo(r.calls.map(function (c) { return { tarih: c.date, telefon: c.phone, müşteri: c.customer ? c.customer.name : '', sipariş: c.orders, cihaz: c.device, _c: c }; }), ['tarih', 'telefon', 'müşteri', 'sipariş', 'cihaz'], function (c, i) { return c._c.customer ? '<button data-g="' + c._c.customer.id + '">Geçmiş</button>' : ''; });
    [].forEach.call(el.querySelectorAll('[data-g]'), function (b) { b.onclick = function () { musteriGecmisi(+b.dataset.g); }; });
  }).catch(hata);
}
function kuryeHesabi(el) {
  el.innerHTML = '<div class="kart">Tarih: <input type="date" id="kBas" value="' + bugun() + '"> <input type="date" id="kBit" value="' + bugun() + '"> <button id="kGoster">Göster</button> <button id="kGun">Açık gün</button></div><div id="kSonuc"></div>';
  var goster = function (g) {
    api('/api/paket/couriers?' + qs(g)).then(function (r) {
      $('kSonuc').innerHTML = tablo(r.couriers.map(function (k) { return { kurye: k.name, teslim: k.delivered, tutar: para(k.amount), yolda: k.open, 'yoldaki tutar': para(k.openAmount), nakit: para(k.cash), ödemeler: k.payments.map(function (p) { return p.name + ': ' + para(p.amount); }).join(', ') }; }));
    }).catch(hata);
  };
  $('kGoster').onclick = function () { goster({ from: $('kBas').value, to: $('kBit').value }); };
  $('kGun').onclick = function () { goster({ wp: S.B.workPeriod ? S.B.workPeriod.id : 0 }); };
  goster({ wp: S.B.workPeriod ? S.B.workPeriod.id : 0 });
}
// Giderler
function giderEkrani(el) {
  api('/api/giderler').then(function (g) {
    el.innerHTML = '<h3>Giderler</h3><div><div class="kutu">Toplam<b>' + para(g.toplam) + '</b></div><div class="kutu">Nakit<b>' + para(g.nakit) + '</b></div></div>' +
      (g.yetki ? '<div class="kart form" id="giderF">' + formHtml([['amount', 'Tutar', 'n'], ['category', 'Kategori', g.kategoriler && g.kategoriler.length ? 's' : 't', g.kategoriler], ['payment', 'Ödeme', 's', ['Nakit', 'Kredi Kartı', 'Diğer']], ['description', 'Açıklama']], {}) + '<button class="ana" id="giderEkle">Gider ekle</button></div>' : '') +
      tablo(g.giderler, ['date', 'amount', 'category', 'description', 'payment', 'user', 'cancelled', 'cancelledBy'], function (r) { return r.cancelled ? '' : '<button data-iptal="' + r.id + '">İptal</button>'; });
    if ($('giderEkle')) $('giderEkle').onclick = function () { api('/api/giderler', formOku($('giderF'))).then(function () { bildir('Gider eklendi.'); giderEkrani(el); }).catch(hata); };
    [].forEach.call(el.querySelectorAll('[data-iptal]'), function (b) { b.onclick = function () { api('/api/giderler/iptal', { id: +b.dataset.iptal }).then(function () { bildir('Gider iptal edildi.'); giderEkrani(el); }).catch(hata); }; });
  }).catch(hata);
}
// Rezervasyon
function rezEkrani(el) {
  var tarih = S.rezTarih || bugun();
  api('/api/rez?tarih=' + tarih).then(function (r) {
    el.innerHTML = '<h3>Rezervasyon</h3><div class="kart">Tarih: <input type="date" id="rTarih" value="' + esc(r.tarih) + '"> <button id="rYeni" class="ana">Yeni rezervasyon</button></div>' + ozetHtml({ özet: r.ozet }) +
      tablo(r.rezervasyonlar, ['saat', 'kisi', 'musteri', 'telefon', 'masa', 'notu', 'onSiparis', 'durum', 'kaynak'], function (x) { return '<button data-rd="' + x.id + '">Düzenle</button> ' + ['geldi', 'gelmedi', 'iptal', 'bekliyor'].map(function (d) { return '<button data-durum="' + x.id + '|' + d + '">' + d + '</button>'; }).join(' ') + (r.yonetici ? ' <button data-rsil="' + x.id + '">Sil</button>' : ''); });
    var form = function (x) {
      sor('Rezervasyon', [['tarih', 'Tarih', 'd'], ['saat', 'Saat (SS:dd)'], ['kisi', 'Kişi', 'n'], ['musteri', 'Müşteri'], ['telefon', 'Telefon'], ['masa', 'Masa', 's', [''].concat(r.masalar || [])], ['notu', 'Not'], ['onSiparis', 'Ön sipariş', 'a']], x).then(function (v) {
        if (!v) return; v.id = x.id || 0;
        api('/api/rez/kaydet', v).then(function (s) { bildir('Rezervasyon kaydedildi.' + (s.uyari ? ' ' + s.uyari : '')); rezEkrani(el); }).catch(hata);
      });
    };
    $('rTarih').onchange = function () { S.rezTarih = $('rTarih').value; rezEkrani(el); };
    $('rYeni').onclick = function () { form({ tarih: tarih, saat: '20:00', kisi: 2 }); };
    [].forEach.call(el.querySelectorAll('[data-rd]'), function (b) { b.onclick = function () { form(r.rezervasyonlar.filter(function (x) { return x.id == b.dataset.rd; })[0]); }; });
    [].forEach.call(el.querySelectorAll('[data-durum]'), function (b) { b.onclick = function () { var p = b.dataset.durum.split('|'); api('/api/rez/durum', { id: +p[0], durum: p[1] }).then(function () { rezEkrani(el); }).catch(hata); }; });
    [].forEach.call(el.querySelectorAll('[data-rsil]'), function (b) { b.onclick = function () { if (confirm('Silinsin mi?')) api('/api/rez/sil', { id: +b.dataset.rsil }).then(function () { rezEkrani(el); }).catch(hata); }; });
  }).catch(hata);
}
// SambaPOS gösterge ekranı: widget'lar yerlerinde; komut düğmeleri ekran komutunu çalıştırır.
function gosterge(el, e) {
  api('/api/dashboard?id=' + e.id).then(function (d) {
    var dolu = function (s) { return String(s || '').replace(/\{SETTING:([^}]+)\}/g, function (m, k) { return d.settings[k] || ''; }).replace(/\{REPORT TICKET COUNT:([^}]*)\}/g, function (m, k) { return d.counts[k] != null ? d.counts[k] : ''; }); };
    el.innerHTML = '<h3>' + esc(d.name) + '</h3><div style="position:relative;min-height:600px;background:' + esc(d.bg || '#fff') + '">' + d.widgets.map(function (w, i) {
      var p = w.props || {}, baslik = dolu(p.Caption || p.ButtonHeader || p.Text || w.name);
      return '<button data-w="' + i + '" style="position:absolute;left:' + w.x + 'px;top:' + w.y + 'px;width:' + w.w + 'px;height:' + w.h + 'px;z-index:' + (w.z || 0) + '">' + esc(baslik) + '</button>';
    }).join('') + '</div>';
    [].forEach.call(el.querySelectorAll('[data-w]'), function (b) {
      b.onclick = function () {
        var w = d.widgets[+b.dataset.w], p = w.props || {}, komut = p.CommandName || p.AutomationCommandName || p.Command;
        if (!komut) return;
        api('/api/terminal/command-screen', { screenId: e.id, name: komut, value: p.Value || p.CommandValue || '' }).then(function (r) { if (r && r.ui) uiKomutlari(r.ui); gosterge(el, e); }).catch(hata);
      };
    });
  }).catch(hata);
}
