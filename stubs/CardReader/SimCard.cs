// Стенд-ин: карта EMV в считывателе CardBase (вместо реальных карт). Профиль Cards\<имя>.xml задаёт данные
// персонализации; карта сама выводит ключи карты из мастер-ключей эмитента (вариант A), при первой загрузке
// строит AFL, записи и сертификаты RSA из тестовых пар ключей Cards\TestKeys.xml (CA, эмитент, карта),
// считает криптограммы, ARPC, подписи DDA/fDDA/CDA, проверяет PIN и MAC скриптов, считает CVC3.
// PIN, счётчик попыток, записи и данные живут в сеансе питания, ATC — в процессе.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace EMVCheckKNew2018
{
    class SimCard
    {
        /// <summary>
        /// One instance per profile path lives for the whole process, so the ATC and last online
        /// ATC carry over between power-ons but start again from zero in every new process, whereas
        /// a real card keeps its ATC in non-volatile memory.
        /// </summary>
        static readonly Dictionary<string, SimCard> cache = new Dictionary<string, SimCard>();
        static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        static readonly string[] tOrder = { "9F02", "9F03", "9F1A", "95", "5F2A", "9A", "9C", "9F37" };
        static readonly byte[] none = new byte[0];

        public readonly bool contact;
        readonly byte[] atr, aid, kAC, kMAC, kENC, kDCVV, dac;
        readonly string rid, cvn, pin0, gpoFmt, gacFmt;
        readonly byte dki;
        readonly string[] gpoTags;
        readonly bool gpoAc, mcShape;
        readonly int tries0, macLen;
        readonly Dictionary<string, byte[]> data0 = new Dictionary<string, byte[]>();
        readonly Dictionary<int, byte[]> recs0 = new Dictionary<int, byte[]>();
        readonly HashSet<string> recTags = new HashSet<string>();
        byte[][] icc;
        int atc, onlineAtc;

        Dictionary<string, byte[]> data, term;
        Dictionary<int, byte[]> recs;
        string pin;
        int tries, sel, gacs, ac1, ac2;
        byte[] challenge, sk, arqc, pdolD, cdol1D, cdol2D;
        bool gpo, pinOk, pinFail, iaDone, iaFail;

        public static string[] profiles(string dir)
        {
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir, "*.xml").Where(isCard).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        static bool isCard(string p)
        {
            try { using (var r = XmlReader.Create(p)) return r.MoveToContent() == XmlNodeType.Element && r.Name == "Card"; }
            catch { return false; }
        }

        public static SimCard get(string p)
        {
            SimCard c;
            if (!cache.TryGetValue(p, out c)) cache[p] = c = new SimCard(p);
            return c;
        }

        #region Персонализация
        SimCard(string path)
        {
            XElement x = XElement.Load(path);
            Func<string, string> a = n => ((string)x.Attribute(n) ?? "").Trim();
            contact = a("interface") != "contactless";
            atr = H(a("atr"));
            aid = H(a("aid"));
            rid = a("aid").Substring(0, 10).ToUpper();
            mcShape = !(rid == "A000000003" || rid == "A000000025" || rid == "A000000029" || rid == "A000000333");
            cvn = a("cvn").ToUpper();
            dki = Convert.ToByte(a("dki") == "" ? "01" : a("dki"), 16);
            gpoFmt = a("gpo");
            gacFmt = a("gac");
            gpoAc = a("gpoAc") == "1";
            gpoTags = a("gpoTags").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            pin0 = a("pin");
            tries0 = a("tries") == "" ? 3 : int.Parse(a("tries"));
            macLen = a("macLen") == "" ? 8 : int.Parse(a("macLen"));
            foreach (string line in x.Element("Data").Value.Split('\n'))
            {
                string l = line.Trim();
                if (l == "") continue;
                int s = (l + " ").IndexOf(' ');
                string v = l.Substring(s).Trim();
                data0[l.Substring(0, s).ToUpper()] = v.StartsWith("'") ? Encoding.ASCII.GetBytes(v.Trim('\'')) : H(v);
            }
            string track = data0.ContainsKey("57") ? X(data0["57"]) : "";
            string pan = new string((data0.ContainsKey("5A") ? X(data0["5A"]) : track).TakeWhile(char.IsDigit).ToArray());
            string y = pan + (data0.ContainsKey("5F34") ? X(data0["5F34"]) : "00");
            y = y.Length > 16 ? y.Substring(y.Length - 16) : y.PadLeft(16, '0');
            // The Data Authentication Code is taken from a SHA-1 hash of the PAN, whereas on a
            // real card it is a value chosen by the issuer and written at personalization.
            dac = sha(Encoding.ASCII.GetBytes(pan)).Take(2).ToArray();
            // Card keys are derived at load from issuer master keys read from the profile; a real
            // card holds no master keys, only its own keys written at personalization.
            Func<string, byte[]> udk = n => a(n) == "" ? null : cat(tdes(H(a(n)), H(y), true), tdes(H(a(n)), xor(H(y), H("FFFFFFFFFFFFFFFF")), true));
            kAC = udk("mkAC");
            kMAC = udk("mkMAC");
            kENC = udk("mkENC");
            kDCVV = udk("mkDCVV");
            if (a("mkCVK") != "" && track != "")
            {
                // iCVV (код 999) в дискреционных данных дорожки 2 после PVKI и PVV
                int d = track.IndexOf('D'), p = d + 13;
                data0["57"] = H(track.Substring(0, p) + cvv(H(a("mkCVK")), pan, track.Substring(d + 1, 4), "999") + track.Substring(p + 3));
            }

            var spec = x.Elements("Record").Select(r => new
            {
                sfi = (int)r.Attribute("sfi"),
                oda = (string)r.Attribute("oda") == "1",
                tags = r.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(t => t.ToUpper()).ToArray()
            }).ToList();
            data0["94"] = spec.GroupBy(r => r.sfi).SelectMany(g => new[] { (byte)(g.Key << 3), (byte)1, (byte)g.Count(), (byte)g.TakeWhile(r => r.oda).Count() }).ToArray();
            Func<string[], byte[]> body = tags => cat(tags.Select(t => tlv(t, need(t))).ToArray());
            foreach (var r in spec) recTags.UnionWith(r.tags);

            byte[] aip = data0["82"];
            if ((aip[0] & 0x61) != 0)
            {
                // статические данные ODA: записи, помеченные в AFL, и теги из 9F4A
                byte[] stat = cat(spec.Where(r => r.oda).Select(r => r.sfi <= 10 ? body(r.tags) : tlv("70", body(r.tags)))
                    .Concat(data0.ContainsKey("9F4A") ? dol(data0["9F4A"], false).Select(t => data0[t.Key]) : new byte[0][]).ToArray());
                var keys = XElement.Load(Path.Combine(Path.GetDirectoryName(path), "TestKeys.xml")).Elements("Key")
                    .ToDictionary(k => (string)k.Attribute("name"), k => new[] { H((string)k.Attribute("n")), H((string)k.Attribute("e")), H((string)k.Attribute("d")) });
                byte[][] ca = keys["CA"], iss = keys["ISS"];
                data0["8F"] = H(a("caIndex"));
                data0["9F32"] = iss[1];
                // The issuer certificate is built at load from the test key pairs, with a fixed
                // expiry and serial number, instead of being issued by a payment-system CA and
                // personalized onto the card.
                data0["90"] = cert(cat(new byte[] { 2 }, H(pan.Substring(0, 6) + "FF"), H("1249"), H("000001")), iss, ca, none, "92");
                if ((aip[0] & 0x40) != 0)
                    data0["93"] = sign(cat(new byte[] { 3, 1 }, dac, fill(iss[0].Length - 26)), stat, iss);
                if ((aip[0] & 0x21) != 0)
                {
                    string exp = X(need("5F24")).Substring(0, 4);
                    icc = keys["ICC"];
                    data0["9F47"] = icc[1];
                    data0["9F46"] = cert(cat(new byte[] { 4 }, H(pan.PadRight(20, 'F')), H(exp.Substring(2) + exp.Substring(0, 2)), H("000001")), icc, iss, stat, "9F48");
                }
            }
            var cnt = new Dictionary<int, int>();
            foreach (var r in spec)
            {
                cnt[r.sfi] = cnt.ContainsKey(r.sfi) ? cnt[r.sfi] + 1 : 1;
                recs0[r.sfi * 256 + cnt[r.sfi]] = tlv("70", body(r.tags));
            }
        }

        byte[] need(string t)
        {
            if (!data0.ContainsKey(t)) throw new Exception("В профиле карты нет тега " + t);
            return data0[t];
        }

        /// <summary>Сертификат открытого ключа (EMV Book 2, 5.3/6.3): заголовок, ключ, остаток в теге remTag</summary>
        byte[] cert(byte[] head, byte[][] key, byte[][] signer, byte[] extra, string remTag)
        {
            int room = signer[0].Length - 36 - (head.Length - 10);
            head = cat(head, new byte[] { 1, 1, (byte)key[0].Length, (byte)key[1].Length });
            byte[] rem = key[0].Skip(room).ToArray();
            if (rem.Length > 0) data0[remTag] = rem;
            byte[] left = cat(key[0].Take(room).ToArray(), fill(room - key[0].Length));
            return sign(cat(head, left), cat(rem, key[1], extra), signer);
        }

        /// <summary>Подписанные данные: 6A ‖ body ‖ SHA-1(body ‖ extra) ‖ BC</summary>
        static byte[] sign(byte[] b, byte[] extra, byte[][] key)
        {
            return rsa(cat(new byte[] { 0x6A }, b, sha(cat(b, extra)), new byte[] { 0xBC }), key[2], key[0]);
        }

        /// <summary>Подписанные динамические данные DDA/CDA (формат 05)</summary>
        byte[] sdad(byte[] dd, byte[] extra)
        {
            byte[] b = cat(new byte[] { 5, 1, (byte)dd.Length }, dd);
            return sign(cat(b, fill(icc[0].Length - 22 - b.Length)), extra, icc);
        }

        static string cvv(byte[] k, string pan, string date, string sc)
        {
            string b = X(mac(k, H((pan + date + sc).PadRight(32, '0'))));
            return new string(b.Where(char.IsDigit).Concat(b.Where(c => !char.IsDigit(c)).Select(c => (char)(c - 'A' + '0'))).Take(3).ToArray());
        }
        #endregion

        public byte[] powerOn()
        {
            // Each power-on restores the PIN, the PIN try counter, the data and the records from
            // the profile. So a blocked PIN is unblocked just by powering the card again. A PIN
            // change, PUT DATA or UPDATE RECORD script is lost the same way. A real card keeps all
            // of these across power cycles.
            data = new Dictionary<string, byte[]>(data0);
            recs = new Dictionary<int, byte[]>(recs0);
            pin = pin0;
            tries = tries0;
            sel = 0;
            challenge = null;
            reset();
            return atr;
        }

        void reset()
        {
            gpo = pinOk = pinFail = iaDone = iaFail = false;
            gacs = 0;
            ac1 = ac2 = -1;
            sk = arqc = pdolD = cdol1D = cdol2D = null;
            term = new Dictionary<string, byte[]>();
        }

        public byte[] process(byte[] c, out byte[] sw)
        {
            string s = "6700";
            byte[] r = null;
            try
            {
                if (c.Length >= 4 && (c.Length <= 5 || c.Length >= 5 + c[4]))
                    r = exec(c[0], c[1], c[2], c[3], c.Length > 5 ? c.Skip(5).Take(c[4]).ToArray() : none, out s);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SimCard: " + e.Message);
                s = "6A80";
                r = null;
            }
            sw = H(s);
            return r;
        }

        byte[] exec(byte cla, byte ins, byte p1, byte p2, byte[] d, out string sw)
        {
            sw = "9000";
            if (ins != 0xA4 && ins != 0x84 && ins != 0xB2 && sel != 2) sw = "6985";
            else switch (ins)
            {
                case 0xA4: return select(p2, d, out sw);
                case 0xB2: return readRecord(p1, p2, out sw);
                case 0xA8: return getProcessingOptions(d, out sw);
                case 0xCA: return getData(p1 == 0 ? X(new[] { p2 }) : X(new[] { p1, p2 }), out sw);
                case 0xAE: return generateAC(p1, d, out sw);
                case 0x88: return internalAuthenticate(d, out sw);
                case 0x84: return challenge = random(8);
                case 0x20: sw = verify(p2, d); break;
                case 0x82: sw = externalAuthenticate(d); break;
                case 0x24:
                case 0xDA:
                case 0xDC: sw = script(new[] { cla, ins, p1, p2 }, (byte)d.Length, d); break;
                case 0x2A: return computeChecksum(d, out sw);
                default: sw = "6D00"; break;
            }
            return null;
        }

        #region Выбор и чтение
        byte[] dirEntry()
        {
            return tlv("61", cat(tlv("4F", aid), tlv("50", data["50"]), data.ContainsKey("87") ? tlv("87", data["87"]) : null));
        }

        byte[] select(byte p2, byte[] name, out string sw)
        {
            sw = "9000";
            string n = Encoding.ASCII.GetString(name);
            if (p2 == 0 && n == (contact ? "1PAY.SYS.DDF01" : "2PAY.SYS.DDF01"))
            {
                sel = 1;
                return tlv("6F", cat(tlv("84", name), tlv("A5", contact ? tlv("88", new byte[] { 1 }) : tlv("BF0C", dirEntry()))));
            }
            if (p2 == 0 && name.Length >= 5 && name.Length <= aid.Length && aid.Take(name.Length).SequenceEqual(name))
            {
                sel = 2;
                reset();
                return tlv("6F", cat(tlv("84", aid), tlv("A5", cat(new[] { "50", "87", "9F38", "5F2D", "9F11", "9F12", "BF0C" }
                    .Where(data.ContainsKey).Select(t => tlv(t, data[t])).ToArray()))));
            }
            sw = "6A82";
            return null;
        }

        byte[] readRecord(byte p1, byte p2, out string sw)
        {
            int sfi = p2 >> 3;
            byte[] r = null;
            sw = "9000";
            if ((p2 & 7) != 4) sw = "6A86";
            else if (sel == 1 && contact && sfi == 1) { if (p1 == 1) r = tlv("70", dirEntry()); else sw = "6A83"; }
            else if (sel == 2 && recs.TryGetValue(sfi * 256 + p1, out r)) { }
            else sw = sel == 2 && recs.Keys.Any(k => k >> 8 == sfi) ? "6A83" : "6A82";
            return r;
        }

        byte[] getData(string tag, out string sw)
        {
            sw = "9000";
            if (tag == "9F36") return tlv(tag, atcB());
            if (tag == "9F13") return tlv(tag, new[] { (byte)(onlineAtc >> 8), (byte)onlineAtc });
            if (tag == "9F17") return tlv(tag, new[] { (byte)tries });
            if (data.ContainsKey(tag) && !recTags.Contains(tag)) return tlv(tag, data[tag]);
            sw = "6A88";
            return null;
        }
        #endregion

        #region Транзакция
        byte[] getProcessingOptions(byte[] d, out string sw)
        {
            var dl = data.ContainsKey("9F38") ? dol(data["9F38"]) : new List<KeyValuePair<string, int>>();
            var t = tlvs(d);
            sw = "6700";
            if (t.Count != 1 || t[0].Key != "83" || t[0].Value.Length != dl.Sum(p => p.Value)) return null;
            reset();
            pdolD = t[0].Value;
            store(dl, pdolD);
            atc = (atc + 1) & 0xFFFF;
            gpo = true;
            sw = "9000";
            byte[] aip = data["82"];
            if (gpoFmt == "80" && !gpoAc) return tlv("80", cat(aip, data["94"]));
            var parts = new List<byte[]> { tlv("82", aip), tlv("94", data["94"]) };
            if (gpoAc)
            {
                // qVSDC/qUICS: криптограмма по данным PDOL, fDDA над данными DDOL из PDOL
                ac1 = term.ContainsKey("9F66") && (term["9F66"][0] & 0x08) != 0 ? 0x40 : 0x80;
                sk = sessionKey();
                byte[] iad = iadMake();
                arqc = cryptogram(dl, iad);
                parts.AddRange(new[] { tlv("9F36", atcB()), tlv("9F27", new[] { (byte)ac1 }), tlv("9F26", arqc), tlv("9F10", iad) });
                if ((aip[0] & 0x20) != 0)
                    parts.Add(tlv("9F4B", sdad(cat(new byte[] { 8 }, random(8)), data.ContainsKey("9F49") ? dolValues(dol(data["9F49"])) : val("9F37", 4))));
            }
            parts.AddRange(gpoTags.Select(g => tlv(g, data[g])));
            return tlv("77", cat(parts.ToArray()));
        }

        byte[] generateAC(byte p1, byte[] d, out string sw)
        {
            int type = p1 & 0xC0;
            sw = "6985";
            if (!gpo || type == 0xC0 || gacs > 1 || (gacs == 1 && ac1 != 0x80)) return null;
            var dl = dol(data.ContainsKey(gacs == 0 ? "8C" : "8D") ? data[gacs == 0 ? "8C" : "8D"] : none);
            sw = "6700";
            if (dl.Sum(p => p.Value) != d.Length) return null;
            store(dl, d);
            if (gacs == 0)
            {
                cdol1D = d;
                ac1 = type;
                sk = sessionKey();
            }
            else
            {
                cdol2D = d;
                ac2 = type = type == 0x80 ? 0 : type;
                if (type == 0x40 && !iaFail) onlineAtc = atc;
            }
            byte[] iad = iadMake(), ac = cryptogram(dl, iad), cid = { (byte)type };
            if (gacs++ == 0) arqc = ac;
            byte[] parts = cat(tlv("9F27", cid), tlv("9F36", atcB()), tlv("9F26", ac), tlv("9F10", iad));
            sw = "9000";
            if ((p1 & 0x10) != 0 && (data["82"][0] & 1) != 0 && type != 0)
            {
                // CDA: хэш данных транзакции = PDOL ‖ CDOL1 [‖ CDOL2] ‖ TLV ответа без 9F4B
                byte[] h = sha(cat(pdolD, cdol1D, cdol2D, parts));
                return tlv("77", cat(parts, tlv("9F4B", sdad(cat(new byte[] { 8 }, random(8), cid, ac, h), val("9F37", 4)))));
            }
            return gacFmt == "77" ? tlv("77", parts) : tlv("80", cat(cid, atcB(), ac, iad));
        }

        byte[] internalAuthenticate(byte[] d, out string sw)
        {
            sw = "6985";
            if (icc == null || (data["82"][0] & 0x20) == 0) return null;
            sw = "9000";
            byte[] s = sdad(cat(new byte[] { 8 }, random(8)), d);
            return gacFmt == "77" ? tlv("77", tlv("9F4B", s)) : tlv("80", s);
        }

        /// <summary>Сессионный ключ криптограмм, как его выводит CryptoClass.keySes</summary>
        byte[] sessionKey()
        {
            byte[] a = atcB();
            switch (rid)
            {
                case "A000000003": return cvn == "12" ? csk(kAC, a) : kAC;
                case "A000000025":
                case "A000000029": return kAC;
                case "A000000333": return atcKey(kAC, a);
                case "A000000004":
                    if ((H(cvn)[0] & 0x06) == 0)
                    {
                        byte[] un = val("9F37", 4);
                        return cat(tdes(kAC, cat(a, H("F000"), un), true), tdes(kAC, cat(a, H("0F00"), un), true));
                    }
                    return csk(kAC, a);
                default: return csk(kAC, a);
            }
        }

        static byte[] csk(byte[] k, byte[] a)
        {
            return cat(tdes(k, cat(a, H("F00000000000")), true), tdes(k, cat(a, H("0F0000000000")), true));
        }

        static byte[] atcKey(byte[] k, byte[] a)
        {
            return cat(tdes(k, cat(new byte[6], a), true), tdes(k, cat(new byte[6], xor(a, H("FFFF"))), true));
        }

        /// <summary>AC = MAC(SK, T ‖ AIP ‖ ATC ‖ X), T — значения 9F02 9F03 9F1A 95 5F2A 9A 9C 9F37 из DOL</summary>
        byte[] cryptogram(List<KeyValuePair<string, int>> dl, byte[] iad)
        {
            byte[] t = cat(tOrder.Where(g => dl.Any(p => p.Key == g)).Select(g => term[g]).ToArray());
            byte[] x = rid == "A000000003" && cvn == "12" ? iad : mcShape ? iad.Skip(2).Take(6).ToArray() : iad.Skip(3).Take(4).ToArray();
            byte[] dd = cat(t, data["82"], atcB(), x);
            return mac(sk, rid == "A000000003" && (cvn == "0A" || cvn == "11") ? pad00(dd) : pad80(dd));
        }

        byte[] iadMake()
        {
            int t1 = ac1 == 0x80 ? 2 : ac1 == 0x40 ? 1 : 0, t2 = ac2 < 0 ? 2 : ac2 == 0x40 ? 1 : 0;
            byte pv = (byte)(pinOk || pinFail ? 4 : 0);
            if (mcShape)
                return cat(new[] { dki, H(cvn)[0], (byte)(t2 << 6 | t1 << 4 | pv | (pinOk ? 1 : 0)), (byte)(iaDone ? 0x10 : 0), (byte)(tries & 0x0F), (byte)(tries == 0 ? 0x20 : 0), (byte)0, (byte)0 },
                    dac, new byte[8]);
            byte[] v = { (byte)(rid == "A000000333" ? 7 : 6), dki, H(cvn)[0], 3, (byte)(t2 << 6 | t1 << 4 | (iaFail ? 8 : 0) | pv | (pinFail ? 2 : 0)), (byte)(tries == 0 ? 0x40 : 0), 0 };
            return rid == "A000000333" ? cat(v, new byte[] { 1 }) : v;
        }

        string externalAuthenticate(byte[] d)
        {
            bool m2 = rid == "A000000658" || (rid == "A000000003" && cvn == "12");
            if (arqc == null || iaDone) return "6985";
            if (d.Length < (m2 ? 8 : 10)) return "6700";
            iaDone = true;
            bool cardKey = rid == "A000000025" || rid == "A000000029" || (rid == "A000000003" && cvn != "12") || (rid == "A000000004" && (H(cvn)[0] & 0x06) == 0);
            byte[] k = cardKey ? kAC : sk;
            byte[] exp = m2 ? mac(k, pad80(cat(arqc, d.Skip(4).Take(4).ToArray()))).Take(4).ToArray()
                            : tdes(k, xor(arqc, cat(d.Skip(8).Take(2).ToArray(), new byte[6])), true);
            if (d.Take(exp.Length).SequenceEqual(exp))
            {
                onlineAtc = atc;
                return "9000";
            }
            iaFail = true;
            return "6300";
        }
        #endregion

        #region PIN и скрипты
        string verify(byte p2, byte[] d)
        {
            if (tries == 0) return "6983";
            byte[] block = d;
            if (p2 == 0x88)
            {
                byte[] ch = challenge;
                challenge = null;
                // Only the ICC key pair is used to decipher the PIN, and any ICC PIN Encipherment
                // key (9F2D) in the profile is ignored; a real card with that key uses it instead.
                if (ch == null || icc == null || d.Length != icc[0].Length) return "6985";
                byte[] m = rsa(d, icc[2], icc[0]);
                if (m[0] != 0x7F || !m.Skip(9).Take(8).SequenceEqual(ch)) return "6A80";
                block = m.Skip(1).Take(8).ToArray();
            }
            else if (p2 != 0x80) return "6A86";
            // Only the length nibble and the digits that follow are read from the block. The
            // control nibble and the F filler are not checked, and neither is whether the digits
            // are 0–9. The EMV plaintext PIN block requires a first nibble of 2 and F fill.
            if (pinOf(block) == pin)
            {
                tries = tries0;
                pinOk = true;
                return "9000";
            }
            tries--;
            pinFail = true;
            return "63C" + tries.ToString("X");
        }

        static string pinOf(byte[] b)
        {
            string s = X(b);
            int n = Convert.ToInt32(s.Substring(1, 1), 16);
            return n >= 4 && n <= 12 ? s.Substring(2, n) : null;
        }

        /// <summary>PIN CHANGE/UNBLOCK, PUT DATA, UPDATE RECORD с проверкой MAC, как его считает CryptoClass.calculateMac</summary>
        string script(byte[] head, byte lc, byte[] d)
        {
            if (arqc == null || kMAC == null) return "6985";
            byte[] value, m, macData;
            if (rid == "A000000658")
            {
                var t = tlvs(d);
                m = t.Where(p => p.Key == "8E").Select(p => p.Value).FirstOrDefault();
                var b = t.FirstOrDefault(p => p.Key == "87" || p.Key == "81");
                byte[] raw = b.Key == null ? none : tlv(b.Key, b.Value);
                value = b.Key == "87" ? b.Value.Skip(1).ToArray() : b.Value ?? none;
                macData = cat(arqc, pad80(head), raw.Length > 0 ? pad80(raw) : null);
            }
            else
            {
                if (d.Length < macLen) return "6700";
                value = d.Take(d.Length - macLen).ToArray();
                m = d.Skip(value.Length).ToArray();
                macData = pad80(cat(head, new[] { lc }, atcB(), arqc, value));
            }
            if (m == null || m.Length != macLen || !mac(scriptKey(kMAC), macData).Take(macLen).SequenceEqual(m)) return "6988";
            switch (head[1])
            {
                case 0x24:
                    if (head[3] == 2)
                    {
                        string np = newPin(value);
                        if (np == null) return "6A80";
                        pin = np;
                    }
                    tries = tries0;
                    break;
                case 0xDA: data[head[2] == 0 ? X(new[] { head[3] }) : X(new[] { head[2], head[3] })] = value; break;
                default: recs[(head[3] >> 3) * 256 + head[2]] = value; break;
            }
            return "9000";
        }

        /// <summary>Сессионный ключ скриптов, как его выводит CryptoClass.keySesP</summary>
        byte[] scriptKey(byte[] k)
        {
            byte[] a = atcB();
            switch (rid)
            {
                case "A000000003":
                case "A000000025":
                case "A000000029": return xor(k, cat(new byte[6], a, new byte[6], xor(a, H("FFFF"))));
                case "A000000333": return atcKey(k, a);
                default:
                    byte[] l = (byte[])arqc.Clone(), r = (byte[])arqc.Clone();
                    l[2] = 0xF0;
                    r[2] = 0x0F;
                    return cat(tdes(k, l, true), tdes(k, r, true));
            }
        }

        string newPin(byte[] e)
        {
            if (kENC == null || e.Length % 8 != 0 || e.Length == 0) return null;
            byte[] p = tdes(scriptKey(kENC), e, false);
            switch (rid)
            {
                case "A000000003":
                case "A000000333": p = p.Skip(1).Take(8).ToArray(); break;
                case "A000000025":
                case "A000000029": break;
                default: return pinOf(p.Take(8).ToArray());
            }
            // Visa/Amex/UPI: блок PIN ⊕ (00000000 ‖ байты 4-7 ключа карты AC, для UPI — ENC, с нечётной чётностью)
            byte[] k = parity(rid == "A000000333" ? kENC : kAC);
            return pinOf(xor(p, cat(new byte[4], k.Skip(4).Take(4).ToArray())));
        }
        #endregion

        byte[] computeChecksum(byte[] d, out string sw)
        {
            var ud = dol(data.ContainsKey("9F69") ? data["9F69"] : H("9F6A04"));
            sw = "6985";
            if (!gpo || kDCVV == null) return null;
            sw = "6700";
            if (ud.Sum(p => p.Value) != d.Length) return null;
            store(ud, d);
            bool withAtc = data.ContainsKey("D7") && data["D7"].Length > 2 && (data["D7"][2] & 0x40) != 0;
            // CVC3 = 2 правых байта MAC(KDCVC3, IVCVC3 ‖ UN ‖ ATC); IVCVC3 = 2 правых байта MAC(KDCVC3, дорожка)
            Func<string, byte[]> cvc3 = t => mac(kDCVV, pad00(cat(mac(kDCVV, pad80(data[t])).Skip(6).ToArray(), val("9F6A", 4), withAtc ? atcB() : null))).Skip(6).ToArray();
            sw = "9000";
            return tlv("77", cat(tlv("9F61", cvc3("9F6B")), tlv("9F60", cvc3("56")), tlv("9F36", atcB())));
        }

        #region Данные терминала, TLV, DOL
        byte[] atcB() { return new[] { (byte)(atc >> 8), (byte)atc }; }

        byte[] val(string t, int l)
        {
            byte[] v;
            return term.TryGetValue(t, out v) && v.Length == l ? v : new byte[l];
        }

        void store(List<KeyValuePair<string, int>> dl, byte[] d)
        {
            int i = 0;
            foreach (var p in dl) { term[p.Key] = d.Skip(i).Take(p.Value).ToArray(); i += p.Value; }
        }

        byte[] dolValues(List<KeyValuePair<string, int>> dl) { return cat(dl.Select(p => val(p.Key, p.Value)).ToArray()); }

        static string tagAt(byte[] d, ref int i)
        {
            int s = i;
            if ((d[i++] & 0x1F) == 0x1F) while ((d[i++] & 0x80) != 0) { }
            return X(d.Skip(s).Take(i - s).ToArray());
        }

        static List<KeyValuePair<string, int>> dol(byte[] d, bool withLen = true)
        {
            var r = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < d.Length;)
            {
                string t = tagAt(d, ref i);
                r.Add(new KeyValuePair<string, int>(t, withLen ? d[i++] : 0));
            }
            return r;
        }

        static List<KeyValuePair<string, byte[]>> tlvs(byte[] d)
        {
            var r = new List<KeyValuePair<string, byte[]>>();
            for (int i = 0; i < d.Length;)
            {
                string t = tagAt(d, ref i);
                int l = d[i++];
                if (l == 0x81) l = d[i++];
                else if (l == 0x82) { l = d[i] << 8 | d[i + 1]; i += 2; }
                r.Add(new KeyValuePair<string, byte[]>(t, d.Skip(i).Take(l).ToArray()));
                i += l;
            }
            return r;
        }

        static byte[] tlv(string t, byte[] v)
        {
            int n = v.Length;
            return cat(H(t), n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n }, v);
        }
        #endregion

        #region Байты и криптография
        static byte[] H(string s)
        {
            s = s.Replace(" ", "");
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        static string X(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

        static byte[] cat(params byte[][] a) { return a.Where(b => b != null).SelectMany(b => b).ToArray(); }

        static byte[] xor(byte[] a, byte[] b) { return a.Select((v, i) => (byte)(v ^ b[i])).ToArray(); }

        static byte[] fill(int n) { return Enumerable.Repeat((byte)0xBB, Math.Max(0, n)).ToArray(); }

        static byte[] random(int n)
        {
            var b = new byte[n];
            rng.GetBytes(b);
            return b;
        }

        static byte[] pad80(byte[] d) { return pad00(cat(d, new byte[] { 0x80 })); }

        static byte[] pad00(byte[] d) { return cat(d, new byte[(8 - d.Length % 8) % 8]); }

        static byte[] parity(byte[] k)
        {
            return k.Select(b => { int n = 0; for (int i = 0; i < 8; i++) n += b >> i & 1; return (byte)(n % 2 == 0 ? b ^ 1 : b); }).ToArray();
        }

        static byte[] des(byte[] k, byte[] d, bool enc)
        {
            using (var a = DES.Create())
            {
                a.Mode = CipherMode.ECB;
                a.Padding = PaddingMode.None;
                using (var t = enc ? a.CreateEncryptor(k, null) : a.CreateDecryptor(k, null))
                    return t.TransformFinalBlock(d, 0, d.Length);
            }
        }

        /// <summary>3DES ECB с двойным ключом (K1, K2, K1), из одинарного DES — без проверки K1 == K2</summary>
        static byte[] tdes(byte[] k, byte[] d, bool enc)
        {
            byte[] k1 = k.Take(8).ToArray(), k2 = k.Skip(8).Take(8).ToArray();
            return des(k1, des(k2, des(k1, d, enc), !enc), enc);
        }

        /// <summary>ISO 9797-1 MAC алгоритм 3 (retail MAC), данные уже дополнены до 8 байт</summary>
        static byte[] mac(byte[] k, byte[] d)
        {
            byte[] k1 = k.Take(8).ToArray(), h = new byte[8];
            for (int i = 0; i < d.Length; i += 8) h = des(k1, xor(h, d.Skip(i).Take(8).ToArray()), true);
            return des(k1, des(k.Skip(8).Take(8).ToArray(), h, false), true);
        }

        static byte[] sha(byte[] d) { using (var s = SHA1.Create()) return s.ComputeHash(d); }

        static BigInteger big(byte[] b) { return new BigInteger(b.Reverse().Concat(new byte[] { 0 }).ToArray()); }

        /// <summary>RSA без дополнения: m^d mod n, длиной модуля</summary>
        static byte[] rsa(byte[] m, byte[] d, byte[] n)
        {
            byte[] r = BigInteger.ModPow(big(m), big(d), big(n)).ToByteArray().Reverse().ToArray();
            return r.Length >= n.Length ? r.Skip(r.Length - n.Length).ToArray() : cat(new byte[n.Length - r.Length], r);
        }
        #endregion
    }
}
