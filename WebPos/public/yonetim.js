// Yönetim: her bölüm aynı kalıpta: bölümün GET yolu yüklenir, satırları gösterilir, her POST işi için bir form.
function dosyaOku(input) { return new Promise(function (ok, red) { var f = input.files[0]; if (!f) return red(new Error('Dosya seçin.')); var r = new FileReader(); r.onload = function () { ok(r.result); }; r.onerror = red; r.readAsDataURL(f); }); }

// Genel bölüm: b = {ad, get, gizle:[anahtarlar], tablolar:[{k, kol, satir:[{ad, post, govde(r), alanlar, onay}]}], formlar:[{ad, post, alanlar, deger(d), govde(v,d)}], dugmeler:[{ad, post, govde, onay}], ek(el, d)}
function bolum(el, b) {
  var yukle = function () {
    (b.get ? api(typeof b.get === 'function' ? b.get() : b.get) : Promise.resolve({})).then(function (d) {
      if (S.bolum !== b.ad) return;
      var gizli = (b.gizle || []).concat((b.tablolar || []).map(function (t) { return t.k; }));
      var ust = {}; Object.keys(d || {}).forEach(function (k) { if (gizli.indexOf(k) < 0) ust[k] = d[k]; });
      var h = '<h2>' + esc(b.ad) + '</h2>' + (b.aciklama ? '<p>' + b.aciklama + '</p>' : '') + (Object.keys(ust).length ? ozetHtml(ust) : '');
      (b.tablolar || []).forEach(function (t, ti) {
        var rows = t.k.split('.').reduce(function (o, x) { return o && o[x]; }, d) || [];
        h += '<h3>' + esc(t.ad || t.k) + '</h3>' + tablo(rows, t.kol, t.satir ? function (r, i) { return t.satir.map(function (s, si) { return '<button data-st="' + ti + '|' + si + '|' + i + '">' + esc(s.ad) + '</button>'; }).join(' '); } : null);
      });
      (b.dugmeler || []).forEach(function (x, i) { h += ' <button data-dg="' + i + '"' + (x.tehlike ? ' class="tehlike"' : '') + '>' + esc(x.ad) + '</button>'; });
      (b.formlar || []).forEach(function (f, i) { h += '<div class="kart form" data-fm="' + i + '"><h3>' + esc(f.ad) + '</h3>' + formHtml(f.alanlar, f.deger ? f.deger(d) : {}) + '<button class="ana" data-fg="' + i + '">' + esc(f.dugme || 'Kaydet') + '</button></div>'; });
      h += '<div id="bolumSonuc"></div>';
      el.innerHTML = h;
      // Sonuç {ok:true}'dan fazlasını taşıyorsa bölüm yeniden yüklendikten sonra altta gösterilir.
      var gonder = function (yol, govde, ileti, sonra) {
        return api(yol, govde).then(function (r) {
          if (sonra) sonra(r);
          bildir(r && r.ok === false ? r.error || 'Başarısız.' : ileti || 'Tamam.', r && r.ok === false);
          b.sonuc = r && !(Object.keys(r).length <= 1 && r.ok) ? r : null; yukle();
        }).catch(hata);
      };
      if (b.sonuc) { $('bolumSonuc').innerHTML = '<div class="kart"><h3>Sonuç</h3>' + ozetHtml(b.sonuc) + '</div>'; b.sonuc = null; }
      [].forEach.call(el.querySelectorAll('[data-st]'), function (x) {
        x.onclick = function () {
          var p = x.dataset.st.split('|').map(Number), t = b.tablolar[p[0]], s = t.satir[p[1]], r = (t.k.split('.').reduce(function (o, y) { return o && o[y]; }, d) || [])[p[2]];
          if (s.onay && !confirm(s.ad + '?')) return;
          if (s.yap) return s.yap(r, yukle);
          var devam = function (v) { if (v === null) return; gonder(s.post, s.govde ? s.govde(r, v || {}) : { id: r.id }, s.ad + ': tamam.', s.sonra); };
          if (s.alanlar) sor(s.ad, s.alanlar, s.deger ? s.deger(r) : r).then(devam); else devam({});
        };
      });
      [].forEach.call(el.querySelectorAll('[data-dg]'), function (x) { x.onclick = function () { var g = b.dugmeler[+x.dataset.dg]; if (g.onay && !confirm(g.ad + '?')) return; if (g.yap) return g.yap(d, yukle); gonder(g.post, g.govde ? g.govde(d) : {}, g.ad + ': tamam.', g.sonra); }; });
      [].forEach.call(el.querySelectorAll('[data-fg]'), function (x) {
        x.onclick = function () {
          var f = b.formlar[+x.dataset.fg], v = formOku(el.querySelector('[data-fm="' + x.dataset.fg + '"]'));
          Promise.resolve(f.govde ? f.govde(v, d) : v).then(function (g) { gonder(f.post, g, f.ad + ': kaydedildi.', f.sonra); }).catch(hata);
        };
      });
      if (b.ek) b.ek(el, d, yukle);
    }).catch(function (e) { if (S.bolum !== b.ad) return; el.innerHTML = '<h2>' + esc(b.ad) + '</h2><p style="color:#991b1b">' + esc(e.message) + '</p>'; hata(e); });
  };
  yukle();
}

var MODULLER = [['rez', 'Rezervasyon'], ['stok', 'Stok'], ['cari', 'Cari hesap'], ['ekran', 'Çift Ekran (müşteri ekranı)'], ['okc', 'Yazar Kasa (ÖKC)']];
function modulAcik(m) { var st = S.B.settings; if (m === 'rez') return !!st.rezAktif; if (m === 'stok' || m === 'cari' || m === 'ekran') return (',' + st.modAcik + ',').indexOf(',' + m + ',') >= 0; return (',' + st.modKapali + ',').indexOf(',' + m + ',') < 0; }
function tumUrunler() { var r = []; Object.keys(S.B.menus).forEach(function (m) { S.B.menus[m].categories.forEach(function (c) { c.items.forEach(function (i) { if (!r.some(function (x) { return x[0] === i.menuItemId; })) r.push([i.menuItemId, i.name]); }); }); }); return r; }
var TEK_SATIR = function (v) { return { satirlar: [{ kalem: v.kalem, miktar: v.miktar, fiyat: v.fiyat }], hesap: v.hesap, odeme: v.odeme, belge: v.belge, aciklama: v.aciklama, maliyetGuncelle: v.maliyetGuncelle }; };

