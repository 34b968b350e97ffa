// Kasa / garson: adisyon düzenleme (/api/terminal/*): menü, satırlar, komutlar, ödeme, yazdırma.
window.D = null;
var tmpNo = 0;

function adisyonAc(o) {
  var govde = o.ticketId ? { ticketId: o.ticketId, ops: [] } : { departmentId: o.departmentId || 0, ticketTypeId: o.ticketTypeId || 0, ops: o.entity && o.entity.entityId ? [{ op: 'entity', typeId: o.entity.typeId, entityId: o.entity.entityId }] : [] };
  if (!o.ticketId && !S.B.workPeriod) { bildir('Gün başı yapılmamış.', true); }
  govde.mutfakYok = !!S.B.settings.mutfakGonderme;   // "Mutfağa gönderme" ayarı: yeni satırlar mutfağa yazdırılmaz
  api('/api/terminal/open', govde).then(function (r) {
    var geri = S.gorunum.indexOf('adisyon') === 0 ? (D && D.geri) : S.gorunum;
    if (D && D.draftId) adisyonBirak();
    D = { draftId: r.draftId, t: biletAl(r), dirty: !!r.dirty, sec: [], geri: geri || 'ana', dep: o.departmentId, kat: 0 };
    S.gorunum = 'adisyon'; S.yenile = null; menuCiz();
    adisyonCiz(); uiKomutlari(r.ui);
  }).catch(hata);
}
function biletAl(r) { return r.ticket || r.t || r; }
function adisyonBirak() { if (D && D.draftId) api('/api/terminal/discard', { draftId: D.draftId }).catch(function () { }); musteriEkraninaGonder(null); D = null; }
function adisyonKapandi() { var g = D ? D.geri : 'ana'; musteriEkraninaGonder(null); D = null; git(g); }

function satirAnahtar(o) { return o.id ? 'i' + o.id : 't' + (o.tmp || o.key || ''); }
function satirlar() { return (D.t.orders || []); }
function seciliSatirlar() { return satirlar().filter(function (o) { return D.sec.indexOf(satirAnahtar(o)) >= 0; }); }
// Satır başvurusu: taslaktaki geçici anahtar (tmp), yoksa kayıtlı sipariş numarası.
function satirRef(o) { return o.tmp ? { tmp: o.tmp } : { orderId: o.id }; }
function satirKimlik(o) { return o.tmp || o.id; }
function durumVar(o, v) { return o.gstatus === v || (o.states || []).some(function (s) { return (s.v || s) === v; }); }
function etiketMetni(x) { return (x || []).map(function (g) { return typeof g === 'string' ? g : (g.tag || g.Tag || g.v || g.name || ''); }).filter(Boolean).join(', '); }

// Tek işlem: /api/terminal/op {draftId, ops:[...]}
function islem(ops) {
  return api('/api/terminal/op', { draftId: D.draftId, ops: ops }).then(function (r) {
    // Taşımada kaynak adisyon boşalınca ekran kapanır.
    if (r.closed && !r.draftId) { bildir('Satırlar taşındı.'); D.draftId = null; adisyonKapandi(); return r; }
    D.t = biletAl(r); D.dirty = !!r.dirty; adisyonCiz(); uiKomutlari(r.ui); return r;
  }).catch(hata);
}
function menuKimligi() {
  var dep = S.B.departments.filter(function (x) { return x.id === (D.t.departmentId || D.dep); })[0] || {};
  var tt = S.B.ticketTypes.filter(function (x) { return x.id === (D.t.typeId || D.t.ticketTypeId || dep.ticketTypeId); })[0] || {};
  D.fiyatEtiketi = dep.priceTag || '';
  return dep.screenMenuId || tt.menuId || Object.keys(S.B.menus)[0];
}
function fiyat(p) { return p.prices && D.fiyatEtiketi && p.prices[D.fiyatEtiketi] != null ? p.prices[D.fiyatEtiketi] : p.price; }

