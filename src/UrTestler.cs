/*
 * Registers behaviour tests for the service business rules, covering working-day date arithmetic,
 * warranty handling, stock movements, spare-part orders, F-gas records, payments and receipt
 * codes. A small set of private helpers builds fixtures: a line-item builder, plus device and
 * technician finders that reuse the first suitable database row and create one only when none
 * exists. Each test saves records through the application, reads them back and checks derived
 * fields with app.Dogrula. Rule violations are detected by Engellendi, which reports whether a
 * save threw the rule error type.
 */
using System;
using System.Collections.Generic;
using CY.Veri;

namespace UstaRota
{
    ///<summary>Servis iş kurallarının davranış testleri.</summary>
    public static class UrTestler
    {
        ///<summary>İşlem bir kural hatasıyla reddedildiyse true döner.</summary>
        private static bool Engellendi(Action fn)
        {
            // Only Hata counts as a rejection; any other exception escapes and fails the test
            // rather than passing as a blocked operation.
            try
            {
                fn();
            }
            catch (Hata)
            {
                return true;
            }
            // Reaching here means the action completed, so a rule the test expected to fire did
            // not.
            return false;
        }

        /// <summary>
        /// Every line gets a fixed 20 percent VAT rate, so a 1000 labour line is expected to total
        /// 1200.
        /// </summary>
        private static Kayit Kalem(string tur, string aciklama, decimal miktar, decimal fiyat, int garanti = 0, long? parca = null)
        {
            var kalem = new Kayit
            {
                ["kalem_turu"] = tur,
                ["aciklama"] = aciklama,
                ["miktar"] = miktar,
                ["birim_fiyat"] = fiyat,
                ["kdv_orani"] = 20
            };
            // The warranty flag is written only when non-zero and the part id only when given, so
            // ordinary lines carry neither key.
            if (garanti != 0)
                kalem["garanti_kapsaminda"] = garanti;
            if (parca.HasValue)
                kalem["parca_id"] = parca;
            return kalem;
        }

