using System;
using System.Linq;
using System.Windows.Forms;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
	/// <summary>
	/// Each instance describes one HSM endpoint and how its frames are framed. The public string
	/// fields are read again on every call, so changing lenZ, lenT, lmkID or protocol between calls
	/// changes the next frame built and the way its reply is cut.
	/// </summary>
	public class Encoder
	{
		public string name;
		public string adress;
		/// <summary>
		/// Kept as text and converted with Convert.ToInt32 at each connect. A non-numeric value
		/// throws inside receiveCom's try block, so it shows up as the "HSM not responding" message
		/// box and a failed node rather than escaping to the caller.
		/// </summary>
		public string port;
		public string type;
		/// <summary>
		/// Only the exact value "TCP" opens a connection in receiveCom. With any other value
		/// receiveCom returns null and leaves its out TreeNode null, because no case of its switch
		/// matches.
		/// </summary>
		public string protocol;
		/// <summary>
		/// When non-empty, every builder except checkHSM appends "%" plus this id left-padded with
		/// '0' to two characters, just before the trailer. For example "2" becomes "%02" and "12"
		/// stays "%12". When empty, nothing is appended.
		/// </summary>
		public string lmkID;
		/// <summary>
		/// Number of '0' characters sent as the message header. receiveCom also skips lenZ + 2
		/// characters of each reply, and parseResponse uses lenZ to find binary fields in the raw
		/// buffer. All three uses must agree with the header length the HSM actually echoes.
		/// </summary>
		public string lenZ;
		/// <summary>
		/// The string "0" disables the trailer. Any other value is parsed as a count, and the
		/// trailer becomes the 0x19 character followed by that many '0' characters. For example "3"
		/// gives four trailer bytes.
		/// </summary>
		public string lenT;
		/// <summary>
		/// Read only by the PIN-change parts of the MAC builders. "0" lets typeKey pick the source
		/// key type. Any other value always sends type "0" followed by the key as a ZPK.
		/// </summary>
		public string auto;
		/// <summary>
		/// Width, in characters, to which comEncClPinBA right-pads the clear PIN with 'F'.
		/// </summary>
		public string lenP;
		/// <summary>
		/// Compared against the literal labels "Ключ ZPK", "Ключ ZMK" and "Ключ TPK". When auto is
		/// "0" and typeKey matches none of them, the MAC builders append neither a key type nor a
		/// key.
		/// </summary>
		public string typeKey;
		public string clearKey;
		/// <summary>
		/// The key string comA6 places right after "A6001" as the key under which the second key is
		/// imported.
		/// </summary>
		public string hsmKey;
		public string psi;
		public string lenm;
		/// <summary>
		/// Holds the value the user typed into an EnterField dialog for the response code, ARC or
		/// CSU field. It is null until the first prompt. From then on comKQ, comKW and comJS reuse
		/// it on this instance without asking again, whichever RID or method set it first.
		/// </summary>
		public string arc;

		/// <summary>
		/// Width of the label column in tree nodes. The builders pad labels to pad - 4 (36) and
		/// continuation rows to pad - 6 (34). parseResponse narrows it by 4 while it builds its
		/// nodes and restores it before returning.
		/// </summary>
		private int pad = 40;

		/// <summary>
		/// Copies every configuration value as given. Nothing is validated or parsed here; numeric
		/// fields such as port, lenZ, lenT and lenP are converted only when a command uses them.
		/// </summary>
		public Encoder(string name, string adress, string port, string type, string protocol, string lmkID, string lenZ, string lenT, string auto, string lenP, string typeKey, string clearKey, string hsmKey, string psi, string lenm)
		{
			this.name = name;
			this.adress = adress;
			this.port = port;
			this.protocol = protocol;
			this.type = type;
			this.lenZ = lenZ;
			this.lenT = lenT;
			this.lmkID = lmkID;
			this.auto = auto;
			this.lenP = lenP;
			this.typeKey = typeKey;
			this.clearKey = clearKey;
			this.hsmKey = hsmKey;
			this.psi = psi;
			this.lenm = lenm;
			// Starting with arc null makes the first command that needs the response code value
			// open the input dialog.
			arc = null;
		}

		/// <summary>
		/// Same as the full constructor but without lenm, which keeps its default of null.
		/// </summary>
		public Encoder(string name, string adress, string port, string type, string protocol, string lmkID, string lenZ, string lenT, string auto, string lenP, string typeKey, string clearKey, string hsmKey, string psi)
		{
			this.name = name;
			this.adress = adress;
			this.port = port;
			this.protocol = protocol;
			this.type = type;
			this.lenZ = lenZ;
			this.lenT = lenT;
			this.lmkID = lmkID;
			this.auto = auto;
			this.lenP = lenP;
			this.typeKey = typeKey;
			this.clearKey = clearKey;
			this.hsmKey = hsmKey;
			this.psi = psi;
			arc = null;
		}

		/// <summary>
		/// Sends one complete frame (length prefix included) and returns the parsed result. That
		/// result is the reply text for "B3", otherwise whatever parseResponse extracts. The method
		/// returns null on any failure. outTree receives the parse tree, or a failure node when an
		/// exception occurs.
		/// </summary>
		public string receiveCom(string comRet, byte[] data, out TreeNode outTree)
		{
			// outTree stays null on the "B3" path and for an unhandled protocol; only
			// parseResponse or the catch block assign it.
			outTree = null;
			string resp = null;
			string reply = "";
			// The buffer starts at 256 bytes and doubles while reading. It is also handed as-is to
			// parseResponse, which copies binary fields out of it by absolute offset, so it must
			// still hold the length prefix at index 0.
			Byte[] buffer = new Byte[256];

			// Only TCP is implemented; with no matching case the method falls through to return
			// null.
			switch (protocol)
			{
				case "TCP":
					#region tcp
					try
					{
						// Создаем TcpClient соединение
						System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
						// Подсоединение к Хосту
						client.Connect(adress, System.Convert.ToInt32(port));
						// Возвращаем данные
						System.Net.Sockets.NetworkStream Stream = client.GetStream();

						// The caller has already placed the two-byte length in front, so the whole
						// frame goes out in one write.
						Stream.Write(data, 0, data.Length);
						System.Text.StringBuilder myReadBuffer = new System.Text.StringBuilder();

						// ответ может прийти частями: читается до длины из его первых двух байт
						int total = 0, numberOfBytesRead;
						do
						{
							// When the buffer is exactly full the next read would have no room, so
							// it doubles first (256 to 512 to 1024 …) while keeping the bytes
							// already read.
							if (total == buffer.Length) Array.Resize(ref buffer, 2 * buffer.Length);
							// Each read appends after the bytes already received, because the HSM
							// may deliver the reply in several TCP segments.
							numberOfBytesRead = Stream.Read(buffer, total, buffer.Length - total);
							total += numberOfBytesRead;
						}
						while (numberOfBytesRead > 0 && (total < 2 || total < 2 + (buffer[0] << 8 | buffer[1])));
						// The whole received range is decoded as UTF-8, including the two binary
						// length bytes, which become the first characters of the text.
						myReadBuffer.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, total));

						reply = myReadBuffer.ToString();
						// Skipping lenZ + 2 characters removes the length prefix and the echoed
						// header, leaving the two-character response code first. With lenZ 4, text
						// that begins with the length characters, then "0000BB00" becomes "BB00…".
						reply = Global.SubstringN(reply, System.Convert.ToInt32(lenZ) + 2);
						// A new connection is made and closed for each command; nothing is kept
						// open between calls.
						Stream.Close();
						client.Close();

						// The "B3" status reply is checked here and not in parseResponse, so it
						// produces message boxes instead of tree nodes.
						if (comRet != "B3")
						{
							resp = parseResponse(comRet, reply, buffer, out outTree);
						}
						else
						{
							// Success needs non-empty text whose first two characters are the code
							// "B3".
							if (((reply != null) && (reply != "")) && (Global.SubstringN(reply, 0, 2) == "B3"))
							{
								MessageBox.Show("HSM найден!", "Сообщение");
								// The unparsed remainder is returned only so that checkHSM can
								// treat a non-null result as success.
								resp = reply;
							}
							else
							{
								MessageBox.Show("HSM не найден!", "Внимание!");
							}
						}
					}
					catch (Exception exception)
					{
						// Any failure lands here with resp still null: bad port text, refused
						// connection, a read error, or an exception thrown from parseResponse. The
						// full exception text is shown to the user.
						MessageBox.Show("Возможно, HSM не отвечает\r\n\r\n" + exception.ToString(), "Внимание!");
						// ImageIndex 1 marks failure nodes throughout this class, and 0 marks
						// success.
						outTree = new TreeNode("[Failed] Возможно, HSM не отвечает");
						outTree.ImageIndex = 1;
					}
					break;
					#endregion
			}
			// The result is null for a non-TCP protocol, an exception, a failed "B3" check, or
			// when parseResponse found nothing to return.
			return resp;
		}

		/// <summary>
		/// Interprets a reply whose header is already stripped. comRet is the expected response
		/// code, message is the text starting with that code, and replyBytes is the raw receive
		/// buffer with the length prefix. The method returns the extracted value, "" for a passed
		/// verification, "ERROR" for a failed one, or null otherwise.
		/// </summary>
		private string parseResponse(string comRet, string message, byte[] replyBytes, out TreeNode outTree)
		{
			// The narrower pad indents the response labels by 4 relative to the command labels. It
			// is restored at the end, and there is no return in between, so the field is unchanged
			// after every call that does not throw.
			pad -= 4;
			string resp = null;
			// The root node always exists, even for an unexpected reply, so callers can add it to
			// their own tree.
			outTree = new TreeNode("Разбор ответа");
			outTree.ImageIndex = 0;
			// The reply is parsed field by field only when its first two characters equal the
			// expected response code.
			if (Global.SubstringN(message, 0, 2) == comRet)
			{
				Byte[] field;
				TreeNode cwn = new TreeNode("Ответ HSM".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 0, 2));
				outTree.Nodes.Add(cwn);
				#region BB - ENCRYPT CLEAR PIN WITH PINENCRKEY
				switch (comRet)
				{
					case "BB":
						string encryptedPin;
						// The error code is the two characters right after the response code; "00"
						// means no error.
						switch (Global.SubstringN(message, 2, 2))
						{
							case "00":	// No error
								cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
								cwn.ImageIndex = 0;
								outTree.Nodes.Add(cwn);
								// Everything after the error code is taken as the encrypted PIN,
								// to the end of the text.
								encryptedPin = Global.SubstringN(message, 4);
								cwn = new TreeNode("Зашифрованный PIN".PadRight(pad, ' ') + ": " + encryptedPin);
								outTree.Nodes.Add(cwn);
								resp = encryptedPin;
								break;
							case "17":
								// Error "17" gets its own explanatory text (HSM not in authorised
								// state); like every other failure here it stops the run.
								cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2) + "   - HSM не находится в авторизованном режиме");
								cwn.ImageIndex = 1;
								outTree.Nodes.Add(cwn);
								// Global.stopRun is set on every error branch of the switch, which
								// lets the rest of the program halt a sequence of commands after
								// an HSM error.
								Global.stopRun = true;
								break;
							default:
								cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
								cwn.ImageIndex = 1;
								outTree.Nodes.Add(cwn);
								Global.stopRun = true;
								break;
						}
						break;
					#endregion
					#region A7 - IMPORT A KEY
					case "A7":
						string zpk;
						if (Global.SubstringN(message, 2, 2) == "00")
						{	// No error
							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);
							// Takes a fixed 33 characters after the error code as the key.
							zpk = Global.SubstringN(message, 4, 33);
							cwn = new TreeNode("Ключ ZPK".PadRight(pad, ' ') + ": " + zpk);
							outTree.Nodes.Add(cwn);
							resp = zpk;
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
						}
						break;
					#endregion
					#region A1 - GENERATE A KEY
					case "A1":
						string generatedKey;
						if (Global.SubstringN(message, 2, 2) == "00")
						{	// No error
							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);
							// Drops the last 6 characters along with the first 4. Example: a
							// 45-character message yields characters 4 through 38, a 35-character
							// key.
							generatedKey = Global.SubstringN(message, 4, message.Length - 4 - 6);
							cwn = new TreeNode("Сгенерированный ключ".PadRight(pad, ' ') + ": " + generatedKey);
							outTree.Nodes.Add(cwn);
							resp = generatedKey;
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
						}
						break;
					#endregion
					#region JH - TRANSLATE A PIN FROM LMK TO ZPK KEY
					case "JH":
						string pinBlock;
						if (Global.SubstringN(message, 2, 2) == "00")
						{	// No errors

							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);
							// The PIN block is the 16 characters after the error code.
							pinBlock = Global.SubstringN(message, 4, 16);
							cwn = new TreeNode("PINBLOCK".PadRight(pad, ' ') + ": " + pinBlock);
							outTree.Nodes.Add(cwn);
							resp = pinBlock;
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
						}
						break;
					#endregion
					#region KV/KZ/JT/JV - MAC RESPONSES
					case "KV":
					case "KZ":
					case "JV":
					case "JT":
						string replyData;
						if (Global.SubstringN(message, 2, 2) == "00")
						{
							// These results are binary bytes, which the UTF-8 text in message may
							// not carry faithfully, so they are copied from the raw buffer
							// instead.
							field = new Byte[28];
							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);
							// Offset lenZ + 6 skips 2 length bytes, the lenZ header, 2
							// response-code bytes and 2 error-code bytes. With lenZ 4 the copy
							// starts at index 10 and takes 28 bytes, giving 56 hex digits.
							Array.Copy(replyBytes, System.Convert.ToInt32(lenZ) + 6, field, 0, 28);
							replyData = Functions.ByteArrayToHexString(field);
							// The reply's own length minus the header and the 4 code bytes is the
							// number of payload bytes, doubled to get hex digits. Example: lenZ 4
							// and a length prefix of 0x0010 (16) give 2 × (16 − 4 − 4) = 16.
							int lenData = 2 * ((replyBytes[0] << 8 | replyBytes[1]) - System.Convert.ToInt32(lenZ) - 4);
							if (replyData.Length > lenData)
							{
								// The 56-digit hex is cut to the real payload, so bytes beyond the
								// reply's end that are still in the buffer are dropped. In the
								// example above that leaves 16 digits (8 bytes).
								replyData = Global.SubstringN(replyData, 0, lenData);
								if ((replyData.Length % 2) != 0)
								{
									replyData = replyData + "0";
								}
							}
							cwn = new TreeNode("Полученные данные".PadRight(pad, ' ') + ": " + replyData);
							outTree.Nodes.Add(cwn);
							resp = replyData;
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
						}
						break;
					#endregion
					#region CZ - VERIFY CARD VERIFICATION CODE (VISA)
					case "CZ":
						if (Global.SubstringN(message, 2, 2) == "00")
						{
							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);

							cwn = new TreeNode("CVV верен".PadRight(pad, ' '));
							outTree.Nodes.Add(cwn);
							// For verify commands the empty string means success and "ERROR" means
							// the HSM rejected the value. A null result therefore still signals a
							// missing or unexpected reply.
							resp = "";
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
							resp = "ERROR";
						}
						break;
					#endregion
					#region DD/ED - VERIFY TERMINAL PIN USING THE VISA METHOD
					case "DD":
					case "ED":
						if (Global.SubstringN(message, 2, 2) == "00")
						{
							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);

							cwn = new TreeNode("PVV верен".PadRight(pad, ' '));
							outTree.Nodes.Add(cwn);
							resp = "";
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
							resp = "ERROR";
						}
						break;
					#endregion
					#region PN - VERIFY CARD VERIFICATION CODE (MC)
					case "PN":
						if (Global.SubstringN(message, 2, 2) == "00")
						{
							cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 0;
							outTree.Nodes.Add(cwn);

							cwn = new TreeNode("CVC3 верен".PadRight(pad, ' '));
							outTree.Nodes.Add(cwn);
							resp = "";
						}
						else
						{
							cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
							cwn.ImageIndex = 1;
							outTree.Nodes.Add(cwn);
							Global.stopRun = true;
							resp = "ERROR";
						}
						break;
					#endregion
					#region DEFAULT - KR/KX
					default:
						// The default branch covers KR and KX replies and any other matching code
						// not listed above. All of them are read as 8 binary bytes after the error
						// code.
						field = new Byte[8];
						switch (Global.SubstringN(message, 2, 2))
						{
							case "00":
								cwn = new TreeNode("Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
								cwn.ImageIndex = 0;
								outTree.Nodes.Add(cwn);
								// The offset is the same lenZ + 6 as above; the 8 bytes become 16
								// hex digits, returned as the IAUD.
								Array.Copy(replyBytes, System.Convert.ToInt32(lenZ) + 6, field, 0, 8);
								string iaud = Functions.ByteArrayToHexString(field);
								cwn = new TreeNode("Рассчитанный IAUD".PadRight(pad, ' ') + ": " + iaud);
								outTree.Nodes.Add(cwn);
								resp = iaud;
								break;
							case "01":
								cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
								cwn.ImageIndex = 1;
								outTree.Nodes.Add(cwn);
								// On error "01" the 8 bytes are copied from lenZ + 4, two bytes
								// earlier than on the success path, and shown as the computed
								// cryptogram.
								Array.Copy(replyBytes, System.Convert.ToInt32(lenZ) + 4, field, 0, 8);
								cwn = new TreeNode("Посчитанная криптограмма".PadRight(pad, ' ') + ": " + Functions.ByteArrayToHexString(field));
								outTree.Nodes.Add(cwn);
								Global.stopRun = true;
								break;
							default:
								cwn = new TreeNode("[Failed] Код ошибки".PadRight(pad, ' ') + ": " + Global.SubstringN(message, 2, 2));
								cwn.ImageIndex = 1;
								outTree.Nodes.Add(cwn);
								Global.stopRun = true;
								break;
						}
						break;
						#endregion
				}
			}
			else if (comRet == "CV")
			{
				// This branch is reached only when the first two characters differ from comRet. So
				// for "CV" the response code itself goes unchecked, only the error code is read,
				// and no tree nodes are added.
				if (Global.SubstringN(message, 2, 2) == "00")
				{
					// On success the 6 characters after the error code are returned.
					resp = Global.SubstringN(message, 4, 6);
				}
				else
				{
					// On failure the two-character error code is returned in place of a null, so
					// the caller gets text either way.
					resp = Global.SubstringN(message, 2, 2);
				}
			}
			else
			{
				// Any reply that matches neither the expected code nor the "CV" special case is
				// shown in full as invalid, and null is returned.
				TreeNode cwn = new TreeNode("Неверный ответ от HSM: " + message);
				cwn.ImageIndex = 1;
				outTree.Nodes.Add(cwn);
			}
			// Undoes the earlier narrowing so the next command's labels use the full width again.
			pad += 4;
			return resp;
		}

		/// <summary>
		/// Sends the minimal status request "B2" and reports whether a "B3" reply came back. It is
		/// the only builder that adds no LMK id and records no command tree; receiveCom shows a
		/// found / not-found message box.
		/// </summary>
		public bool checkHSM()
		{
			string command = "";
			byte[] h_Data = null;
			int position;

			// The header is lenZ '0' characters; "0" + command repeated lenZ times, so lenZ 4
			// gives "0000".
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			command += "B2";
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			// "00".Length / 2 is 1, so this appends the four ASCII characters "0001", a hex length
			// for the single byte that follows.
			bytes = System.Text.Encoding.UTF8.GetBytes((("00".Length / 2).ToString("X4")));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			// That single byte is 0x00, sent as binary and not as text.
			bytes = Functions.HexStringToByteArray("00");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			if (lenT != "0")
			{
				// Trailer: the 0x19 character followed by lenT zeros. The whole block is skipped
				// when lenT is the string "0".
				string trailer = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					trailer = trailer + "0";
				bytes = System.Text.Encoding.UTF8.GetBytes(trailer);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			// The length prefix is the frame length as four uppercase hex digits turned into two
			// bytes. Example: lenZ 4 and no trailer give 4 + 2 + 4 + 1 = 11 bytes, so "000B"
			// becomes 0x00 0x0B.
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			TreeNode comTree;
			// The result is true only when the reply started with "B3"; the tree node from
			// receiveCom is discarded.
			return receiveCom("B3", h_Data, out comTree) != null;
		}

		/// <summary>
		/// Builds the KQ cryptogram command from commandCode (code, mode digit and scheme digit),
		/// the AC key and the card data, and sends it expecting "KR". The IAUD hex (or null) comes
		/// back through iAUD, and outTree collects one node per field plus the response tree.
		/// </summary>
		public void comKQ(string commandCode, string rid, string des, string atc, string un, string dataC, string crypt, Tree.ClearKeyNow keySet, out string iAUD, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета криптограммы (KQ)");
			byte[] h_Data = null;
			int position;
			#region Формирование команды
			// Header of lenZ '0' characters; it is also displayed as the first field node.
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			// The text part of the frame is header + the four-character commandCode +
			// keySet.keyAC. Everything after it is appended as raw bytes.
			command = command + commandCode + keySet.keyAC;
			cwn = new TreeNode("Команда                        ".PadRight(pad - 4) + ": " + (Global.SubstringN(commandCode, 0, 2)).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 0, 2)))));
			outTree.Nodes.Add(cwn);
			string buf1 = "";
			// The third character of commandCode is the mode digit. An unknown digit gets the bare
			// label "Unknown", without the padding and colon that known modes have.
			switch (Global.SubstringN(commandCode, 2, 1))
			{
				#region mode
				case "0":
					buf1 = "ARQC verification              ".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "ARQC & ARPC                    ".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "ARPC                           ".PadRight(pad - 4) + ": ";
					break;
				case "3":
					buf1 = "ARQC & DD MAC Verification     ".PadRight(pad - 4) + ": ";
					break;
				case "4":
					buf1 = "ARQC & DD MAC Ver. & ARPC      ".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
					#endregion
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 2, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 2, 1)))));
			outTree.Nodes.Add(cwn);
			buf1 = "";
			// The fourth character of commandCode is the scheme digit, labelled the same way.
			switch (Global.SubstringN(commandCode, 3, 1))
			{
				#region scheme
				case "0":
					buf1 = "Visa VIS                       ".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "MasterCard M/Chip              ".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "American Express AEIPS         ".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
					#endregion
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 3, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 3, 1)))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Используемый ключ              ".PadRight(pad - 4) + ": " + keySet.keyAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyAC))));
			outTree.Nodes.Add(cwn);
			// Encodes the text part; the offset of the next byte is tracked from here on.
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			// des is sent as packed hex bytes exactly as given. Unlike comKW, an odd-length string
			// is not padded here.
			cwn = new TreeNode("PAN + PSN                     ".PadRight(pad - 4) + ": " + des.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(des))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(des);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + atc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(atc))));
			outTree.Nodes.Add(cwn);
			// ATC is sent as packed hex bytes.
			bytes = Functions.HexStringToByteArray(atc);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("UN                             ".PadRight(pad - 4) + ": " + un.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(un))));
			outTree.Nodes.Add(cwn);
			// The unpredictable number is sent as packed hex bytes.
			bytes = Functions.HexStringToByteArray(un);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			// This node shows dataC's byte count before Global.add80 has run on it.
			cwn = new TreeNode("Длинна данных                  ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X2")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X2"))))));
			outTree.Nodes.Add(cwn);
			// Global.add80 rewrites dataC using the RID before the length and data are sent.
			dataC = Global.add80(dataC, rid);
			// The length sent is two uppercase hex digits of the byte count after add80. Example:
			// 58 hex digits make 29 bytes, sent as "1D".
			bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X2"));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Данные для расчета");
			string buf6 = dataC;
			string buf7 = Functions.ByteArrayToHexString(Functions.HexStringToByteArray(dataC));
			// Long data is shown as child rows of 32 hex digits (16 bytes) each. Example: 70
			// digits give rows of 32, 32 and 6 characters. Data of 32 digits or fewer gets a
			// single labelled line instead.
			if (buf6.Length > 32)
			{
				while (buf6 != "")
				{
					if (buf6.Length > 32)
					{
						TreeNode buf8 = new TreeNode("                             ".PadRight(pad - 6) + ": " + Global.SubstringN(buf6, 0, 32).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Global.SubstringN(buf7, 0, 32)));
						// Both the original and the normalised hex copies advance together so that
						// each row's text and HEX column stay aligned.
						buf6 = Global.SubstringN(buf6, 32);
						buf7 = Global.SubstringN(buf7, 32);
						cwn.Nodes.Add(buf8);
					}
					else
					{
						TreeNode buf8 = new TreeNode("                             ".PadRight(pad - 6) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
						cwn.Nodes.Add(buf8);
						buf6 = "";
					}
				}
			}
			else
			{
				// Short data replaces the parent node with a single line; the "Данные для расчета"
				// node created above is discarded.
				cwn = new TreeNode("Данные для расчета             ".PadRight(pad - 4) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
			}
			outTree.Nodes.Add(cwn);
			// The bytes sent are dataC after add80.
			bytes = Functions.HexStringToByteArray(dataC);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                    ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			// A ";" separates the transaction data from the card cryptogram.
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Криптограмма с карты          ".PadRight(pad - 4) + ": " + crypt.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(crypt))));
			outTree.Nodes.Add(cwn);
			// The card cryptogram is sent as packed hex bytes.
			bytes = Functions.HexStringToByteArray(crypt);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			EnterField ef;
			// Only RIDs A000000004 and A000000003 append an extra field; any other RID sends
			// nothing here.
			switch (rid)
			{
				case "A000000004":
					// The first time, the user is asked for the value, with a preset default in
					// the dialog. The answer is stored in arc, so later calls on this instance
					// skip the prompt.
					if (arc == null)
					{
						ef = new EnterField(null, "arp0010");
						ef.ShowDialog();
						bytes = Functions.HexStringToByteArray(ef.newName);
						arc = ef.newName;
					}
					else
					{
						// Reuses the cached value, which may have been entered during an earlier
						// comKQ, comKW or comJS call.
						bytes = Functions.HexStringToByteArray(arc);
					}
					cwn = new TreeNode("ARPC Response Code             ".PadRight(pad - 4) + ": " + (arc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(arc)))));
					outTree.Nodes.Add(cwn);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
				case "A000000003":
					// For RID A000000003 the value is appended only when Global.CVN.valTag is "0A"
					// or "11"; for any other tag nothing is appended.
					string tagbuf = Global.CVN.valTag;
					if (tagbuf == "0A" || tagbuf == "11")
					{
						if (arc == null)
						{
							ef = new EnterField(null, "arc3030");
							ef.ShowDialog();
							bytes = Functions.HexStringToByteArray(ef.newName);
							arc = ef.newName;
						}
						else
						{
							bytes = Functions.HexStringToByteArray(arc);
						}
						cwn = new TreeNode("ARC                            ".PadRight(pad - 4) + ": " + (arc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(arc)))));
						outTree.Nodes.Add(cwn);
						Array.Resize(ref h_Data, position + bytes.Length);
						bytes.CopyTo(h_Data, position);
						position += bytes.Length;
					}
					break;
			}
			string buf2;
			// LMK id "%NN" follows the command-specific fields.
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                         ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			// The trailer is the last part of the body, after the LMK id.
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                          ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			// The total length is known only now, so its node is inserted at index 0 to appear
			// first in the tree, although it was built last.
			cwn = new TreeNode("Общая длина команды            ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			// The body length as four hex digits becomes the two-byte big-endian prefix, for
			// example 75 bytes giving 0x00 0x4B. Lengths up to 65535 fit in those two bytes.
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			#endregion
			// parseResponse's default branch handles "KR" and returns the 8-byte IAUD as hex, or
			// null on error or mismatch.
			iAUD = receiveCom("KR", h_Data, out cwn);
			// The response tree is appended after the command's field nodes.
			outTree.Nodes.Add(cwn);
		}

		/// <summary>
		/// Builds a text-only key check command from key, a key-slot index i and flag, and returns
		/// what parseResponse's "CV" branch extracts. That is 6 result characters, or the
		/// two-character error code on failure. No tree is produced and the response node is
		/// discarded.
		/// </summary>
		public string comCV(string key, int i, bool flag)
		{
			string text = null;
			byte[] bytes;
			// The command text starts as "BUFF"; one type-dependent character is added next.
			string command = "BUFF";
			// "Variant" adds "1" and both key-block types add "F". Any other type adds nothing.
			switch (type)
			{
				case "Variant":
					command = command + "1";
					break;
				case "KeyBlockAES":
				case "KeyBlockDES":
					command = command + "F";
					break;
			}
			// With an empty key nothing is sent and null is returned.
			if (key != "")
			{
				TreeNode cwn;
				// The key is followed by ";" and then a three-character key type code.
				command = command + key + ";";
				switch (type)
				{
					case "Variant":
						#region switch bek
						// For "Variant" the three-character code is chosen by i, using the fixed
						// table below (slots 2–11). Any other i appends no code, so the next ";"
						// follows directly.
						switch (i)
						{
							case 2:	// K0
								command = command + "109";
								break;
							case 3:	// K1
								command = command + "209";
								break;
							case 4:	// K2
								command = command + "309";
								break;
							case 5:	// K3
								command = command + "509";
								break;
							case 6:	// K4
								command = command + "709";
								break;
							case 7:	// AC
								command = command + "402";
								break;
							case 8:	// ant
								command = command + "002";
								break;
							case 9:	// CVK
								command = command + "70D";
								break;
							case 10:	// KEK
								command = command + "001";
								break;
							case 11:	// ZMK
								command = command + "000";
								break;
						}
						break;
					#endregion
					case "KeyBlockAES":
					case "KeyBlockDES":
						// Key-block types always use "FFF", whatever i is.
						command = command + "FFF";
						break;
				}
				// flag true sends ";000" and false sends ";001".
				if (flag)
				{
					command = command + ";000";
				}
				else
				{
					command = command + ";001";
				}
				// LMK id goes after the key fields.
				if (lmkID != "")
				{
					command = command + "%" + lmkID.PadLeft(2, '0');
				}
				// The header zeros are prepended after the body is complete; the other builders
				// write the header first.
				for (int j = 0; j < System.Convert.ToInt32(lenZ); j++)
				{
					command = "0" + command;
				}
				// The trailer is appended after the LMK id, same as in the other builders.
				if (lenT != "0")
				{
					command += "\x19";
					for (int j = 0; j < System.Convert.ToInt32(lenT); j++)
					{
						command = command + "0";
					}
				}
				// The prefix counts the characters of the finished string, header and trailer
				// included, written as four hex digits and packed into two bytes.
				byte[] lengthBytes = Functions.HexStringToByteArray(command.Length.ToString("X4"));
				bytes = System.Text.Encoding.UTF8.GetBytes(command);
				byte[] lengthmb = new byte[lengthBytes.Length + bytes.Length];
				lengthBytes.CopyTo(lengthmb, 0);
				bytes.CopyTo(lengthmb, lengthBytes.Length);
				bytes = lengthmb;
				// Expects "CV", which parseResponse handles in its separate branch rather than the
				// per-code switch.
				text = receiveCom("CV", bytes, out cwn);
			}
			return text;
		}

		/// <summary>
		/// Builds the KW cryptogram command and sends it expecting "KX". Unlike comKQ, the layout
		/// depends on the scheme digit (the fourth character of commandCode): it selects a zero
		/// filler, a length-prefixed or a fixed 16-digit PAN field, and the separators. The IAUD
		/// comes back through iAUD.
		/// </summary>
		public void comKW(string commandCode, string rid, string des, string atc, string un, string dataC, string crypt, Tree.ClearKeyNow keySet, out string iAUD, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета криптограммы (KW)");
			byte[] h_Data = null;
			int position;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			// As in comKQ, the text part is header + four-character commandCode + keySet.keyAC,
			// followed by binary fields.
			command = command + commandCode + keySet.keyAC;
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + (Global.SubstringN(commandCode, 0, 2)).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 0, 2)))));
			outTree.Nodes.Add(cwn);
			string buf1 = "";
			// Mode digit labels; they only affect the tree text, not the bytes sent.
			switch (Global.SubstringN(commandCode, 2, 1))
			{
				case "0":
					buf1 = "ARQC verification             ".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "ARQC and Method 1 ARPC        ".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "EMV 4.x Method 1 ARPC         ".PadRight(pad - 4) + ": ";
					break;
				case "3":
					buf1 = "ARQC and EMV 4.x Method 2 ARPC".PadRight(pad - 4) + ": ";
					break;
				case "4":
					buf1 = "EMV 4.x Method 2 ARPC         ".PadRight(pad - 4) + ": ";
					break;
				case "5":
					buf1 = "ARQC and D-PAS Method 1 ARPC  ".PadRight(pad - 4) + ": ";
					break;
				case "6":
					buf1 = "D-PAS Method 1 ARPC           ".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 2, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 2, 1)))));
			outTree.Nodes.Add(cwn);
			buf1 = "";
			// Scheme digit labels; commandCode[3] is used again below to choose the frame layout.
			switch (Global.SubstringN(commandCode, 3, 1))
			{
				case "0":
					buf1 = "Option A ICC MKD & EMV2000 SKD".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "Option B ICC MKD & EMV2000 SKD".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "Option A ICC & EMV CSKD & (NSICCS) ".PadRight(pad - 4) + ": ";
					break;
				case "3":
					buf1 = "Option B ICC MKD & EMV CSKD   ".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 3, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 3, 1)))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Используемый ключ             ".PadRight(pad - 4) + ": " + keySet.keyAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyAC))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			// Schemes '0' and '1' start the binary part with 16 zero bytes, shown as 32 zero hex
			// digits.
			switch (commandCode[3])
			{
				case '0':
				case '1':
					bytes = new byte[16];
					cwn = new TreeNode("Заполнитель               ".PadRight(pad - 4) + ": " + Functions.ByteArrayToHexString(bytes).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(bytes)));
					outTree.Nodes.Add(cwn);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			// An odd number of hex digits gets a leading '0' so it packs into whole bytes.
			// Example: 19 digits become 20, i.e. 10 bytes.
			if ((des.Length % 2) != 0)
				des = "0" + des;
			// Schemes '1' and '3' send the byte count of des as two decimal digits (for 10 bytes,
			// "10") followed by the whole value.
			switch (commandCode[3])
			{
				case '1':
				case '3':
					cwn = new TreeNode("Длинна PAN + PSN              ".PadRight(pad - 4) + ": " + ((des.Length / 2).ToString().PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((des.Length / 2).ToString().PadLeft(2, '0'))))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(((des.Length / 2).ToString().PadLeft(2, '0')));
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
				default:
					// For other schemes des is cut to its rightmost 16 hex digits. Example:
					// "0123456789012345678" is first padded to 20 digits, then cut to
					// "4567890123456789"… taking the last 16.
					if (des.Length > 16)
					{
						des = Global.SubstringN(des, des.Length - 16, 16);
					}
					// Shorter values are right-padded with '0' to exactly 16 digits, so this field
					// is always 8 bytes for these schemes.
					if (des.Length < 16)
					{
						des = des.PadRight(16, '0');
					}
					break;
			}
			cwn = new TreeNode("PAN + PSN                     ".PadRight(pad - 4) + ": " + des.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(des))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(des);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			// Schemes '1' and '3' close the variable-length PAN field with ";".
			switch (commandCode[3])
			{
				case '1':
				case '3':
					cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(";");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			// Schemes '0' and '1' add the character "1" before the ATC.
			switch (commandCode[3])
			{
				case '0':
				case '1':
					cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes("1");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + atc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(atc))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(atc);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			// Here add80 runs before the length is computed, so the displayed and sent lengths
			// match.
			dataC = Global.add80(dataC, rid);
			cwn = new TreeNode("Длинна данных                  ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X2")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X2"))))));
			outTree.Nodes.Add(cwn);
			// The data length is sent as two uppercase hex digits of the padded byte count.
			bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X2"));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Данные для расчета");
			string buf6 = dataC;
			string buf7 = Functions.ByteArrayToHexString(Functions.HexStringToByteArray(dataC));
			// The data is always shown as child rows, even when it fits in one; empty data leaves
			// the parent node with no children.
			while (buf6 != "")
			{
				if (buf6.Length > 32)
				{
					TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + Global.SubstringN(buf6, 0, 32).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Global.SubstringN(buf7, 0, 32)));
					buf6 = Global.SubstringN(buf6, 32);
					buf7 = Global.SubstringN(buf7, 32);
					cwn.Nodes.Add(buf8);
				}
				else
				{
					TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
					cwn.Nodes.Add(buf8);
					buf6 = "";
				}
			}
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(dataC);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Криптограмма с карты          ".PadRight(pad - 4) + ": " + crypt.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(crypt))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(crypt);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			EnterField ef;
			// RID A000000004 gets the response code value. A000000003 and A000000658 get a value
			// labelled CSU, prompted with a different default. All three share the one arc cache,
			// so whichever was entered first is reused for the others.
			switch (rid)
			{
				case "A000000004":
					if (arc == null)
					{
						ef = new EnterField(null, "arp0010");
						ef.ShowDialog();
						bytes = Functions.HexStringToByteArray(ef.newName);
						arc = ef.newName;
					}
					else
					{
						bytes = Functions.HexStringToByteArray(arc);
					}
					cwn = new TreeNode("ARPC Response Code            ".PadRight(pad - 4) + ": " + (arc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(arc)))));
					outTree.Nodes.Add(cwn);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
				case "A000000003":
				case "A000000658":
					if (arc == null)
					{
						ef = new EnterField(null, "csu00800000");
						ef.ShowDialog();
						bytes = Functions.HexStringToByteArray(ef.newName);
						arc = ef.newName;
					}
					else
					{
						bytes = Functions.HexStringToByteArray(arc);
					}
					cwn = new TreeNode("CSU                            ".PadRight(pad - 4) + ": " + (arc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(arc)))));
					outTree.Nodes.Add(cwn);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			// RIDs A000000003 and A000000658 then add the character "0" after that value.
			switch (rid)
			{
				case "A000000003":
				case "A000000658":
					cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes("0");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			// "KX" replies go through parseResponse's default branch, like "KR".
			iAUD = receiveCom("KX", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
		}

		/// <summary>
		/// Builds the JS command with the AC key and card data, always appending the cached or
		/// prompted arc value. The result comes back through iAUD via the "JT" branch of
		/// parseResponse, which returns the payload hex trimmed to the reply length. The rid
		/// parameter is not used in the frame.
		/// </summary>
		public void comJS(string commandCode, string rid, string des, string atc, string dataC, string crypt, Tree.ClearKeyNow keySet, out string iAUD, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета MAC (JS)");
			byte[] h_Data = null;
			int position;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			command = command + commandCode + keySet.keyAC;
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + (Global.SubstringN(commandCode, 0, 2)).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 0, 2)))));
			outTree.Nodes.Add(cwn);
			string buf1 = "";
			// Three modes are labelled; other digits display "Unknown" but are still sent as
			// given.
			switch (Global.SubstringN(commandCode, 2, 1))
			{
				case "0":
					buf1 = "Perform ARQC verification only".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "Perform ARQC Ver and ARPC gen ".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "Perform ARPC Generation only  ".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 2, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 2, 1)))));
			outTree.Nodes.Add(cwn);
			buf1 = "";
			// Only scheme digit "1" has a label here.
			if (Global.SubstringN(commandCode, 3, 1) == "1")
			{
				buf1 = "CUP Card Key Derivation method".PadRight(pad - 4) + ": ";
			}
			else
			{
				buf1 = "Unknown";
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 3, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 3, 1)))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Используемый ключ AC          ".PadRight(pad - 4) + ": " + keySet.keyAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyAC))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			cwn = new TreeNode("PAN + PSN                     ".PadRight(pad - 4) + ": " + des.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(des))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(des);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + atc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(atc))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(atc);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Transaction Data is not padded".PadRight(pad - 4) + ": " + "0".PadRight(34, ' ') + "HEX: " + Functions.ByteArrayToHexString(Functions.HexStringToByteArray("00")));
			outTree.Nodes.Add(cwn);
			// A single ASCII "0" is sent at this point, after the ATC.
			bytes = System.Text.Encoding.UTF8.GetBytes("0");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Длинна данных                  ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
			outTree.Nodes.Add(cwn);
			// Unlike KQ and KW, the data length here is four hex digits of dataC's byte count as
			// given, with no add80 padding. Example: 40 hex digits become "0014".
			bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Данные для расчета");
			string buf6 = dataC;
			string buf7 = Functions.ByteArrayToHexString(Functions.HexStringToByteArray(dataC));
			if (buf6.Length > 32)
			{
				while (buf6 != "")
				{
					if (buf6.Length > 32)
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + Global.SubstringN(buf6, 0, 32).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Global.SubstringN(buf7, 0, 32)));
						buf6 = Global.SubstringN(buf6, 32);
						buf7 = Global.SubstringN(buf7, 32);
						cwn.Nodes.Add(buf8);
					}
					else
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
						cwn.Nodes.Add(buf8);
						buf6 = "";
					}
				}
			}
			else
			{
				cwn = new TreeNode("Данные для расчета             ".PadRight(pad - 4) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
			}
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(dataC);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Криптограмма с карты          ".PadRight(pad - 4) + ": " + crypt.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(crypt))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(crypt);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			// The value is appended whatever the RID; the first call prompts for it and later
			// calls reuse arc.
			if (arc == null)
			{
				EnterField ef = new EnterField(null, "arc3030");
				ef.ShowDialog();
				bytes = Functions.HexStringToByteArray(ef.newName);
				arc = ef.newName;
			}
			else
			{
				bytes = Functions.HexStringToByteArray(arc);
			}
			cwn = new TreeNode("ARC                            ".PadRight(pad - 4) + ": " + (arc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(arc)))));
			outTree.Nodes.Add(cwn);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;

			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			// "JT" is one of the four codes whose payload parseResponse reads as binary and trims
			// to the reply's length.
			iAUD = receiveCom("JT", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
		}

		/// <summary>
		/// Builds the JU MAC command with the MAC key. When the mode digit is "4" it adds a
		/// PIN-change block with the ENC key, the source PIN key, a 12-digit PAN and the PIN block.
		/// It sends the frame expecting "JV" and returns the MAC payload hex, or null. The rid and
		/// crypt parameters do not enter the frame.
		/// </summary>
		public string comCalcMacJU(string commandCode, string rid, string des, string atc, string dataC, string crypt, string pinblock, string keyZpk, string pan, Tree.ClearKeyNow keySet, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета MAC (JU)");
			byte[] h_Data = null;
			int position;
			#region Формирования команды
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			// This command uses keySet.keyMAC in the text part, where the cryptogram commands use
			// keyAC.
			command = command + commandCode + keySet.keyMAC;
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + (Global.SubstringN(commandCode, 0, 2)).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 0, 2)))));
			outTree.Nodes.Add(cwn);
			string buf1 = "";
			switch (Global.SubstringN(commandCode, 2, 1))
			{
				case "0":
					buf1 = "Provide only Integrity func   ".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "Message, using the same IMK   ".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "Message, using different IMK  ".PadRight(pad - 4) + ": ";
					break;
				case "3":
					buf1 = "PIN Change, using the same IMK".PadRight(pad - 4) + ": ";
					break;
				case "4":
					buf1 = "PIN Change,using different IMK".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 2, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 2, 1)))));
			outTree.Nodes.Add(cwn);
			buf1 = "";
			if (Global.SubstringN(commandCode, 3, 1) == "1")
			{
				buf1 = "CUP Card Key Derivation method".PadRight(pad - 4) + ": ";
			}
			else
			{
				buf1 = "Unknown";
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 3, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 3, 1)))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Используемый ключ MAC         ".PadRight(pad - 4) + ": " + keySet.keyMAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyMAC))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			cwn = new TreeNode("PAN + PSN                     ".PadRight(pad - 4) + ": " + des.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(des))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(des);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + atc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(atc))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(atc);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Transaction Data is not padded".PadRight(pad - 4) + ": " + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray("00"))));
			outTree.Nodes.Add(cwn);
			// A single ASCII "0" follows the ATC, as in comJS.
			bytes = System.Text.Encoding.UTF8.GetBytes("0");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("MAC Message Data Length       ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
			outTree.Nodes.Add(cwn);
			// MAC data length as four hex digits of dataC's byte count; the data is sent unpadded.
			bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("MAC Message Data");
			string buf6 = dataC;
			string buf7 = Functions.ByteArrayToHexString(Functions.HexStringToByteArray(dataC));
			if (buf6.Length > 32)
			{
				while (buf6 != "")
				{
					if (buf6.Length > 32)
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + Global.SubstringN(buf6, 0, 32).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Global.SubstringN(buf7, 0, 32)));
						buf6 = Global.SubstringN(buf6, 32);
						buf7 = Global.SubstringN(buf7, 32);
						cwn.Nodes.Add(buf8);
					}
					else
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
						cwn.Nodes.Add(buf8);
						buf6 = "";
					}
				}
			}
			else
			{
				cwn = new TreeNode("Данные для расчета             ".PadRight(pad - 4) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
			}
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(dataC);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			#region PIN
			// The PIN section is added only for mode digit "4"; other modes go straight to the LMK
			// id and trailer.
			if (Global.SubstringN(commandCode, 2, 1) == "4")
			{
				cwn = new TreeNode("Используемый ключ ENC         ".PadRight(pad - 4) + ": " + keySet.keyENC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyENC))));
				outTree.Nodes.Add(cwn);
				// The ENC key is sent as text, immediately after the ";" that ends the message
				// data.
				bytes = System.Text.Encoding.UTF8.GetBytes(keySet.keyENC);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("Offset                        ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
				outTree.Nodes.Add(cwn);
				// The offset sent equals the message data length, four hex digits of dataC's byte
				// count.
				bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// With auto "0", typeKey decides: ZPK or ZMK labels send "0", TPK sends "1", and
				// in each case keyZpk follows as text.
				if (auto == "0")
				{
					switch (typeKey)
					{
						case "Ключ ZPK":
						case "Ключ ZMK":
							cwn = new TreeNode("Source PIN Encryption Key Type".PadRight(pad - 4) + ": " + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("0");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							cwn = new TreeNode("Ключ ZPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
						case "Ключ TPK":
							cwn = new TreeNode("Source PIN Encryption Key Type ".PadRight(pad - 4) + ": " + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("1");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							cwn = new TreeNode("Ключ TPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
					}
				}
				else
				{
					// With auto other than "0", type "0" and keyZpk are always sent.
					cwn = new TreeNode("Source PIN Encryption Key Type: ".PadRight(pad - 4) + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes("0");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					cwn = new TreeNode("Ключ ZPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
				}
				cwn = new TreeNode("Source PIN Block Format code  ".PadRight(pad - 4) + ": " + "01".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("01"))));
				outTree.Nodes.Add(cwn);
				// Source PIN block format is always "01".
				bytes = System.Text.Encoding.UTF8.GetBytes("01");
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// The PAN field drops the last character and keeps the rightmost 12. Example:
				// "1234567890123456" becomes "123456789012345", then "456789012345". Shorter
				// inputs are left-padded with '0' to 12.
				pan = Global.SubstringN(pan, 0, pan.Length - 1);
				if (pan.Length >= 12)
				{
					pan = Global.SubstringN(pan, pan.Length - 12);
				}
				else
				{
					pan = pan.PadLeft(12, '0');
				}
				cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(pan);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("Dest PIN Block format code    ".PadRight(pad - 4) + ": " + "2".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("2"))));
				outTree.Nodes.Add(cwn);
				// Two ASCII characters "22" are sent for the destination format, although the node
				// above displays only "2".
				bytes = System.Text.Encoding.UTF8.GetBytes("22");
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("Длинна PINBLOCK               ".PadRight(pad - 4) + ": " + ((pinblock.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((pinblock.Length / 2).ToString("X4"))))));
				outTree.Nodes.Add(cwn);
				// The PIN block length is four hex digits of its byte count, for example "0008"
				// for 16 hex digits.
				bytes = System.Text.Encoding.UTF8.GetBytes((pinblock.Length / 2).ToString("X4"));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("PINBLOCK                      ".PadRight(pad - 4) + ": " + pinblock.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(pinblock))));
				outTree.Nodes.Add(cwn);
				// The PIN block follows as packed bytes.
				bytes = Functions.HexStringToByteArray(pinblock);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			#endregion
			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			#endregion
			// The MAC result comes back through the "JV" branch: up to 28 bytes, trimmed to the
			// reply's own length.
			string text = receiveCom("JV", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the KY MAC command. The scheme digit (the fourth character of commandCode)
		/// controls the filler, the PAN field format, whether ATC or cryptogram is sent, and the
		/// IV. Mode digit "4" adds a PIN-change block whose destination format and extra AC key
		/// depend on the RID. The frame is sent expecting "KZ" and the MAC hex is returned.
		/// </summary>
		public string comCalcMacKY(string commandCode, string rid, string des, string atc, string dataC, string crypt, string pinblock, string keyZpk, string pan, Tree.ClearKeyNow keySet, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета MAC (KY)");
			byte[] h_Data = null;
			int position;
			#region Формирования команды
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			command = command + commandCode + keySet.keyMAC;
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + (Global.SubstringN(commandCode, 0, 2)).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 0, 2)))));
			outTree.Nodes.Add(cwn);
			string buf1 = "";
			switch (Global.SubstringN(commandCode, 2, 1))
			{
				case "0":
					buf1 = "Integrity only".PadRight(pad - 4) + ": ";
					break;
				case "5":
					buf1 = "Integrity only. Use Scheme ID field".PadRight(pad - 4) + ": ";
					break;
				case "4":
					buf1 = "Integrity and PIN Change".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 2, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 2, 1)))));
			outTree.Nodes.Add(cwn);
			buf1 = "";
			switch (Global.SubstringN(commandCode, 3, 1))
			{
				case "0":
					buf1 = "Visa EMV 4.x(A) ICC MKD & EMV2000 SKD".PadRight(pad - 4) + ": ";
					break;
				case "1":
					buf1 = "M/Chip EMV 4.x (A) ICC MKD & EMV2000 SKD".PadRight(pad - 4) + ": ";
					break;
				case "2":
					buf1 = "RFFU                ".PadRight(pad - 4) + ": ";
					break;
				case "3":
					buf1 = "RFFU                 ".PadRight(pad - 4) + ": ";
					break;
				case "4":
					buf1 = "CCD EMV 4.x (B) ICC MKD & EMV2000 SKD".PadRight(pad - 4) + ": ";
					break;
				case "5":
					buf1 = "Visa EMV 4.x (A) ICC MK".PadRight(pad - 4) + ": ";
					break;
				case "6":
					buf1 = "M/Chip & EMV 4.x(A)ICCMKD & EMV CSKD".PadRight(pad - 4) + ": ";
					break;
				case "7":
					buf1 = "CCD EMV 4.x (B) ICC MKD & EMV CSKD".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 3, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 3, 1)))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Используемый ключ             ".PadRight(pad - 4) + ": " + keySet.keyMAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyMAC))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			// Schemes '0', '1' and '4' start the binary part with 16 zero bytes.
			switch (commandCode[3])
			{
				case '0':
				case '1':
				case '4':
					bytes = new byte[16];
					cwn = new TreeNode("Заполнитель               ".PadRight(pad - 4) + ": " + Functions.ByteArrayToHexString(bytes).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(bytes)));
					outTree.Nodes.Add(cwn);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			// Odd-length des gets a leading '0' so it packs into whole bytes.
			if ((des.Length % 2) != 0)
				des = "0" + des;
			// Schemes '4' and '7' send a two-digit decimal byte count, the full des and a ";". All
			// other schemes normalise des to exactly 16 hex digits, rightmost kept, right-padded
			// with '0'.
			switch (commandCode[3])
			{
				case '4':
				case '7':
					cwn = new TreeNode("Длинна PAN + PSN".PadRight(pad - 4) + ": " + ((des.Length / 2).ToString().PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((des.Length / 2).ToString().PadLeft(2, '0'))))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(((des.Length / 2).ToString().PadLeft(2, '0')));
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
				default:
					if (des.Length > 16)
					{
						des = Global.SubstringN(des, des.Length - 16, 16);
					}
					if (des.Length < 16)
					{
						des = des.PadRight(16, '0');
					}
					break;
			}
			cwn = new TreeNode("PAN + PSN                     ".PadRight(pad - 4) + ": " + des.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(des))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(des);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			switch (commandCode[3])
			{
				case '4':
				case '7':
					cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(";");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			// Schemes '0', '1' and '4' send "1" followed by the ATC bytes. Schemes '5', '6' and
			// '7' send the card cryptogram instead, and '2' and '3' send neither.
			switch (commandCode[3])
			{
				case '0':
				case '1':
				case '4':
					cwn = new TreeNode("Branch/Height parameters      ".PadRight(pad - 4) + ": " + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes("1");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + atc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(atc))));
					outTree.Nodes.Add(cwn);
					bytes = Functions.HexStringToByteArray(atc);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			switch (commandCode[3])
			{
				case '5':
				case '6':
				case '7':
					cwn = new TreeNode("Криптограмма с карты          ".PadRight(pad - 4) + ": " + crypt.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(crypt))));
					outTree.Nodes.Add(cwn);
					bytes = Functions.HexStringToByteArray(crypt);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			cwn = new TreeNode("Длинна данных                  ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
			outTree.Nodes.Add(cwn);
			// Data length as four hex digits of the unpadded byte count.
			bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Данные для расчета");
			string buf6 = dataC;
			string buf7 = Functions.ByteArrayToHexString(Functions.HexStringToByteArray(dataC));
			if (buf6.Length > 32)
			{
				while (buf6 != "")
				{
					if (buf6.Length > 32)
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + Global.SubstringN(buf6, 0, 32).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Global.SubstringN(buf7, 0, 32)));
						buf6 = Global.SubstringN(buf6, 32);
						buf7 = Global.SubstringN(buf7, 32);
						cwn.Nodes.Add(buf8);
					}
					else
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
						cwn.Nodes.Add(buf8);
						buf6 = "";
					}
				}
			}
			else
			{
				cwn = new TreeNode("Данные для расчета             ".PadRight(pad - 4) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
			}
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(dataC);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			#region PIN
			// The PIN-change block is added only for mode digit "4".
			if (Global.SubstringN(commandCode, 2, 1) == "4")
			{
				cwn = new TreeNode("Используемый ключ ENC         ".PadRight(pad - 4) + ": " + keySet.keyENC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyENC))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(keySet.keyENC);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// Schemes '1' and '4' add 16 zero bytes (32 zero hex digits) right after the ENC
				// key.
				switch (commandCode[3])
				{
					case '1':
					case '4':
						cwn = new TreeNode("IV-SMK".PadRight(pad - 4) + ": " + "00000000000000000000000000000000".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray("00000000000000000000000000000000"))));
						outTree.Nodes.Add(cwn);
						bytes = Functions.HexStringToByteArray("00000000000000000000000000000000");
						Array.Resize(ref h_Data, position + bytes.Length);
						bytes.CopyTo(h_Data, position);
						position += bytes.Length;
						break;
				}
				cwn = new TreeNode("Offset                        ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
				outTree.Nodes.Add(cwn);
				// Offset equal to the message data byte count, four hex digits.
				bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("Длинна PINBLOCK               ".PadRight(pad - 4) + ": " + ((pinblock.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((pinblock.Length / 2).ToString("X4"))))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes((pinblock.Length / 2).ToString("X4"));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("PINBLOCK                      ".PadRight(pad - 4) + ": " + pinblock.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(pinblock))));
				outTree.Nodes.Add(cwn);
				bytes = Functions.HexStringToByteArray(pinblock);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// A ";" closes the PIN block before the source key type.
				cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(";");
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// Key selection follows the same auto / typeKey rule as in comCalcMacJU.
				if (auto == "0")
				{
					switch (typeKey)
					{
						case "Ключ ZPK":
						case "Ключ ZMK":
							cwn = new TreeNode("Source PIN Encryption Key Type: ".PadRight(pad - 4) + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("0");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							cwn = new TreeNode("Ключ ZPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
						case "Ключ TPK":
							cwn = new TreeNode("Source PIN Encryption Key Type: ".PadRight(pad - 4) + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("1");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							cwn = new TreeNode("Ключ TPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
					}
				}
				else
				{
					cwn = new TreeNode("Source PIN Encryption Key Type: ".PadRight(pad - 4) + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes("0");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					cwn = new TreeNode("Ключ ZPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
				}
				cwn = new TreeNode("Source PIN Block Format code  ".PadRight(pad - 4) + ": " + "01".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("01"))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("01");
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// The destination format depends on the RID: A000000004 and A000000658 send "34",
				// A000000003 sends "41", and any other RID sends no format.
				if (commandCode[2] == '4')
				{
					switch (rid)
					{
						case "A000000004":
						case "A000000658":
							cwn = new TreeNode("Dest PIN Block format code    ".PadRight(pad - 4) + ": " + "34".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("34"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("34");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
						case "A000000003":
							cwn = new TreeNode("Dest PIN Block format code    ".PadRight(pad - 4) + ": " + "41".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("41"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("41");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
					}
				}
				// Same 12-digit PAN reduction as in comCalcMacJU: drop the last character, keep
				// the rightmost 12, left-pad shorter values with '0'.
				pan = Global.SubstringN(pan, 0, pan.Length - 1);
				if (pan.Length >= 12)
				{
					pan = Global.SubstringN(pan, pan.Length - 12);
				}
				else
				{
					pan = pan.PadLeft(12, '0');
				}
				cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(pan);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// Only RID A000000003 appends the AC key after the PAN.
				if (rid == "A000000003")
				{
					cwn = new TreeNode("Используемый ключ AC          ".PadRight(pad - 4) + ": " + keySet.keyAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyAC))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(keySet.keyAC);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
				}
			}
			#endregion
			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			#endregion
			// The MAC result comes back through parseResponse's binary "KZ" branch.
			string text = receiveCom("KZ", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the KU MAC command. The scheme digit is first mapped to a variant, and that
		/// variant decides whether padded ATC or cryptogram follows the PAN. Mode "4" adds the PIN
		/// block, a destination format and, for one variant, the AC key. The frame is sent
		/// expecting "KV" and the MAC hex is returned.
		/// </summary>
		public string comCalcMacKU(string commandCode, string rid, string des, string atc, string dataC, string crypt, string pinblock, string keyZpk, string pan, Tree.ClearKeyNow keySet, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета MAC (KU)");
			byte[] h_Data = null;
			int position;
			#region Формирования команды
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			command = command + commandCode + keySet.keyMAC;
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + (Global.SubstringN(commandCode, 0, 2)).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 0, 2)))));
			outTree.Nodes.Add(cwn);
			string buf1 = "";
			switch (Global.SubstringN(commandCode, 2, 1))
			{
				case "0":
					buf1 = "Provide only Integrity funct  ".PadRight(pad - 4) + ": ";
					break;
				case "4":
					buf1 = "Provide Integrity & PIN Block ".PadRight(pad - 4) + ": ";
					break;
				default:
					buf1 = "Unknown";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 2, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 2, 1)))));
			outTree.Nodes.Add(cwn);
			buf1 = "";
			string buf2 = "";
			// Scheme '0' or '2' selects variant "1", '1' selects "2", and any other digit selects
			// "0". Variant "0" sends neither ATC nor cryptogram and, in the PIN block, no
			// destination format or AC key.
			switch (Global.SubstringN(commandCode, 3, 1))
			{
				case "0":
					buf1 = "Visa VIS                      ".PadRight(pad - 4) + ": ";
					buf2 = "1";
					break;
				case "1":
					buf1 = "MasterCard M/Chip             ".PadRight(pad - 4) + ": ";
					buf2 = "2";
					break;
				case "2":
					buf1 = "American Express AEIPS        ".PadRight(pad - 4) + ":";
					buf2 = "1";
					break;
				default:
					buf1 = "Unknown";
					buf2 = "0";
					break;
			}
			cwn = new TreeNode(buf1 + Global.SubstringN(commandCode, 3, 1).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(commandCode, 3, 1)))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Используемый ключ MAC         ".PadRight(pad - 4) + ": " + keySet.keyMAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyMAC))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			// des goes out as given, with no odd-length or 16-digit normalisation.
			cwn = new TreeNode("PAN + PSN                     ".PadRight(pad - 4) + ": " + des.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(des))));
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(des);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			// Variant "1" widens the ATC with 12 leading zero digits. Example: "0012" becomes
			// "0000000000000012", 8 bytes. Variant "2" sends the card cryptogram instead.
			switch (buf2)
			{
				case "1":
					cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + ("000000000000" + atc).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray("000000000000" + atc))));
					outTree.Nodes.Add(cwn);
					bytes = Functions.HexStringToByteArray("000000000000" + atc);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
				case "2":
					cwn = new TreeNode("Криптограмма                  ".PadRight(pad - 4) + ": " + crypt.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(crypt))));
					outTree.Nodes.Add(cwn);
					bytes = Functions.HexStringToByteArray(crypt);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					break;
			}
			cwn = new TreeNode("Длинна данных                  ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
			outTree.Nodes.Add(cwn);
			// Data length as four hex digits of the unpadded byte count.
			bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Данные для расчета");
			string buf6 = dataC;
			string buf7 = Functions.ByteArrayToHexString(Functions.HexStringToByteArray(dataC));
			if (buf6.Length > 32)
			{
				while (buf6 != "")
				{
					if (buf6.Length > 32)
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + Global.SubstringN(buf6, 0, 32).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Global.SubstringN(buf7, 0, 32)));
						buf6 = Global.SubstringN(buf6, 32);
						buf7 = Global.SubstringN(buf7, 32);
						cwn.Nodes.Add(buf8);
					}
					else
					{
						TreeNode buf8 = new TreeNode("                            ".PadRight(pad - 6) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
						cwn.Nodes.Add(buf8);
						buf6 = "";
					}
				}
			}
			else
			{
				cwn = new TreeNode("Данные для расчета             ".PadRight(pad - 4) + ": " + buf6.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(buf7));
			}
			outTree.Nodes.Add(cwn);
			bytes = Functions.HexStringToByteArray(dataC);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			#region PIN
			// The PIN-change block is added only for mode digit "4".
			if (Global.SubstringN(commandCode, 2, 1) == "4")
			{
				cwn = new TreeNode("Используемый ключ ENC         ".PadRight(pad - 4) + ": " + keySet.keyENC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyENC))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(keySet.keyENC);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// The same padded ATC or cryptogram is repeated after the ENC key, chosen by the
				// same variant.
				switch (buf2)
				{
					case "1":
						cwn = new TreeNode("ATC                            ".PadRight(pad - 4) + ": " + ("000000000000" + atc).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray("000000000000" + atc))));
						outTree.Nodes.Add(cwn);
						bytes = Functions.HexStringToByteArray("000000000000" + atc);
						Array.Resize(ref h_Data, position + bytes.Length);
						bytes.CopyTo(h_Data, position);
						position += bytes.Length;
						break;
					case "2":
						cwn = new TreeNode("Криптограмма                  ".PadRight(pad - 4) + ": " + crypt.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(crypt))));
						outTree.Nodes.Add(cwn);
						bytes = Functions.HexStringToByteArray(crypt);
						Array.Resize(ref h_Data, position + bytes.Length);
						bytes.CopyTo(h_Data, position);
						position += bytes.Length;
						break;
				}
				cwn = new TreeNode("Offset                        ".PadRight(pad - 4) + ": " + ((dataC.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((dataC.Length / 2).ToString("X4"))))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes((dataC.Length / 2).ToString("X4"));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("Длинна PINBLOCK               ".PadRight(pad - 4) + ": " + ((pinblock.Length / 2).ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(((pinblock.Length / 2).ToString("X4"))))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes((pinblock.Length / 2).ToString("X4"));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("PINBLOCK                      ".PadRight(pad - 4) + ": " + pinblock.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(pinblock))));
				outTree.Nodes.Add(cwn);
				bytes = Functions.HexStringToByteArray(pinblock);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(";");
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// Key selection follows the same auto / typeKey rule as in comCalcMacJU.
				if (auto == "0")
				{
					switch (typeKey)
					{
						case "Ключ ZPK":
						case "Ключ ZMK":
							cwn = new TreeNode("Source PIN Encryption Key Type".PadRight(pad - 4) + ": " + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("0");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							cwn = new TreeNode("Ключ ZPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
						case "Ключ TPK":
							cwn = new TreeNode("Source PIN Encryption Key Type ".PadRight(pad - 4) + ": " + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes("1");
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							cwn = new TreeNode("Ключ TPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
							outTree.Nodes.Add(cwn);
							bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
							Array.Resize(ref h_Data, position + bytes.Length);
							bytes.CopyTo(h_Data, position);
							position += bytes.Length;
							break;
					}
				}
				else
				{
					cwn = new TreeNode("Source PIN Encryption Key Type: ".PadRight(pad - 4) + "0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("0"))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes("0");
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
					cwn = new TreeNode("Ключ ZPK                      ".PadRight(pad - 4) + ": " + keyZpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keyZpk))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(keyZpk);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
				}
				cwn = new TreeNode("Source PIN Block Format code  ".PadRight(pad - 4) + ": " + "01".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("01"))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("01");
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// Variant "1" sends destination format "41" and variant "2" sends "34".
				switch (buf2)
				{
					case "1":
						cwn = new TreeNode("Dest PIN Block format code    ".PadRight(pad - 4) + ": " + "41".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("41"))));
						outTree.Nodes.Add(cwn);
						bytes = System.Text.Encoding.UTF8.GetBytes("41");
						Array.Resize(ref h_Data, position + bytes.Length);
						bytes.CopyTo(h_Data, position);
						position += bytes.Length;
						break;
					case "2":
						cwn = new TreeNode("Dest PIN Block format code    ".PadRight(pad - 4) + ": " + "34".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("34"))));
						outTree.Nodes.Add(cwn);
						bytes = System.Text.Encoding.UTF8.GetBytes("34");
						Array.Resize(ref h_Data, position + bytes.Length);
						bytes.CopyTo(h_Data, position);
						position += bytes.Length;
						break;
				}
				// Same 12-digit PAN reduction as the other MAC builders.
				pan = Global.SubstringN(pan, 0, pan.Length - 1);
				if (pan.Length >= 12)
				{
					pan = Global.SubstringN(pan, pan.Length - 12);
				}
				else
				{
					pan = pan.PadLeft(12, '0');
				}
				cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(pan);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
				// Only variant "1" appends the AC key after the PAN.
				if (buf2 == "1")
				{
					cwn = new TreeNode("Используемый ключ AC          ".PadRight(pad - 4) + ": " + keySet.keyAC.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(keySet.keyAC))));
					outTree.Nodes.Add(cwn);
					bytes = System.Text.Encoding.UTF8.GetBytes(keySet.keyAC);
					Array.Resize(ref h_Data, position + bytes.Length);
					bytes.CopyTo(h_Data, position);
					position += bytes.Length;
				}
			}
			#endregion
			string trailer;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				trailer = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					trailer = trailer + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + trailer.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(trailer))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(trailer);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			#endregion
			// The result comes back through parseResponse's binary "KV" branch.
			string text = receiveCom("KV", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the text-only BA command from a clear PIN and a PAN and returns the encrypted PIN
		/// from the "BB" reply, or null. The PAN is reduced to 12 digits and the PIN padded with
		/// 'F' to lenP first.
		/// </summary>
		public string comEncClPinBA(string pin, string pan, out TreeNode outTree)
		{
			string command = "";
			outTree = new TreeNode("Команда для подсчета шифрованного PIN (BA)");
			byte[] h_Data = null;

			int position;
			// Anything from the first 'F' onwards is cut off the PAN.
			if (Enumerable.Contains(pan, 'F'))
			{
				pan = Global.SubstringN(pan, 0, pan.IndexOf('F'));
			}
			// The last remaining character is dropped before keeping the rightmost 12 digits.
			// Example: "1234567890123456FF" becomes "1234567890123456", then "123456789012345",
			// then "456789012345". Shorter values are left-padded with '0'.
			pan = Global.SubstringN(pan, 0, pan.Length - 1);
			if (pan.Length >= 12)
			{
				pan = Global.SubstringN(pan, pan.Length - 12);
			}
			else
			{
				pan = pan.PadLeft(12, '0');
			}
			// The PIN is right-padded with 'F' to lenP characters. Example: lenP 5 turns "1234"
			// into "1234F". A PIN already at least that long is left unchanged.
			pin = pin.PadRight(System.Convert.ToInt32(lenP), 'F');
			#region Формирования команды
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			command = command + "BA";
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + "BA".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("BA"))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			cwn = new TreeNode("PIN                           ".PadRight(pad - 4) + ": " + pin.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pin))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pin);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pan);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			#endregion
			// The "BB" branch returns everything after the error code as the encrypted PIN.
			string text = receiveCom("BB", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the text-only CY card verification code check: key, CVV, PAN, ";", expiry date
		/// and service code, each sent as typed. It returns "" when the HSM accepts the value,
		/// "ERROR" when it rejects it, and null on no reply or an unexpected one.
		/// </summary>
		public string comCalcCVV(string pan, string date, string scode, string cvv, string key, out TreeNode outTree)
		{

			string command = "";
			outTree = new TreeNode("Verify a Card Verification Code (CY)");
			byte[] h_Data = null;
			int position;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			command = command + "CY";
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + "CY".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("CY"))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			cwn = new TreeNode("Ключ                      ".PadRight(pad - 4) + ": " + key.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(key))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(key);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("CVV                      ".PadRight(pad - 4) + ": " + cvv.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(cvv))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(cvv);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pan);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Expiration date          ".PadRight(pad - 4) + ": " + date.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(date))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(date);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Service Code          ".PadRight(pad - 4) + ": " + scode.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(scode))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(scode);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			// The "CZ" reply is checked only for error code "00"; no value is extracted.
			string text = receiveCom("CZ", h_Data, out cwn);
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds a text-only PIN verification command whose code is typeCom ("DC" or another
		/// two-character code). It sends the PIN key, the verification key, the PIN block, format
		/// "01", the PAN as given, PVKI and PVV. It returns "" on success, "ERROR" on failure and
		/// null otherwise.
		/// </summary>
		public string comCalcPVV_DCEC(string typeCom, string pan, string pvki, string pin, string pvv, string key, string zpk, out TreeNode outTree)
		{
			string command = "";
			if (typeCom == "DC")
			{
				outTree = new TreeNode("Verify a Terminal PIN Using the VISA Method (DC)");
			}
			else
			{
				outTree = new TreeNode("Verify a Terminal PIN Using the VISA Method (DC)");
			}

			byte[] h_Data = null;
			int position;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			TreeNode cwn;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			command = command + typeCom;
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + typeCom.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(typeCom))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			position = bytes.Length;
			h_Data = new byte[bytes.Length];
			bytes.CopyTo(h_Data, 0);
			// Only the label changes with typeCom; the same zpk text is sent either way.
			if (typeCom == "DC")
			{
				cwn = new TreeNode("Ключ TPK            ".PadRight(pad - 4) + ": " + zpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(zpk))));
			}
			else
			{
				cwn = new TreeNode("Ключ ZPK           ".PadRight(pad - 4) + ": " + zpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(zpk))));
			}
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(zpk);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Ключ                      ".PadRight(pad - 4) + ": " + key.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(key))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(key);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("PINBLOCK          ".PadRight(pad - 4) + ": " + pin.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pin))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pin);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("Source PIN Block Format code  ".PadRight(pad - 4) + ": " + "01".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("01"))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes("01");
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pan);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("PVKI                     ".PadRight(pad - 4) + ": " + pvki.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pvki))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pvki);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			cwn = new TreeNode("PVV                           ".PadRight(pad - 4) + ": " + pvv.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pvv))));
			outTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pvv);
			Array.Resize(ref h_Data, position + bytes.Length);
			bytes.CopyTo(h_Data, position);
			position += bytes.Length;
			string buf2;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			if (lenT != "0")
			{
				buf2 = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					buf2 = buf2 + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + buf2.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(buf2))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(buf2);
				Array.Resize(ref h_Data, position + bytes.Length);
				bytes.CopyTo(h_Data, position);
				position += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + (h_Data.Length.ToString("X4")).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(h_Data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(h_Data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + h_Data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			h_Data.CopyTo(lengthmb, lengthBytes.Length);
			h_Data = lengthmb;
			string text;
			// "DC" expects reply "DD" and any other typeCom expects "ED"; both are checked the
			// same way.
			if (typeCom == "DC")
			{
				text = receiveCom("DD", h_Data, out cwn);
			}
			else
			{
				text = receiveCom("ED", h_Data, out cwn);
			}
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the PM dynamic CVC3 verification command. Without track data it uses mode 1 and
		/// sends ivcvc3. With track data it uses mode 3 and sends the track's length and bytes. It
		/// returns "" if the CVC3 verifies, "ERROR" if not, and null on no reply.
		/// </summary>
		public string comCalcCVC3(string ivcvc3, string cvc3, string track, string un, string atc, string pan, string psn, string type, string key, out TreeNode outTree)
		{
			string text = "";
			string command = "";
			outTree = new TreeNode("Verify a Dynamic CVV/CVC");
			Byte[] data = null;
			int num = 0;
			TreeNode tn;
			for (int i = 0; i < Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			tn = new TreeNode("Заголовок                 ".PadRight(this.pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(tn);
			// The code "PM" and the following "1" are shown as separate fields; in the frame they
			// are the start of "PM11" or "PM13".
			tn = new TreeNode("Команда                  ".PadRight(pad - 4) + ": " + "PM".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("PM"))));
			outTree.Nodes.Add(tn);
			tn = new TreeNode("MasterCard              ".PadRight(pad - 4) + ": " + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
			outTree.Nodes.Add(tn);

			string pmMode = "";
			// A null or empty track selects mode 1 ("PM11"); anything else selects mode 3
			// ("PM13"). The choice is kept in pmMode for the fields below.
			if (track == "" || track == null)
			{
				command = command + "PM11" + key;
				tn = new TreeNode("MC PayPass CVC3 verification".PadRight(pad - 4) + ": " + "1".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("1"))));
				outTree.Nodes.Add(tn);
				pmMode = "1";
			}
			else
			{
				command = command + "PM13" + key;
				tn = new TreeNode("MC PayPass PINCVC3 verification".PadRight(pad - 4) + ": " + "3".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("3"))));
				outTree.Nodes.Add(tn);
				pmMode = "3";
			}

			tn = new TreeNode("Ключ            ".PadRight(pad - 4) + ": " + key.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(key))));
			outTree.Nodes.Add(tn);

			byte[] tbytes = System.Text.Encoding.UTF8.GetBytes(command);
			num += tbytes.Length;
			data = new Byte[tbytes.Length];
			tbytes.CopyTo(data, 0);

			tn = new TreeNode("Key Derivation Method          ".PadRight(pad - 4) + ": " + type.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(type))));
			outTree.Nodes.Add(tn);
			// The key derivation method (the type parameter) is sent as text straight after the
			// key.
			tbytes = System.Text.Encoding.UTF8.GetBytes(type);
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			tn = new TreeNode("PAN         ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
			outTree.Nodes.Add(tn);
			tbytes = System.Text.Encoding.UTF8.GetBytes(pan);
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			tn = new TreeNode("Разделитель                   ".PadRight(pad - 4) + ": " + ";".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(";"))));
			outTree.Nodes.Add(tn);
			// A ";" separates the PAN from the PSN.
			tbytes = System.Text.Encoding.UTF8.GetBytes(";");
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			tn = new TreeNode("PSN         ".PadRight(pad - 4) + ": " + psn.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(psn))));
			outTree.Nodes.Add(tn);
			tbytes = System.Text.Encoding.UTF8.GetBytes(psn);
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			if (pmMode == "1")
			{
				tn = new TreeNode("IVCVC3        ".PadRight(pad - 4) + ": " + ivcvc3.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(ivcvc3))));
				outTree.Nodes.Add(tn);
				tbytes = System.Text.Encoding.UTF8.GetBytes(ivcvc3);
				Array.Resize<byte>(ref data, num + tbytes.Length);
				tbytes.CopyTo(data, num);
				num += tbytes.Length;
			}
			else if (pmMode == "3")
			{
				// The track length is sent as decimal text counting hex characters, not bytes.
				// Example: a 38-digit track sends "38" followed by 19 packed bytes.
				tn = new TreeNode("Длина Track        ".PadRight(pad - 4) + ": " + track.Length.ToString().PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(track.Length.ToString()))));
				outTree.Nodes.Add(tn);
				tbytes = System.Text.Encoding.UTF8.GetBytes(track.Length.ToString());
				Array.Resize<byte>(ref data, num + tbytes.Length);
				tbytes.CopyTo(data, num);
				num += tbytes.Length;

				tn = new TreeNode("Track        ".PadRight(pad - 4) + ": " + track.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(track))));
				outTree.Nodes.Add(tn);
				tbytes = Functions.HexStringToByteArray(track);
				Array.Resize<byte>(ref data, num + tbytes.Length);
				tbytes.CopyTo(data, num);
				num += tbytes.Length;
			}

			tn = new TreeNode("Unpredictable Number     ".PadRight(pad - 4) + ": " + un.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(un))));
			outTree.Nodes.Add(tn);
			// Unpredictable number, ATC and CVC3 are sent as text, unlike the binary ATC of the
			// cryptogram commands.
			tbytes = System.Text.Encoding.UTF8.GetBytes(un);
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			tn = new TreeNode("ATC    ".PadRight(pad - 4) + ": " + atc.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(atc))));
			outTree.Nodes.Add(tn);
			tbytes = System.Text.Encoding.UTF8.GetBytes(atc);
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			tn = new TreeNode("CVC3    ".PadRight(pad - 4) + ": " + cvc3.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(cvc3))));
			outTree.Nodes.Add(tn);
			tbytes = System.Text.Encoding.UTF8.GetBytes(cvc3);
			Array.Resize<byte>(ref data, num + tbytes.Length);
			tbytes.CopyTo(data, num);
			num += tbytes.Length;

			// add lmkid
			if (lmkID != "")
			{
				tn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(tn);
				tbytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize<byte>(ref data, num + tbytes.Length);
				tbytes.CopyTo(data, num);
				num += tbytes.Length;
			}
			// add tail
			if (lenT != "0")
			{
				string trailer = "\x19";
				for (int i = 0; i < Convert.ToInt32(lenT); i++)
					trailer = trailer + "0";
				tn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + trailer.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(trailer))));
				outTree.Nodes.Add(tn);
				tbytes = System.Text.Encoding.UTF8.GetBytes(trailer);
				Array.Resize<byte>(ref data, num + tbytes.Length);
				tbytes.CopyTo(data, num);
				num += tbytes.Length;
			}
			// add len command
			tn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + data.Length.ToString("X4").PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, tn);

			byte[] lengthBytes = Functions.HexStringToByteArray(data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			data.CopyTo(lengthmb, lengthBytes.Length);
			data = lengthmb;
			// "PN" is checked only for error code "00".
			text = receiveCom("PN", data, out tn);
			outTree.Nodes.Add(tn);
			return text;
		}

		/// <summary>
		/// Sends the fixed A0 generate-key request "A00001U" with the LMK id and trailer. It
		/// returns the key text parseResponse extracts from the "A1" reply, or null.
		/// </summary>
		public string comGenKeyA0(out TreeNode comTree)
		{
			string command = "";
			comTree = new TreeNode("Команда Generate Key (A0)");
			byte[] data = null;
			int num = 0;
			TreeNode cwn;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			comTree.Nodes.Add(cwn);
			// The whole request body is the constant "A00001U"; the tree shows only "A0" for it.
			command = command + "A00001U";
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + "A0".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("A0"))));
			comTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			num += bytes.Length;
			data = new Byte[bytes.Length];
			bytes.CopyTo(data, 0);
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				comTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref data, num + bytes.Length);
				bytes.CopyTo(data, num);
				num += bytes.Length;
			}
			if (lenT != "0")
			{
				string trailer = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					trailer = trailer + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + trailer.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(trailer))));
				comTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(trailer);
				Array.Resize(ref data, num + bytes.Length);
				bytes.CopyTo(data, num);
				num += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + data.Length.ToString("X4").PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(data.Length.ToString("X4")))));
			comTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			data.CopyTo(lengthmb, lengthBytes.Length);
			data = lengthmb;
			// The "A1" branch returns the reply text after the error code minus its last 6
			// characters.
			string text = receiveCom("A1", data, out cwn);
			comTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the text-only JG command, which sends a ZPK, PIN block format "01", a 12-digit
		/// PAN and a PIN block. It returns the 16-character PIN block from the "JH" reply, or null.
		/// </summary>
		public string comPinLmkZpkJG(string zpk, string pan, string pin, out TreeNode comTree)
		{
			string command = "";
			comTree = new TreeNode("Команда JG");
			byte[] data = null;
			int num = 0;
			// Same PAN reduction as comEncClPinBA: cut at the first 'F', drop the last character,
			// then keep the rightmost 12 or left-pad to 12 with '0'.
			if (Enumerable.Contains(pan, 'F'))
			{
				pan = Global.SubstringN(pan, 0, pan.IndexOf('F'));
			}
			pan = Global.SubstringN(pan, 0, pan.Length - 1);
			if (pan.Length >= 12)
			{
				pan = Global.SubstringN(pan, pan.Length - 12);
			}
			else
			{
				pan = pan.PadLeft(12, '0');
			}
			TreeNode cwn;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			comTree.Nodes.Add(cwn);
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + "JG".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("JG"))));
			comTree.Nodes.Add(cwn);
			command = command + "JG" + zpk;
			cwn = new TreeNode("Используемый ключ             ".PadRight(pad - 4) + ": " + zpk.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(zpk))));
			comTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			num += bytes.Length;
			data = new Byte[bytes.Length];
			bytes.CopyTo(data, 0);
			cwn = new TreeNode("Формат PINBLOCK               ".PadRight(pad - 4) + ": " + "01".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("01"))));
			comTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes("01");
			Array.Resize(ref data, num + bytes.Length);
			bytes.CopyTo(data, num);
			num += bytes.Length;
			cwn = new TreeNode("PAN                           ".PadRight(pad - 4) + ": " + pan.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pan))));
			comTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pan);
			Array.Resize(ref data, num + bytes.Length);
			bytes.CopyTo(data, num);
			num += bytes.Length;
			cwn = new TreeNode("PinBlock LMK                  ".PadRight(pad - 4) + ": " + pin.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(pin))));
			comTree.Nodes.Add(cwn);
			bytes = System.Text.Encoding.UTF8.GetBytes(pin);
			Array.Resize(ref data, num + bytes.Length);
			bytes.CopyTo(data, num);
			num += bytes.Length;
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                       ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				comTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref data, num + bytes.Length);
				bytes.CopyTo(data, num);
				num += bytes.Length;
			}
			if (lenT != "0")
			{
				string trailer = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					trailer = trailer + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + trailer.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(trailer))));
				comTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(trailer);
				Array.Resize(ref data, num + bytes.Length);
				bytes.CopyTo(data, num);
				num += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + data.Length.ToString("X4").PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(data.Length.ToString("X4")))));
			comTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			data.CopyTo(lengthmb, lengthBytes.Length);
			data = lengthmb;
			// The "JH" branch returns 16 characters after the error code.
			string text = receiveCom("JH", data, out cwn);
			comTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Builds the A6 key import command from hsmKey and the given key and returns the
		/// 33-character key from the "A7" reply, or null.
		/// </summary>
		public string comA6(string key, out TreeNode outTree)
		{
			outTree = new TreeNode("Команда для преобразования ключа ZMK (A6)");
			string command = "";
			byte[] data = null;
			int num = 0;
			TreeNode cwn;
			for (int i = 0; i < System.Convert.ToInt32(lenZ); i++)
				command = "0" + command;
			cwn = new TreeNode("Заголовок                     ".PadRight(pad - 4) + ": " + command.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(command))));
			outTree.Nodes.Add(cwn);
			// The body is "A6001", then hsmKey, then "U" plus the key, then "U" as the final key
			// scheme. All parts are text.
			command = command + "A6001" + this.hsmKey + "U" + key + "U";
			cwn = new TreeNode("Команда                       ".PadRight(pad - 4) + ": " + "A6".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("A6"))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Ключ ZMK                      ".PadRight(pad - 4) + ": " + this.hsmKey.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(this.hsmKey))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Ключ выведенный               ".PadRight(pad - 4) + ": " + ("U" + key).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("U" + key))));
			outTree.Nodes.Add(cwn);
			cwn = new TreeNode("Key Scheme (LMK)              ".PadRight(pad - 4) + ": " + "U".PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("U"))));
			outTree.Nodes.Add(cwn);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command);
			num += bytes.Length;
			data = new Byte[bytes.Length];
			bytes.CopyTo(data, 0);
			if (lmkID != "")
			{
				cwn = new TreeNode("LMK ID                        ".PadRight(pad - 4) + ": " + ("%" + lmkID.PadLeft(2, '0')).PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0')))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes("%" + lmkID.PadLeft(2, '0'));
				Array.Resize(ref data, num + bytes.Length);
				bytes.CopyTo(data, num);
				num += bytes.Length;
			}
			if (lenT != "0")
			{
				string trailer = "\x19";
				for (int i = 0; i < System.Convert.ToInt32(lenT); i++)
					trailer = trailer + "0";
				cwn = new TreeNode("Хвост                         ".PadRight(pad - 4) + ": " + trailer.PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(trailer))));
				outTree.Nodes.Add(cwn);
				bytes = System.Text.Encoding.UTF8.GetBytes(trailer);
				Array.Resize(ref data, num + bytes.Length);
				bytes.CopyTo(data, num);
				num += bytes.Length;
			}
			cwn = new TreeNode("Общая длина команды           ".PadRight(pad - 4) + ": " + data.Length.ToString("X4").PadRight(34, ' ') + "HEX: " + Global.addSpaceToHex(Functions.ByteArrayToHexString(Functions.HexStringToByteArray(data.Length.ToString("X4")))));
			outTree.Nodes.Insert(0, cwn);
			byte[] lengthBytes = Functions.HexStringToByteArray(data.Length.ToString("X4"));
			byte[] lengthmb = new byte[lengthBytes.Length + data.Length];
			lengthBytes.CopyTo(lengthmb, 0);
			data.CopyTo(lengthmb, lengthBytes.Length);
			data = lengthmb;
			// The "A7" branch takes 33 characters after the error code.
			string text = receiveCom("A7", data, out cwn);
			outTree.Nodes.Add(cwn);
			return text;
		}

		/// <summary>
		/// Sends data as UDP datagrams to adress and port repeatedly; the loop exits only when Send
		/// throws. The exception message is then shown, and the client is closed in finally either
		/// way.
		/// </summary>
		private void SendMessage(byte[] data)
		{
			// Создаем новый UdpClient
			System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient();

			try
			{
				while (true)
				{
					client.Send(data, data.Length, adress, System.Convert.ToInt32(port));
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message);

			}
			finally
			{
				// Уничтожаем текущий ресурс
				client.Close();
			}
		}

		/// <summary>
		/// Listens with a UdpClient created for adress and port and decodes each datagram as UTF-16
		/// into message, overwriting it each time. It leaves the loop only when Receive throws,
		/// then shows the error and closes the client.
		/// </summary>
		private void ReceiveMessage()
		{
			string message = "";
			System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient(adress, System.Convert.ToInt32(port));
			System.Net.IPEndPoint remoteIPEndPoint = null;

			try
			{
				DateTime dtStart = DateTime.Now;

				while (true)
				{
					// Receive blocks until a datagram arrives and fills remoteIPEndPoint with the
					// sender.
					byte[] received = client.Receive(ref remoteIPEndPoint);
					message = System.Text.Encoding.Unicode.GetString(received);
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message);
			}
			finally
			{
				client.Close();
			}
		}

	}
}
