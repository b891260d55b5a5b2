// Commands of the Thales payShield stand-in (see Program.cs). Card and session keys, cryptograms, ARPCs, MACs and
// PIN blocks are computed as src/CryptoClass.cs computes them in its clear-key branch (keyCard, keySes, keySesP,
// calcPanPsn, calculateCrypt, calculateIAUD, calculateEncPin, calculateMac, checkCVV).
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ThalesHsm
{
	static class Hsm
	{
		static readonly byte[] lmk = H("7A1F3C5E9B2D4F6081A3C5E7092B4D6F"); // the test LMK

		// message = "0"*lenZ header + command code + fields; reply = header + response code + error code + fields
		public static byte[] process(byte[] m)
		{
			// The header length is taken from the leading '0' bytes, so only an all-zero header is
			// understood; payShield uses a configured header length and echoes whatever characters
			// it holds.
			int h = 0;
			while (h < m.Length && m[h] == '0') h++;
			string cmd = Encoding.ASCII.GetString(m, h, 2), err = "00";
			byte[] fields;
			try { fields = run(cmd, new Req(m, h + 2), ref err); }
			catch (Exception) { err = "15"; fields = null; }
			return cat(A(new string('0', h) + cmd[0] + (char)(cmd[1] + 1) + err), err == "00" && fields != null ? fields : new byte[0]);
		}

		static byte[] run(string cmd, Req r, ref string err)
		{
			switch (cmd)
			{
				case "KQ": // ARQC verification / ARPC, Visa (scheme 0: session key = card key) and M/Chip SKD (scheme 1)
					{
						char mode = r.c(), scheme = r.c();
						byte[] card = cardKey(r.key(), r.b(8)), atc = r.b(2), un = r.b(4), data = r.b(r.hex(2));
						r.sep();
						byte[] arqc = r.b(8);
						byte[] sk = scheme == '1' ? two(card, cat(atc, H("F000"), un), cat(atc, H("0F00"), un)) : card;
						if (mode != '2' && !mac(sk, data).SequenceEqual(arqc)) { err = "01"; return null; }
						return mode == '0' ? null : e3(card, xor(arqc, cat(r.b(2), new byte[6])));
					}
				case "KW": // ARQC verification / ARPC with EMV common session keys (schemes 2/3 = option A/B)
					{
						char mode = r.c(), scheme = r.c();
						byte[] mk = r.key();
						if (scheme < '2') { err = "68"; return null; } // EMV2000 tree SKD: not derived here (nor by the clear branch)
						byte[] card = cardKey(mk, scheme == '3' ? r.panPsnB() : r.b(8)), atc = r.b(2), data = r.b(r.hex(2));
						r.sep();
						byte[] arqc = r.b(8);
						byte[] sk = two(card, cat(atc, H("F00000000000")), cat(atc, H("0F0000000000")));
						if ("013".IndexOf(mode) >= 0 && !mac(sk, data).SequenceEqual(arqc)) { err = "01"; return null; }
						if (mode == '1' || mode == '2') return e3(sk, xor(arqc, cat(r.b(2), new byte[6])));
						return mode == '3' || mode == '4' ? mac(sk, pad80(cat(arqc, r.b(4)))).Take(4).ToArray() : null;
					}
				case "JS": // UnionPay ARQC verification / ARPC
					{
						char mode = r.c();
						r.c();
						byte[] card = cardKey(r.key(), r.b(8)), atc = r.b(2);
						bool padded = r.c() != '0';
						byte[] data = r.b(r.hex(4));
						r.sep();
						byte[] arqc = r.b(8), sk = upiKey(card, atc);
						if (mode != '2' && !mac(sk, padded ? data : pad80(data)).SequenceEqual(arqc)) { err = "01"; return null; }
						return mode == '0' ? null : e3(sk, xor(arqc, cat(r.b(2), new byte[6])));
					}
				case "KU": // script MAC (+ PIN change block in mode 4): Visa/Amex session keys from the ATC, M/Chip from the ARQC
					{
						char mode = r.c();
						bool mc = r.c() == '1';
						byte[] smi = r.key(), pp = r.b(8), blk = r.b(8), data = r.b(r.hex(4)), pin = null;
						r.sep();
						if (mode == '4')
						{
							byte[] smc = r.key(), blk2 = r.b(8);
							int off = r.hex(4);
							byte[] pinBlock = r.b(r.hex(4));
							r.sep();
							r.c();
							byte[] zpk = r.key();
							r.a(2);
							string dest = r.a(2), pan = r.a(12);
							byte[] ac = r.left() >= 33 ? cardKey(r.key(), pp) : null;
							pin = encPin(dest, pinOf(zpk, pinBlock, pan), scriptKey(mc, cardKey(smc, pp), blk2), ac, false);
							data = insert(data, off, pin);
						}
						return macReply(scriptKey(mc, cardKey(smi, pp), blk), data, pin);
					}
				case "KY": // script MAC (+ PIN block): scheme 0 Visa (ATC), 5/6/7 EMV common session keys from the ARQC
					{
						char mode = r.c(), s = r.c();
						byte[] smi = r.key();
						if (s != '0' && s < '5') { err = "68"; return null; } // EMV2000 tree SKD: not derived here
						if (s == '0') r.b(16);
						byte[] pp = s == '7' ? r.panPsnB() : r.b(8);
						if (s == '0') r.c();
						byte[] blk = s == '0' ? cat(new byte[6], r.b(2)) : r.b(8), data = r.b(r.hex(4)), pin = null;
						r.sep();
						if (mode == '4')
						{
							byte[] smc = r.key();
							int off = r.hex(4);
							byte[] pinBlock = r.b(r.hex(4));
							r.sep();
							r.c();
							byte[] zpk = r.key();
							r.a(2);
							string dest = r.a(2), pan = r.a(12);
							byte[] ac = r.left() >= 33 ? cardKey(r.key(), pp) : null;
							// MIR: the data ends with the "87 11 01" header CryptoClass builds for a 16-byte enciphered PIN
							bool mir = data.Length >= 3 && data[data.Length - 3] == 0x87 && data[data.Length - 2] == 0x11 && data[data.Length - 1] == 0x01;
							pin = encPin(dest, pinOf(zpk, pinBlock, pan), scriptKey(s != '0', cardKey(smc, pp), blk), ac, mir);
							data = insert(data, off, pin);
						}
						return macReply(scriptKey(s != '0', cardKey(smi, pp), blk), data, pin);
					}
				case "JU": // UnionPay script MAC (+ PIN block in mode 4)
					{
						char mode = r.c();
						r.c();
						byte[] smi = r.key(), pp = r.b(8), atc = r.b(2), pin = null;
						r.c();
						byte[] data = r.b(r.hex(4));
						r.sep();
						if (mode == '4')
						{
							byte[] smc = r.key();
							int off = r.hex(4);
							r.c();
							byte[] zpk = r.key();
							r.a(2);
							string pan = r.a(12), dest = r.a(2);
							byte[] pinBlock = r.b(r.hex(4)), enc = cardKey(smc, pp);
							pin = encPin(dest, pinOf(zpk, pinBlock, pan), upiKey(enc, atc), enc, false);
							data = insert(data, off, pin);
						}
						return macReply(upiKey(cardKey(smi, pp), atc), data, pin);
					}
				case "BA": // clear PIN (F-padded) + account number 12 -> PIN under LMK (16 hex)
					{
						string rest = r.rest(), pan = rest.Substring(rest.Length - 12);
						return A(X(ecb(lmk, iso0(rest.Substring(0, rest.Length - 12).TrimEnd('F'), pan))));
					}
				case "A0": // generate a ZPK: key under LMK + KCV
					{
						// No request field is read: every A0 gives a new double-length key,
						// whereas payShield takes mode, key type and key scheme from the request.
						byte[] key = new byte[16];
						using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
						key = parity(key);
						return A(ToLmk(key) + kcv(key));
					}
				case "JG": // PIN under LMK -> ISO format 0 PIN block under the ZPK
					{
						byte[] zpk = r.key();
						r.a(2);
						string pan = r.a(12);
						return A(X(ecb(zpk, iso0(pinOf(lmk, H(r.rest()), pan), pan))));
					}
				case "A6": // import a key under ZMK (variants A6/5A on the ZMK's 9th byte for the two halves) to under LMK
					{
						r.a(3);
						byte[] zmk = r.key();
						r.c();
						byte[] enc = H(r.a(32));
						byte[] key = cat(d3(variant(zmk, 0xA6), enc.Take(8).ToArray()), d3(variant(zmk, 0x5A), enc.Skip(8).ToArray()));
						return A(ToLmk(key) + kcv(key));
					}
				case "CY": // verify CVV
					{
						byte[] cvk = r.key();
						string cvv = r.a(3), pan = r.until(';'), data = pan + r.a(4) + r.a(3);
						if (decimalize(X(mac(cvk, H(data.PadRight(32, '0'))))).Substring(0, 3) != cvv) err = "01";
						return null;
					}
				case "DC": // verify PIN (under TPK / ZPK) against the Visa PVV
				case "EC":
					{
						byte[] pinKey = r.key(), pvk = r.key(), pinBlock = H(r.a(16));
						r.a(2);
						string rest = r.rest(), pan = pan12(rest.Substring(0, rest.Length - 5));
						string tsp = pan.Substring(1) + rest[rest.Length - 5] + pinOf(pinKey, pinBlock, pan).Substring(0, 4);
						if (decimalize(X(e3(pvk, H(tsp)))).Substring(0, 4) != rest.Substring(rest.Length - 4)) err = "01";
						return null;
					}
				case "PM": // verify a PayPass mag-stripe CVC3 (mode 1: IVCVC3 given, mode 3: computed from the track data)
					{
						r.c();
						char mode = r.c();
						byte[] mk = r.key();
						bool optionB = r.c() == 'B';
						string pan = new string(r.until(';').TakeWhile(char.IsDigit).ToArray());
						byte[] kd = cardKey(mk, panPsn(pan + r.a(2), optionB));
						byte[] iv = mode == '1' ? H(r.a(4)) : mac(kd, pad80(r.track())).Skip(6).ToArray();
						string un = r.a(8), atc = r.a(5), cvc3 = r.rest().ToUpper();
						if (X(e3(kd, cat(iv, H(un), H(int.Parse(atc).ToString("X4"))))).Substring(12) != cvc3) err = "01";
						return null;
					}
				default:
					err = "68";
					return null;
			}
		}

		// ---- EMV derivations (as CryptoClass's clear branch) ----
		static byte[] cardKey(byte[] mk, byte[] x) => two(mk, x, not(x));
		static byte[] two(byte[] k, byte[] a, byte[] b) => cat(e3(k, a), e3(k, b));
		static byte[] upiKey(byte[] card, byte[] atc) => two(card, cat(new byte[6], atc), cat(new byte[6], not(atc)));

		// script session key: from the ARQC R (R with byte 3 = F0 / 0F), or Visa/Amex: card key XOR (ATC, ~ATC)
		static byte[] scriptKey(bool fromArqc, byte[] card, byte[] blk)
		{
			if (!fromArqc)
				return xor(card, cat(new byte[6], blk.Skip(6).ToArray(), new byte[6], not(blk.Skip(6).ToArray())));
			byte[] a = (byte[])blk.Clone(), b = (byte[])blk.Clone();
			a[2] = 0xF0;
			b[2] = 0x0F;
			return two(card, a, b);
		}

		// PAN‖PSN digits -> 8-byte block: option A (right-most 16, left-padded with 0), option B (PAN > 16 digits) SHA-1
		public static byte[] panPsn(string d, bool optionB)
		{
			if (d.Length % 2 != 0) d = "0" + d;
			if (optionB && d.Length - 2 > 16)
				using (SHA1 sha = SHA1.Create()) return H(decimalize(X(sha.ComputeHash(H(d)))).Substring(0, 16));
			return H(d.Length > 16 ? d.Substring(d.Length - 16) : d.PadLeft(16, '0'));
		}

		// enciphered PIN for the card: "34" ISO 2 block (MIR: + 80.. pad, CBC), "41"/"22" Visa/UPI: 08‖(PIN field ⊕ key bytes 5-8)‖80..
		static byte[] encPin(string dest, string pin, byte[] sk, byte[] keyPart, bool mir)
		{
			if (dest == "34")
			{
				byte[] b = H(("2" + pin.Length.ToString("X") + pin).PadRight(16, 'F'));
				return mir ? cbc(sk, cat(b, H("8000000000000000"))) : e3(sk, b);
			}
			byte[] x = xor(H(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F')), cat(new byte[4], parity(keyPart).Skip(4).Take(4).ToArray()));
			return ecb(sk, cat(H("08"), x, H("80000000000000")));
		}

		// MAC reply: MAC 8B, then (mode 4) PIN length 4H + enciphered PIN; the MAC covers the data with the PIN inserted
		static byte[] macReply(byte[] sk, byte[] data, byte[] pin) => cat(mac(sk, pad80(data)), pin == null ? new byte[0] : cat(A(pin.Length.ToString("X4")), pin));
		static byte[] insert(byte[] data, int off, byte[] x) => cat(data.Take(off).ToArray(), x, data.Skip(off).ToArray());

		static byte[] iso0(string pin, string pan12) => xor(H(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F')), H("0000" + pan12));
		static string pinOf(byte[] key, byte[] block, string pan12)
		{
			string s = X(xor(d3(key, block), H("0000" + pan12)));
			return s.Substring(2, Convert.ToInt32(s.Substring(1, 1), 16));
		}
		// account number as Encoder.comEncClPinBA takes it: up to 'F', without the check digit, right-most 12
		static string pan12(string pan)
		{
			pan = pan.Split('F')[0];
			pan = pan.Substring(0, pan.Length - 1);
			return pan.Length >= 12 ? pan.Substring(pan.Length - 12) : pan.PadLeft(12, '0');
		}
		static string decimalize(string hex) => new string(hex.Where(char.IsDigit).Concat(hex.Where(c => c >= 'A' && c <= 'F').Select(c => (char)(c - 'A' + '0'))).ToArray());

		// ---- keys under the test LMK ----
		public static string ToLmk(byte[] key) => "U" + X(ecb(lmk, key));
		static byte[] fromLmk(string u) => ecb(lmk, H(u.Substring(1)), false);
		static string kcv(byte[] key) => X(e3(key, new byte[8])).Substring(0, 6);
		static byte[] variant(byte[] k, int v) { byte[] r = (byte[])k.Clone(); r[8] ^= (byte)v; return r; }
		static byte[] parity(byte[] k) => k.Select(x => (byte)(Convert.ToString(x, 2).Count(c => c == '1') % 2 == 0 ? x ^ 1 : x)).ToArray();

		// ---- DES (OpenSSL libcrypto; no weak-key refusal), two-key 3DES, ISO 9797-1 MAC algorithm 3 ----
		[DllImport("libcrypto.so.3")] static extern void DES_set_key_unchecked(byte[] key, byte[] schedule);
		[DllImport("libcrypto.so.3")] static extern void DES_ecb_encrypt(byte[] input, byte[] output, byte[] schedule, int enc);
		static byte[] des(byte[] k, int o, byte[] b, bool enc)
		{
			byte[] schedule = new byte[128], r = new byte[8];
			DES_set_key_unchecked(k.Skip(o).Take(8).ToArray(), schedule);
			DES_ecb_encrypt(b, r, schedule, enc ? 1 : 0);
			return r;
		}
		static byte[] e3(byte[] k, byte[] b) => des(k, 0, des(k, 8, des(k, 0, b, true), false), true);
		static byte[] d3(byte[] k, byte[] b) => des(k, 0, des(k, 8, des(k, 0, b, false), true), false);
		static byte[] ecb(byte[] k, byte[] d, bool enc = true) => Enumerable.Range(0, d.Length / 8).SelectMany(i => enc ? e3(k, d.Skip(8 * i).Take(8).ToArray()) : d3(k, d.Skip(8 * i).Take(8).ToArray())).ToArray();
		static byte[] cbc(byte[] k, byte[] d)
		{
			byte[] h = new byte[8], r = new byte[0];
			for (int i = 0; i < d.Length; i += 8) r = cat(r, h = e3(k, xor(h, d.Skip(i).Take(8).ToArray())));
			return r;
		}
		static byte[] mac(byte[] k, byte[] d)
		{
			byte[] h = new byte[8];
			for (int i = 0; i < d.Length; i += 8) h = des(k, 0, xor(h, d.Skip(i).Take(8).Concat(new byte[8]).Take(8).ToArray()), true);
			return des(k, 0, des(k, 8, h, false), true);
		}
		static byte[] pad80(byte[] d) => cat(d, new byte[] { 0x80 }, new byte[7 - d.Length % 8]);

		// ---- bytes ----
		public static byte[] H(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
		static string X(byte[] b) => BitConverter.ToString(b).Replace("-", "");
		static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
		static byte[] cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
		static byte[] xor(byte[] a, byte[] b) => a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
		static byte[] not(byte[] a) => a.Select(x => (byte)~x).ToArray();

		// request reader; 'end' excludes the trailer (0x19 + '0's) and the "%nn" LMK identifier
		class Req
		{
			readonly byte[] m;
			int p, end;
			public Req(byte[] m, int p)
			{
				this.m = m;
				this.p = p;
				end = m.Length;
				for (int i = m.Length - 1; i >= p && (m[i] == '0' || m[i] == 0x19); i--)
					if (m[i] == 0x19) { end = i; break; }
				// The LMK identifier is stripped and then ignored; payShield selects the LMK by
				// it.
				if (end - p >= 3 && m[end - 3] == '%' && char.IsDigit((char)m[end - 2]) && char.IsDigit((char)m[end - 1])) end -= 3;
			}
			public char c() => (char)m[p++];
			public string a(int n) { string s = Encoding.ASCII.GetString(m, p, n); p += n; return s; }
			public byte[] b(int n) { byte[] r = new byte[n]; Array.Copy(m, p, r, 0, n); p += n; return r; }
			public int hex(int n) => Convert.ToInt32(a(n), 16);
			/// <summary>
			/// Keys are decrypted with no parity check; payShield refuses a key whose parity is
			/// wrong.
			/// </summary>
			public byte[] key() => fromLmk(a(33));
			public void sep() { if (c() != ';') throw new FormatException(); }
			public int left() => end - p;
			public string rest() => a(end - p);
			public string until(char d) { int i = Array.IndexOf(m, (byte)d, p); string s = a(i - p); p++; return s; }
			// PAN/PSN length "NN" + PAN‖PSN B + ';' (option B schemes)
			public byte[] panPsnB() { byte[] d = b(int.Parse(a(2))); sep(); return panPsn(X(d), true); }
			// track length (decimal count of hex characters) + track B, followed by UN 8N, ATC 5N and the CVC3 (up to 8 chars)
			public byte[] track()
			{
				for (int k = 1, n; k <= 4 && int.TryParse(Encoding.ASCII.GetString(m, p, k), out n); k++)
				{
					int q = p + k + n / 2;
					if (q + 13 < end && end - q <= 13 + 8 && m.Skip(q).Take(13).All(x => x >= '0' && x <= '9')) { p += k; return b(n / 2); }
				}
				throw new FormatException();
			}
		}
	}
}