function adisyonCiz() {
  var t = D.t, el = $('icerik');
  var menu = S.B.menus[menuKimligi()] || { categories: [] };
  var kat = menu.categories[D.kat] || menu.categories[0] || { items: [] };
  var ent = (t.entities || []).map(function (e) { return (e.typeName ? e.typeName + ': ' : '') + (e.name || ''); }).join(' · ');
  var toplam = t.total != null ? t.total : t.sum;
  var h = '<div id="adisyon"><div id="adisyonSol"><div class="kart"><b>' + (t.number ? 'Adisyon #' + esc(t.number) : 'Yeni adisyon') + '</b> ' + esc(ent) +
    (t.note ? '<div>Not: ' + esc(t.note) + '</div>' : '') + ((t.tags || []).length ? '<div>' + esc((t.tags || []).map(function (g) { return (g.s || g.tagName || '') + ': ' + (g.v || g.tag || ''); }).join(' · ')) + '</div>' : '') +
    '<div id="satirlar">' + satirlar().map(function (o) {
      var k = satirAnahtar(o), iade = durumVar(o, 'Void'), ikram = durumVar(o, 'Gift') || (o.calculatePrice === false && !iade);
      return '<div class="satir' + (D.sec.indexOf(k) >= 0 ? ' secili' : '') + (o.locked ? '' : ' yeni') + (iade ? ' iptal' : '') + '" data-satir="' + esc(k) + '">' + esc(o.qty) + ' × ' + esc(o.name) + (o.portion && o.portion !== 'Normal' ? ' (' + esc(o.portion) + ')' : '') +
        '<span style="float:right">' + (ikram ? 'İkram ' : '') + para(o.total != null ? o.total : (o.unitPrice || o.price) * o.qty) + '</span>' +
        (o.tags && o.tags.length ? '<br><small>' + esc(etiketMetni(o.tags)) + '</small>' : '') + (o.note ? '<br><small><i>' + esc(o.note) + '</i></small>' : '') + '</div>';
    }).join('') + '</div>' +
    (t.calcs || []).map(function (c) { return '<div>' + esc(c.name) + '<span style="float:right">' + para(c.calcAmount != null ? c.calcAmount : c.amount) + '</span></div>'; }).join('') +
    '<div style="font-size:1.2em;margin-top:6px"><b>Toplam</b><span style="float:right"><b>' + para(toplam) + '</b></span></div>' +
    (t.paid ? '<div>Ödenen<span style="float:right">' + para(t.paid) + '</span></div>' : '') + (t.payments || []).map(function (p) { return '<div><small>' + esc(p.name) + ': ' + para(p.amount) + '</small></div>'; }).join('') +
    '<div>Kalan<span style="float:right">' + para(t.remaining != null ? t.remaining : toplam) + '</span></div></div>' +
    '<div class="kart" id="satirIslem">Seçili satır: <button data-i="az">−</button> <button data-i="cok">+</button> <button data-i="adet">Adet</button> <button data-i="not">Not</button> <button data-i="etiket">Etiket</button> <button data-i="ikram">İkram</button> <button data-i="iade">İade / iptal</button> <button data-i="tasi">Taşı</button> <button data-i="sil">Sil</button></div>' +
    '<div class="kart">' + komutDugmeleri() + '</div>' +
    '<div class="kart"><button class="ana" data-a="kaydet">Kaydet / mutfağa gönder</button> <button data-a="odeme" class="ana">Ödeme</button> <button data-a="hesap">Hesap iste</button> <button data-a="yazdir">Hesap yazdır</button> <button data-a="fis">Fiş yazdır</button> <button data-a="mutfakYaz">Mutfak fişi</button><br>' +
    '<button data-a="musteri">Müşteri</button> <button data-a="anot">Adisyon notu</button> <button data-a="aetiket">Adisyon etiketi</button> <button data-a="indirim">İndirim / servis</button> <button data-a="birlestir">Birleştir</button> ' + (t.locked ? '<button data-a="kilit">Kilidi aç</button> ' : '') + '<button data-a="iptal" class="tehlike">Adisyonu iptal et</button> <button data-a="vazgec">Vazgeç</button></div></div>' +
    '<div id="adisyonSag"><input id="urunAra" placeholder="Ürün ara / barkod" style="width:100%;margin-bottom:6px"><div class="kategoriler">' + menu.categories.map(function (c, i) { return '<button data-kat="' + i + '"' + (c === kat ? ' class="sec"' : '') + ' style="' + (c.color ? 'border-left:6px solid ' + esc(c.color) : '') + '">' + esc(c.name) + '</button>'; }).join('') + '</div>' +
    '<div class="urunler" id="urunler">' + urunDugmeleri(kat.items) + '</div></div></div>';
  el.innerHTML = h;
  bagla(el, menu);
  musteriEkraninaGonder(t);
}
function urunDugmeleri(items) {
  return items.map(function (it) { return '<button data-urun="' + it.menuItemId + '" style="' + (it.color ? 'background:' + esc(it.color) : '') + '">' + (it.image ? '<img alt="" src="' + esc(onekUrl(it.image)) + '">' : '') + esc(it.name) + '<br><small>' + (it.portions[0] ? para(fiyat(it.portions[0])) : '') + '</small></button>'; }).join('');
}
function komutGorunur(c) {
  var t = D.t;
  if (!c.maps || !c.maps.length) return false;
  return c.maps.some(function (m) {
    return (m.onTicket || m.underTicket || m.underTicket2 || m.onOrders) && (!m.ticketType || m.ticketType === (t.typeId || t.ticketTypeId)) && (!m.dep || m.dep === (t.departmentId || D.dep)) && (!m.role || m.role === S.B.me.roleId);
  });
}
function komutDugmeleri() {
  return (S.B.commands || []).filter(komutGorunur).map(function (c, i) { return '<button data-komut="' + esc(c.name) + '" style="' + (c.color ? 'background:' + esc(c.color) : '') + '">' + esc(c.header) + '</button>'; }).join(' ') || '<small>Otomasyon komutu yok.</small>';
}
function komutCalistir(ad, deger) {
  var c = (S.B.commands || []).filter(function (x) { return x.name === ad; })[0] || { values: '' };
  var devam = function (v) {
    if (c.confirm && !confirm((c.header || ad) + ' onaylıyor musunuz?')) return;
    api('/api/terminal/command', { draftId: D.draftId, name: ad, value: v || '', orders: seciliSatirlar().map(satirKimlik) }).then(function (r) {
      if (c.clearSelection) D.sec = [];
      if (r.ticket || r.orders) D.t = biletAl(r);
      if (r.closed || r.kapandi) { adisyonKapandi(); uiKomutlari(r.ui); return; }
      adisyonCiz(); uiKomutlari(r.ui);
    }).catch(hata);
  };
  var vs = String(deger != null ? '' : c.values || '').split(/[|,]/).map(function (x) { return x.trim(); }).filter(Boolean);
  if (vs.length > 1) { modal('<h3>' + esc(c.header || ad) + '</h3>' + vs.map(function (v) { return '<button data-kv="' + esc(v) + '">' + esc(v) + '</button> '; }).join('') + '<p><button onclick="modalKapat()">Vazgeç</button></p>'); [].forEach.call($('modalIc').querySelectorAll('[data-kv]'), function (b) { b.onclick = function () { modalKapat(); devam(b.dataset.kv); }; }); }
  else devam(deger != null ? deger : vs[0]);
}
// Kuralların istediği arayüz komutları
function uiKomutlari(ui) {
  (ui || []).forEach(function (u) {
    if (u.type === 'message') alert(u.text);
    else if (u.type === 'closeTicket' && D) kaydet();
    else if (u.type === 'payment' && D) odeme();
    else if (u.type === 'displayTicket' && u.id) adisyonAc({ ticketId: +u.id });
    else if (u.type === 'newTicket') { var tt = S.B.ticketTypes.filter(function (x) { return x.name === u.ticketType; })[0]; var dep = tt && S.B.departments.filter(function (d) { return d.ticketTypeId === tt.id; })[0]; adisyonAc({ departmentId: dep ? dep.id : (D && D.dep), ticketTypeId: tt ? tt.id : 0 }); }
    else if (u.type === 'question') {
      var dug = String(u.buttons || 'Tamam').split(',').map(function (b) { var p = b.split('='); return { ad: p[0].trim(), deger: (p[1] || p[0]).split(':').pop().trim() }; });
      modal('<h3>' + esc(u.text) + '</h3>' + (u.description ? '<p>' + esc(u.description) + '</p>' : '') + dug.map(function (b, i) { return '<button data-soru="' + i + '">' + esc(b.ad) + '</button> '; }).join(''));
      [].forEach.call($('modalIc').querySelectorAll('[data-soru]'), function (b) { b.onclick = function () { modalKapat(); if (u.command && D) komutCalistir(u.command, dug[+b.dataset.soru].deger); }; });
    }
    else if (u.type === 'print') bildir('Yazdırılıyor: ' + u.job);
    else if (u.type === 'navigate') { var e = S.B.screens.filter(function (s) { return s.name === u.parameter || s.name === u.module; })[0]; if (e) git('ekran:' + e.id); else if (/pos|ticket/i.test(u.module)) git('yeni'); }
    else if (u.type === 'widget') bildir(u.name + ': ' + u.value);
  });
}
function bagla(el, menu) {
  [].forEach.call(el.querySelectorAll('[data-satir]'), function (x) { x.onclick = function () { var k = x.dataset.satir, i = D.sec.indexOf(k); if (i >= 0) D.sec.splice(i, 1); else D.sec.push(k); adisyonCiz(); }; });
  [].forEach.call(el.querySelectorAll('[data-kat]'), function (x) { x.onclick = function () { D.kat = +x.dataset.kat; adisyonCiz(); }; });
  var tumu = [].concat.apply([], menu.categories.map(function (c) { return c.items; }));
  var urunBagla = function () { [].forEach.call($('urunler').querySelectorAll('[data-urun]'), function (x) { x.onclick = function () { urunEkle(tumu.filter(function (i) { return i.menuItemId == x.dataset.urun; })[0]); }; }); };
  urunBagla();
  $('urunAra').oninput = function () {
    var q = this.value.trim().toLocaleLowerCase('tr');
    if (!q) { adisyonCiz(); return; }
    $('urunler').innerHTML = urunDugmeleri(tumu.filter(function (i) { return i.name.toLocaleLowerCase('tr').indexOf(q) >= 0 || (i.barcode && i.barcode === q); }).slice(0, 60)); urunBagla();
  };
  $('urunAra').onkeydown = function (e) { if (e.key === 'Enter') { var b = tumu.filter(function (i) { return i.barcode && i.barcode === this.value.trim(); }, this)[0]; if (b) { urunEkle(b); this.value = ''; } } };
  [].forEach.call(el.querySelectorAll('[data-komut]'), function (x) { x.onclick = function () { komutCalistir(x.dataset.komut); }; });
  [].forEach.call(el.querySelectorAll('[data-i]'), function (x) { x.onclick = function () { satirIslemi(x.dataset.i); }; });
  [].forEach.call(el.querySelectorAll('[data-a]'), function (x) { x.onclick = function () { adisyonIslemi(x.dataset.a); }; });
}
// Ürün ekle: birden çok porsiyonda porsiyon, etiket grubu varsa etiket seçimi.
function urunEkle(it) {
  if (!it) return;
  var porsiyonSec = function (sonra) {
    if (it.portions.length <= 1) return sonra(it.portions[0] ? it.portions[0].name : '');
    modal('<h3>' + esc(it.name) + '</h3>' + it.portions.map(function (p, i) { return '<button data-p="' + i + '">' + esc(p.name) + ' ' + para(fiyat(p)) + '</button> '; }).join('') + '<p><button onclick="modalKapat()">Vazgeç</button></p>');
    [].forEach.call($('modalIc').querySelectorAll('[data-p]'), function (b) { b.onclick = function () { modalKapat(); sonra(it.portions[+b.dataset.p].name); }; });
  };
  porsiyonSec(function (por) {
    var gruplar = S.B.tagGroups.filter(function (g) { return (it.tagGroups || []).indexOf(g.id) >= 0; });
    var ekle = function (tags) { var tmp = 'w' + (++tmpNo); islem([{ op: 'add', tmp: tmp, menuItemId: it.menuItemId, qty: 1, portion: por, tags: tags }]); };
    if (!gruplar.length) return ekle([]);
    etiketSec(gruplar, ekle);
  });
}
function etiketSec(gruplar, sonra) {
  var secim = [];
  modal('<h3>Sipariş etiketleri</h3>' + gruplar.map(function (g, gi) { return '<div><b>' + esc(g.name) + '</b>' + (g.min ? ' (en az ' + g.min + ')' : '') + '<br>' + g.tags.map(function (t, ti) { return '<button data-tg="' + gi + '|' + ti + '">' + esc(t.name) + (t.price ? ' +' + para(t.price) : '') + '</button> '; }).join('') + (g.free ? '<input data-serbest="' + gi + '" placeholder="Serbest etiket">' : '') + '</div>'; }).join('') +
    '<p><button class="ana" id="tgTamam">Tamam</button> <button onclick="modalKapat()">Vazgeç</button></p>');
  [].forEach.call($('modalIc').querySelectorAll('[data-tg]'), function (b) {
    b.onclick = function () {
      var p = b.dataset.tg.split('|'), g = gruplar[+p[0]], t = g.tags[+p[1]];
      var i = secim.findIndex(function (s) { return s.tagName === g.name && s.tag === t.name; });
      if (i >= 0) { secim.splice(i, 1); b.classList.remove('sec'); }
      else {
        var ayni = secim.filter(function (s) { return s.tagName === g.name; });
        if (g.max === 1 && ayni.length) { secim.splice(secim.indexOf(ayni[0]), 1); [].forEach.call($('modalIc').querySelectorAll('[data-tg^="' + p[0] + '|"]'), function (x) { x.classList.remove('sec'); }); }
        else if (g.max > 1 && ayni.length >= g.max) return bildir(g.name + ': en çok ' + g.max, true);
        secim.push({ tagName: g.name, tag: t.name, price: t.price }); b.classList.add('sec');
      }
    };
  });
  $('tgTamam').onclick = function () {
    [].forEach.call($('modalIc').querySelectorAll('[data-serbest]'), function (x) { if (x.value.trim()) secim.push({ tagName: gruplar[+x.dataset.serbest].name, tag: x.value.trim(), price: 0 }); });
    var eksik = gruplar.filter(function (g) { return g.min && secim.filter(function (s) { return s.tagName === g.name; }).length < g.min; })[0];
    if (eksik) return bildir(eksik.name + ': en az ' + eksik.min + ' seçim gerekli.', true);
    modalKapat(); sonra(secim);
  };
}
function satirIslemi(ne) {
  var secili = seciliSatirlar();
  if (!secili.length) return bildir('Önce satır seçin.', true);
  var herBirine = function (f) { return islem(secili.map(f)); };
  var hepsi = function (op) { op.orders = secili.map(satirKimlik); return islem([op]); };
  if (ne === 'az' || ne === 'cok') herBirine(function (o) { var r = satirRef(o); r.op = 'qty'; r.qty = Math.max(1, (+o.qty || 1) + (ne === 'cok' ? 1 : -1)); return r; });
  else if (ne === 'adet') sor('Adet', [['qty', 'Adet', 'n']], { qty: secili[0].qty }).then(function (v) { if (v) herBirine(function (o) { var r = satirRef(o); r.op = 'qty'; r.qty = v.qty; return r; }); });
  else if (ne === 'not') sor('Sipariş notu', [['note', 'Not', 'a']], { note: secili[0].note }).then(function (v) { if (v) hepsi({ op: 'note', note: v.note }); });
  else if (ne === 'etiket') { var it = null; Object.keys(S.B.menus).forEach(function (m) { S.B.menus[m].categories.forEach(function (c) { c.items.forEach(function (i) { if (i.menuItemId === secili[0].menuItemId) it = i; }); }); }); var uygunGruplar = S.B.tagGroups.filter(function (g) { return !it || (it.tagGroups || []).indexOf(g.id) >= 0; }); etiketSec(uygunGruplar, function (tags) { islem(tags.map(function (g) { return { op: 'orderTag', orders: secili.map(satirKimlik), tagName: g.tagName, tag: g.tag }; })); }); }
  else if (ne === 'ikram' || ne === 'iade') {
    var op = ne === 'ikram' ? 'gift' : 'void', geri = secili.every(function (o) { return durumVar(o, op === 'gift' ? 'Gift' : 'Void'); });
    if (geri) return hepsi({ op: op, on: false });
    sor(ne === 'ikram' ? 'İkram' : 'İade / iptal', [['reason', 'Neden']], {}).then(function (v) { if (v) hepsi({ op: op, reason: v.reason }); });
  }
  else if (ne === 'sil') { D.sec = []; hepsi({ op: 'remove' }); }
  else if (ne === 'tasi') hedefSec('Satırları taşı', function (h) { D.sec = []; hepsi({ op: 'move', ticketId: h.ticketId || 0, entityId: h.entityId || 0 }); });
}
// Taşıma / birleştirme hedefi: açık adisyon ya da masa.
function hedefSec(baslik, sonra) {
  api('/api/tickets/open').then(function (r) {
    var digerleri = (r.tickets || []).filter(function (t) { return t.id !== D.t.id; });
    var izgara = S.B.screens.filter(function (s) { return s.mode === 'grid' && !s.kapali; })[0];
    modal('<h3>' + esc(baslik) + '</h3><h4>Açık adisyonlar</h4>' + digerleri.map(function (t) { return '<button data-h="' + t.id + '">#' + esc(t.number) + ' ' + esc(t.entities ? (typeof t.entities === 'string' ? t.entities : (t.entities || []).map(function (e) { return e.name; }).join(', ')) : '') + ' ' + para(t.total != null ? t.total : t.sum) + '</button> '; }).join('') +
      (izgara ? '<h4>Masaya (yeni adisyon)</h4><div id="hedefMasa">…</div>' : '') + '<p><button onclick="modalKapat()">Vazgeç</button></p>');
    [].forEach.call($('modalIc').querySelectorAll('[data-h]'), function (b) { b.onclick = function () { modalKapat(); sonra({ ticketId: +b.dataset.h }); }; });
    if (izgara) api('/api/screen?id=' + izgara.id).then(function (d) {
      $('hedefMasa').innerHTML = (d.items || []).map(function (it) { return '<button data-hm="' + (it.entityId || it.id) + '">' + esc(it.name) + '</button> '; }).join('');
      [].forEach.call($('modalIc').querySelectorAll('[data-hm]'), function (b) { b.onclick = function () { modalKapat(); sonra({ entityId: +b.dataset.hm, typeId: izgara.typeId }); }; });
    }).catch(hata);
  }).catch(hata);
}
function kaydet() {
  return api('/api/terminal/close', { draftId: D.draftId }).then(function (r) { bildir('Adisyon kaydedildi' + (r.number ? ' (#' + r.number + ')' : '') + '.'); D.draftId = null; adisyonKapandi(); uiKomutlari(r.ui); }).catch(hata);
}
function odeme() {
  var t = D.t, kalan = t.remaining != null ? t.remaining : (t.total != null ? t.total : t.sum);
  var m = modal('<h3>Ödeme · Kalan ' + para(kalan) + '</h3><div class="form">' + formHtml([['amount', 'Tutar', 'n'], ['tendered', 'Alınan (para üstü için)', 'n']], { amount: kalan }) + '</div><div id="paraUstu"></div><div>' +
    S.B.paymentTypes.map(function (p) { return '<button class="ana" data-ot="' + p.id + '" style="' + (p.color ? 'background:' + esc(p.color) : '') + '">' + esc(p.name) + '</button> '; }).join('') + '</div><p><button onclick="modalKapat()">Vazgeç</button></p>');
  var ust = function () { var v = formOku(m); $('paraUstu').textContent = v.tendered > v.amount ? 'Para üstü: ' + para(v.tendered - v.amount) : ''; };
  m.querySelector('[data-k="tendered"]').oninput = ust;
  [].forEach.call(m.querySelectorAll('[data-ot]'), function (b) {
    b.onclick = function () {
      var v = formOku(m); modalKapat();
      api('/api/terminal/pay', { draftId: D.draftId, paymentTypeId: +b.dataset.ot, amount: v.amount, tendered: v.tendered || v.amount }).then(function (r) {
        var bilet = biletAl(r);
        bildir('Ödeme alındı.' + (r.change > 0 ? ' Para üstü: ' + para(r.change) : ''));
        if (r.closed) { D.draftId = null; adisyonKapandi(); }
        else { if (r.draftId) D.draftId = r.draftId; D.t = bilet.orders ? bilet : D.t; adisyonCiz(); }
        uiKomutlari(r.ui);
      }).catch(hata);
    };
  });
}
function adisyonIslemi(ne) {
  var t = D.t;
  if (ne === 'kaydet') kaydet();
  else if (ne === 'odeme') odeme();
  else if (ne === 'hesap') api('/api/terminal/bill', { draftId: D.draftId }).then(function (r) { bildir('Hesap istendi.'); D.draftId = null; adisyonKapandi(); uiKomutlari(r.ui); }).catch(hata);
  else if (ne === 'yazdir' || ne === 'fis' || ne === 'mutfakYaz') { if (!t.id) return bildir('Önce adisyonu kaydedin.', true); yazdir(t.id, ne === 'fis' ? 'receipt' : ne === 'mutfakYaz' ? 'kitchen' : 'bill'); }
  else if (ne === 'vazgec') { var g = D.geri; adisyonBirak(); git(g); }
  else if (ne === 'kilit') islem([{ op: 'unlock' }]);
  else if (ne === 'anot') sor('Adisyon notu', [['note', 'Not', 'a']], { note: t.note }).then(function (v) { if (v) islem([{ op: 'ticketNote', note: v.note }]); });
  else if (ne === 'musteri') musteriSec(function (m) { islem([{ op: 'entity', typeId: musteriTipi(), entityId: m.id }]); });
  else if (ne === 'aetiket') {
    var gruplar = S.B.ticketTagGroups || [];
    if (!gruplar.length) return sor('Adisyon etiketi', [['tagName', 'Etiket adı'], ['tag', 'Değer']], {}).then(function (v) { if (v) islem([{ op: 'ticketTag', tagName: v.tagName, tag: v.tag }]); });
    modal('<h3>Adisyon etiketi</h3>' + gruplar.map(function (g) { var etiketler = String(g.tags || '').split(/[,\n|]/).map(function (x) { return x.trim(); }).filter(Boolean); return '<div><b>' + esc(g.name) + '</b><br>' + etiketler.map(function (x) { return '<button data-at="' + esc(g.name) + '|' + esc(x) + '">' + esc(x) + '</button> '; }).join('') + '<input data-atf="' + esc(g.name) + '" placeholder="Değer"></div>'; }).join('') + '<p><button class="ana" id="atTamam">Tamam</button> <button onclick="modalKapat()">Vazgeç</button></p>');
    [].forEach.call($('modalIc').querySelectorAll('[data-at]'), function (b) { b.onclick = function () { var p = b.dataset.at.split('|'); modalKapat(); islem([{ op: 'ticketTag', tagName: p[0], tag: p.slice(1).join('|') }]); }; });
    $('atTamam').onclick = function () { var ops = [].filter.call($('modalIc').querySelectorAll('[data-atf]'), function (x) { return x.value.trim(); }).map(function (x) { return { op: 'ticketTag', tagName: x.dataset.atf, tag: x.value.trim() }; }); modalKapat(); if (ops.length) islem(ops); };
  }
  else if (ne === 'indirim') {
    var hesaplamalar = S.B.calcTypes || [];
    if (!hesaplamalar.length) return bildir('Hesaplama tipi tanımlı değil.', true);
    modal('<h3>İndirim / servis</h3><div class="form">' + formHtml([['amount', 'Tutar / oran (boşsa tanımlı değer)', 'n']], {}) + '</div>' + hesaplamalar.map(function (c) { return '<button data-calc="' + c.id + '">' + esc(c.name) + '</button> '; }).join('') + '<p><button onclick="modalKapat()">Vazgeç</button></p>');
    [].forEach.call($('modalIc').querySelectorAll('[data-calc]'), function (b) { b.onclick = function () { var v = formOku($('modalIc')); modalKapat(); var op = { op: 'calc', typeId: +b.dataset.calc }; if (v.amount) op.amount = v.amount; islem([op]); }; });
  }
  else if (ne === 'birlestir') { if (!t.id) return bildir('Önce adisyonu kaydedin.', true); hedefSec('Birleştirilecek adisyon', function (h) { if (!h.ticketId) return; var id = t.id; adisyonBirak(); api('/api/tickets/merge', { ids: [h.ticketId, id] }).then(function (r) { bildir('Adisyonlar birleştirildi.'); adisyonAc({ ticketId: r.id || h.ticketId }); }).catch(hata); }); }
  else if (ne === 'iptal') {
    if (!t.id) { adisyonIslemi('vazgec'); return; }
    sor('Adisyonu iptal et', [['reason', 'Neden']], {}).then(function (v) { if (!v) return; var id = t.id; adisyonBirak(); api('/api/tickets/cancel', { id: id, reason: v.reason }).then(function () { bildir('Adisyon iptal edildi.'); git(S.gorunum === 'adisyon' ? 'ana' : S.gorunum); }).catch(hata); });
  }
}
// Müşteri ekranına (Çift Ekran) güncel sepet: ekran adı bu cihazda seçilir (Yönetim → Müşteri Ekranı).
function musteriEkraninaGonder(t) {
  var ad = localStorage.getItem('musteriEkrani');
  if (!ad || !S.B || !S.B.settings.musteriEkrani) return;
  var veri = !t ? { durum: 'bos' } : { baslik: S.B.settings.name, para: S.B.settings.currency, toplam: t.total != null ? t.total : t.sum, kalan: t.remaining,
    satirlar: (t.orders || []).filter(function (o) { return !durumVar(o, 'Void'); }).map(function (o) { return { ad: o.name, porsiyon: o.portion && o.portion !== 'Normal' ? o.portion : '', adet: o.qty, tutar: o.total }; }) };
  api('/api/musteri-ekrani/adisyon', { ekran: ad, veri: veri }).catch(function () { });
}
