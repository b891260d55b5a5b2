/*
 * Checks the offline data authentication of an EMV card held in the form's TREE, recording each
 * step in a testData tree as either a pass record or a failed/reference pair. Each method passes a
 * certificate, a key and a hex exponent to CryptoPublic.EncryptRSAPublic, parses the result with
 * Tree.CreateTree, rebuilds a SHA-1 input from its fields and compares it with the stored Hash
 * Result. Keys pass through pk: verifDDA reads the issuer key and stores the ICC key that retrDDA
 * and retrCDA read back, so those two depend on verifDDA having run. All but retrEPC set bits in
 * tvr and tsi on failures.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Xml.Serialization;
using EMWCheckKNew2018;


namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        /// <summary>
        /// Recovers the value of tag 9F46 with the issuer key from pk. When the parsed result is
        /// marked right, it checks the ICC key length, hash, PAN and expiry dates into testData,
        /// and stores the ICC key (certificate digits plus the tag 9F48 remainder) in pk with the
        /// tag 9F47 exponent. sert gets the raw certificate, key gets the issuer key and ddaResp
        /// gets the parsed tree. testData stays null unless that parse succeeded. tvr and tsi are
        /// rewritten on every path, including the failure paths.
        /// </summary>
        public void verifDDA(
            Tree.RecordTag tvr, Tree.RecordTag tsi,
            string aid, out string sert, out string key,
            out Tree.CreateTree ddaResp, out TreeNode<Tree.RecordTag> testData)
        {
            // TVR and TSI are edited as strings of '0'/'1' characters, one per bit, so a bit is
            // set by splicing in a '1'; the last two lines of the method convert them back to hex.
            string tvrBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tvr.valTag);
            string tsiBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tsi.valTag);

            testData = null;
            sert = null;
            key = null;
            ddaResp = null;

            string iccCert = null;
            string ddaHex = null;
            string exp = null;

            // aip holds the bit string of the first tag 82 value, and its characters at indexes 1,
            // 2 and 7 decide which TVR bits a failed check sets. findTag must return at least one
            // match here, because [0] is indexed directly.
            string aip = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);

            // The first TVR bit is cleared and the first TSI bit set before any check. Nothing
            // later in this method sets index 0 again, so these two values hold on every path.
            tvrBitString = "0" + Global.SubstringN(tvrBitString, 1);
            tsiBitString = "1" + Global.SubstringN(tsiBitString, 1);

            // The certificate value is returned in sert even when the recovery below fails or is
            // skipped.
            iccCert = TREE.findTag("9F46")[0].valTag;

            sert = iccCert;

            // The whole check needs exactly one tag 9F47 entry. With none or several, only TVR bit
            // 1 is set and a failed node is added by the else branch at the end.
            if (TREE.findTag("9F47").Count == 1)
            {
                exp = TREE.findTag("9F47")[0].valTag;

                string issExp;
                // Needs a non-empty certificate and an issuer key in pk. getIssKey is called again
                // for each use and also refills issExp, the hex exponent that
                // Convert.ToUInt32(issExp, 16) parses; for example "03" gives 3 and "010001" gives
                // 65537.
                if (iccCert != null && iccCert != "" && pk.getIssKey(out issExp) != null)
                {
                    key = pk.getIssKey(out issExp);

                    // A null ddaHex sends control to the error branch that compares the
                    // certificate and key lengths.
                    ddaHex = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(EMWCheckKNew2018.Functions.HexStringToByteArray(iccCert), EMWCheckKNew2018.Functions.HexStringToByteArray(pk.getIssKey(out issExp)), Convert.ToUInt32(issExp, 16)));

                    if (ddaHex != null)
                    {
                        // The recovered hex is parsed in "icc" mode, with tvr and tsi passed
                        // along. The root's right flag chooses between the detailed checks and the
                        // recovery-failed branch, and named fields are later read with
                        // findForNameTag.
                        ddaResp = new Tree.CreateTree(ddaHex, "icc", tvr, tsi);

                        if (ddaResp.root.Value.right)
                        {
                            testData = new TreeNode<Tree.RecordTag>();

                            // key_segment groups the key parts under a KEYS node: the leftmost key
                            // digits from the certificate, the tag 9F48 entry when it is not null,
                            // and the joined ICC Public Key record built below.
                            TreeNode<Tree.RecordTag> key_segment = new TreeNode<Tree.RecordTag>();
                            key_segment.Value = new Tree.RecordTag();
                            key_segment.Value.namTag = "KEYS";


                            // The length field is hex, so "80" means 128 bytes, or 256 hex
                            // characters of key.
                            int iccKeyLength = EMWCheckKNew2018.Functions.HexStringToInt(ddaResp.findForNameTag("ICC Public Key Length").Value.valTag);
                            string iccKey = ddaResp.findForNameTag("ICC Public Key or Leftmost Digits of the ICC Public Key").Value.valTag;

                            // The certificate field may be longer than the declared key. For
                            // example, with length 80 and a 296-character field, only the first
                            // 256 characters are kept. A shorter field is left as is and is
                            // completed by the remainder below.
                            if (iccKey.Length / 2 > iccKeyLength)
                            {
                                iccKey = Global.SubstringN(iccKey, 0, iccKeyLength * 2);
                            }
                            key_segment.AddChild(ddaResp.findForNameTag("ICC Public Key or Leftmost Digits of the ICC Public Key"));

                            string remainder = TREE.findTag("9F48")[0].valTag;

                            // проверки длинны открытого ключа
                            if (remainder == null)
                            {
                                // A null remainder becomes empty so the key can be joined and
                                // measured. Only a non-null remainder is shown under KEYS.
                                remainder = "";
                            }
                            else
                            {
                                key_segment.AddChild(TREE.findTag("9F48")[0]);
                            }

                            int iccLen = EMWCheckKNew2018.Functions.HexStringToInt(ddaResp.findForNameTag("ICC Public Key Length").Value.valTag);
                            string exponent = TREE.findTag("9F47")[0].valTag;
                            int remainderLen = iccKey.Length;
                            // Either branch stores at most twice the declared length in key
                            // digits, followed by the remainder, together with the tag 9F47
                            // exponent. The key is stored even if the length checks below fail.
                            if (EMWCheckKNew2018.Functions.HexStringToInt(ddaResp.findForNameTag("ICC Public Key Length").Value.valTag) * 2 <= iccKey.Length)
                            {
                                pk.setIccKey(Global.SubstringN(iccKey, 0, EMWCheckKNew2018.Functions.HexStringToInt(ddaResp.findForNameTag("ICC Public Key Length").Value.valTag) * 2) + remainder, TREE.findTag("9F47")[0].valTag);
                            }
                            else
                            {
                                pk.setIccKey(iccKey + remainder, TREE.findTag("9F47")[0].valTag);
                            }

                            Tree.RecordTag iccPublicKey = new Tree.RecordTag();
                            iccPublicKey.valTag = iccKey + remainder;
                            iccPublicKey.namTag = "ICC Public Key";
                            iccPublicKey.lenTag = ddaResp.findForNameTag("ICC Public Key Length").Value.valTag;
                            iccPublicKey.isEmpty = false;

                            // The joined key must be exactly twice the declared length in hex
                            // characters; length 80 needs 256. Any other length marks the record
                            // failed and gives it imInd 1.
                            if (EMWCheckKNew2018.Functions.HexStringToInt(iccPublicKey.lenTag) * 2 != iccPublicKey.valTag.Length)
                            {
                                iccPublicKey.right = false;
                                iccPublicKey.imInd = 1;
                                iccPublicKey.namTag = "[Failed] " + iccPublicKey.namTag + " - Длинна ключа не совпадает с указанной";
                            }
                            key_segment.AddChild(iccPublicKey);

                            testData.AddChild(key_segment);

                            Tree.RecordTag key_length;
                            string cert_key_length = ddaResp.findForNameTag("ICC Public Key Length").Value.valTag;
                            // Repeats the length check in bytes. On a match one Key Length record
                            // is added. Otherwise a failed record holding the certificate's value
                            // is followed by a reference record holding the counted length,
                            // converted back to hex. This pair layout (right=false and imInd=1,
                            // then right=true and imInd=0) recurs for every check below.
                            if ((iccKey + remainder).Length / 2 == EMWCheckKNew2018.Functions.HexStringToInt(cert_key_length))
                            {
                                key_length = new Tree.RecordTag(cert_key_length, "Key Length", null);
                                testData.AddChild(key_length);
                            }
                            else
                            {
                                key_length = new Tree.RecordTag(cert_key_length, "[Failed] Key Length from certificate:");
                                key_length.right = false;
                                key_length.failed = "Key Length from certificate: " + cert_key_length;
                                key_length.imInd = 1;
                                testData.AddChild(key_length);

                                key_length = new Tree.RecordTag(EMWCheckKNew2018.Functions.IntToHexString((iccKey + remainder).Length / 2), "Calculated Key Length:");
                                key_length.right = true;
                                key_length.failed = "";
                                key_length.imInd = 0;
                                testData.AddChild(key_length);

                                // A length mismatch sets TVR bits 1, 4 and 5, each only when aip
                                // character 1, 2 or 7 respectively is '1'. Bits count from index 0
                                // at the left, so splicing (0,4)+"1"+(5) sets index 4.
                                if (aip[1] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 1) + "1" + Global.SubstringN(tvrBitString, 2);
                                }
                                if (aip[2] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                                }
                                if (aip[7] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                                }
                            }

                            string hashInData = "";

                            // The hash input is the values of root children 1 through 10 in order,
                            // skipping child 0, so the tree needs at least 11 children. After them
                            // come the raw tag 9F48 value, the tag 9F47 exponent and the form
                            // field concat. A null remainder adds nothing, because C#
                            // concatenation treats null as empty.
                            for (int i = 1; i < 11; i++)
                            {
                                hashInData += ddaResp.root.Children[i].Value.valTag;
                            }

                            hashInData = hashInData + TREE.findTag("9F48")[0].valTag + exp + concat;

                            key_length = new Tree.RecordTag(hashInData, "Hash Input", null);

                            testData.AddChild(key_length);

                            // The SHA-1 result is compared with the certificate's Hash Result as
                            // hex text, so both sides must use the same letter case to match. A
                            // mismatch sets TVR bits 4 and 5 according to aip characters 2 and 7,
                            // but not bit 1.
                            string calcHex = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.GetSha1(EMWCheckKNew2018.Functions.HexStringToByteArray(hashInData)));

                            string issHex = ddaResp.findForNameTag("Hash Result").Value.valTag;
                            if (calcHex == issHex)
                            {
                                key_length = new Tree.RecordTag(calcHex, "Calculated Hash", null);
                                testData.AddChild(key_length);
                            }
                            else
                            {
                                key_length = new Tree.RecordTag(calcHex, "[Failed] Hash calculated:");
                                key_length.right = false;
                                key_length.failed = "Hash calculated: " + calcHex;
                                key_length.imInd = 1;
                                testData.AddChild(key_length);

                                key_length = new Tree.RecordTag(issHex, "Hash from certificate:");
                                key_length.right = true;
                                key_length.failed = "";
                                key_length.imInd = 0;
                                testData.AddChild(key_length);

                                if (aip[2] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                                }
                                if (aip[7] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                                }
                            }

                            string pan = TREE.findTag("5A")[0].valTag;

                            issHex = ddaResp.findForNameTag("Application PAN").Value.valTag;

                            // The certificate PAN is cut at its first 'F', which drops the
                            // trailing padding. For example, "1234567890FFFFFF" becomes
                            // "1234567890", which must then equal the first 10 characters of the
                            // tag 5A value.
                            if (issHex.Contains('F'))
                            {
                                issHex = Global.SubstringN(issHex, 0, issHex.IndexOf('F'));
                            }

                            if (Global.SubstringN(pan, 0, issHex.Length) == issHex)
                            {
                                key_length = new Tree.RecordTag(pan, "Pan", null);
                                testData.AddChild(key_length);
                            }
                            else
                            {
                                key_length = new Tree.RecordTag(issHex, "[Failed] Pan from certificate");
                                key_length.right = false;
                                key_length.failed = "Pan from certificate: " + issHex;
                                key_length.imInd = 1;
                                testData.AddChild(key_length);

                                key_length = new Tree.RecordTag(pan, "Pan from card");
                                key_length.right = true;
                                key_length.failed = "";
                                key_length.imInd = 0;
                                testData.AddChild(key_length);

                                if (aip[2] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                                }
                                if (aip[7] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                                }
                            }

                            // The expiry is read as MMYY and turned into the 15th of that month in
                            // year 2000+YY, so "1225" gives 15 Dec 2025. int.Parse throws on
                            // non-digits, and the DateTime constructor throws on a month outside
                            // 1-12.
                            string dateIss = ddaResp.findForNameTag("Certificate Expiration Date").Value.valTag;
                            string monthIssStr = Global.SubstringN(dateIss, 0, 2);
                            string yearIssStr = Global.SubstringN(dateIss, 2, 2);
                            DateTime cardDate = new DateTime(2000 + int.Parse(yearIssStr), Int32.Parse(monthIssStr), 15);

                            string month = DateTime.Today.Month.ToString();
                            string year = DateTime.Today.Year.ToString();

                            DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                            // issDate is a form field that this method only reads. When it falls
                            // before the ICC certificate date, both dates are shown and TVR bits
                            // 1, 4 and 5 may be set, as for a length mismatch.
                            if (issDate < cardDate)
                            {
                                key_length = new Tree.RecordTag(issDate.Month.ToString().PadLeft(2, '0') + Global.SubstringN(issDate.Year.ToString(), 2) + " (" + Global.monthText(issDate.Month.ToString()) + " " + issDate.Year.ToString() + ")",
                                  "[Failed] Date Issuer < Date ICC");
                                key_length.right = false;
                                key_length.failed = "Date Issuer: " + issDate.Month.ToString() + "." + issDate.Year.ToString();
                                key_length.imInd = 1;
                                testData.AddChild(key_length);

                                key_length = new Tree.RecordTag(cardDate.Month.ToString().PadLeft(2, '0') + Global.SubstringN(cardDate.Year.ToString(), 2) + " (" + Global.monthText(cardDate.Month.ToString()) + " " + cardDate.Year.ToString() + ")", "Date ICC");
                                key_length.right = true;
                                key_length.failed = "";
                                key_length.imInd = 0;
                                testData.AddChild(key_length);

                                if (aip[1] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 1) + "1" + Global.SubstringN(tvrBitString, 2);
                                }
                                if (aip[2] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                                }
                                if (aip[7] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                                }
                            }

                            // Going back 14 days from the 15th gives the 1st, and adding a month
                            // gives the first day of the next month. The certificate therefore
                            // counts as valid through the last day of its month; "1225" passes
                            // while today is before 1 Jan 2026.
                            if (cardDate.AddDays(-14).AddMonths(1) > now)
                            {
                                key_length = new Tree.RecordTag(dateIss, "Date");
                                testData.AddChild(key_length);
                            }
                            else
                            {
                                key_length = new Tree.RecordTag(cardDate.Month.ToString().PadLeft(2, '0') + Global.SubstringN(cardDate.Year.ToString(), 2) + " (" + Global.monthText(cardDate.Month.ToString()) + " " + cardDate.Year.ToString() + ")", "[Failed] Date from certificate");
                                key_length.right = false;
                                key_length.failed = "Date from certificate: " + cardDate.Month.ToString() + "." + cardDate.Year.ToString();
                                key_length.imInd = 1;
                                testData.AddChild(key_length);

                                key_length = new Tree.RecordTag(now.Month.ToString().PadLeft(2, '0') + Global.SubstringN(now.Year.ToString(), 2) + " (" + Global.monthText(now.Month.ToString()) + " " + now.Year.ToString() + ")", "Date Now");
                                key_length.right = true;
                                key_length.failed = "";
                                key_length.imInd = 0;
                                testData.AddChild(key_length);

                                if (aip[1] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 1) + "1" + Global.SubstringN(tvrBitString, 2);
                                }
                                if (aip[2] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                                }
                                if (aip[7] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                                }
                            }
                        }
                        else
                        {
                            // Reached when the recovered data was parsed but its root is not
                            // marked right. TREE.checkNode is called first, then the failed node
                            // is added under the keyed nodes "Приложение" and "Offline Data
                            // Authentication". Only TVR bits 4 and 5 may be set here.
                            TREE.checkNode("Offline Data Authentication");
                            TreeNode failed = new TreeNode("[Failed] Ошибка расшифровки сертификата ICC");
                            failed.ImageIndex = 1;
                            TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);

                            if (aip[2] == '1')
                            {
                                tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                            }
                            if (aip[7] == '1')
                            {
                                tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                            }
                        }
                    }
                    else
                    {
                        // With no recovered data, the message chosen depends on whether the
                        // certificate and the issuer key have the same hex length. No TVR bit is
                        // set on this path.
                        if (iccCert.Length != pk.getIssKey(out exp).Length)
                        {
                            TREE.checkNode("Offline Data Authentication");
                            TreeNode failed = new TreeNode("[Failed] Длина ключа(Issuer Key) не совпадает с длинной ICC сертификата");
                            failed.ImageIndex = 1;
                            TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);
                        }
                        else
                        {
                            TREE.checkNode("Offline Data Authentication");
                            TreeNode failed = new TreeNode("[Failed] Невозможно расшифровать сертификат ICC");
                            failed.ImageIndex = 1;
                            TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);
                        }
                    }

                }
                else
                {
                    // With no certificate or no issuer key, TVR bit 1 is set regardless of aip.
                    tvrBitString = Global.SubstringN(tvrBitString, 0, 1) + "1" + Global.SubstringN(tvrBitString, 2);
                    TREE.checkNode("Offline Data Authentication");
                    TreeNode fail = new TreeNode("[Failed] Сертификат ICC не найден на карте");
                    fail.ImageIndex = 1;
                    TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(fail);
                }
            }
            else
            {
                // Same outcome as a missing certificate, reached when the tag 9F47 count is not
                // exactly one.
                tvrBitString = Global.SubstringN(tvrBitString, 0, 1) + "1" + Global.SubstringN(tvrBitString, 2);
                TREE.checkNode("Offline Data Authentication");
                TreeNode fail = new TreeNode("[Failed] Не найден Exp для ICC (9F57)");
                fail.ImageIndex = 1;
                TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(fail);
            }

            // Writes the bits back into the caller's records. PadLeft keeps 10 hex digits for TVR
            // and 4 for TSI if the conversion returns fewer, so "1" becomes "0000000001".
            tvr.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tvrBitString).PadLeft(10, '0');
            tsi.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tsiBitString).PadLeft(4, '0');
        }

        /// <summary>
        /// Checks the signed dynamic data with the ICC key that verifDDA stored in pk. tsi is
        /// written back without bit changes, and the only TVR bit this method can set is bit 4.
        /// </summary>
        public void retrDDA(
            SmartCard cardReader, Tree.RecordTag tvr, Tree.RecordTag tsi,
            out string sert, out string key,
            out Tree.CreateTree ddaResp1,
            out string command, out TreeNode<Tree.RecordTag> testData)
        {
            string tvrBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tvr.valTag);
            string tsiBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tsi.valTag);

            testData = null;
            sert = null;
            key = null;
            Tree.CreateTree resp;
            ddaResp1 = null;
            string ddaHex1 = null; command = "";

            string aip = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);

            string response, dolMessage, sw12;

            string ddaData = "";

            // On the first tree (numTree 0) the DDOL data is sent in INTERNAL AUTHENTICATE and the
            // parsed reply is filed into TREE. For any other tree the DDOL data is only rebuilt,
            // and tag 9F4B is read from TREE in both cases.
            switch (TREE.numTree)
            {
                case 0: //1 транзакция
                    {
                        // returnConcatDol builds the data from the "ddol" list, with checkBox1
                        // passed in as an option. The same ddaData is appended to the hash input
                        // below, so in the default branch the rebuilt value must equal the one
                        // sent earlier for the hash to match.
                        ddaData = TREE.returnConcatDol("ddol", checkBox1.Checked, out dolMessage);
                        // The reply, status word and command hex are logged. command is also
                        // returned to the caller, and it stays empty in the default branch.
                        response = cardReader.InternalAuth(ddaData, out sw12, out command);
                        resp = new Tree.CreateTree(response, "INTERNALAUTHENTICATE", TREE.rid);
                        TREE.addList(resp.root, command, "INTERNALAUTHENTICATE", sw12, null, true, false, false);

                        Logs.writeLog("INTERNALAUTHENTICATE", command, sw12, response, Tagging.tag(command, 45, sw12));

                        break;
                    }
                default:
                    {
                        ddaData = TREE.returnConcatDol("ddol", checkBox1.Checked, out dolMessage);

                        break;
                    }
            }
            // sert and key are returned even when no recovery happens. A null or empty certificate
            // skips the RSA step, leaves ddaHex1 null, and the method ends with only the TVR/TSI
            // rewrite.
            sert = TREE.findTag("9F4B")[0].valTag;
            string iccExp;
            key = pk.getIccKey(out iccExp);
            if (sert != null && sert != "")
            {
                ddaHex1 = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(EMWCheckKNew2018.Functions.HexStringToByteArray(sert), EMWCheckKNew2018.Functions.HexStringToByteArray(pk.getIccKey(out iccExp)), Convert.ToUInt32(iccExp, 16)));
            }

            if (ddaHex1 != null && ddaHex1 != "")
            {
                ddaResp1 = new Tree.CreateTree(ddaHex1, "dda", tvr, tsi);

                if (ddaResp1.root.Value.right)
                {
                    testData = new TreeNode<Tree.RecordTag>();

                    string hashInData1 = "";

                    // The hash input is the values of root children 1 to 5, skipping child 0,
                    // followed by the DDOL data. A mismatch sets TVR bit 4 only when aip character
                    // 2 is '1'.
                    for (int i = 1; i < 6; i++)
                    {
                        hashInData1 += ddaResp1.root.Children[i].Value.valTag;
                    }

                    hashInData1 += ddaData;

                    Tree.RecordTag data = new Tree.RecordTag(hashInData1, "Hash Input");
                    testData.AddChild(data);

                    string calcHex1 = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.GetSha1(EMWCheckKNew2018.Functions.HexStringToByteArray(hashInData1)));

                    string issHex = ddaResp1.findForNameTag("Hash Result").Value.valTag;

                    if (calcHex1 == issHex)
                    {
                        data = new Tree.RecordTag(calcHex1, "Calculated Hash");
                        testData.AddChild(data);
                    }
                    else
                    {

                        data = new Tree.RecordTag(calcHex1, "[Failed] Hash calculated:");
                        data.right = false;
                        data.failed = "Hash calculated: " + calcHex1;
                        data.imInd = 1;
                        testData.AddChild(data);

                        data = new Tree.RecordTag(issHex, "Hash from certificate:");
                        data.right = true;
                        data.failed = "";
                        data.imInd = 0;
                        testData.AddChild(data);

                        if (aip[2] == '1')
                        {
                            tvrBitString = Global.SubstringN(tvrBitString, 0, 4) + "1" + Global.SubstringN(tvrBitString, 5);
                        }
                    }

                    {
                        // The ICC Dynamic Data field is wrapped as a tag 9F4C string and parsed
                        // against Global.dictTableTEmv with TREE.rid. If that parse leaves it
                        // empty, a failed record is added to testData and replaces the parsed one.
                        // Either way the record goes under child 4 of the recovered tree, which
                        // exists because the loop above read child 5, and is registered in TREE.
                        data = ddaResp1.findForNameTag("ICC Dynamic Data").Value;

                        if (data != null)
                        {
                            Tree.RecordTag icc_dd = new Tree.RecordTag("9F4C" + data.valTag, TREE.rid, null, Global.dictTableTEmv, false, out dolMessage);

                            if (icc_dd.isEmpty)
                            {
                                icc_dd = new Tree.RecordTag("Отсутствует 9F4C", "[Failed] Fail");
                                icc_dd.right = false;
                                icc_dd.imInd = 1;
                                icc_dd.failed = " Отсутствует 9F4C";
                                testData.AddChild(icc_dd);
                            }

                            ddaResp1.root.Children[4].AddChild(icc_dd);

                            TREE.addList(icc_dd, true);
                        }
                    }
                }
            }

            tvr.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tvrBitString).PadLeft(10, '0');
            tsi.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tsiBitString).PadLeft(4, '0');
        }

        /// <summary>
        /// Checks the Signed Dynamic Application Data found in resp with the ICC key that verifDDA
        /// stored in pk. The recovered block is parsed in "cda" mode, its ICC Dynamic Number is
        /// filed into TREE as tag 9F4C, and a hash is compared with its Hash Result. When pk holds
        /// no ICC key, nothing is checked and tvr and tsi are only rewritten.
        /// </summary>
        public void retrCDA(
            SmartCard cardReader, Tree.RecordTag tvr, Tree.RecordTag tsi,
            Tree.CreateTree resp,
            out string sert, out string key,
            out Tree.CreateTree cdaResp, out TreeNode<Tree.RecordTag> testData)
        {
            string tvrBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tvr.valTag);
            string tsiBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tsi.valTag);

            testData = null;
            sert = null;
            key = null;
            cdaResp = null;

            string aip = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);

            string iccExp;
            string sdad;

            if (pk.getIccKey(out iccExp) != null)
            {
                // If tSdad or its value is missing, sert is null and the length test below fails,
                // which adds the length-mismatch node.
                TreeNode<Tree.RecordTag> tSdad = resp.findForNameTag("Signed Dynamic Application Data");

                sert = tSdad != null && tSdad.Value != null ? tSdad.Value.valTag : null;
                key = pk.getIccKey(out iccExp);
                // Lengths are compared in hex characters, so a 128-byte key needs a 256-character
                // value.
                if (tSdad != null && tSdad.Value != null && tSdad.Value.valTag.Length == pk.getIccKey(out iccExp).Length)
                {
                    sdad = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(EMWCheckKNew2018.Functions.HexStringToByteArray(resp.findForNameTag("Signed Dynamic Application Data").Value.valTag), EMWCheckKNew2018.Functions.HexStringToByteArray(pk.getIccKey(out iccExp)), Convert.ToUInt32(iccExp, 16)));

                    if (sdad != null && sdad != "")
                    {
                        cdaResp = new Tree.CreateTree(sdad, "cda", tvr, tsi);

                        if (cdaResp.root.Value.right)
                        {
                            testData = new TreeNode<Tree.RecordTag>();

                            Tree.RecordTag data = cdaResp.findForNameTag("ICC Dynamic Number").Value;

                            string val;
                            // The dynamic number's length field and value are joined after "9F4C",
                            // forming a tag-length-value string for the RecordTag parser.
                            Tree.RecordTag dn = new Tree.RecordTag("9F4C" + cdaResp.findForNameTag("ICC Dynamic Number Length").Value.valTag + data.valTag, TREE.rid, null, Global.dictTableTEmv, false, out val);
                            TREE.addList(dn, true);

                            // формируем DATA
                            string hashInData2 = "";
                            for (int i = 1; i < 6; i++)
                            {
                                hashInData2 += cdaResp.root.Children[i].Value.valTag;
                            }

                            // Unlike retrDDA, the data appended after children 1 to 5 is the first
                            // tag 9F37 value, not the DDOL data.
                            hashInData2 += TREE.findTag("9F37")[0].valTag;

                            data = new Tree.RecordTag(hashInData2, "Hash Input");
                            testData.AddChild(data);

                            string calcHex1 = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.GetSha1(EMWCheckKNew2018.Functions.HexStringToByteArray(hashInData2)));

                            string issHex = cdaResp.findForNameTag("Hash Result").Value.valTag;

                            if (calcHex1 == issHex)
                            {
                                data = new Tree.RecordTag(calcHex1, "Calculated Hash");
                                testData.AddChild(data);
                            }
                            else
                            {
                                data = new Tree.RecordTag(calcHex1, "[Failed] Hash calculated:");
                                data.right = false;
                                data.failed = "Hash calculated: " + calcHex1;
                                data.imInd = 1;
                                testData.AddChild(data);

                                data = new Tree.RecordTag(issHex, "Hash from certificate:");
                                data.right = true;
                                data.failed = "";
                                data.imInd = 0;
                                testData.AddChild(data);

                                // A hash mismatch, or a root not marked right (the else-if below),
                                // sets TVR bit 5 only when aip character 7 is '1'. A failed RSA
                                // step or a length mismatch only adds a failed node and sets no
                                // TVR bit.
                                if (aip[7] == '1')
                                {
                                    tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                                }
                            }
                        }
                        else if (aip[7] == '1')
                        {
                            tvrBitString = Global.SubstringN(tvrBitString, 0, 5) + "1" + Global.SubstringN(tvrBitString, 6);
                        }
                    }
                    else
                    {
                        TREE.checkNode("Offline Data Authentication");
                        TreeNode failed = new TreeNode("[Failed] Signed Dynamic Application Data не удалось расшифровать");
                        failed.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);
                    }
                }
                else
                {
                    TREE.checkNode("Offline Data Authentication");
                    TreeNode failed = new TreeNode("[Failed] Длинна ключа ICC не совпадает с длинной Signed Dynamic Application Data");
                    failed.ImageIndex = 1;
                    TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);
                }

            }

            // PadLeft restores the fixed widths of 10 and 4 hex digits, as in verifDDA.
            tvr.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tvrBitString).PadLeft(10, '0');
            tsi.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tsiBitString).PadLeft(4, '0');
        }

        /// <summary>
        /// Recovers the tag 9F2D certificate with the issuer key, checks its hash and, when the
        /// root's imInd is 0, stores the ICC PIN key in pk with the tag 9F2E exponent. It never
        /// touches TVR or TSI. Each of its three error paths adds a failed node, sets
        /// Global.stopRun to false and returns early. key is set only once a non-empty exponent is
        /// found.
        /// </summary>
        public void retrEPC(out string sert, out string key, out Tree.CreateTree enPinResp, out TreeNode<Tree.RecordTag> testData)
        {
            enPinResp = null;
            key = null;
            testData = null;

            // Сертификат ICC PIN Encipherment Public Key
            string hexData = TREE.findTag("9F2D")[0].valTag;
            sert = hexData;

            // Requires exactly one tag 9F2E entry that is not flagged empty. The first tag 9F2F
            // value is then read as the remainder, which requires at least one such entry.
            if (TREE.findTag("9F2E").Count == 1 && !TREE.findTag("9F2E")[0].isEmpty)
            {
                // Экспонента ICC PIN Encipherment Public Key
                string exponent = TREE.findTag("9F2E")[0].valTag;
                // Остаток ICC PIN Encipherment Public Key
                string remainder = TREE.findTag("9F2F")[0].valTag;
                string hexEpcData = "";

                // A null or empty exponent string goes to the else branch below.
                if (exponent != "" && exponent != null)
                {
                    string issExp;
                    key = pk.getIssKey(out issExp);
                    hexEpcData = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(EMWCheckKNew2018.Functions.HexStringToByteArray(hexData), EMWCheckKNew2018.Functions.HexStringToByteArray(pk.getIssKey(out issExp)), Convert.ToUInt32(issExp, 16)));

                    if (hexEpcData != null && hexEpcData != "")
                    {
                        // Unlike the other recoveries, the "pin" parse is given no tvr or tsi.
                        enPinResp = new Tree.CreateTree(hexEpcData, "pin");

                        if (enPinResp.root.Value.right)
                        {
                            testData = new TreeNode<Tree.RecordTag>();

                            string hashInData = "";

                            // The hash input is the values of root children 1 through 10, followed
                            // by the remainder and the exponent. A null remainder adds nothing,
                            // and no form field is appended, unlike in verifDDA.
                            for (int i = 1; i <= 10; i++)
                            {
                                hashInData += enPinResp.root.Children[i].Value.valTag;
                            }

                            hashInData = hashInData + remainder + exponent;

                            Tree.RecordTag data = new Tree.RecordTag(hashInData, "Hash Input");
                            testData.AddChild(data);

                            string calcHex = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.GetSha1(EMWCheckKNew2018.Functions.HexStringToByteArray(hashInData)));
                            string issHex = enPinResp.findForNameTag("Hash Result").Value.valTag;

                            if (calcHex == issHex)
                            {
                                data = new Tree.RecordTag(calcHex, "Calculated Hash");
                                testData.AddChild(data);
                            }
                            else
                            {
                                data = new Tree.RecordTag(calcHex, "[Failed] Hash calculated:");
                                data.right = false;
                                data.failed = "Hash calculated: " + calcHex;
                                data.imInd = 1;
                                testData.AddChild(data);

                                data = new Tree.RecordTag(issHex, "Hash from certificate:");
                                data.right = true;
                                data.failed = "";
                                data.imInd = 0;
                                testData.AddChild(data);
                            }

                            // The key is stored only when the root's imInd is 0. That flag is
                            // separate from the hash comparison above, so a hash mismatch alone
                            // does not stop the store.
                            if (enPinResp.root.Value.imInd == 0)
                            {
                                string epc = enPinResp.findForNameTag("ICC PIN Encipherment Public Key or Leftmost Digits of the ICC PIN Encipherment Public Key").Value.valTag;

                                if (remainder == null || remainder == "")
                                {
                                    remainder = "";
                                }
                                else
                                {
                                    testData.AddChild(TREE.findTag("9F2F")[0]);
                                }

                                // Keeps twice the declared length in hex digits before the
                                // remainder is appended, so "80" keeps 256 characters.
                                epc = Global.SubstringN(epc, 0, EMWCheckKNew2018.Functions.HexStringToInt(enPinResp.findForNameTag("ICC PIN Encipherment Public Key Length").Value.valTag) * 2);

                                pk.setPinIcc(epc + remainder, exponent);
                            }
                        }
                    }
                    else
                    {
                        TREE.checkNode("Offline Data Authentication");
                        TreeNode failed = new TreeNode("[Failed] ICC PIN Encipherment Public Key Certificate не удалось расшифровать");
                        failed.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);

                        // Returns before testData is built, leaving enPinResp and testData null.
                        Global.stopRun = false;
                        return;
                    }
                }
                else
                {
                    // Reached when the exponent string is null or empty.
                    TREE.checkNode("Offline Data Authentication");
                    TreeNode failed = new TreeNode("[Failed] ICC PIN Encipherment Public Key Remainder нет на карте");
                    failed.ImageIndex = 1;
                    TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);

                    Global.stopRun = false;
                    return;
                }

            }
            else
            {
                // Reached when tag 9F2E is absent, repeated or flagged empty. sert has already
                // been set by this point.
                TREE.checkNode("Offline Data Authentication");
                TreeNode failed = new TreeNode("[Failed] ICC PIN Encipherment Public Key Remainder нет на карте, либо их несколько");
                failed.ImageIndex = 1;
                TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(failed);
                Global.stopRun = false;
                return;
            }
        }
    }
}