        /// <summary>
        /// A purchase 365 days back with a 24-month warranty is still covered, while one 2000 days
        /// back is well past 24 months and therefore out of warranty.
        /// </summary>
        private static long YeniCihaz(Uygulama app, bool garantide, string tur = "kombi")
        {
            // Reuses the lowest-id brand whose authorised-service status has no end date or ends
            // today or later; a result of 0 means no such row.
            long marka = app.Db.DegerTam("SELECT `id` FROM `marka` WHERE `yetki_durumu` = 'yetkili_servis' AND (`yetki_bitis` IS NULL OR `yetki_bitis` >= ?) ORDER BY `id` LIMIT 1", Tr.Bugun());
            if (marka == 0L)
            {
                // The random 1000–9999 suffix keeps repeated runs from producing identical brand
                // names.
                marka = app.Kaydet("marka", new Kayit
                {
                    ["ad"] = "Test Marka " + Demo.MtRand(1000L, 9999L).ToString(),
                    ["yetki_durumu"] = "yetkili_servis",
                    ["hakedis_iscilik_birim"] = 500
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            // Any existing customer is reused, because the device only needs a valid owner.
            long musteri = app.Db.DegerTam("SELECT `id` FROM `musteri` ORDER BY `id` LIMIT 1");
            if (musteri == 0L)
            {
                musteri = app.Kaydet("musteri", new Kayit
                {
                    ["ad_soyad"] = "Test Müşteri",
                    ["telefon"] = "05000000000"
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            // Boiler devices get no refrigerant charge, while other types get 3.5 kg of R410A,
            // which the F-gas test relies on for its CO2e figure.
            return app.Kaydet("cihaz", new Kayit
            {
                ["musteri_id"] = musteri,
                ["cihaz_turu"] = tur,
                ["marka_id"] = marka,
                ["model"] = "Test cihazı",
                ["satin_alma_tarihi"] = Ur.GunEkle(Tr.Bugun(), garantide ? -365 : -2000),
                ["garanti_suresi_ay"] = 24,
                ["gaz_tipi"] = tur == "kombi" ? "yok" : "R410A",
                ["gaz_sarj_kg"] = tur == "kombi" ? null : 3.5m
            }, null, null, KaydetSecenek.SessizSecenek);
        }

        /// <summary>
        /// Returns a technician with a warehouse and a certificate valid today, since the stock and
        /// gas tests need both.
        /// </summary>
        private static Kayit Teknisyen(Uygulama app)
        {
            long id = app.Db.DegerTam("SELECT `id` FROM `teknisyen` WHERE `depo_id` IS NOT NULL AND `fgaz_belge_bitis` >= ? ORDER BY `id` LIMIT 1", Tr.Bugun());
            if (id != 0L)
                return app.Bul("teknisyen", id);
            // A new vehicle-type warehouse is created first so the technician can be linked to it
            // as their van stock.
            long depo = app.Kaydet("depo", new Kayit
            {
                ["ad"] = "Test aracı",
                ["tur"] = "arac"
            }, null, null, KaydetSecenek.SessizSecenek);
            // The certificate is set to expire 300 days ahead, so it stays valid for the gas test
            // run today.
            id = app.Kaydet("teknisyen", new Kayit
            {
                ["ad_soyad"] = "Test Teknisyen",
                ["depo_id"] = depo,
                ["uzmanlik"] = "kombi,klima",
                ["fgaz_belge_no"] = "FG-TEST",
                ["fgaz_belge_bitis"] = Ur.GunEkle(Tr.Bugun(), 300)
            }, null, null, KaydetSecenek.SessizSecenek);
            return app.Bul("teknisyen", id);
        }

        /// <summary>
        /// Each test receives an app instance from the runner and signals failure through
        /// app.Dogrula with a message that includes the value found.
        /// </summary>
        public static void Kaydet(Davranis d)
        {
            d.Test("İş günü sayacı hafta sonunu ve resmi tatili atlar", app =>
            {
                // The start is a Friday: Monday to Wednesday count 1–3, the Thursday is skipped as
                // a public holiday, Friday counts 4 and the weekend is skipped, so the fifth
                // working day lands on the following Monday.
                string sonuc = Ur.IsGunuEkle(app, "2026-10-23", 5);
                app.Dogrula(sonuc == "2026-11-02", "5 iş günü sonrası 02.11.2026 olmalı, bulunan: " + sonuc);
                app.Dogrula(Ur.IsGunuFarki(app, "2026-10-23", "2026-11-02") == 5, "İş günü farkı 5 olmalı.");
                // Swapping the arguments flips the sign, so the difference is directional rather
                // than absolute.
                app.Dogrula(Ur.IsGunuFarki(app, "2026-11-02", "2026-10-23") == -5, "Ters yönde fark -5 olmalı.");
                app.Dogrula(!Ur.IsGunuMu(app, "2026-10-24") && !Ur.IsGunuMu(app, "2026-10-29") && Ur.IsGunuMu(app, "2026-10-30"), "Cumartesi ve 29 Ekim iş günü sayılmamalı, 30 Ekim sayılmalı.");
                // January 31 plus one month has no 31st to land on, so the result is clamped to
                // the last day of February.
                app.Dogrula(Ur.AyEkle("2026-01-31", 1) == "2026-02-28", "Ay sonu taşması kesilmeli.");
            });

            d.Test("Garanti içi işte ücret yansıtılamaz, tamirde geçen süre garantiye eklenir", app =>
            {
                long cid = YeniCihaz(app, true, "kombi");
                Kayit cihaz = app.Bul("cihaz", cid);
                // The expected end date is recomputed from the same purchase date YeniCihaz used,
                // so it is the purchase date plus 24 months.
                app.Dogrula(cihaz.Metin("garanti_bitis") == Ur.AyEkle(Ur.GunEkle(Tr.Bugun(), -365), 24), "Garanti bitişi satın alma + 24 ay olmalı, bulunan: " + cihaz.Metin("garanti_bitis"));
                bool reddedildi = Engellendi(() =>
                {
                    // An in-warranty job with a chargeable labour line, one lacking the warranty
                    // flag, is expected to be refused.
                    app.Kaydet("servis_kaydi", new Kayit
                    {
                        ["cihaz_id"] = cid,
                        ["garanti_kapsami"] = "garanti_ici",
                        ["ariza_tanimi"] = "Test arızası"
                    }, null, new[] { Kalem("iscilik", "İşçilik", 1m, 500m) }, KaydetSecenek.SessizSecenek);
                });
                app.Dogrula(reddedildi, "Garanti içi işte ücretli satır reddedilmeliydi.");
                // The fault is dated 10 days back so that delivering the job now yields a known
                // 10-day repair period.
                string bildirim = Ur.GunEkle(Tr.Bugun(), -10);
                long sid = app.Kaydet("servis_kaydi", new Kayit
                {
                    ["cihaz_id"] = cid,
                    ["ariza_tanimi"] = "Test arızası",
                    ["kayit_tarihi"] = bildirim + " 09:00:00",
                    ["ariza_bildirim_tarihi"] = bildirim
                }, null, new[] { Kalem("iscilik", "Garanti işçiliği", 1m, 600m, 1) }, KaydetSecenek.SessizSecenek);
                Kayit servis = app.Bul("servis_kaydi", sid);
                // No coverage was supplied, so the test expects the save to choose in-warranty
                // because the brand is authorised and the device is within warranty.
                app.Dogrula(servis.Metin("garanti_kapsami") == "garanti_ici", "Yetkili markada garantili cihaz için garanti içi önerilmeliydi, bulunan: " + servis.Metin("garanti_kapsami"));
                // The test expects the maximum completion date to be 20 working days from the
                // fault report, not from record creation.
                app.Dogrula(servis.Metin("azami_bitis") == Ur.IsGunuEkle(app, bildirim, 20), "Azami bitiş bildirimden itibaren 20 iş günü olmalı.");
                // Passing the record id as the third argument updates the existing job; marking it
                // delivered is what triggers the warranty extension.
                app.Kaydet("servis_kaydi", new Kayit
                {
                    ["durum"] = "teslim_edildi",
                    ["yapilan_islem"] = "Pompa değiştirildi",
                    ["teslim_tarihi"] = Tr.Simdi()
                }, sid, null, KaydetSecenek.SessizSecenek);
                Kayit guncel = app.Bul("cihaz", cid);
                servis = app.Bul("servis_kaydi", sid);
                app.Dogrula(guncel.Tam("garanti_uzama_gun") == 10L, "Garantiye 10 gün eklenmeli, bulunan: " + guncel.Metin("garanti_uzama_gun"));
                // The new end is compared with the end date read before delivery, shifted by the
                // same 10 days.
                app.Dogrula(guncel.Metin("garanti_bitis") == Ur.GunEkle(cihaz.Metin("garanti_bitis"), 10), "Garanti bitişi 10 gün uzamalı, bulunan: " + guncel.Metin("garanti_bitis"));
                // On an in-warranty job the customer pays nothing, yet the service still earns a
                // positive claim amount from the brand.
                app.Dogrula(servis.Ondalik("genel_toplam") == 0m && servis.Ondalik("hakedis_tutari") > 0m, "Müşteri tutarı 0, hakediş pozitif olmalı.");
                // A further unrelated save must not add the repair days again, so the extension is
                // applied only on the delivery transition.
                app.Kaydet("servis_kaydi", new Kayit
                {
                    ["notlar"] = "Kontrol"
                }, sid, null, KaydetSecenek.SessizSecenek);
                app.Dogrula(app.Bul("cihaz", cid).Tam("garanti_uzama_gun") == 10L, "Tamir süresi garantiye bir kez eklenmeli.");
            });

            d.Test("Servis parçası araç deposundan düşer, eksiye düşürmez, iptalde geri döner", app =>
            {
                Kayit t = Teknisyen(app);
                long depo = t.Tam("depo_id");
                // The part is the lowest-id row in the part table, used for both stock entry and
                // job lines.
                long pid = app.Db.DegerTam("SELECT `id` FROM `parca` ORDER BY `id` LIMIT 1");
                // Builds a single part line at 100 per unit with no warranty flag, linked to the
                // chosen part, for whatever quantity the step needs.
                Kayit[] Parcalar(decimal m) => new[] { Kalem("parca", "Test parçası", m, 100m, 0, pid) };

                // Three units are first received into the technician's van so the later 2-unit
                // deduction has stock to draw on.
                app.Kaydet("stok_hareket", new Kayit
                {
                    ["hareket_turu"] = "alis_girisi",
                    ["parca_id"] = pid,
                    ["hedef_depo_id"] = depo,
                    ["miktar"] = 3,
                    ["aciklama"] = "Test girişi"
                }, null, null, KaydetSecenek.SessizSecenek);
                // Baseline stock is read after the receipt, so every later check is relative to
                // it.
                decimal once = Ur.DepoStok(app, pid, depo);
                decimal toplamOnce = app.Bul("parca", pid).Ondalik("toplam_stok");
                long cid = YeniCihaz(app, false, "kombi");
                long sid = app.Kaydet("servis_kaydi", new Kayit
                {
                    ["cihaz_id"] = cid,
                    ["servis_tipi"] = "periyodik_bakim",
                    ["garanti_kapsami"] = "garanti_disi",
                    ["ariza_tanimi"] = "Test",
                    ["teknisyen_id"] = t.Id,
                    ["ucret_onayi"] = "onaylandi"
                }, null, Parcalar(2m), KaydetSecenek.SessizSecenek);
                app.Dogrula(Math.Abs(Ur.DepoStok(app, pid, depo) - (once - 2m)) < 0.001m, "Araç deposundan 2 düşmeli.");
                app.Dogrula(Math.Abs(app.Bul("parca", pid).Ondalik("toplam_stok") - (toplamOnce - 2m)) < 0.001m, "Toplam stok 2 azalmalı.");

                bool reddedildi = Engellendi(() =>
                {
                    // Asks for 5 more than the van held before the job, which exceeds the stock
                    // even if the 2 already used were returned, so the save must be refused.
                    app.Kaydet("servis_kaydi", new Kayit(), sid, Parcalar(once + 5m), KaydetSecenek.SessizSecenek);
                });
                app.Dogrula(reddedildi, "Araç stoğunu aşan parça satırı reddedilmeliydi.");
                // The refused save must leave the earlier deduction in place, still 2 below the
                // baseline.
                app.Dogrula(Math.Abs(Ur.DepoStok(app, pid, depo) - (once - 2m)) < 0.001m, "Reddedilen kayıtta stok değişmemeli.");

                // Cancelling with a reason is expected to put the 2 units back, restoring the van
                // to the baseline.
                app.Kaydet("servis_kaydi", new Kayit
                {
                    ["durum"] = "iptal",
                    ["iptal_nedeni"] = "musteri_vazgecti"
                }, sid, null, KaydetSecenek.SessizSecenek);
                app.Dogrula(Math.Abs(Ur.DepoStok(app, pid, depo) - once) < 0.001m, "İptal edilen işte parça araç deposuna geri dönmeli.");

                reddedildi = Engellendi(() =>
                {
                    // Identical to the first job except that the price approval is missing, so a
                    // chargeable out-of-warranty part line must be refused.
                    app.Kaydet("servis_kaydi", new Kayit
                    {
                        ["cihaz_id"] = cid,
                        ["garanti_kapsami"] = "garanti_disi",
                        ["ariza_tanimi"] = "Test",
                        ["teknisyen_id"] = t.Id
                    }, null, Parcalar(1m), KaydetSecenek.SessizSecenek);
                });
                app.Dogrula(reddedildi, "Ücret onayı olmadan garanti dışı parça satırı reddedilmeliydi.");
            });

            d.Test("Parça bekleyen işte sipariş ve bilgilendirme açılır, parça gelince iş planlamaya döner", app =>
            {
                Kayit t = Teknisyen(app);
                long cid = YeniCihaz(app, false, "kombi");
                // Giving both a technician and a date is expected to move the new job straight to
                // the planned state.
                long sid = app.Kaydet("servis_kaydi", new Kayit
                {
                    ["cihaz_id"] = cid,
                    ["garanti_kapsami"] = "garanti_disi",
                    ["ariza_tanimi"] = "Test",
                    ["teknisyen_id"] = t.Id,
                    ["planlanan_tarih"] = Tr.Bugun()
                }, null, null, KaydetSecenek.SessizSecenek);
                app.Dogrula(app.Bul("servis_kaydi", sid).Metin("durum") == "planlandi", "Teknisyen ve gün verilen iş \"planlandı\" olmalı.");
                app.Kaydet("servis_kaydi", new Kayit
                {
                    ["durum"] = "parca_bekliyor",
                    ["tespit"] = "Test parçası gerekli"
                }, sid, null, KaydetSecenek.SessizSecenek);
                // Switching the job to waiting-for-part is expected to open a part order and
                // create exactly one message draft from the waiting template.
                Kayit siparis = Ur.AcikSiparis(app, sid);
                app.Dogrula(siparis is not null, "Parça siparişi talebi açılmalı.");
                app.Dogrula(app.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = sid, ["sablon"] = "parca_bekliyor" }) == 1, "Parça bekliyor mesaj taslağı oluşmalı.");
                // The last customer update is back-dated 12 days directly in the database so the
                // overdue check has something to detect.
                app.Db.Guncelle("parca_siparis", new Kayit
                {
                    ["son_bilgilendirme"] = Ur.GunEkle(Tr.Bugun(), -12) + " 10:00:00"
                }, siparis.Id);
                app.Dogrula(Ur.BilgiGecikti(app, app.Bul("parca_siparis", siparis.Id)), "12 gün bilgi verilmeyen iş \"bilgilendirme gecikti\" olmalı.");
                long pid = app.Db.DegerTam("SELECT `id` FROM `parca` ORDER BY `id` LIMIT 1");
                // GetValueOrDefault yields 0 when no central warehouse exists.
                long merkez = Ur.MerkezDepo(app).GetValueOrDefault();
                decimal once = Ur.DepoStok(app, pid, merkez);
                // Marking the order as arrived with the central warehouse as target is expected to
                // book one unit into that warehouse.
                app.Kaydet("parca_siparis", new Kayit
                {
                    ["parca_id"] = pid,
                    ["miktar"] = 1,
                    ["durum"] = "geldi",
                    ["hedef_depo_id"] = merkez
                }, siparis.Id, null, KaydetSecenek.SessizSecenek);
                app.Dogrula(Math.Abs(Ur.DepoStok(app, pid, merkez) - (once + 1m)) < 0.001m, "Gelen parça merkez depoya girmeli.");
                Kayit servis = app.Bul("servis_kaydi", sid);
                // An arrived part returns the job to the new state with its planned date cleared,
                // so it must be rescheduled.
                app.Dogrula(servis.Metin("durum") == "yeni" && servis.Bos("planlanan_tarih"), "Parça gelince iş planlama kuyruğuna (yeni) dönmeli, bulunan: " + servis.Metin("durum"));
                app.Dogrula(app.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = sid, ["sablon"] = "parca_geldi" }) == 1, "\"Parça geldi\" mesaj taslağı oluşmalı.");
            });

            d.Test("F-gaz: belgesi geçersiz teknisyen gaz işlemi giremez, CO2e ve sızıntı kontrol tarihi hesaplanır", app =>
            {
                Kayit t = Teknisyen(app);
                // This technician's certificate expired yesterday, so any gas entry in their name
                // must be refused.
                long gecersiz = app.Kaydet("teknisyen", new Kayit
                {
                    ["ad_soyad"] = "Belgesi Dolmuş Teknisyen",
                    ["uzmanlik"] = "klima",
                    ["fgaz_belge_no"] = "FG-ESKI",
                    ["fgaz_belge_bitis"] = Ur.GunEkle(Tr.Bugun(), -1)
                }, null, null, KaydetSecenek.SessizSecenek);
                long cid = YeniCihaz(app, false, "klima_vrf");
                Kayit cihaz = app.Bul("cihaz", cid);
                // 3.5 kg yielding 7.308 tonnes implies the device's R410A factor is 2088 per
                // kilogram, divided by 1000 for tonnes.
                app.Dogrula(Math.Abs(cihaz.Ondalik("gaz_co2e_ton") - 7.308m) < 0.001m, "Cihazın 3,5 kg R410A şarjı 7,308 ton CO2e olmalı, bulunan: " + cihaz.Metin("gaz_co2e_ton"));
                bool reddedildi = Engellendi(() =>
                {
                    app.Kaydet("gaz_kaydi", new Kayit
                    {
                        ["tarih"] = Tr.Bugun(),
                        ["islem"] = "ilave_dolum",
                        ["cihaz_id"] = cid,
                        ["teknisyen_id"] = gecersiz,
                        ["gaz_tipi"] = "R410A",
                        ["miktar_kg"] = 1
                    }, null, null, KaydetSecenek.SessizSecenek);
                });
                app.Dogrula(reddedildi, "Belgesi dolmuş teknisyenin gaz kaydı reddedilmeliydi.");
                long gid = app.Kaydet("gaz_kaydi", new Kayit
                {
                    ["tarih"] = Tr.Bugun(),
                    ["islem"] = "ilave_dolum",
                    ["cihaz_id"] = cid,
                    ["teknisyen_id"] = t.Id,
                    ["gaz_tipi"] = "R32",
                    ["miktar_kg"] = 1.2m
                }, null, null, KaydetSecenek.SessizSecenek);
                Kayit gaz = app.Bul("gaz_kaydi", gid);
                // The stored factor for R32 is 675, and 1.2 kg times 675 divided by 1000 gives
                // 0.81 tonnes.
                app.Dogrula(gaz.Tam("gwp") == 675L && Math.Abs(gaz.Ondalik("co2e_ton") - 0.81m) < 0.001m, "1,2 kg R32 = 0,81 ton CO2e olmalı, bulunan: " + gaz.Metin("co2e_ton"));
                app.Dogrula(gaz.Metin("teknisyen_belge_no") == t.Metin("fgaz_belge_no"), "Teknisyen belge no gaz kaydına kopyalanmalı.");
                // A leak check records zero kilograms; it is saved to set the device's next
                // inspection date.
                app.Kaydet("gaz_kaydi", new Kayit
                {
                    ["tarih"] = Tr.Bugun(),
                    ["islem"] = "sizinti_kontrolu",
                    ["cihaz_id"] = cid,
                    ["teknisyen_id"] = t.Id,
                    ["gaz_tipi"] = "R410A",
                    ["miktar_kg"] = 0
                }, null, null, KaydetSecenek.SessizSecenek);
                // The 7.308-tonne charge falls in the 5–50 tonne band, for which the next check is
                // due 12 months after today.
                app.Dogrula(app.Bul("cihaz", cid).Metin("sonraki_sizinti_kontrol") == Ur.AyEkle(Tr.Bugun(), 12), "5–50 ton CO2e cihazda sonraki sızıntı kontrolü 12 ay sonra olmalı.");
            });

            d.Test("Geri dönüş önceki işe bağlanır, tahsilat kalanı aşamaz, fiş doğrulama kodu tutara bağlıdır", app =>
            {
                Kayit t = Teknisyen(app);
                long cid = YeniCihaz(app, false, "kombi");
                // The job is created already delivered, with price approval, so payments and the
                // receipt code can be tested on it.
                long sid = app.Kaydet("servis_kaydi", new Kayit
                {
                    ["cihaz_id"] = cid,
                    ["garanti_kapsami"] = "garanti_disi",
                    ["ariza_tanimi"] = "Test",
                    ["teknisyen_id"] = t.Id,
                    ["ucret_onayi"] = "onaylandi",
                    ["durum"] = "teslim_edildi",
                    ["yapilan_islem"] = "Test onarımı"
                }, null, new[] { Kalem("iscilik", "İşçilik", 1m, 1000m) }, KaydetSecenek.SessizSecenek);
                Kayit servis = app.Bul("servis_kaydi", sid);
                app.Dogrula(Math.Abs(servis.Ondalik("genel_toplam") - 1200m) < 0.01m, "Genel toplam KDV dahil 1.200 ₺ olmalı.");
                bool reddedildi = Engellendi(() =>
                {
                    // 1300 exceeds the 1200 balance and must be refused.
                    app.Kaydet("tahsilat", new Kayit
                    {
                        ["servis_kaydi_id"] = sid,
                        ["tutar"] = 1300,
                        ["odeme_sekli"] = "nakit",
                        ["tahsil_eden_id"] = t.Id
                    }, null, null, KaydetSecenek.SessizSecenek);
                });
                app.Dogrula(reddedildi, "Kalan tutarı aşan tahsilat reddedilmeliydi.");
                long tahsilat = app.Kaydet("tahsilat", new Kayit
                {
                    ["servis_kaydi_id"] = sid,
                    ["tutar"] = 1200,
                    ["odeme_sekli"] = "nakit",
                    ["tahsil_eden_id"] = t.Id
                }, null, null, KaydetSecenek.SessizSecenek);
                // Cash taken by a technician is expected to stay marked as held by that technician
                // rather than in the till.
                app.Dogrula(app.Bul("tahsilat", tahsilat).Metin("kasa_durumu") == "teknisyende", "Teknisyenin aldığı nakit \"teknisyende\" görünmeli.");
                app.Dogrula(Math.Abs(app.Bul("servis_kaydi", sid).Ondalik("kalan_tutar")) < 0.01m, "Tahsilat sonrası kalan 0 olmalı.");
                servis = app.Bul("servis_kaydi", sid);
                string kod = Ur.DogrulamaKodu(app, servis);
                app.Dogrula(Ur.FisDogrula(app, servis.Metin("servis_no"), kod) is not null, "Doğru kod fişi doğrulamalı.");
                // The copy is changed only in its total, so a different code proves the code
                // depends on the amount.
                Kayit degisik = servis.Kopya();
                degisik["genel_toplam"] = servis.Ondalik("genel_toplam") + 1m;
                // A made-up code for the same service number must not verify.
                app.Dogrula(Ur.DogrulamaKodu(app, degisik) != kod && Ur.FisDogrula(app, servis.Metin("servis_no"), "ABCDE-12345") is null, "Tutar değişince kod değişmeli, yanlış kod reddedilmeli.");
                // No return flag or link is set here, so the save is expected to detect the
                // earlier job on the same device and link it as a return visit.
                long yeni = app.Kaydet("servis_kaydi", new Kayit
                {
                    ["cihaz_id"] = cid,
                    ["garanti_kapsami"] = "garanti_disi",
                    ["ariza_tanimi"] = "Aynı arıza tekrarladı"
                }, null, null, KaydetSecenek.SessizSecenek);
                Kayit geriDonus = app.Bul("servis_kaydi", yeni);
                app.Dogrula(geriDonus.Tam("geri_donus") == 1L && geriDonus.Tam("ilgili_servis_id") == sid, "Yeni kayıt geri dönüş olarak önceki işe bağlanmalı.");
            });
        }
    }
}