var BOLUMLER = [
  { ad: 'Modüller', yol: 'Ana Menü → Modüller', yap: function (el) {
    el.innerHTML = '<h2>Ana Menü → Modüller</h2>' + tablo(MODULLER.map(function (m) { return { modül: m[1], durum: modulAcik(m[0]) ? 'Açık' : 'Kapalı', _m: m[0] }; }), ['modül', 'durum'], function (r) { return '<button data-mod="' + r._m + '|1">Aç</button> <button data-mod="' + r._m + '|0">Kapat</button>'; });
    [].forEach.call(el.querySelectorAll('[data-mod]'), function (b) { b.onclick = function () { var p = b.dataset.mod.split('|'); api('/api/moduller', { modul: p[0], acik: p[1] === '1' }).then(function () { bildir('Modül ' + (p[1] === '1' ? 'açıldı' : 'kapatıldı') + '.'); return bootstrapYenile(); }).then(function () { bolumAc('Modüller'); }).catch(hata); }; });
  } },
  { ad: 'Ana Menü düzeni', formlar: [{ ad: 'Ana Menü düzeni', post: '/api/anamenu', alanlar: [['anamenu', 'Düzen', 'a'], ['pin', 'Yönetici PIN\'i (yetkiniz yoksa)', 'p']], deger: function () { return { anamenu: S.B.settings.anamenu }; } },
    { ad: 'Yönetici PIN\'ini doğrula', post: '/api/anamenu/pin', alanlar: [['pin', 'PIN', 'p']], dugme: 'Doğrula' }] },
  { ad: 'Giderler', yap: function (el) { giderEkrani(el); } },
  { ad: 'Stok', get: '/api/stok', tablolar: [{ k: 'kalemler', ad: 'Stok kalemleri', kol: ['id', 'ad', 'birim', 'grup', 'maliyet', 'kritik', 'mevcut', 'deger', 'durum', 'sonSayim', 'barkod', 'aktif'], satir: [{ ad: 'Düzenle', post: '/api/stok/kalem', alanlar: [['ad', 'Ad'], ['birim', 'Birim', 's', ['kg', 'gr', 'lt', 'ml', 'adet', 'paket', 'kutu', 'porsiyon']], ['grup', 'Grup'], ['maliyet', 'Maliyet', 'n'], ['kritik', 'Kritik miktar', 'n'], ['barkod', 'Barkod'], ['sira', 'Sıra', 'n'], ['aktif', 'Aktif', 'c']], govde: function (r, v) { v.id = r.id; return v; } }, { ad: 'Sil', post: '/api/stok/kalem-sil', onay: true }] }],
    formlar: [{ ad: 'Yeni stok kalemi', post: '/api/stok/kalem', alanlar: [['ad', 'Ad'], ['birim', 'Birim', 's', ['kg', 'gr', 'lt', 'ml', 'adet', 'paket', 'kutu', 'porsiyon']], ['grup', 'Grup'], ['maliyet', 'Maliyet', 'n'], ['kritik', 'Kritik miktar', 'n'], ['barkod', 'Barkod'], ['ilkMiktar', 'Açılış miktarı', 'n'], ['aktif', 'Aktif', 'c']], deger: function () { return { birim: 'adet', aktif: true }; } },
      { ad: 'Mal girişi', post: '/api/stok/giris', alanlar: [['kalem', 'Kalem no', 'n'], ['miktar', 'Miktar', 'n'], ['fiyat', 'Birim fiyat', 'n'], ['hesap', 'Tedarikçi (cari anahtarı, ör. h1)'], ['odeme', 'Ödeme', 's', [['yok', 'Yok'], ['veresiye', 'Veresiye'], ['nakit', 'Nakit'], ['kart', 'Kart']]], ['belge', 'Belge no'], ['aciklama', 'Açıklama'], ['maliyetGuncelle', 'Maliyeti güncelle', 'c']], govde: TEK_SATIR },
      { ad: 'Fire', post: '/api/stok/fire', alanlar: [['kalem', 'Kalem no', 'n'], ['miktar', 'Miktar', 'n'], ['neden', 'Neden'], ['aciklama', 'Açıklama']] },
      { ad: 'Sayım (tek kalem)', post: '/api/stok/sayim', alanlar: [['kalem', 'Kalem no', 'n'], ['miktar', 'Sayılan', 'n'], ['aciklama', 'Açıklama']], govde: function (v) { return { satirlar: [{ kalem: v.kalem, miktar: v.miktar }], aciklama: v.aciklama }; } },
      { ad: 'Reçete', post: '/api/stok/recete', alanlar: [['urun', 'Ürün', 's', []], ['porsiyon', 'Porsiyon (boş = tümü)'], ['satirlar', 'Satırlar [{"kalem":1,"miktar":0.2}]', 'j']], deger: function () { return { satirlar: [] }; } },
      { ad: 'Hareket iptali', post: '/api/stok/iptal', alanlar: [['id', 'Hareket no', 'n']] }],
    ek: function (el) {
      var s = el.querySelector('[data-k="urun"]'); if (s) s.innerHTML = tumUrunler().map(function (u) { return '<option value="' + u[0] + '">' + esc(u[1]) + '</option>'; }).join('');
      el.insertAdjacentHTML('beforeend', '<div class="kart"><button data-sr="receteler">Reçeteler</button> <button data-sr="hareketler">Stok → Hareketler</button> <button data-sr="rapor">Maliyet ve kâr raporu</button> <input type="date" id="sBas" value="' + bugun() + '"> <input type="date" id="sBit" value="' + bugun() + '"><div id="stokRapor"></div></div>');
      [].forEach.call(el.querySelectorAll('[data-sr]'), function (b) { b.onclick = function () { api('/api/stok/' + b.dataset.sr + '?' + qs({ from: $('sBas').value, to: $('sBit').value })).then(function (r) { $('stokRapor').innerHTML = ozetHtml(r); }).catch(hata); }; });
    } },
  { ad: 'Cari hesap', get: '/api/cari?hepsi=1', tablolar: [{ k: 'hesaplar', ad: 'Hesaplar', kol: ['key', 'tur', 'ad', 'telefon', 'borc', 'alacak', 'bakiye', 'son', 'aktif'], satir: [{ ad: 'Ekstre', yap: function (r) { api('/api/cari/ekstre?hesap=' + encodeURIComponent(r.key)).then(function (e) { modal('<h3>' + esc(r.ad) + '</h3>' + ozetHtml(e) + '<p><button onclick="modalKapat()">Kapat</button></p>'); }).catch(hata); } },
    { ad: 'Hareket', post: '/api/cari/hareket', alanlar: [['tur', 'Tür', 's', [['tahsilat', 'Tahsilat'], ['odeme', 'Ödeme'], ['borc', 'Borç'], ['alacak', 'Alacak']]], ['tutar', 'Tutar', 'n'], ['odeme', 'Ödeme şekli', 's', ['Nakit', 'Kredi Kartı', 'Havale / EFT', 'Diğer']], ['aciklama', 'Açıklama'], ['belge', 'Belge']], deger: function () { return { tur: 'tahsilat', odeme: 'Nakit' }; }, govde: function (r, v) { v.hesap = r.key; return v; } }] }],
    formlar: [{ ad: 'Hesap ekle (tedarikçi, personel, diğer)', post: '/api/cari/hesap', alanlar: [['ad', 'Ad'], ['tur', 'Tür', 's', [['tedarikci', 'Tedarikçi'], ['personel', 'Personel'], ['diger', 'Diğer']]], ['telefon', 'Telefon'], ['vergi', 'Vergi no'], ['adres', 'Adres'], ['notlar', 'Notlar'], ['aktif', 'Aktif', 'c']], deger: function () { return { tur: 'tedarikci', aktif: true }; } },
      { ad: 'Hareket iptali', post: '/api/cari/iptal', alanlar: [['id', 'Hareket no', 'n']] }],
    ek: function (el) { el.insertAdjacentHTML('beforeend', '<div class="kart">Müşteri ara: <input id="cariAra"> <div id="cariSonuc"></div></div>'); $('cariAra').oninput = function () { if (this.value.length >= 2) api('/api/cari/musteri-ara?q=' + encodeURIComponent(this.value)).then(function (r) { $('cariSonuc').innerHTML = tablo(r.liste); }).catch(hata); }; } },
  { ad: 'Rezervasyon', get: '/api/rez/sayac', formlar: [{ ad: 'Rezervasyon sistemi', post: '/api/rez/ayar', alanlar: [['aktif', 'Açık', 'c']], deger: function (d) { return { aktif: d.aktif }; }, sonra: bootstrapYenile }] },
  { ad: 'QR Menü', get: '/api/qr/kodlar', gizle: ['settings'], tablolar: [{ k: 'tables', ad: 'Masa karekodları', kol: ['name', 'screen', 'token', 'adres'], satir: [{ ad: 'Kodu yenile', post: '/api/qr/kod-yenile', onay: true, govde: function (r) { return { entityId: r.entityId }; } }] }],
    formlar: [{ ad: 'QR ayarları', post: '/api/qr/ayar', alanlar: [['aktif', 'QR menü açık', 'c'], ['siparis', 'QR\'dan sipariş', 'c'], ['onay', 'Sipariş garson onayı ister', 'c'], ['fiyat', 'Fiyatları göster', 'c'], ['genel', 'Genel menü bağlantısı', 'c'], ['telefon', 'Telefon'],
      ['bilgi.slogan', 'Slogan'], ['bilgi.whatsapp', 'WhatsApp'], ['bilgi.adres', 'Adres'], ['bilgi.harita', 'Harita bağlantısı'], ['bilgi.saatler', 'Çalışma saatleri'], ['bilgi.wifi', 'Wi-Fi adı'], ['bilgi.wifiSifre', 'Wi-Fi şifresi'], ['bilgi.instagram', 'Instagram'], ['bilgi.facebook', 'Facebook'], ['bilgi.tiktok', 'TikTok'], ['bilgi.x', 'X'], ['bilgi.youtube', 'YouTube'], ['bilgi.web', 'Web'], ['bilgi.renk', 'Renk (#rrggbb)'], ['bilgi.acilis', 'Açık (1) / kapalı (0)']],
      deger: function (d) { var s = d.settings || {}; return { aktif: s.aktif, siparis: s.siparis, onay: s.onay, fiyat: s.fiyat, genel: s.genel, telefon: s.telefon, bilgi: s.bilgi || {} }; } }],
    ek: function (el, d) {
      (d.tables || []).forEach(function (t) { t.adres = qrAdres(d, t.token); });
      [].forEach.call(el.querySelectorAll('table.liste'), function (tb) { if (tb.rows.length > 1 && tb.rows[0].cells[3] && tb.rows[0].cells[3].textContent === 'adres') [].slice.call(tb.rows, 1).forEach(function (r, i) { r.cells[3].innerHTML = '<a target="_blank" href="' + esc(d.tables[i].adres) + '">' + esc(d.tables[i].adres) + '</a>'; }); });
      el.insertAdjacentHTML('beforeend', '<div class="kart"><h3>Logo</h3><input type="file" id="logoDosya" accept="image/*"> <button id="logoYukle">Logoyu yükle</button> <button id="logoSil">Logoyu sil</button></div><div class="kart"><h3>Müşteriye gizli kategoriler</h3><div id="qrKatS"></div><button id="qrKatKaydet">Gizli kategorileri kaydet</button></div>');
      $('logoYukle').onclick = function () { dosyaOku($('logoDosya')).then(function (data) { return api('/api/qr/logo', { data: data }); }).then(function () { bildir('Logo yüklendi.'); }).catch(hata); };
      $('logoSil').onclick = function () { api('/api/qr/logo', { sil: true }).then(function () { bildir('Logo silindi.'); }).catch(hata); };
      api('/api/qr/kategoriler').then(function (r) { $('qrKatS').innerHTML = r.kategoriler.map(function (k) { return '<label style="display:inline-block;margin-right:12px"><input type="checkbox" data-gizli="' + esc(k.ad) + '"' + (k.gizli ? ' checked' : '') + '> ' + esc(k.ad) + ' (' + k.urun + ')</label>'; }).join(''); }).catch(hata);
      $('qrKatKaydet').onclick = function () { api('/api/qr/ayar', { gizliKategoriler: [].filter.call(el.querySelectorAll('[data-gizli]'), function (c) { return c.checked; }).map(function (c) { return c.dataset.gizli; }) }).then(function () { bildir('Kaydedildi.'); }).catch(hata); };
    } },
  { ad: 'QR vitrin', get: '/api/qr/vitrin', gizle: ['kategoriler', 'ekstra'], formlar: [
    { ad: 'Açılış ekranı', post: '/api/qr/vitrin/acilis', alanlar: [['aktif', 'Açık', 'c'], ['yazi', 'Yazı'], ['karartma', 'Karartma (0-80)', 'n'], ['diller', 'Diller (tr, en, ar)', 'l'], ['her', 'Her açılışta göster', 'c'], ['kapak', 'Kapak', 'c']], deger: function (d) { return d.acilis || {}; } },
    { ad: 'Ürün ve kategori ekleri', post: '/api/qr/vitrin/ekstra', alanlar: [['ekstra', 'Ekler (JSON: {"urunler":{"<id>":{"aciklama":"","kcal":0,"alerjen":[]}},"kategoriler":{}})', 'j']], deger: function (d) { return { ekstra: d.ekstra }; }, govde: function (v) { return v.ekstra || {}; } },
    { ad: 'Videolar', post: '/api/qr/vitrin/videolar', alanlar: [['videolar', 'Videolar (JSON: [{"dosya":"","baslik":"","urun":0}])', 'j']], deger: function (d) { return { videolar: d.videolar }; }, govde: function (v) { return { videolar: v.videolar || [] }; } }],
    dugmeler: [{ ad: 'Açılış medyasını kaldır', post: '/api/qr/vitrin/medya-sil', onay: true }],
    ek: function (el, d, yukle) {
      el.insertAdjacentHTML('beforeend', '<div class="kart"><h3>Medya yükle (video / görsel, en çok ' + esc(d.medyaSinirMb) + ' MB)</h3><input type="file" id="medyaDosya" accept="video/*,image/*"> <select id="medyaAmac"><option value="acilis">Açılış</option><option value="icerik">İçerik (ürün videosu)</option></select> <button id="medyaYukle">Yükle</button> <span id="medyaDurum"></span></div>');
      $('medyaYukle').onclick = function () { medyaYukle($('medyaDosya').files[0], $('medyaAmac').value).then(function (r) { bildir('Yüklendi: ' + (r.dosya || '')); yukle(); }).catch(hata); };
    } },
  { ad: 'Kiosk', get: '/api/kiosk/liste', gizle: ['departments'], tablolar: [{ k: 'devices', ad: 'Kiosk cihazları', kol: ['id', 'name', 'created', 'lastSeen', 'ip'], satir: [{ ad: 'Kaldır', post: '/api/kiosk/sil', onay: true }] }],
    formlar: [{ ad: 'Cihaz ekle', post: '/api/kiosk/ekle', alanlar: [['name', 'Cihaz adı']], sonra: function (r) { var u = location.origin + (window.ONEK || '') + '/kiosk?k=' + encodeURIComponent(r.key); modal('<h3>Kiosk cihaz anahtarı</h3><p>Anahtar yalnız bir kez gösterilir:</p><p><b>' + esc(r.key) + '</b></p><p>Kiosk adresi: <a target="_blank" href="' + esc(u) + '">' + esc(u) + '</a></p><button onclick="modalKapat()">Kapat</button>'); } },
      { ad: 'Kiosk ayarları', post: '/api/kiosk/ayar', alanlar: [['aktif', 'Açık', 'c'], ['mod', 'Mod', 's', [['hemen', 'Hemen mutfağa'], ['odeme', 'Kasada ödeme / onay']]], ['dep', 'Departman', 's', []], ['mesaj', 'Karşılama mesajı']], deger: function (d) { return d.settings || {}; } }],
    ek: function (el, d) { var s = el.querySelector('[data-k="dep"]'); if (s) { var v = (d.settings || {}).dep; s.innerHTML = (d.departments || S.B.departments).map(function (x) { return '<option value="' + x.id + '"' + (x.id == v ? ' selected' : '') + '>' + esc(x.name) + '</option>'; }).join(''); s.dataset.tur = 'n'; } } },
  { ad: 'Kuryeler', get: '/api/kurye/liste', tablolar: [{ k: 'couriers', ad: 'Kuryeler', kol: ['id', 'name', 'phone', 'active', 'pin'], satir: [{ ad: 'PIN üret', post: '/api/kurye/pin', govde: function (r) { return { entityId: r.id, pin: 'auto' }; } }, { ad: 'PIN belirle', post: '/api/kurye/pin', alanlar: [['pin', 'PIN (4-8 rakam)']], govde: function (r, v) { return { entityId: r.id, pin: v.pin }; } }, { ad: 'PIN sil', post: '/api/kurye/pin', onay: true, govde: function (r) { return { entityId: r.id, pin: '' }; } }] }],
    aciklama: 'Kurye uygulaması: <a target="_blank" href="kurye">/kurye</a> · Patron ekranı: <a target="_blank" href="patron">/patron</a>' },
  { ad: 'Müşteri Ekranı', get: '/api/musteri-ekrani', gizle: ['ayar'], tablolar: [{ k: 'oturumlar', ad: 'Açık ekranlar', kol: ['ad', 'ekran', 'tarayici', 'hata', 'yerel'], satir: [{ ad: 'Bu kasanın ekranı yap', yap: function (r) { localStorage.setItem('musteriEkrani', r.ad); bildir('Bu kasanın müşteri ekranı: ' + r.ad); } }] }],
    aciklama: 'Yönetim → Ayarlar → Müşteri Ekranı. Ekran adresi: <a target="_blank" href="musteri-ekrani?ekran=ekran">/musteri-ekrani?ekran=&lt;ad&gt;</a>',
    formlar: [{ ad: 'Ayarlar', post: '/api/musteri-ekrani', alanlar: [['mod', 'Mod', 's', [['karisik', 'Karışık'], ['resim', 'Yalnız resim'], ['video', 'Yalnız video']]], ['slaytSn', 'Slayt süresi (sn)', 'n'], ['reklamSiklik', 'Kaç slaytta bir video', 'n'], ['videoSes', 'Video sesi', 'c'], ['saat', 'Saat', 'c'], ['qr', 'QR menü adresi', 'c'], ['siparis', 'Siparişi göster', 'c'], ['kapali', 'Kapalı', 'c'], ['yazi', 'Alt yazı']], deger: function (d) { return d.ayar || {}; } },
],
    dugmeler: [{ ad: 'Bu kasanın müşteri ekranı adı', yap: function () { sor('Bu kasanın müşteri ekranı adı', [['ad', 'Ekran adı (ekranın ?ekran= değeri)']], { ad: localStorage.getItem('musteriEkrani') || '' }).then(function (v) { if (v) { localStorage.setItem('musteriEkrani', v.ad); bildir('Bu kasanın müşteri ekranı: ' + v.ad); } }); } }, { ad: 'Resimler klasörünü aç', post: '/api/musteri-ekrani/klasor-ac', govde: function () { return { tur: 'resimler' }; } }, { ad: 'Videolar klasörünü aç', post: '/api/musteri-ekrani/klasor-ac', govde: function () { return { tur: 'videolar' }; } }, { ad: 'Tüm ekranları yenile', post: '/api/musteri-ekrani/yeniden' }] },
  { ad: 'Cihazlar', get: '/api/cihaz/list', gizle: ['stations'], tablolar: [{ k: 'devices', ad: 'Cihazlar', kol: ['id', 'name', 'startView', 'stationId', 'online', 'lastSeen', 'ip', 'user', 'view'], satir: [{ ad: 'Düzenle', post: '/api/cihaz/save', alanlar: [['name', 'Ad'], ['startView', 'Açılış ekranı', 's', [['', '(varsayılan)'], ['ana', 'Ana Menü'], ['masalar', 'Masalar'], ['paket', 'Paket'], ['mutfak', 'Mutfak']]], ['stationId', 'Mutfak istasyonu (yazıcı no)', 'n']], govde: function (r, v) { v.id = r.id; return v; } }, { ad: 'Unut', post: '/api/cihaz/forget', onay: true }] },
    { k: 'agents', ad: 'Sipariş istasyonları', kol: ['id', 'name', 'printers', 'online', 'lastSeen', 'ip', 'version', 'cidStatus'], satir: [{ ad: 'Ayar', post: '/api/istasyon/ayar', alanlar: [['name', 'Ad'], ['cidType', 'Caller ID', 's', [['', 'Yok'], ['seri', 'Seri port'], ['modem', 'Modem'], ['udp', 'UDP'], ['dosya', 'Dosya'], ['cidshow', 'CIDSHOW'], ['gcid', 'GCallerID']]], ['cidCom', 'COM portu (COMn)'], ['cidBaud', 'Baud', 'n'], ['cidUdp', 'UDP portu', 'n'], ['cidFile', 'Dosya'], ['cidInit', 'Başlatma komutu']], deger: function (r) { var c = r.cid || {}; return { name: r.name, cidType: c.type, cidCom: c.com, cidBaud: c.baud, cidUdp: c.udp, cidFile: c.file, cidInit: c.init }; }, govde: function (r, v) { v.id = r.id; return v; } }, { ad: 'Kaldır', post: '/api/istasyon/sil', onay: true }] }],
    dugmeler: [{ ad: 'İstasyon eşleme kodu al', post: '/api/istasyon/kod', sonra: function (r) { modal('<h3>Eşleme kodu</h3><p style="font-size:2em">' + esc(r.code) + '</p><p>' + esc(r.minutes) + ' dakika geçerli.</p><button onclick="modalKapat()">Kapat</button>'); } }, { ad: 'Güvenlik duvarını aç', post: '/api/cihaz/firewall' }] },
  { ad: 'Yazar Kasa (ÖKC)', get: '/api/okc', gizle: ['ayar', 'urunler'], formlar: [{ ad: 'Modüller → Yazar Kasa → Ayarlar', post: '/api/okc/ayar', alanlar: [['aktif', 'Açık', 'c'], ['otomatik', 'Adisyon kapanınca otomatik', 'c'], ['onlineAtla', 'Online ödemeleri atla', 'c'], ['mod', 'Mod', 's', [['test', 'Test'], ['inpos', 'Inpos']]], ['seri', 'Seri no (12)'], ['ip', 'IP'], ['port', 'Port', 'n'], ['uygulama', 'Uygulama'], ['kdv', 'Varsayılan KDV', 'n'], ['grupKdv', 'Grup KDV (JSON)', 'j'], ['urunKdv', 'Ürün KDV (JSON)', 'j'], ['kdvKisim', 'KDV ve kasa kısımları (JSON {"10":1})', 'j'], ['odeme', 'Ödeme tipleri (JSON {"1":"nakit"})', 'j']], deger: function (d) { return d.ayar || {}; } },
    { ad: 'Fişi yazar kasaya gönder', post: '/api/okc/gonder', alanlar: [['ticketId', 'Adisyon no (id)', 'n'], ['zorla', 'Yeniden gönder', 'c']], dugme: 'Gönder' }],
    dugmeler: ['durum', 'kagit', 'xrapor', 'zrapor', 'kisimlar', 'iptal', 'guvenlik'].map(function (x) { return { ad: { durum: 'Durum', kagit: 'Kâğıt', xrapor: 'X raporu', zrapor: 'Z raporu', kisimlar: 'Kısımları yükle', iptal: 'Fişi iptal et', guvenlik: 'Güvenlik duvarı kuralı' }[x], post: '/api/okc/islem', onay: x === 'zrapor' || x === 'iptal', govde: function () { return { islem: x }; } }; }).concat([{ ad: 'Fiş önizle', yap: function () { sor('Fiş önizle', [['id', 'Adisyon no (id)', 'n']]).then(function (v) { if (v) api('/api/okc/onizle?id=' + v.id).then(function (r) { modal('<h3>Önizleme</h3>' + ozetHtml(r) + '<button onclick="modalKapat()">Kapat</button>'); }).catch(hata); }); } }, { ad: 'Fiş durumu', yap: function () { sor('Fiş durumu', [['id', 'Adisyon no (id)', 'n']]).then(function (v) { if (v) api('/api/okc/fis?id=' + v.id).then(function (r) { modal('<h3>Fiş</h3>' + ozetHtml(r) + '<button onclick="modalKapat()">Kapat</button>'); }).catch(hata); }); } }]) },
  { ad: 'Bulut', get: '/api/bulut', formlar: [{ ad: 'Bulut anahtarı (boş = kaldır)', post: '/api/bulut', alanlar: [['key', 'Anahtar']] }, { ad: '10 günlük deneme', post: '/api/bulut/deneme', alanlar: [['isletme', 'İşletme adı'], ['telefon', 'Telefon']] }, { ad: 'Seçim', post: '/api/bulut/secim', alanlar: [['secim', 'Seçim', 's', [['bulutsuz', 'Bulutsuz kullan'], ['bulut', 'Bulut']]]] }],
    dugmeler: [{ ad: 'Şimdi buluta yedekle', post: '/api/bulut/yedek' }] },
  { ad: 'Veritabanı', admin: true, get: '/api/system/db', aciklama: 'Yönetim → Veritabanı',
    formlar: [{ ad: 'Bağlantıyı sına', post: '/api/system/db/test', alanlar: DB_ALAN(), dugme: 'Sına' }, { ad: 'Verileri SQL Server\'a taşı ve geç', post: '/api/system/db/migrate', alanlar: DB_ALAN().concat([['overwrite', 'Hedefteki verilerin üzerine yaz', 'c']]), dugme: 'Taşı ve geç' }, { ad: 'Veritabanını değiştir', post: '/api/system/db/use', alanlar: DB_ALAN(), dugme: 'Geç' }] },
  { ad: 'İşletmeler', admin: true, get: '/api/system/tenants', tablolar: [{ k: 'tenants', ad: 'İşletmeler', kol: ['code', 'name', 'active', 'created', 'tickets', 'current'], satir: [{ ad: 'Aç', post: '/api/system/tenants/active', govde: function (r) { return { code: r.code, active: true }; } }, { ad: 'Kapat', post: '/api/system/tenants/active', onay: true, govde: function (r) { return { code: r.code, active: false }; } }, { ad: 'Yeniden adlandır', post: '/api/system/tenants/rename', alanlar: [['name', 'Ad']], govde: function (r, v) { return { code: r.code, name: v.name }; } }] }],
    formlar: [{ ad: 'Yeni işletme', post: '/api/system/tenants/create', alanlar: [['name', 'Ad']] }] },
  { ad: 'Güncelleme', admin: true, get: '/api/guncelleme', dugmeler: [{ ad: 'Güncellemeleri denetle', post: '/api/guncelleme/kontrol' }, { ad: 'Şimdi kur', post: '/api/guncelleme/uygula', onay: true }, { ad: 'Otomatik güncelleme aç', post: '/api/guncelleme/otomatik', govde: function () { return { otomatik: true }; } }, { ad: 'Otomatik güncelleme kapat', post: '/api/guncelleme/otomatik', govde: function () { return { otomatik: false }; } }] },
  { ad: 'SambaPOS', yap: function (el) {
    var b = S.B;
    el.innerHTML = '<h2>SambaPOS</h2><div class="kart">SambaPOS ekranları: <b>' + (b.sambaUi ? 'Açık' : 'Kapalı') + '</b> <button data-sb="/api/admin/samba-ui|1">Aç</button> <button data-sb="/api/admin/samba-ui|0">Kapat</button></div>' +
      '<div class="kart">SambaPOS kuralları: <b>' + (b.sambaKural ? 'Açık' : 'Kapalı') + '</b> <button data-sb="/api/admin/samba-kural|1">Aç</button> <button data-sb="/api/admin/samba-kural|0">Kapat</button></div>' +
      '<div class="kart"><button id="sambaEkranlar">SambaPOS ekranlarını geri getir</button></div><h3>Varlık ekranları</h3>' +
      tablo(b.screens.map(function (s) { return { id: s.id, ad: s.name, mod: s.mode, samba: s.samba, durum: s.kapali ? 'Kapalı' : 'Açık' }; }), null, function (r) { return '<button data-ed="' + r.id + '|1">Aç</button> <button data-ed="' + r.id + '|0">Kapat</button>'; });
    var son = function () { return bootstrapYenile().then(function () { bolumAc('SambaPOS'); }); };
    [].forEach.call(el.querySelectorAll('[data-sb]'), function (x) { x.onclick = function () { var p = x.dataset.sb.split('|'); api(p[0], { on: p[1] === '1' }).then(son).catch(hata); }; });
    [].forEach.call(el.querySelectorAll('[data-ed]'), function (x) { x.onclick = function () { var p = x.dataset.ed.split('|'); api('/api/admin/ekran-durum', { id: +p[0], acik: p[1] === '1' }).then(son).catch(hata); }; });
    $('sambaEkranlar').onclick = function () { api('/api/admin/samba-ekranlar', {}).then(function (r) { bildir('Ekranlar geri getirildi.'); return son(); }).catch(hata); };
  } },
  { ad: 'Toplu ürün', get: '/api/admin/urun-toplu/menuler', gizle: ['menus'], aciklama: 'Excel\'den yapıştırın: kategori, ürün, fiyat, porsiyon, barkod (sekme ya da ; ile ayrılmış).',
    formlar: [{ ad: 'Ürünleri ekle', post: '/api/admin/urun-toplu', alanlar: [['text', 'Satırlar', 'a'], ['menuId', 'Menü', 's', []], ['dryRun', 'Yalnız önizle', 'c']], deger: function () { return { dryRun: true }; }, sonra: bootstrapYenile }],
    ek: function (el, d) { var s = el.querySelector('[data-k="menuId"]'); s.innerHTML = d.menus.map(function (m) { return '<option value="' + m.id + '">' + esc(m.name) + '</option>'; }).join(''); s.dataset.tur = 'n'; } },
  { ad: 'Ürün resimleri', aciklama: 'Ürünler', formlar: [{ ad: 'Resim yükle', post: '/api/admin/resim', alanlar: [['menuItemId', 'Ürün', 's', []], ['dosya', 'Resim dosyası']], govde: function (v, d) { return dosyaOku(document.querySelector('[data-k="dosya"]')).then(function (data) { return { menuItemId: +v.menuItemId, data: data }; }); }, sonra: bootstrapYenile },
    { ad: 'Resmi sil', post: '/api/admin/resim/sil', alanlar: [['menuItemId', 'Ürün', 's', []]], govde: function (v) { return { menuItemId: +v.menuItemId }; }, sonra: bootstrapYenile }],
    ek: function (el) { [].forEach.call(el.querySelectorAll('select[data-k="menuItemId"]'), function (s) { s.innerHTML = tumUrunler().map(function (u) { return '<option value="' + u[0] + '">' + esc(u[1]) + '</option>'; }).join(''); }); var f = el.querySelector('[data-k="dosya"]'); f.type = 'file'; f.accept = 'image/*'; } },
  { ad: 'Program ayarları', formlar: [{ ad: 'Program ayarı yaz', post: '/api/settings/program', alanlar: [['name', 'Ad'], ['value', 'Değer']] }],
    ek: function (el) { el.insertAdjacentHTML('beforeend', '<div class="kart">Oku: <input id="psAd"> <button id="psOku">Oku</button> <span id="psDeger"></span></div>'); $('psOku').onclick = function () { api('/api/settings/program?name=' + encodeURIComponent($('psAd').value)).then(function (r) { $('psDeger').textContent = r.value; }).catch(hata); }; } },
  { ad: 'Özel rapor', formlar: [{ ad: 'Özel rapor', post: '/api/report/custom', alanlar: [['name', 'Rapor adı'], ['locals', 'Değişkenler (JSON)', 'j']], dugme: 'Çalıştır' }] },
  { ad: 'İçe / dışa aktarma', aciklama: 'Dışa aktarma yapılandırmayı JSON dosyası olarak indirir; içe aktarma bu dosyayı ya da SambaPOS aktarım paketini ({"mode":"replace","package":{...}}) yükler.', yap: function (el) {
    el.innerHTML = '<h2>İçe / dışa aktarma</h2><div class="kart"><button id="disa">Dışa aktar (indir)</button></div><div class="kart"><input type="file" id="iceDosya" accept=".json,application/json"> <button class="tehlike" id="ice">İçe aktar</button></div><div id="iceSonuc"></div>';
    $('disa').onclick = function () { api('/api/admin/export').then(function (r) { var a = document.createElement('a'); a.href = URL.createObjectURL(new Blob([JSON.stringify(r)], { type: 'application/json' })); a.download = 'mimeropos-' + (localStorage.getItem('isletme') || '') + '-' + bugun() + '.json'; document.body.appendChild(a); a.click(); a.remove(); bildir('Dışa aktarıldı.'); }).catch(hata); };
    $('ice').onclick = function () { var f = $('iceDosya').files[0]; if (!f) return bildir('Dosya seçin.', true); if (!confirm('İçe aktarılsın mı? Mevcut yapılandırma değişebilir.')) return; f.text().then(function (t) { return api('/api/admin/import', JSON.parse(t)); }).then(function (r) { bildir('İçe aktarma tamam.'); $('iceSonuc').innerHTML = ozetHtml(r); return bootstrapYenile(); }).catch(hata); };
  } },
  { ad: 'Ayar tabloları', aciklama: 'Ürünler, porsiyonlar, menüler, kullanıcılar, roller, departmanlar, ödeme tipleri, varlıklar, ekranlar, yazıcılar…', yap: tabloBolumu },
  { ad: 'Ayarlar', get: '/api/admin/ayarlar', gizle: ['ayarlar'], formlar: [{ ad: 'Yönetim → Ayarlar', post: '/api/admin/ayarlar', alanlar: [['ayarlar.name', 'İşletme adı'], ['ayarlar.currency', 'Para birimi'], ['ayarlar.receipt_header', 'Fiş başlığı', 'a'], ['ayarlar.receipt_footer', 'Fiş altı', 'a'], ['ayarlar.siparis_notlari', 'Sipariş notları (satır satır)', 'a'], ['ayarlar.mutfak_gonderme', 'Mutfağa gönderme (1/0)'], ['ayarlar.sp_ust', 'Üst bilgi'], ['ayarlar.sp_kat_sutun', 'Kategori sütunu'], ['ayarlar.gider_kategorileri', 'Gider kategorileri (satır satır)', 'a'], ['ayarlar.print_bill_printer', 'Hesap fişi yazıcısı (yazıcı no)'], ['ayarlar.print_receipt', 'Ödemede fiş bas (1/0)'], ['ayarlar.print_kitchen_prices', 'Mutfak fişinde fiyat (1/0)'], ['ayarlar.qr_eski_fiyat', 'QR eski fiyatlar (JSON)', 'a']], deger: function (d) { return d; },
      // Yalnız değişen ayarlar gönderilir (boş bırakılan ayarın varsayılanı korunur).
      govde: function (v, d) { var a = {}; Object.keys(v.ayarlar).forEach(function (k) { if (String(v.ayarlar[k]) !== String(d.ayarlar[k] == null ? '' : d.ayarlar[k])) a[k] = v.ayarlar[k]; }); return { ayarlar: a }; }, sonra: bootstrapYenile },
      { ad: 'Ayar yaz (ad = değer)', post: '/api/admin/ayarlar', alanlar: [['k', 'Ad'], ['v', 'Değer', 'a']], govde: function (v) { var a = {}; a[v.k] = v.v; return { ayarlar: a }; } }],
    ek: function (el, d) { el.insertAdjacentHTML('beforeend', '<div class="kart"><h3>Tüm ayarlar</h3>' + tablo(Object.keys(d.ayarlar).map(function (k) { return { ad: k, değer: d.ayarlar[k] }; })) + '</div>'); } },
  { ad: 'Yazıcılar', get: '/api/admin/yazicilar', aciklama: 'Sistem > Yazıcılar > Routing: yazıcılar ve yönlendirmeler "Ayar tabloları"ndan (printers, print_routes) düzenlenir; fiş ayarları "Ayarlar"dan.',
    tablolar: [{ k: 'printers', ad: 'Yazıcılar', satir: [{ ad: 'Deneme sayfası', post: '/api/admin/yazici/test' }] }, { k: 'routes', ad: 'Yönlendirmeler' }] },
  { ad: 'Fiş şablonları', get: '/api/admin/sablonlar', gizle: ['ornek', 'alanlar'], formlar: [
    { ad: 'Şablonlar', post: '/api/admin/sablonlar', alanlar: [['sablonlar', 'Şablonlar (JSON: [{"id","ad","tur","metin"}])', 'j'], ['secili', 'Seçili şablonlar (JSON: {"tur":"id"})', 'j'], ['yazici', 'Şablon yazıcıları (JSON)', 'j']], deger: function (d) { return d; } },
    { ad: 'Önizle', post: '/api/admin/sablon/onizle', alanlar: [['tur', 'Tür'], ['metin', 'Şablon metni', 'a'], ['genislik', 'Genişlik (karakter)', 'n'], ['ticketId', 'Adisyon no (id, boş = örnek)', 'n']], deger: function (d) { return { tur: (d.turler || [])[0], genislik: 42, metin: (d.ornek || {})[(d.turler || [])[0]] }; }, dugme: 'Önizle' }],
    ek: function (el, d) { el.insertAdjacentHTML('beforeend', '<div class="kart"><h3>Alanlar</h3>' + tablo(d.alanlar) + '</div>'); } },
  { ad: 'Caller ID', get: '/api/admin/callerid', formlar: [{ ad: 'Sunucudaki Caller ID', post: '/api/admin/callerid', alanlar: [['com', 'COM portu'], ['baud', 'Baud', 'n'], ['mode', 'Mod'], ['device', 'Cihaz adı (kurallar için)'], ['key', 'Caller ID programı anahtarı'], ['yeniAnahtar', 'Yeni anahtar üret', 'c']], deger: function (d) { return d; } },
    { ad: 'Port tara', post: '/api/admin/callerid/tara', alanlar: [['baud', 'Baud', 'n'], ['saniye', 'Süre (sn)', 'n'], ['modem', 'Modem', 'c']], deger: function () { return { baud: 9600, saniye: 10 }; }, dugme: 'Tara' }],
    dugmeler: [{ ad: 'Portları listele', yap: function () { api('/api/admin/callerid/portlar').then(function (r) { modal('<h3>Portlar</h3>' + ozetHtml(r) + '<button onclick="modalKapat()">Kapat</button>'); }).catch(hata); } }],
    aciklama: 'Caller ID programı şu adrese bildirir: /api/callerid?tenant=&lt;işletme&gt;&amp;key=&lt;anahtar&gt;&amp;phone=&lt;numara&gt;' },
  { ad: 'SambaPOS çekme', get: '/api/admin/samba-cek', aciklama: 'SambaPOS / AlfaPOS veritabanından canlı çekme.', formlar: [{ ad: 'Kaynak', post: '/api/admin/samba-cek', alanlar: [['kaynak', 'Kaynak', 's', [['', 'Kapalı'], ['samba', 'SambaPOS (bu bilgisayar)'], ['alfa', 'AlfaPOS (bu bilgisayar)'], ['elle', 'Elle']]], ['sunucu', 'Sunucu'], ['vt', 'Veritabanı'], ['kullanici', 'Kullanıcı'], ['parola', 'Parola (boş = değişmez)', 'p'], ['musteri', 'Müşteriler', 'c'], ['urun', 'Ürünler', 'c'], ['masa', 'Masalar', 'c'], ['dk', 'Her kaç dakikada (0 = kapalı)', 'n']], deger: function (d) { return d; } }],
    dugmeler: [{ ad: '▶ Şimdi çek', post: '/api/admin/samba-cek/cek' }] },
  PAZAR('trendyol', 'Trendyol', [['satici', 'Satıcı numarası'], ['magaza', 'Mağaza'], ['api_key', 'API anahtarı'], ['api_secret', 'API gizli anahtarı (boş = değişmez)', 'p']]),
  PAZAR('online', 'Online sipariş', [['token', 'Anahtar (boş = değişmez)', 'p']])
];
// Pazaryeri bölümü: durum, ayarlar, günün siparişleri, "Şimdi çek".
function PAZAR(kod, ad, alanlar) {
  return { ad: ad, get: '/api/' + kod, formlar: [{ ad: ad + ' ayarları', post: '/api/' + kod + '/ayar', alanlar: [['aktif', 'Açık', 'c'], ['url', 'API adresi'], ['aralik', 'Çekme aralığı (sn)', 'n']].concat(alanlar), deger: function (d) { var v = Object.assign({}, d); alanlar.forEach(function (a) { if (a[2] === 'p') v[a[0]] = ''; }); return v; } }],
    dugmeler: [{ ad: '▶ Şimdi çek', post: '/api/' + kod + '/cek' }],
    ek: function (el) { el.insertAdjacentHTML('beforeend', '<div class="kart"><h3>Siparişler</h3><input type="date" id="pzGun" value="' + bugun() + '"> <button id="pzGoster">Göster</button><div id="pzListe"></div></div>'); var g = function () { api('/api/' + kod + '/siparisler?gun=' + $('pzGun').value).then(function (r) { $('pzListe').innerHTML = tablo(r.siparisler, ['numara', 'platform', 'musteri', 'telefon', 'adres', 'toplam', 'odeme', 'durum', 'hata', 'ticketId', 'tarih']); }).catch(hata); }; $('pzGoster').onclick = g; g(); } };
}
function DB_ALAN() { return [['mode', 'Veritabanı', 's', [['sqlite', 'Dahili'], ['mssql', 'SQL Server']]], ['server', 'SQL Server adresi'], ['auth', 'Kimlik doğrulama', 's', [['windows', 'Windows'], ['sql', 'SQL kullanıcısı']]], ['user', 'Kullanıcı'], ['pass', 'Şifre', 'p'], ['prefix', 'Veritabanı adı']]; }

