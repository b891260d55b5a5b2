/*
 * Drives a card reader through CardBase and sends card commands built as hex-string APDUs. The
 * expected order is GetReadersList, ReaderOpen, PowerOn, then any number of command methods, then
 * PowerOff and ReaderClose. IsReaderOpen and readerName carry the opened reader between these
 * calls, and the byte-level Apdu refuses to run without an open reader. Most command methods
 * format header, Lc, data and sometimes Le into a hex string and send it through the string Apdu.
 * They return the response and status word through out parameters and log any status other than
 * 9000. The contact flag decides whether a trailing Le byte is transmitted or only shown in the
 * returned command text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Карта с чиповым модулем
    /// </summary>
    /// <remarks>
    /// <para>
    /// Класс карт с чиповым модулем, реализует взаимодействие с картридером и картой на уровне APDU команд
    /// Контактные и бесконтактные карты
    /// </para>
    /// </remarks>
    public class SmartCard
    {
        /// <summary>
        /// Признак открытости считыватроа карт
        /// </summary>
        private bool IsReaderOpen = false;
        /// <summary>
        /// Название картридера
        /// </summary>
        private string readerName = "";
        /// <summary>
        /// Используемый картридер
        /// </summary>
        private CardBase card = new CardBase();
        /// <summary>
        /// Признак контактоного или бесконтактного чтения, по умолчанию контактное чтение
        /// </summary>
        public bool contact = true;
        public string name = "";
        public int numTread;
        /// <summary>
        /// Протокол карты
        /// </summary>
        private CARD_PROTOCOL protokol = CARD_PROTOCOL.T0orT1;

        /// <summary>
        /// Инициализирует новый экземпляр карты
        /// </summary>
        public SmartCard()
        {
        }

        /// <summary>
        /// Протокол карты
        /// </summary>
        public CARD_PROTOCOL CardProtocol
        {
            // Read only by PowerOn when it connects, so the protocol must be set before powering
            // the card.
            set { protokol = value; }
            get { return protokol; }
        }

        /// <summary>
        /// Список доступных картридеров
        /// </summary>
        /// <returns>Список доступных картридеров</returns>
        public string[] GetReadersList()
        {
            return card.ListReaders();
        }

        /// <summary>
        /// Открытие картридера
        /// </summary>
        /// <param name="name">Название картридера</param>
        public void ReaderOpen(string name)
        {
            // An empty name is rejected. Reopening the reader that is already open does nothing,
            // and switching to another reader closes the current one first.
            if (name.Length <= 0)
                throw new Exception("Не задан карт-ридер");
            if (name == readerName && IsReaderOpen) return;
            if (IsReaderOpen) ReaderClose(); 

            // State is cleared before card.Open, so a throw from Open or IsCardInserted leaves the
            // object marked closed with no reader name.
            IsReaderOpen = false;
            readerName = "";
            card.Open();

            int cardKind;
            // The status and card kind are fetched but not checked, so the reader counts as open
            // whether or not a card is present.
            int status = card.IsCardInserted(name, out cardKind);

            IsReaderOpen = true;
            readerName = name;
        }

        /// <summary>
        /// Закрытие картридера
        /// </summary>
        public void ReaderClose()
        {
            // readerName is cleared even when the reader is not open. Errors from card.Close are
            // swallowed, so an open reader ends up marked closed either way.
            readerName = "";
            if (!IsReaderOpen) return;
            try
            {
                card.Close();
            }
            catch { }
            IsReaderOpen = false;
        }

        /// <summary>
        /// Инициализация карты
        /// </summary>
        /// <param name="atr">ATR карты</param>
        /// <remarks>
        /// <para>
        /// При вызове функции подается питание на карту, все последующие операции производятся 
        /// на запитанной карте. Метод подачи питания на карту определяется типом используемого 
        /// карт-ридера.  
        /// </para>
        /// </remarks>
        public void PowerOn(out string atr)
        {
            atr = "";
            if (!IsReaderOpen)
                throw new Exception("Картридер не открыт");
            string s = "";

            int i;
            // Makes up to 30 connect attempts with a 100 ms pause after each failure, about 3
            // seconds in all. A successful attempt breaks out before the pause.
            for (i = 0; i < 30; i++)
            {
                try
                {
                    card.Connect(readerName, SHARE.Shared, (PROTOCOL)protokol);
                    break;
                }
                catch (Exception e)
                {
                    // Only the last failure's message is kept for the exception below.
                    s = e.Message;
                }
                System.Threading.Thread.Sleep(100);
            }
            // i reaches 30 only when no attempt succeeded, because break leaves it below 30.
            if (i == 30)
                throw new Exception("Ошибка подачи питания на карту : " + s);
            
            // atr stays empty when the card supplies no ATR.
            if (card.atr != null)
                atr = Functions.ByteArrayToHexString(card.atr);
        }

        /// <summary>
        /// Снятие питания с карты
        /// </summary>
        public void PowerOff()
        {
            try
            {
                // Errors are ignored, so PowerOff can be called even when no connection was made.
                card.Disconnect(DISCONNECT.Unpower);
            }
            catch { }
        }

        /// <summary>
        /// Обмен APDU
        /// </summary>
        /// <param name="apdu">APDU команда</param>
        /// <returns>APDU ответ</returns>
        public string Apdu(string apdu, bool case4, out string SW)
        {
            // Eight hex characters are the four-byte header CLA INS P1 P2, the shortest command
            // accepted. Shorter strings throw here, including the empty command that PutData and
            // UpdateRecord build for unlisted RIDs.
            if (apdu.Length < 8)
                throw new Exception("Неверный формат APDU : " + apdu);
            byte[] sw;
            
            byte[] response = (Apdu(Functions.HexStringToByteArray(apdu), case4, out sw));
            SW = Functions.ByteArrayToHexString(sw);
            // The condition holds only when the command does not start with 80CA and the status
            // word starts with 6F. In that case a message box appears, Global.stopRun halts the
            // run and an empty string is returned. Commands from GetData start with 80CA and are
            // therefore exempt.
            if (!((Global.SubstringN(apdu, 0, 4) == "80CA") || (SW.Length < 2) || (Global.SubstringN(SW, 0, 2) != "6F")))
            {
                MessageBox.Show("Ответ карты SW = " + SW, "Критическая ошибка!");
                Global.stopRun = true;
                return "";
            }
            // A null response from Transmit becomes an empty string rather than null.
            if (response == null)
                return ""; 
            return Functions.ByteArrayToHexString(response);
        }

        /// <summary>
        /// Обмен APDU
        /// </summary>
        /// <param name="command">APDU команда</param>
        /// <returns>APDU ответ</returns>
        public byte[] Apdu(byte[] command, bool case4, out byte[] SW)
        {
            // This is the one check that enforces an open reader for card commands. Exceptions
            // from Transmit propagate to the caller.
            if (!IsReaderOpen)
                throw new Exception("Reader is not open");
            byte[] response = null;
            try
            {
                  response = card.Transmit(command, case4, out SW);
            }
            catch (Exception e)
            {
                throw e; 
            }
            return response;
        }

        /// <summary>
        /// Проверка наличия карт в ридере
        /// </summary>
        /// <param name="isContactless">Бесконтактная карта</param>
        /// <returns></returns>
        public bool IsCardInserted(out bool isContactless)
        {
            int status = 0;
            if (!IsReaderOpen)
                throw new Exception("Reader is not open");
            isContactless = false;
            int cardKind = 0;
            // A card kind of 0 or less means no card is present, and status is not consulted.
            status = card.IsCardInserted(readerName, out cardKind);
             if (cardKind> 1) return true;   //не бесконтактная карда
             if (cardKind == 1) { isContactless = true; return true; } // бесконтактная карда
             return false; 
        }

        /// <summary>
        /// Команда Select Application
        /// </summary>
        public string SelectAid(string aid, string p2, out string SW, out string com)
        {


            string command = "";
            string res = "";
            bool case4 = true;

            // In contact mode the trailing Le 00 is left off the transmitted bytes and appended
            // only to com, while contactless mode sends it. Lc is the AID length in bytes, so a
            // 14-hex-digit AID gives 07.
            if (contact)
            {
                command = "00A404" + p2 + (aid.Length / 2).ToString("X2") + aid;
                com = command + "00";
            }
            else{
                command = "00A404" + p2 + (aid.Length / 2).ToString("X2") + aid + "00";
                com = command;
            }
            
            SW = "";
            res = ""; ;
            res = Apdu(command, case4, out SW);

            return res;
        }
 
        public string GPO(string pdol, out string SW, out string comGpo)
        {
            string command = "";
            string res = "";
            bool case4 = true;


            // Without a PDOL, the command carries an empty tag-83 template, the two data bytes 83
            // 00.
            if (pdol == null || pdol == "")
            {
                command = "80A80000028300";
                comGpo = command;
            }
            else
            {
                // The PDOL data is wrapped in tag 83 with its byte length. For example, 8 hex
                // digits (4 bytes) become 8304 followed by the data, 6 bytes in all, so Lc below
                // is 06.
                pdol = "83" + (pdol.Length / 2).ToString("X2") + pdol;

                if (contact)
                {
                    command = "80A80000" + (pdol.Length / 2).ToString("X2") + pdol;
                    comGpo = command + "00";
                }
                else
                {
                    command = "80A80000" + (pdol.Length / 2).ToString("X2") + pdol + "00";
                    comGpo = command;
                }
            }
            SW = "";
            res = ""; ;
            res = Apdu(command, case4, out SW);
            // The response is returned even when SW is not 9000; the status is only logged.
            if (SW != "9000")
                Logs.writeLog("GPO: " + SW, " Послана команда: " + command);
            return res;
        }

        /// <summary>
        /// Reads every record named by one AFL entry and returns one readR per record, or null with
        /// SW holding a message when the entry is malformed. Byte 0 carries the SFI in its top five
        /// bits with the low three bits zero. Byte 1 is the first record, byte 2 the last, and byte
        /// 3 says how many of the first records get the FFFFFF marker in numR.
        /// </summary>
        public List<readR> ReadRecord(string afl, out string SW, out List<string> comRR, out List<string> sws)
        {
            string command = "";
            string res = "";
            bool case4 = false;

            List<readR> l = new List<readR>();
            comRR = new List<string>();
            sws = new List<string>();
            
            readR l1;
            string P2="";

            SW = "";

            // afl must hold at least four bytes, since bytes 1 to 3 are indexed below.
            byte[] b_afl = Functions.HexStringToByteArray(afl);
            string bs_afl = Functions.HexStringToBitString(afl);

            if (Global.SubstringN(bs_afl, 5, 3) != "000")
            {
                SW = "Неверный 1 байт afl!";
                return null;
            }

            l1.sfi = Functions.BitStringToHexString(Global.SubstringN(bs_afl, 0, 5));
            // P2 is the five SFI bits followed by 100, so for SFI 1 the bits are 00001100.
            P2 = Functions.BitStringToHexString(Global.SubstringN(bs_afl, 0, 5) + "100");
            if (Global.SubstringN(bs_afl, 8, 8) == "00000000")
            {
                SW = "2 байт afl равен нулю!";
                return null;
            }
            if (b_afl[1] > b_afl[2])
            {
                SW = "Второй байт afl меньше первого!";
                return null;
            }
            int sumFileRead = b_afl[1] + b_afl[3];
            int odaRecordsLeft = b_afl[3];
            // Example: AFL 08 01 03 01 reads records 1, 2 and 3 from SFI 1. Record 1 gets numR
            // FFFFFF1, and records 2 and 3 get 0000002 and 0000003.
            for (int i = b_afl[1]; i <= b_afl[2]; i++)
            {
                // The record number becomes P1 as two uppercase hex digits. There is no Lc or
                // data, only a trailing Le 00.
                command = String.Format("{0:X}", i);
                if (command.Length < 2) command = "0" + command;
                command = "00B2" + command + P2 + "00";
                SW = ""; l1.rrValue = Apdu(command, case4, out SW);
                // Every attempt is recorded in comRR and sws in order, including failed ones, and
                // the record is still added to the list.
                comRR.Add(command);
                sws.Add(SW);
                if (SW != "9000")
                    Logs.writeLog("RR: " + SW, " Послана команда: " + command);

                l1.numR = i.ToString();
                if (odaRecordsLeft > 0)
                {
                    l1.numR = "FFFFFF" + l1.numR;
                    odaRecordsLeft--;
                }
                else
                {
                    l1.numR = "000000" + l1.numR;
                }

                // readR is a struct reused for every record, so each Add stores a copy holding the
                // current values.
                l.Add(l1);
            }
            return l;
        }

        public string GetData(string tag, out string SW, out string com)
        {
            string command;
            string res = "";
            bool case4 = false;

            com = ""; command = "80CA";

            SW = "";
            res = "";
            // The tag is left-padded to four hex digits and used as P1 P2, so 9F36 stays 9F36 and
            // 36 becomes 0036.
            res = Apdu(command + tag.PadLeft(4, '0') + "00", case4, out SW);
            com = command + tag.PadLeft(4, '0') + "00";
            // Any status other than 9000 discards the response and returns an empty string.
            if (SW != "9000")
            {
                res = "";
                Logs.writeLog("GetData: " + SW, " Послана команда: " + com);
            }
            return res;
        }
        public string GenerateAc(string p1, string data, out string SW, out string com)
        {
            string res = "";
            string command = "";
            bool case4 = true;

            // With data, Lc is the data's byte length, and Le is sent only in contactless mode.
            // Without data, the command is the header plus one 00 byte, and com shows a second 00.
            if (data != null && data != "")
            {
                if (contact)
                {
                    command = "80AE" + p1 + "00" + (data.Length / 2).ToString("X2") + data;
                    com = command + "00";
                }
                else
                {
                    command = "80AE" + p1 + "00" + (data.Length / 2).ToString("X2") + data + "00";
                    com = command;
                }
                SW = "";
                res = "";

            }
            else
            {
                command = "80AE" + p1 + "0000";
                com = command + "00";
            }

            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("GenAC: " + SW, " Послана команда: " + com);
            return res;
        }

        public string InternalAuth(string data, out string SW, out string com)
        {
            string res = "";
            string command = "";
            bool case4 = true;

            // Le is never transmitted here, whatever the contact flag says, though com shows it.
            // com is set after the exchange.
            command = "00880000" + (data.Length / 2).ToString("X2") + data;
            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Internal Aunth: " + SW, " Послана команда: " + command);
            com = command + "00";
            return res;
        }
        public string ExternalAuth(string data, out string SW, out string com)
        {
            string res = "";
            string command = "";
            bool case4 = false;

            // Same layout as InternalAuth but with case4 false, and com again adds a 00 that was
            // not sent.
            command = "00820000" + (data.Length / 2).ToString("X2") + data;
            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("External Aunth: " + SW, " Послана команда: " + command);
            com = command + "00";
            return res;
        }

        public string Verify(string pin, string p2, out string SW, out string com)
        {
            string res = "";
            string command = "";
            bool case4 = false;

            command = "002000" + p2;

            // For P2 80 the data is an 8-byte block with Lc fixed at 08. It holds the digit 2, a
            // length nibble derived from pin.Length, then the PIN padded with F to 14 digits. A
            // PIN of 1234 therefore ends in 1234FFFFFFFFFF.
            if (p2 == "80")
            {
                command = command + "082" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(14, 'F');
            }
            // For P2 88 the prepared data is sent with its own length as Lc. Any other P2 sends
            // only the four-byte header.
            if (p2 == "88")
            {
                command = command + (pin.Length / 2).ToString("X2") + pin;
            }

            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Verify: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }

        public string GetChallenge(out string SW, out string com)
        {
            string res = "";
            string command = "";
            bool case4 = false;

            // Fixed command with no data and Le 00. The card's reply is returned as hex.
            command = "0084000000";

            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Get Challenge: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }

        public string ChangePin(string data, string rid, out string SW, out string com)
        {
            string command = "";
            string res = "";
            bool case4 = false;

            // The CLA byte depends on the RID. The first five listed RIDs get 84, while the last
            // listed RID and any unknown RID get 8C. INS 24 is followed by P1 00 and P2 02.
            switch (rid)
            {
                 case "A000000004": command="84"; break;
                 case "A000000003": command="84"; break;
                 case "A000000025": command="84"; break;
                 case "A000000029": command="84"; break;
                 case "A000000333" : command="84"; break;
                 case "A000000658" : command="8C"; break;
                    default : command="8C"; break;
            }
            
            command = command + "240002" + (data.Length / 2).ToString("X2") + data;

            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Change Pin: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }

        public string UnblockPin(string data, string rid, out string SW, out string com)
        {
            string command;
            string res = "";
            bool case4 = false;

            // Uses the same CLA rule as ChangePin, but with P2 00 instead of 02.
            if ((rid == "A000000004") || (rid == "A000000003") || (rid == "A000000333") || (rid == "A000000025") || (rid == "A000000029"))
            {
                  command="84";
            }
            else
            {
                  command="8C";
            }
            
            command = command + "240000" + (data.Length / 2).ToString("X2") + data;


            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Unblock Pin: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }

        public string PutData(string p1p2, string data, out string SW, out string com)
        {
            string command = "";
            string res = "";
            bool case4 = false;

            // CLA comes from Global.rid rather than a parameter. For an unlisted RID the command
            // stays empty, nothing is appended, and the string Apdu throws on the empty command.
            switch (Global.rid)
            {
                case "A000000003":
                     command=command+ "04";break;
                 case "A000000004": command = command + "84"; break;
                 case "A000000025":
                     command = command + "04"; break;
                 case "A000000029":
                     command = command + "04"; break;
                 case "A000000333":
                     command = command + "04"; break;
                 case "A000000658":
                     command = command + "0C"; break;

            }

            if (command != "")
                command = command + "DA" + p1p2.PadLeft(4, '0') + (data.Length / 2).ToString("X2") + data;

            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Put Data: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }
        public string UpdateRecord(string p1p2, string data, out string SW, out string com)
        {
            string command = "";
            string res = "";
            bool case4 = false;

            // Uses the same CLA table as PutData. p1p2 is used as given without padding, so it
            // must already be four hex digits.
            switch (Global.rid)
            {
                case "A000000003":
                     command=command+ "04";break;
                 case "A000000333" : command="04"; break;
                 case "A000000025": command = command + "04"; break;
                 case "A000000029": command = command + "04"; break;
                 case "A000000004": command = command + "84"; break;
                 case "A000000658": command = command + "0C"; break;

            }
            
            if (command != "")
                command = command + "DC" + p1p2 + (data.Length / 2).ToString("X2") + data;
            

            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Update Record: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }

        public string ComputeCRCS(string data, out string SW, out string com)
        {
            string res = "";
            string command = "";
            bool case4 = true;

            // Both Lc and a trailing Le 00 are always sent, whatever the contact flag says.
            command = "802A8E80" + (data.Length / 2).ToString("X2") + data + "00";
            SW = "";
            res = "";
            res = Apdu(command, case4, out SW);
            if (SW != "9000")
                Logs.writeLog("Compute CRCS: " + SW, " Послана команда: " + command);
            com = command;
            return res;
        }
    }
}
