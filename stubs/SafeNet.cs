// Stand-in for the SafeNet HSM reached through Global.cryptographia.safeNetNow (typeKeys "sf"). The code shows no
// SafeNet wire protocol (no host commands, framing or socket code), so this class keeps the members CryptoClass uses
// and computes every result locally with 3DES on the clear keys given, as CryptoClass's clear-key branch does.
// Keys travel in the clear; the session KEK from getKEK is accepted by dern/trxr/mac2 but wraps nothing.
using System.Security.Cryptography;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
	public class SafeNet
	{
		public string name;
		public string adress;
		public string port;
		public object stream;
		private readonly string kek = newKek();

		public SafeNet(string name, string adress, string port, string var, string protocol, string lmkId, string macLen) : this(adress, port)
		{
			this.name = name;
		}

		public SafeNet(string adress, string port)
		{
			this.adress = adress;
			this.port = port;
		}

		/// <summary>ключ карты / сессионный ключ: 3DES-ECB двух блоков данных</summary>
		public string calcCardKey(string key, string data, out TreeNode tree) => show("calcCardKey", key, data, ecb(key, data), out tree);

		/// <summary>шифрование 3DES-CBC (IV 0): PIN-блок, ARPC</summary>
		public string dcrp(string key, string data, out TreeNode tree) => show("dcrp", key, data, hex(CryptoPublic.EncryptDataSymmetric(bytes(key), bytes(data), CipherMode.CBC, null)), out tree);

		/// <summary>retail MAC; flag "1000" - дополнение как у криптограммы по RID (Visa/Amex), "0000" - 80 00..</summary>
		public string calcMac(string key, string data, string flag, out TreeNode tree) => show("calcMac " + flag, key, data, mac(key, flag[0] == '1' ? Global.add80(data, Global.cryptographia.rid) : Global.add80(data)), out tree);

		public string getKEK() => kek;

		/// <summary>ключ карты (Visa/Amex MAC)</summary>
		public string dern(string key, string kek, string data, out TreeNode tree) => show("dern", key, data, ecb(key, data), out tree);

		/// <summary>сессионный ключ Visa/Amex: ключ карты XOR (ATC, ~ATC)</summary>
		public string trxr(string key, string kek, string data, out TreeNode tree)
		{
			byte[] k = bytes(key), d = bytes(data);
			for (int i = 0; i < k.Length; i++) k[i] ^= d[i];
			return show("trxr", key, data, hex(k), out tree);
		}

		/// <summary>MAC скрипта Visa/Amex: retail MAC по данным с 80 00..</summary>
		public string mac2(string key, string kek, string data, out TreeNode tree) => show("mac2", key, data, mac(key, Global.add80(data)), out tree);

		private static string newKek()
		{
			byte[] k = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(k);
			return hex(k);
		}
		private static string ecb(string key, string data) => hex(CryptoPublic.EncryptDataSymmetric(bytes(key), bytes(data), CipherMode.ECB, null));
		private static string mac(string key, string data) => hex(CryptoPublic.EncryptDataSymmetric18(bytes(key), bytes(data), null));
		private static byte[] bytes(string hexStr) => EMWCheckKNew2018.Functions.HexStringToByteArray(hexStr);
		private static string hex(byte[] data) => EMWCheckKNew2018.Functions.ByteArrayToHexString(data);

		private static string show(string op, string key, string data, string result, out TreeNode tree)
		{
			tree = new TreeNode("SafeNet: " + op);
			tree.ImageIndex = 5;
			tree.Nodes.Add(new TreeNode("Ключ".PadRight(38) + ": " + key));
			tree.Nodes.Add(new TreeNode("Данные".PadRight(38) + ": " + data));
			tree.Nodes.Add(new TreeNode("Результат".PadRight(38) + ": " + result));
			return result;
		}
	}
}