// Masa karekodunun adresi: varsayılan işletmede /qr/<jeton>, diğerlerinde /qr/<işletme>/<jeton>.
function qrAdres(d, token) { var kok = d.lanOk && d.urls && d.urls[0] ? d.urls[0].replace(/\/$/, '') : location.origin + (window.ONEK || ''); return kok + '/qr/' + (d.short ? '' : encodeURIComponent(d.tenant) + '/') + token; }
// Parçalı medya yükleme (en çok 30 parça)
function medyaYukle(f, amac) {
  if (!f) return Promise.reject(new Error('Dosya seçin.'));
  var parca = Math.max(1024 * 1024, Math.ceil(f.size / 30)), toplam = Math.ceil(f.size / parca), kimlik = Math.random().toString(36).slice(2, 14);
  var gonder = function (i) {
    $('medyaDurum').textContent = (i + 1) + ' / ' + toplam;
    return fetch(onekUrl('/api/qr/vitrin/medya?' + qs({ kimlik: kimlik, parca: i, toplam: toplam, amac: amac, ad: f.name })), { method: 'POST', headers: { 'Authorization': 'Bearer ' + S.tok, 'Content-Type': 'application/octet-stream' }, body: f.slice(i * parca, (i + 1) * parca) })
      .then(function (r) { return r.json().then(function (j) { if (!r.ok) throw new Error(j.error || r.status); return j; }); })
      .then(function (j) { return i + 1 < toplam ? gonder(i + 1) : j; });
  };
  return gonder(0);
}
function bolumAc(ad) {
  var b = BOLUMLER.filter(function (x) { return x.ad === ad; })[0], el = $('bolumIcerik');
  if (!b || !el) return;
  S.bolum = ad;
  [].forEach.call(document.querySelectorAll('[data-bolum]'), function (x) { x.className = x.dataset.bolum === ad ? 'sec' : ''; });
  if (b.yap) b.yap(el); else bolum(el, b);
}
function yonetim(el) {
  var gor = BOLUMLER.filter(function (b) { return !b.admin || S.B.me.admin; });
  el.innerHTML = '<div class="sekmeler">' + gor.map(function (b) { return '<button data-bolum="' + esc(b.ad) + '">' + esc(b.ad) + '</button>'; }).join('') + '</div><div id="bolumIcerik"></div>';
  [].forEach.call(el.querySelectorAll('[data-bolum]'), function (x) { x.onclick = function () { bolumAc(x.dataset.bolum); }; });
  bolumAc(S.bolum || 'Modüller');
  S.yenile = null;
}

// Ayar tabloları: tablo seç, satırları düzenle (JSON), sil, yeni satır.
function tabloBolumu(el) {
  api('/api/admin/tablolar').then(function (r) {
    var ad = S.tablo || r.tablolar[0].ad;
    el.innerHTML = '<h2>Ayar tabloları</h2><div class="kart">Tablo: <select id="tbSec">' + r.tablolar.map(function (t) { return '<option' + (t.ad === ad ? ' selected' : '') + '>' + esc(t.ad) + '</option>'; }).join('') + '</select> <button id="tbYeni" class="ana">Yeni satır</button></div><div id="tbListe"></div>';
    $('tbSec').onchange = function () { S.tablo = this.value; tabloBolumu(el); };
    api('/api/admin/tablo?ad=' + encodeURIComponent(ad)).then(function (d) {
      var duzenle = function (row, baslik) {
        var m = modal('<h3>' + esc(ad) + ': ' + baslik + '</h3><textarea id="tbJson" style="min-height:300px">' + esc(JSON.stringify(row, null, 1)) + '</textarea><p><button class="ana" id="tbKaydet">Kaydet</button> <button onclick="modalKapat()">Vazgeç</button></p>');
        $('tbKaydet').onclick = function () { var v; try { v = JSON.parse($('tbJson').value); } catch (e) { return bildir('Geçersiz JSON', true); } api('/api/admin/tablo/kaydet', { ad: ad, row: v }).then(function () { modalKapat(); bildir('Kaydedildi.'); tabloBolumu(el); bootstrapYenile().catch(function () { }); }).catch(hata); };
      };
      $('tbListe').innerHTML = tablo(d.rows, null, function (x, i) { return '<button data-tbd="' + i + '">Düzenle</button> <button data-tbs="' + i + '">Sil</button>'; });
      [].forEach.call(el.querySelectorAll('[data-tbd]'), function (b) { b.onclick = function () { duzenle(d.rows[+b.dataset.tbd], 'düzenle'); }; });
      [].forEach.call(el.querySelectorAll('[data-tbs]'), function (b) { b.onclick = function () { if (!confirm('Silinsin mi?')) return; var x = d.rows[+b.dataset.tbs], k = {}; d.anahtar.forEach(function (a) { k[a] = x[a]; }); api('/api/admin/tablo/sil', { ad: ad, row: k }).then(function () { bildir('Silindi.'); tabloBolumu(el); }).catch(hata); }; });
      $('tbYeni').onclick = function () { var bos = {}; Object.keys(d.rows[0] || {}).forEach(function (k) { bos[k] = k === 'id' ? 0 : ''; }); if (!d.rows.length) d.anahtar.forEach(function (a) { bos[a] = ''; }); duzenle(bos, 'yeni'); };
    }).catch(hata);
  }).catch(hata);
}
