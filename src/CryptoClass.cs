/*
 * Computes and checks card cryptographic values: application cryptograms with issuer
 * authentication data, MACs, encrypted PIN blocks, CVC3, CVV and PVV. Every step is recorded as a
 * TreeNode tree. Each calculation first makes sure a key set exists through enterKeySet, then
 * branches on typeKeys: "clear" computes locally with CryptoPublic, "hsm" sends commands through
 * encoderNow, and "sf" calls the SafeNet object. Within each branch, the RID field and
 * Global.CVN.valTag choose the key derivation and the data layout. Derived keys are cached in
 * KEYAC, KEYMAC and KEYENC, and the computed cryptogram is kept in calcCrypt1 for later MAC data,
 * so call order matters until cryptoNull resets the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Windows.Forms;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{

    /// <summary>
    /// Holds one card session: the chosen key set in keySet, the key mode in typeKeys ("clear",
    /// "hsm" or "sf"), the RID that selects per-scheme rules, cached card and session keys, and the
    /// last cryptograms. The public calculations share this state, so a key set chosen for one
    /// calculation is reused by the next until cryptoNull or a new instance resets it. Results come
    /// back both as return values and as TreeNode trees; where a node's ImageIndex is set, 0 marks
    /// a match and 1 a mismatch.
    /// </summary>
    public class CryptoClass
    {
        /// <summary>
        /// выбранный алгоритм шифрования HSM
        /// </summary>
        public Encoder encoderNow;
        /// <summary>
        /// выбранный алгоритм шифрования SafeNet
        /// </summary>
        public SafeNet safeNetNow;
        /// <summary>
        /// отдельно для вывода
        /// </summary>
        public Tree.ClearKeyNow keySet;

        /// <summary>
        /// отдельно для вывода
        /// </summary>
        public string rid;

        /// <summary>
        /// Card key (keyCard) and session key (keySes) derived from the key set's AC key, as hex
        /// strings. Null means not yet derived, so calculateCrypt fills each once and reuses it on
        /// later calls. A type "2" cryptogram therefore relies on a session key left here by an
        /// earlier type "1" or "3" call. On the SafeNet path, dataForKeySes may copy keyCard
        /// straight into keySes for some RIDs and CVNs.
        /// </summary>
        private KeySet KEYAC;// ключи для AC
        /// <summary>
        /// Card and session keys for MAC work. Both calculateMac overloads read and fill this one
        /// cache: the CVC3 overload stores a card key derived from the DCVV key, and the other
        /// overload stores one derived from the MAC key. Whichever runs first in a session supplies
        /// the card key that the other then reuses.
        /// </summary>
        private KeySet KEYMAC;// ключи для MAC
        /// <summary>
        /// Card and session keys derived from the ENC key. Only calculateEncPin fills and reads
        /// them, and each is derived once per session because of the null checks there.
        /// </summary>
        private KeySet KEYENC;// ключи для ENC
        /// <summary>
        /// подсчитанная криптограмма необходимая для нелистовского вывода
        /// </summary>
        public string calcCrypt1;
        /// <summary>
        /// проверянная криптограмма необходимая для нелистовского вывода
        /// </summary>
        public string calcCrypt2;
        /// <summary>
        /// настройка вывода битов
        /// </summary>
        public bool bitsPar;
        /// <summary>
        /// выбранный тип ключей
        /// </summary>
        public string typeKeys;
        /// <summary>
        /// отступ, используемый в формировании вывода (может увеличивать для красоты длину)
        /// </summary>
        public int pad = 40;

        /// <summary>
        /// Creates an empty session: no RID, parity adjustment off, empty key caches and no key
        /// set. The first calculation therefore opens the key-set choice through enterKeySet.
        /// encoderNow, safeNetNow and typeKeys stay null until assigned through setDictEncNew,
        /// setDictSFEncNew or the public fields.
        /// </summary>
        public CryptoClass()
        {
            calcCrypt1 = null;
            calcCrypt2 = null;
            KEYAC = new KeySet();
            KEYMAC = new KeySet();
            KEYENC = new KeySet();
            keySet = null;
        }

        /// <summary>
        /// Same empty session as the parameterless constructor, but with the RID that drives every
        /// per-scheme switch. It also sets bitsPar, which makes keyCard, keySes and keySesP pass
        /// derived keys through Functions.SetParity.
        /// </summary>
        public CryptoClass(string rid, bool bitsPar)
        {
            calcCrypt1 = null;
            calcCrypt2 = null;
            this.rid = rid;
            KEYAC = new KeySet();
            KEYMAC = new KeySet();
            KEYENC = new KeySet();
            keySet = null;
            this.bitsPar = bitsPar;
        }
        /// <summary>
        /// установить выбранный алгоритм шифрования HSM
        /// </summary>
        /// <param name="name">имя алгоритма</param>
        public void setDictEncNew(string name)
        {
            // Takes the first row of Global.dictTableEnc whose column 0 equals name and builds
            // encoderNow from columns 0 to 14, so the table needs at least 15 columns. When no row
            // matches, the method returns without changing encoderNow or loading any HSM keys.
            foreach (DataRow row in Global.dictTableEnc.Rows)
            {
                if (row[0].ToString() == name)
                {
                    encoderNow = new Encoder(row[0].ToString(), row[1].ToString(), row[2].ToString(), row[3].ToString(), row[4].ToString(), row[5].ToString(), row[6].ToString(), row[7].ToString(), row[8].ToString(), row[9].ToString(), row[10].ToString(), row[11].ToString(), row[12].ToString(), row[13].ToString(), row[14].ToString());
                    // The HSM key table is loaded for the name read through
                    // Global.cryptographia.encoderNow. That is the encoder just built only when
                    // this instance is Global.cryptographia. The early return stops the scan after
                    // the first match, so duplicate names further down are ignored.
                    LoadDict.loadHSMKeys(Global.dictTableHSM, Global.cryptographia.encoderNow.name);
                    return;
                }
            }
        }
        /// <summary>
        /// установить выбранный алгоритм шифрования SafeNet
        /// </summary>
        /// <param name="name">имя алгоритма</param>
        public void setDictSFEncNew(string name)
        {
            // Same lookup as setDictEncNew, but over Global.dictTableSFEnc, building safeNetNow
            // from columns 0 to 6. With no matching name nothing changes.
            foreach (DataRow row in Global.dictTableSFEnc.Rows)
            {
                if (row[0].ToString() == name)
                {
                     safeNetNow= new SafeNet(row[0].ToString(), row[1].ToString(), row[2].ToString(), row[3].ToString(), row[4].ToString(), row[5].ToString(), row[6].ToString());
                     // As in setDictEncNew, the SafeNet key load takes the name from
                     // Global.cryptographia.safeNetNow rather than from this instance's own field.
                     LoadDict.loadSFKeys(Global.dictTableSF, Global.cryptographia.safeNetNow.name);
                    return;
                }
            }
        }

        /// <summary>
        /// новая сессия
        /// </summary>
        public void cryptoNull()
        {
            // Resets per-card state for a new session. safeNetNow must already be set, because its
            // stream is cleared first. The replacement SafeNet is built only from the address and
            // port of Global.cryptographia.safeNetNow, so other values from the earlier object's
            // table row are not carried into the new one.
            safeNetNow.stream = null;
            safeNetNow = new SafeNet(Global.cryptographia.safeNetNow.adress, Global.cryptographia.safeNetNow.port);
            calcCrypt1 = null;
            calcCrypt2 = null;
            // New KeySet objects drop every cached card and session key, so the next calculations
            // derive them again. Resetting keySet to null makes the next calculation ask for a key
            // set again.
            KEYAC = new KeySet();
            KEYMAC = new KeySet();
            KEYENC = new KeySet();
            rid = null;
            keySet = null;
            // encoderNow, typeKeys and pad are left alone and carry over into the new session; rid
            // must be set again before per-RID calculations.
            bitsPar = false;
        }



        /// <summary>
        /// Шифрование PIN
        /// </summary>
        /// <param name="pan">PAN</param>
        /// <param name="psn">psn</param>
        /// <param name="atc">atc</param>
        /// <param name="crypt">crypt</param>
        /// <param name="table">таблица доступных ключей</param>
        /// <param name="pin">введенный PIN</param>
        /// <param name="pinBlock">подсчитанный pinBlock</param>
        /// <param name="zpk">ключ ZPK</param>
        /// <param name="tag">вывод</param>
        /// <returns></returns>
        public string calculateEncPin(string pan, string psn, string atc, string crypt, DataTable table, string pin, out string pinBlock, out string zpk, out TreeNode tag)
        {
            // Produces an encrypted PIN block for the current key mode. When atc, psn and crypt
            // are all given, it also computes the MAC over that block. The return value is that
            // MAC, or whatever the chosen branch left in result. pinBlock receives the enciphered
            // block, and zpk is filled only in hsm mode. Each step appends a child node to tag,
            // and a stopped run returns null.
            tag = new TreeNode("Шифрование PIN");
            tag.ImageIndex = 0;
            zpk = null;
            TreeNode tempTag;
            string result = "";
            pinBlock = null;
            // Without a key set the user is asked to choose one. enterKeySet may set
            // Global.stopRun, which the next check turns into a null return before any key is
            // touched.
            if (keySet == null)
            {
                enterKeySet(pan, table);
            }
            if (Global.stopRun)
            {
                return null;
            }
            string des = "";
            // Clear mode derives everything locally from the ENC key (and, for some RIDs, the AC
            // key) of the chosen key set.
            if (typeKeys == "clear")
            {
                // A missing ENC key is replaced by 32 zero hex characters after a warning, so the
                // derivation can still run. The replacement is written into keySet and stays for
                // the rest of the session.
                if (keySet.keyENC == "")
                {
                    keySet.keyENC = "".PadRight(32, '0');
                    MessageBox.Show("Ключ ENC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                // An odd-length key is shown with a leading space so Global.addSpaceToHex can
                // group it in pairs. Every "Выбранный ключ" node in this class uses the same
                // display rule.
                tempTag = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyENC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyENC) : Global.addSpaceToHex(" " + keySet.keyENC)));
                tag.Nodes.Add(tempTag);
                switch (rid)
                {
                    case "A000000004":
                        // For RID A000000004 the ENC card key comes from keyCard and the session
                        // key from keySesP, which builds its blocks from the card cryptogram crypt
                        // rather than from the ATC. Both are kept in KEYENC, so a second PIN
                        // operation in the session skips their derivation and tree nodes.
                        if (KEYENC.keyCard == null)
                        {
                            KEYENC.keyCard = keyCard("ENC", keySet.keyENC, pan, psn, out des, out tempTag);
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        if (KEYENC.keySes == null)
                        {
                            KEYENC.keySes = keySesP("ENC", KEYENC.keyCard, atc, crypt, out tempTag);
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        tempTag = new TreeNode("PIN".PadRight(pad, ' ') + ": " + pin);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        // The PIN string is read as hex and encrypted as given under the ENC
                        // session key in ECB mode. For this RID no length prefix or padding is
                        // added here.
                        pinBlock = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(KEYENC.keySes), Functions.HexStringToByteArray(pin), System.Security.Cryptography.CipherMode.ECB, null));
                        tempTag = new TreeNode("PINBLOCK".PadRight(pad, ' ') + ": " + pinBlock);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                    case "A000000003":
                    case "A000000025":
                    case "A000000029":
                    case "A000000333":
                        // These four RIDs first derive the AC card key into des. It is not cached
                        // in KEYAC, so it is derived again on every call. Part of it masks the
                        // PIN. The ENC card and session keys then go through Functions.SetParity
                        // whether or not bitsPar is set.
                        string dataPP = "";
                        string keyCardNew;
                        des = keyCard("AC", keySet.keyAC, pan, psn, out dataPP, out tempTag);
                        // The AC card key gets parity adjusted for A000000003, A000000025 and
                        // A000000029 but stays as derived for A000000333, whose mask is taken from
                        // the ENC card key instead.
                        if (rid == "A000000025" || rid == "A000000029" || rid == "A000000003") { des = Functions.SetParity(des); }
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        if (KEYENC.keyCard == null)
                        {
                            // ENC card key with parity forced, cached in KEYENC; keyCard's own
                            // bitsPar handling may already have adjusted it.
                            KEYENC.keyCard = Functions.SetParity(keyCard("ENC", keySet.keyENC, pan, psn, out dataPP, out tempTag));
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        if (KEYENC.keySes == null)
                        {
                            // The session key comes from keySesP, which for A000000003, A000000025
                            // and A000000029 XORs ATC blocks into the card key rather than
                            // enciphering them; for A000000333 it enciphers them.
                            KEYENC.keySes = Functions.SetParity(keySesP("ENC", KEYENC.keyCard, atc, crypt, out tempTag));
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        switch (rid)
                        {
                            case "A000000003":
                            case "A000000025":
                            case "A000000029":
                                // The mask is eight zero hex characters followed by the 8
                                // characters that start 24 from the end of the key. For a
                                // 32-character key that is offset 8, the second four bytes of the
                                // left half. Example: key 00112233445566778899AABBCCDDEEFF gives
                                // the mask 0000000044556677.
                                result = "00000000" + Global.SubstringN(des, des.Length - 24, 8);
                                break;
                            case "A000000333":
                                keyCardNew = KEYENC.keyCard;
                                keyCardNew = Functions.SetParity(keyCardNew);
                                result = "00000000" + Global.SubstringN(keyCardNew, keyCardNew.Length - 24, 8);
                                break;
                        }
                        string pinBlockNew = "";
                        // XORs the PIN with the mask byte by byte for as many bytes as the PIN
                        // has. The first four PIN bytes therefore stay unchanged and only bytes
                        // five to eight are masked. With the example mask, PIN 1122334411223344
                        // becomes 1122334455775533.
                        for (int i = 0; i < pin.Length; i = i + 2)
                        {
                            pinBlockNew += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(result, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(pin, i, 2))[0]);
                        }
                        // Except for A000000025 and A000000029, the masked PIN is framed as 08,
                        // the masked bytes, then 80 and zero bytes. A 16-character masked PIN
                        // becomes 32 hex characters. The two excluded RIDs encrypt the bare masked
                        // PIN.
                        if (rid != "A000000025" && rid != "A000000029")
                        {
                            pin = "08" + pinBlockNew + "80000000000000";
                        }
                        else
                        {
                            pin = pinBlockNew;
                        }
                        tempTag = new TreeNode("PIN".PadRight(pad, ' ') + ": " + pin);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        // The final PIN block is the ECB encryption of the framed or bare masked
                        // PIN under the parity-adjusted ENC session key from KEYENC.
                        pinBlock = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(KEYENC.keySes), Functions.HexStringToByteArray(pin), System.Security.Cryptography.CipherMode.ECB, null));
                        tempTag = new TreeNode("PINBLOCK".PadRight(pad, ' ') + ": " + pinBlock);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                    // RID A000000658 derives its ENC keys like A000000004, taking the session-key
                    // blocks from the card cryptogram, without forced parity. The dataPP variable
                    // from the case above only receives keyCard's unused out value.
                    case "A000000658":
                        if (KEYENC.keyCard == null)
                        {
                            KEYENC.keyCard = keyCard("ENC", keySet.keyENC, pan, psn, out dataPP, out tempTag);
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        if (KEYENC.keySes == null)
                        {
                            KEYENC.keySes = keySesP("ENC", KEYENC.keyCard, atc, crypt, out tempTag);
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        tempTag = new TreeNode("PIN".PadRight(pad, ' ') + ": " + pin);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        // After the PIN node is shown, 80 and seven zero bytes are appended to the
                        // PIN and the whole is encrypted in CBC mode, unlike the ECB used by the
                        // other RIDs. The displayed PIN is therefore the one without this padding.
                        pin = pin + "8000000000000000";
                        pinBlock = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(KEYENC.keySes), Functions.HexStringToByteArray(pin), System.Security.Cryptography.CipherMode.CBC, null));
                        tempTag = new TreeNode("PINBLOCK".PadRight(pad, ' ') + ": " + pinBlock);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                }
            }
            else if (typeKeys == "hsm")
            {
                // In hsm mode a missing key becomes "U" followed by 32 zeros, 33 characters in
                // all. That is the length checkCVV expects for a key in this mode.
                if (keySet.keyENC == "")
                {
                    keySet.keyENC = "U".PadRight(33, '0');
                    MessageBox.Show("Ключ ENC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                tempTag = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyENC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyENC) : Global.addSpaceToHex(" " + keySet.keyENC)));
                tag.Nodes.Add(tempTag);
                // With auto set to "1" the PIN block is made entirely by the HSM. The result of
                // comEncClPinBA and the ZPK returned by comGenKeyA0 are both passed to
                // comPinLmkZpkJG, whose answer becomes pinBlock. zpk is returned so the MAC step
                // and checkCVV can send it on. Each command is followed by a stop check.
                if (encoderNow.auto == "1")
                {
                    result = encoderNow.comEncClPinBA(pin, pan, out tempTag);
                    tag.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    if (Global.stopRun)
                    {
                        return null;
                    }
                    zpk = encoderNow.comGenKeyA0(out tempTag);
                    tag.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    if (Global.stopRun)
                    {
                        return null;
                    }
                    pinBlock = encoderNow.comPinLmkZpkJG(zpk, pan, result, out tempTag);
                    tag.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    if (Global.stopRun)
                    {
                        return null;
                    }
                }
                else
                {
                    // Without auto mode the clear PIN block is built locally, and zpk is taken
                    // from encoderNow.hsmKey instead of being generated.
                    tempTag = new TreeNode("Вывод PinBlock");
                    // The block is 0, the PIN length as one hex digit, the PIN, then F padding to
                    // 16 characters. PIN 1234 gives 041234FFFFFFFFFF, and a 12-digit PIN gets the
                    // length digit C.
                    pinBlock = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
                    TreeNode temp = new TreeNode("PINBlock      ".PadRight(pad - 4) + ": " + pinBlock);
                    tempTag.Nodes.Add(temp);
                    // Short PANs are left-padded to 16 digits so the 12-digit slice below always
                    // exists.
                    pan = pan.PadLeft(16, '0');
                    // The PAN block is four zeros followed by the 12 PAN digits that end just
                    // before the last digit. PAN 1234567890123456 gives 0000456789012345.
                    string panBlock = "0000" + Global.SubstringN(pan, pan.Length - 13, 12);
                    result = "";
                    temp = new TreeNode("PANBlock                   ".PadRight(pad - 4) + ": " + panBlock);
                    tempTag.Nodes.Add(temp);
                    // XOR of the PIN block and the PAN block. With the two examples above the
                    // result is 0412719876FEDCBA, and it replaces pinBlock.
                    for (int i = 0; i < pinBlock.Length; i = i + 2)
                    {
                        result += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(pinBlock, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(panBlock, i, 2))[0]);
                    }
                    pinBlock = result;
                    temp = new TreeNode("Выведенный PINBlock         ".PadRight(pad - 4) + ": " + pinBlock);
                    tempTag.Nodes.Add(temp);
                    zpk = encoderNow.hsmKey;
                    tag.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                }
            }
            else if (typeKeys == "sf")
            {
                // In sf mode a missing ENC key is replaced by 32 zeros after a warning, as in
                // clear mode.
                if (keySet.keyENC == "")
                {
                    keySet.keyENC = "".PadRight(32, '0');
                    MessageBox.Show("Ключ ENC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                tempTag = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyENC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyENC) : Global.addSpaceToHex(" " + keySet.keyENC)));
                tag.Nodes.Add(tempTag);
                string dataPP = "", sha1 = "";
                // calcPanPsn returns the 16-digit PAN and PSN block. Its four out values are not
                // needed here, so all of them go to one variable.
                dataPP = calcPanPsn(pan, psn, out sha1, out sha1, out sha1, out sha1);
                string inverse = "";
                // inverse is the same block with every byte XORed with FF. dataPP + inverse then
                // forms the 16-byte input that calcCardKey receives for the ENC card key.
                for (int i = 0; i < dataPP.Length; i = i + 2)
                {
                    inverse += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(dataPP, i, 2))[0] ^ 0xff);
                }
                string dataForKeySes = null;
                switch (rid)
                {
                    case "A000000004":
                        if (KEYENC.keyCard == null)
                        {
                            // The ENC card key is derived once through calcCardKey and cached in
                            // KEYENC for later PIN operations in the session.
                            KEYENC.keyCard = Global.cryptographia.safeNetNow.calcCardKey(keySet.keyENC, dataPP + inverse, out tempTag);
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        if (KEYENC.keySes == null)
                        {
                            // datakeySesP only builds the two derivation blocks from crypt.
                            // calcCardKey then derives the session key from the card key with
                            // them. The derivation is skipped when the run is stopped or the
                            // blocks are empty.
                            dataForKeySes = datakeySesP("ENC", KEYENC.keyCard, atc, crypt, out tempTag);
                            if (!Global.stopRun)
                            {
                                if (dataForKeySes != "")
                                {
                                    if (KEYENC.keySes == null)
                                    {
                                        KEYENC.keySes = Global.cryptographia.safeNetNow.calcCardKey(KEYENC.keyCard, dataForKeySes, out tempTag);
                                        tag.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                    }
                                }
                            }
                        }
                        tempTag = new TreeNode("PIN".PadRight(pad, ' ') + ": " + pin);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        // dcrp is called with the ENC session key and the hex PIN, and its return
                        // value is shown and used as the PIN block.
                        pinBlock = Global.cryptographia.safeNetNow.dcrp(KEYENC.keySes, pin, out tempTag);
                        tempTag = new TreeNode("PINBLOCK".PadRight(pad, ' ') + ": " + pinBlock);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                    case "A000000658":
                        if (KEYENC.keyCard == null)
                        {
                            // Same card-key derivation as A000000004, cached in KEYENC.
                            KEYENC.keyCard = Global.cryptographia.safeNetNow.calcCardKey(keySet.keyENC, dataPP + inverse, out tempTag);
                            tag.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        if (KEYENC.keySes == null)
                        {
                            dataForKeySes = datakeySesP("ENC", KEYENC.keyCard, atc, crypt, out tempTag);
                            if (!Global.stopRun)
                            {
                                if (dataForKeySes != "")
                                {
                                    if (KEYENC.keySes == null)
                                    {
                                        KEYENC.keySes = Global.cryptographia.safeNetNow.calcCardKey(KEYENC.keyCard, dataForKeySes, out tempTag);
                                        tag.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                    }
                                }
                            }
                            else
                            {
                                // For this RID a stopped run ends the method with an empty string
                                // instead of null.
                                return "";
                            }
                        }
                        tempTag = new TreeNode("PIN".PadRight(pad, ' ') + ": " + pin);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        // As in clear mode, 80 and seven zero bytes are appended to the PIN before
                        // dcrp for this RID.
                        pin = pin + "8000000000000000";
                        pinBlock = Global.cryptographia.safeNetNow.dcrp(KEYENC.keySes, pin, out tempTag);
                        tempTag = new TreeNode("PINBLOCK".PadRight(pad, ' ') + ": " + pinBlock);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                }
            }
            // The MAC step runs only when atc, psn and crypt are all non-null. checkCVV passes
            // nulls, so it gets only the PIN block. The header passed as com differs for
            // A000000658, and any RID outside both lists stops the run.
            if (atc != null && psn != null && crypt != null)
            {
                switch (rid)
                {
                    case "A000000004":
                    case "A000000003":
                    case "A000000025":
                    case "A000000029":
                    case "A000000333":
                        // The PIN block goes in as dataP and zpk as keyZpk, so calculateMac adds
                        // it to the length byte and, in hsm mode, takes its PIN-change path
                        // whenever zpk is set.
                        result = calculateMac("84240002", pan, psn, atc, crypt, zpk, table, pinBlock, out tempTag);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                    case "A000000658":
                        result = calculateMac("8C240002", pan, psn, atc, crypt, zpk, table, pinBlock, out tempTag);
                        tag.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                        break;
                    default:
                        Global.stopRun = true;
                        break;
                }
            }
            // result holds the MAC when the MAC step ran. Otherwise it keeps whatever the key-mode
            // branch left in it, such as the mask in the clear branch for A000000003 to
            // A000000333, or the first HSM answer or the local XOR block in hsm mode.
            if (Global.stopRun)
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Подсчет mac
        /// </summary>
        /// <param name="mac">команда mac</param>
        /// <param name="atc">atc</param>
        /// <param name="un">un</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="table">таблица доступных ключей</param>
        /// <param name="outTree">вывод</param>
        /// <returns></returns>
        public string calculateMac(string mac, string atc, string un, string pan, string psn, DataTable table, out TreeNode outTree)
        {

            // Computes the CVC3 or IVCVC3 MAC over the header, the unpredictable number and the
            // ATC. The tree title reads IVCVC3 when both atc and un are empty. Only clear mode
            // computes anything, so in hsm and sf modes the method returns an empty string with an
            // empty tree.
            outTree = new TreeNode("Подсчет MAC");
            outTree.ImageIndex = 0;
            if (keySet == null)
            {
                // The title node is rebuilt here so it names the right value; enterKeySet runs
                // after the title is chosen, and a stop it requests returns null below.
                if (atc == "" && un == "")
                {
                    outTree = new TreeNode("Подсчет IVCVC3");
                    outTree.ImageIndex = 0;
                }
                else
                {
                    outTree = new TreeNode("Подсчет CVC3");
                    outTree.ImageIndex = 0;
                }
                enterKeySet(pan, table);
            }
            else
            {
                if (atc == "" && un == "")
                {
                    outTree = new TreeNode("Подсчет IVCVC3");
                    outTree.ImageIndex = 0;
                }
                else
                {
                    outTree = new TreeNode("Подсчет CVC3");
                    outTree.ImageIndex = 0;
                }
            }
            if (Global.stopRun)
            {
                return null;
            }
            TreeNode temp;
            string result = "";
            // The hsm and sf modes have no branch here; CVC3 through the HSM is handled by
            // calcdcvv.
            if (typeKeys == "clear")
            {
                // A missing DCVV key becomes 32 zeros after a warning, and the replacement stays
                // in keySet.
                if (keySet.keyDCVV == "")
                {
                    keySet.keyDCVV = "".PadRight(32, '0');
                    MessageBox.Show("Ключ DCVV для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                string dataPP = "";

                // The MAC input is mac, then un, then atc. For IVCVC3, where both are empty,
                // Global.add80 pads the header alone. Otherwise the data is right-padded with
                // zeros to 16 hex characters, and a longer input is left as it is.
                string macData = mac + un + atc;
                if (atc == "" && un == "")
                {
                    macData = Global.add80(macData);
                }
                else
                {
                    macData = macData.PadRight(16, '0');
                }
                temp = new TreeNode("Данные для расчета".PadRight(pad - 2, ' ') + ": " + macData);
                outTree.Nodes.Add(temp);
                temp = new TreeNode();
                // The DCVV-derived card key is cached in KEYMAC.keyCard, the same slot the other
                // calculateMac overload fills. The card key itself, not a session key, is used for
                // this MAC.
                if (KEYMAC.keyCard == null)
                {
                    KEYMAC.keyCard = keyCard("DCVV", keySet.keyDCVV, pan, psn, out dataPP, out temp);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                }
                // CryptoPublic.EncryptDataSymmetric18 over the padded data gives the value that is
                // shown as the computed MAC and returned.
                result = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(KEYMAC.keyCard), Functions.HexStringToByteArray(macData), null));
                temp = new TreeNode("Посчитанный MAC".PadRight(pad - 2, ' ') + ": " + result);
                outTree.Nodes.Add(temp);
                temp = new TreeNode();
            }
            return result;

        }
        /// <summary>
        /// Подсчет командой С8
        /// </summary>
        /// <param name="ivcvc3">значения ivcvc3</param>
        /// <param name="cvc3">нужное значение cvc3</param>
        /// <param name="track">track</param>
        /// <param name="un">un</param>
        /// <param name="atc">atc</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="table">таблица доступных ключей</param>
        /// <param name="outTree">вывод</param>
        /// <returns></returns>
        public string calcdcvv(string ivcvc3, string cvc3, string track, string un, string atc, string pan, string psn, DataTable table, out TreeNode outTree)
        {

            // Sends the CVC3 calculation to the HSM through encoderNow in every key mode, passing
            // the key set's option and DCVV key. encoderNow must be set, and keySet must be
            // non-null after enterKeySet, since neither is checked before use.
            outTree = new TreeNode("Расчет CVC3");
            outTree.ImageIndex = 0;
            if (keySet == null)
            {
                enterKeySet(pan, table);
            }

            TreeNode temp;
            string result = encoderNow.comCalcCVC3(ivcvc3, cvc3, track, un, atc, pan, psn, keySet.option, keySet.keyDCVV, out temp);
            outTree.Nodes.Add(temp);


            return result;
        }
        /// <summary>
        /// Подсчет mac
        /// </summary>
        /// <param name="com">команда по которой формируется.</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="atc">atc</param>
        /// <param name="crypt">crypt</param>
        /// <param name="keyZpk">ключ ZPK</param>
        /// <param name="table">таблица доступных ключей</param>
        /// <param name="dataP">дополнительные данные</param>
        /// <param name="outTree">вывод</param>
        /// <returns></returns>
        public string calculateMac(string com, string pan, string psn, string atc, string crypt, string keyZpk, DataTable table, string dataP, out TreeNode outTree)
        {
            // Computes the MAC for an issuer command. com is the command header, dataP the command
            // data (the PIN block from calculateEncPin, or empty), and the return value is the
            // MAC. The key mode, RID and Global.CVN.valTag decide how the data is laid out and
            // which key or HSM command is used. Each step adds a node under outTree.
            outTree = new TreeNode("Подсчет MAC");
            outTree.ImageIndex = 0;
            if (keySet == null)
            {
                enterKeySet(pan, table);
            }
            if (Global.stopRun)
            {
                return null;
            }
            TreeNode temp;
            string result = "";
            string des = "";
            string data = "";
            int lenp = 0;
            // lenp is the data length added to the length byte: 0 for no data, 16 for a PIN block
            // with a ZPK on A000000003 and A000000333, and otherwise half the hex length. Example:
            // 16 hex characters of dataP give 8.
            if (dataP == "")
            {
                lenp = 0;
            }
            else
            {
                if (keyZpk != null && (rid == "A000000003" || rid == "A000000333"))
                {
                    lenp = 16;
                }
                else
                {
                    lenp = dataP.Length / 2;
                }
            }
            if (typeKeys == "clear")
            {
                // A missing MAC key becomes 32 zeros after a warning and stays in keySet.
                if (keySet.keyMAC == "")
                {
                    keySet.keyMAC = "".PadRight(32, '0');
                    MessageBox.Show("Ключ MAC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                temp = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyMAC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyMAC) : Global.addSpaceToHex(" " + keySet.keyMAC)));
                outTree.Nodes.Add(temp);
                switch (rid)
                {
                    case "A000000004":
                    case "A000000003":
                    case "A000000333":
                    case "A000000025":
                    case "A000000029":
                        // The data is the header, a length byte of Global.macLen plus lenp, the
                        // ATC, the cryptogram that calculateCrypt saved in calcCrypt1, and dataP.
                        // An earlier calculateCrypt in the session must therefore have set
                        // calcCrypt1. Example: if Global.macLen converts to 8 and dataP is 8
                        // bytes, the length byte is the hex form of 16.
                        data = com + Functions.IntToHexString(Convert.ToInt32(Global.macLen) + lenp) + atc + calcCrypt1 + dataP;
                        // The display tree shows the header with its length byte and the crypt
                        // argument, which may differ from the calcCrypt1 value placed in the MAC
                        // data.
                        TreeNode temp2 = creMacT(com + Functions.IntToHexString(Convert.ToInt32(Global.macLen) + lenp), pan, psn, atc, null, crypt, keyZpk, dataP);
                        outTree.Nodes.Add(temp2);
                        // Global.add80 pads the whole buffer here. For A000000658 the padding is
                        // applied to the parts instead.
                        data = Global.add80(data);
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        break;
                    case "A000000658":
                        // Headers beginning 8C24 are padded on their own, and a non-empty dataP is
                        // wrapped as 87, a length from Global.createLen over 01 plus dataP, 01 and
                        // dataP, then padded. Other headers build data only when dataP is
                        // non-empty, wrapping it with 81 and its length. With empty dataP the MAC
                        // input therefore stays empty.
                        if (Global.SubstringN(com, 0, 4) == "8C24")
                        {
                            com = Global.add80(com);
                            if ((dataP != null) & (dataP != ""))
                            {
                                dataP = Global.add80("87" + Global.createLen("01" + dataP) + "01" + dataP);
                            }
                            data = calcCrypt1 + com + dataP;
                        }
                        else
                        {
                            if (dataP != "" && dataP != null)
                            {
                                com = Global.add80(com);
                                if ((dataP != null) & (dataP != ""))
                                {
                                    dataP = Global.add80("81" + Global.createLen(dataP) + dataP);
                                }
                                data = calcCrypt1 + com + dataP;
                            }
                        }
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        break;
                }
                // The MAC card key comes from keyCard and the session key from keySesP, which uses
                // crypt for A000000004 and A000000658 and the ATC for the other RIDs. Both are
                // cached in KEYMAC, so a second MAC in the session reuses them even if atc or
                // crypt changed.
                if (KEYMAC.keyCard == null)
                {
                    KEYMAC.keyCard = keyCard("MAC", keySet.keyMAC, pan, psn, out des, out temp);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                }
                if (KEYMAC.keySes == null)
                {
                    KEYMAC.keySes = keySesP("MAC", KEYMAC.keyCard, atc, crypt, out temp);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                }
                // The MAC is CryptoPublic.EncryptDataSymmetric18 of the padded data under the MAC
                // session key, returned as hex.
                result = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(KEYMAC.keySes), Functions.HexStringToByteArray(data), null));
                temp = new TreeNode("Посчитанный MAC".PadRight(pad - 2, ' ') + ": " + result);
                outTree.Nodes.Add(temp);
                temp = new TreeNode();
            }
            else if (typeKeys == "hsm")
            {
                // Same 33-character hsm placeholder for a missing MAC key as in calculateEncPin.
                if (keySet.keyMAC == "")
                {
                    keySet.keyMAC = "U".PadRight(33, '0');
                    MessageBox.Show("Ключ MAC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                temp = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyMAC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyMAC) : Global.addSpaceToHex(" " + keySet.keyMAC)));
                outTree.Nodes.Add(temp);
                string typeLMK = "";
                // Without a ZPK the HSM computes a MAC over plain data. With one, the PIN-change
                // path further down also sends dataP, encrypted first unless the encoder runs in
                // auto mode.
                if (keyZpk == null)
                {

                    // The first group is A000000004 with CVN 10 or 11, or A000000003 with 0A, 11
                    // or 12. It uses comCalcMacKU with typeLMK KU01 or KU00 and the calcPanPsn
                    // block. Here the data holds the crypt argument rather than calcCrypt1, and
                    // the length byte uses Global.macLenHSM.
                    if ((rid == "A000000004" && (Global.CVN.valTag == "10" || Global.CVN.valTag == "11")) || (rid == "A000000003" && (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")))
                    {
                        data = com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp) + atc + crypt + dataP;
                        TreeNode tempT = creMacT(com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp), pan, psn, atc, null, crypt, keyZpk, dataP);
                        outTree.Nodes.Add(tempT);
                        if (rid == "A000000004")
                        {
                            if (Global.CVN.valTag == "10" || Global.CVN.valTag == "11")
                            {
                                typeLMK = "KU01";
                            }
                        }
                        if (rid == "A000000003")
                        {
                            if (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")
                            {
                                typeLMK = "KU00";
                            }
                        }
                        string dataP1 = "";
                        // calcPanPsn may also switch keySet.option to A when the PAN has 16 digits
                        // or fewer.
                        des = calcPanPsn(pan, psn, out dataP1, out dataP1, out dataP1, out dataP1);
                        result = encoderNow.comCalcMacKU(typeLMK, rid, des, atc, data, crypt, null, keyZpk, pan, keySet, out temp);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                    }
                    else if ((rid == "A000000003" && Global.CVN.valTag == "14") || (rid == "A000000004" && (Global.CVN.valTag == "12" || Global.CVN.valTag == "13" || Global.CVN.valTag == "14" || Global.CVN.valTag == "15")))
                    {
                        data = com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp) + atc + crypt + dataP;
                        TreeNode tempT = creMacT(com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp), pan, psn, atc, null, crypt, keyZpk, dataP);
                        outTree.Nodes.Add(tempT);
                        typeLMK = "KY5";
                        if (rid == "A000000003" && Global.CVN.valTag == "14")
                        {
                            typeLMK = typeLMK + "0";
                        }
                        else
                        if (rid == "A000000004" && (Global.CVN.valTag == "12" || Global.CVN.valTag == "13"))
                        {
                            typeLMK = typeLMK + "1";
                        }
                        else
                        if (rid == "A000000004" && (Global.CVN.valTag == "14" || Global.CVN.valTag == "15"))
                        {
                            typeLMK = typeLMK + "6";
                        }
                        else
                        {
                            typeLMK = typeLMK + "9";

                        }
                        // Every trailing F is removed from the PAN before PAN and PSN are joined
                        // for comCalcMacKY, so 1234567890123456F becomes 1234567890123456.
                        while (pan[pan.Length - 1] == 'F')
                        {
                            pan = Global.SubstringN(pan, 0, pan.Length - 1);
                        }
                        result = encoderNow.comCalcMacKY(typeLMK, rid, pan + psn, atc, data, crypt, null, keyZpk, pan, keySet, out temp);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                    }
                    else if (rid == "A000000658")
                    {
                        if (Global.SubstringN(com, 0, 4) == "8C24")
                        {
                            if ((dataP != null) & (dataP != ""))
                            {
                                com = Global.add80(com);
                                dataP = "87" + Global.createLen("01" + dataP) + "01" + dataP;
                            }
                            data = crypt + com + dataP;
                        }
                        else
                        {
                            if (dataP != "" && dataP != null)
                            {
                                if ((dataP != null) & (dataP != ""))
                                {
                                    com = Global.add80(com);
                                    dataP = "81" + Global.createLen(dataP) + dataP;
                                }
                                data = crypt + com + dataP;
                            }
                        }
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        typeLMK = "KY57";
                        while (pan[pan.Length - 1] == 'F')
                        {
                            pan = Global.SubstringN(pan, 0, pan.Length - 1);
                        }
                        result = encoderNow.comCalcMacKY(typeLMK, rid, pan + psn, atc, data, crypt, null, keyZpk, pan, keySet, out temp);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                    }
                    else if (rid == "A000000333")
                    {
                        data = com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp) + atc + crypt + dataP;
                        TreeNode tempT = creMacT(com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp), pan, psn, atc, null, crypt, keyZpk, dataP);
                        outTree.Nodes.Add(tempT);
                        string dataP1 = "";
                        des = calcPanPsn(pan, psn, out dataP1, out dataP1, out dataP1, out dataP1);
                        typeLMK = "JU01";
                        result = encoderNow.comCalcMacJU(typeLMK, rid, des, atc, data, crypt, null, keyZpk, pan, keySet, out temp);
                    }
                    else
                    {
                        MessageBox.Show("Не поддерживается криптограмма № " + Global.CVN.valTag + " для RID: " + rid);
                    }
                }
                else
                {
                    // With a ZPK the data sent for the MAC leaves out dataP, while lenp still
                    // counts it in the length byte. The PIN block travels separately to the HSM
                    // command as dataP.
                    data = com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp) + atc + crypt;
                    TreeNode tempT = creMacT(com + Functions.IntToHexString(Convert.ToInt32(Global.macLenHSM) + lenp), pan, psn, atc, null, crypt, keyZpk, dataP);
                    outTree.Nodes.Add(tempT);
                    // The KU path for a PIN change uses KU41 for A000000004 with CVN 10 or 11, and
                    // KU40 for A000000003 with CVN 0A, 11 or 12.
                    if ((rid == "A000000004" && (Global.CVN.valTag == "10" || Global.CVN.valTag == "11")) || (rid == "A000000003" && (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")))
                    {
                        if (rid == "A000000004")
                        {
                            if (Global.CVN.valTag == "10" || Global.CVN.valTag == "11")
                            {
                                typeLMK = "KU41";
                            }
                        }
                        if (rid == "A000000003")
                        {
                            if (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")
                            {
                                typeLMK = "KU40";
                            }
                        }
                        string dataP1 = "";
                        des = calcPanPsn(pan, psn, out dataP1, out dataP1, out dataP1, out dataP1);
                        // In auto mode the PIN block and ZPK are passed to the HSM unchanged.
                        if (encoderNow.auto == "1")
                        {

                            result = encoderNow.comCalcMacKU(typeLMK, rid, des, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        else
                        {
                            string keyRandom = "";
                            // If the encoder key type is "Ключ ZMK", a random 16-byte key with
                            // adjusted parity encrypts the PIN block locally. That key is then
                            // encrypted under the encoder's clear key and handed to the HSM
                            // through comA6, whose result replaces keyZpk for the MAC command.
                            if (encoderNow.typeKey == "Ключ ZMK")
                            {
                                keyRandom = Functions.ByteArrayToHexString(CryptoPublic.GetRandom(16));
                                keyRandom = Functions.SetParity(keyRandom);
                                tempT.Nodes.Add(createTag("Сгенерированный ключ", keyRandom, true));
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyRandom), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                                string keyEncrypter = encoderNow.clearKey;
                                // Each half of the random key is encrypted under a variant of
                                // encoderNow.clearKey. In the variant, the ninth byte (hex
                                // characters 16 and 17) is XORed with A6 for the left half and
                                // with 5A for the right half. The two results together form
                                // encryptedKey.
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0xa6) + Global.SubstringN(keyEncrypter, 18);
                                string encryptedKey = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 0, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0x5a) + Global.SubstringN(keyEncrypter, 18);
                                encryptedKey = encryptedKey + Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный ключ", encryptedKey, true));
                                keyZpk = encoderNow.comA6(encryptedKey, out temp);
                                outTree.Nodes.Add(temp);
                                temp = new TreeNode();
                            }
                            else
                            {
                                // For other key types the PIN block is encrypted directly under
                                // encoderNow.clearKey, and keyZpk is sent unchanged.
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(encoderNow.clearKey), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                            }
                            result = encoderNow.comCalcMacKU(typeLMK, rid, des, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        // The HSM reply is split into its first 16 hex characters, a 4-byte ASCII
                        // length, and that many bytes of further data. Example: length bytes
                        // 30303130 read as ASCII 0010, which as hex is 16, so 32 hex characters
                        // follow and are appended to the first part. A null reply skips the split.
                        if (result != null)
                        {
                            string mac1 = Global.SubstringN(result, 0, 16);
                            string lenHex = Global.SubstringN(result, 16, 8);
                            string lenString = Functions.ByteArrayToASCII(Functions.HexStringToByteArray(lenHex), null);
                            string mac2 = Global.SubstringN(result, 24, Functions.HexStringToInt(lenString) * 2);
                            result = mac1 + mac2;
                        }
                    }
                    else if ((rid == "A000000003" && Global.CVN.valTag == "14") || (rid == "A000000004" && (Global.CVN.valTag == "12" || Global.CVN.valTag == "13" || Global.CVN.valTag == "14" || Global.CVN.valTag == "15")))
                    {
                        typeLMK = "KY4";
                        if (rid == "A000000003" && Global.CVN.valTag == "14")
                        {
                            if (keySet.option == "A")
                            {
                                typeLMK = typeLMK + "6";
                            }
                            else
                            {
                                typeLMK = typeLMK + "7";
                            }
                        }
                        else
                        if (rid == "A000000004" && (Global.CVN.valTag == "12" || Global.CVN.valTag == "13"))
                        {
                            if (keySet.option == "A")
                            {
                                typeLMK = typeLMK + "1";
                            }
                            else
                            {
                                typeLMK = typeLMK + "4";
                            }
                        }
                        else
                        if (rid == "A000000004" && (Global.CVN.valTag == "14" || Global.CVN.valTag == "15"))
                        {
                            if (keySet.option == "A")
                            {
                                typeLMK = typeLMK + "6";
                            }
                            else
                            {
                                typeLMK = typeLMK + "7";
                            }
                        }
                        else
                        {
                            typeLMK = typeLMK + "9";
                        }
                        // Trailing F characters are stripped as in the other KY calls, because the
                        // PAN is joined with the PSN for the command.
                        while (pan[pan.Length - 1] == 'F')
                        {
                            pan = Global.SubstringN(pan, 0, pan.Length - 1);
                        }
                        if (encoderNow.auto == "1")
                        {
                            result = encoderNow.comCalcMacKY(typeLMK, rid, pan + psn, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        else
                        {
                            // The same ZMK-or-clear-key handling of the PIN block as in the KU
                            // path, ending in comCalcMacKY with the possibly replaced keyZpk.
                            if (encoderNow.typeKey == "Ключ ZMK")
                            {
                                string keyRandom = Functions.ByteArrayToHexString(CryptoPublic.GetRandom(16));
                                keyRandom = Functions.SetParity(keyRandom);
                                tempT.Nodes.Add(createTag("Сгенерированный ключ", keyRandom, true));
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyRandom), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                                string keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0xa6) + Global.SubstringN(keyEncrypter, 18);
                                string encryptedKey = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 0, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0x5a) + Global.SubstringN(keyEncrypter, 18);
                                encryptedKey = encryptedKey + Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный ключ", encryptedKey, true));
                                keyZpk = encoderNow.comA6(encryptedKey, out temp);
                                outTree.Nodes.Add(temp);
                                temp = new TreeNode();
                            }
                            else
                            {
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(encoderNow.clearKey), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                            }
                            result = encoderNow.comCalcMacKY(typeLMK, rid, pan + psn, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        if (result != null)
                        {
                            string mac1 = Global.SubstringN(result, 0, 16);
                            string lenHex = Global.SubstringN(result, 16, 8);
                            string lenString = Functions.ByteArrayToASCII(Functions.HexStringToByteArray(lenHex), null);
                            string mac2 = Global.SubstringN(result, 24, Functions.HexStringToInt(lenString) * 2);
                            result = mac1 + mac2;
                        }
                    }
                    else if (rid == "A000000658")
                    {
                        typeLMK = "KY47";
                        while (pan[pan.Length - 1] == 'F')
                        {
                            pan = Global.SubstringN(pan, 0, pan.Length - 1);
                        }
                        data = crypt + Global.add80(com) + "871101";
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        string dataP1 = "";
                        des = calcPanPsn(pan, psn, out dataP1, out dataP1, out dataP1, out dataP1);
                        if (encoderNow.auto == "1")
                        {
                            result = encoderNow.comCalcMacKY(typeLMK, rid, pan + psn, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        else
                        {
                            string keyRandom = "";
                            if (encoderNow.typeKey == "Ключ ZMK")
                            {
                                keyRandom = Functions.ByteArrayToHexString(CryptoPublic.GetRandom(16));
                                keyRandom = Functions.SetParity(keyRandom);
                                tempT.Nodes.Add(createTag("Сгенерированный ключ", keyRandom, true));
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyRandom), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                                string keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0xa6) + Global.SubstringN(keyEncrypter, 18);
                                string encryptedKey = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 0, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0x5a) + Global.SubstringN(keyEncrypter, 18);
                                encryptedKey = encryptedKey + Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный ключ", encryptedKey, true));
                                keyZpk = encoderNow.comA6(encryptedKey, out temp);
                                outTree.Nodes.Add(temp);
                                temp = new TreeNode();
                            }
                            else
                            {
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(encoderNow.clearKey), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                            }
                            result = encoderNow.comCalcMacKY(typeLMK, rid, pan + psn, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        if (result != null)
                        {
                            string mac1 = Global.SubstringN(result, 0, 16);
                            string lenHex = Global.SubstringN(result, 16, 8);
                            string lenString = Functions.ByteArrayToASCII(Functions.HexStringToByteArray(lenHex), null);
                            string mac2 = Global.SubstringN(result, 24, Functions.HexStringToInt(lenString) * 2);
                            result = mac1 + mac2;
                        }
                    }
                    else if (rid == "A000000333")
                    {
                        // A000000333 uses comCalcMacJU with JU41 and the calcPanPsn block, with
                        // the same ZMK-or-clear-key handling of the PIN block. Its data is the
                        // header, length byte, ATC and crypt built for the ZPK case.
                        typeLMK = "JU41";
                        string dataP1 = "";
                        des = calcPanPsn(pan, psn, out dataP1, out dataP1, out dataP1, out dataP1);
                        while (pan[pan.Length - 1] == 'F')
                        {
                            pan = Global.SubstringN(pan, 0, pan.Length - 1);
                        }
                        if (encoderNow.auto == "1")
                        {
                            result = encoderNow.comCalcMacJU(typeLMK, rid, des, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        else
                        {
                            string keyRandom = "";
                            if (encoderNow.typeKey == "Ключ ZMK")
                            {
                                keyRandom = Functions.ByteArrayToHexString(CryptoPublic.GetRandom(16));
                                keyRandom = Functions.SetParity(keyRandom);
                                tempT.Nodes.Add(createTag("Сгенерированный ключ", keyRandom, true));
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyRandom), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                                string keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0xa6) + Global.SubstringN(keyEncrypter, 18);
                                string encryptedKey = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 0, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                keyEncrypter = encoderNow.clearKey;
                                keyEncrypter = Global.SubstringN(keyEncrypter, 0, 16) + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(keyEncrypter, 16, 2))[0] ^ 0x5a) + Global.SubstringN(keyEncrypter, 18);
                                encryptedKey = encryptedKey + Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(keyEncrypter), Functions.HexStringToByteArray(Global.SubstringN(keyRandom, 16)), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный ключ", encryptedKey, true));
                                keyZpk = encoderNow.comA6(encryptedKey, out temp);
                                outTree.Nodes.Add(temp);
                                temp = new TreeNode();
                            }
                            else
                            {
                                dataP = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(encoderNow.clearKey), Functions.HexStringToByteArray(dataP), System.Security.Cryptography.CipherMode.ECB, null));
                                tempT.Nodes.Add(createTag("Зашифрованный PinBlock", dataP, true));
                            }
                            result = encoderNow.comCalcMacJU(typeLMK, rid, des, atc, data, crypt, dataP, keyZpk, pan, keySet, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        if (result != null)
                        {
                            string mac1 = Global.SubstringN(result, 0, 16);
                            string lenHex = Global.SubstringN(result, 16, 8);
                            string lenString = Functions.ByteArrayToASCII(Functions.HexStringToByteArray(lenHex), null);
                            string mac2 = Global.SubstringN(result, 24, Functions.HexStringToInt(lenString) * 2);
                            result = mac1 + mac2;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Не поддерживается криптограмма № " + Global.CVN.valTag + " для RID: " + rid);
                    }
                }
            }
            else if (typeKeys == "sf")
            {
                // In sf mode a missing MAC key becomes 32 zeros after a warning.
                if (keySet.keyMAC == "")
                {
                    keySet.keyMAC = "".PadRight(32, '0');
                    MessageBox.Show("Ключ MAC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                temp = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyMAC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyMAC) : Global.addSpaceToHex(" " + keySet.keyMAC)));
                outTree.Nodes.Add(temp);
                string kek;
                switch (rid)
                {
                    case "A000000004":
                    case "A000000003":
                    case "A000000333":
                    case "A000000025":
                    case "A000000029":
                        // Same layout as the clear path, using Global.macLenSF for the length byte
                        // and calcCrypt1 for the cryptogram, but without the add80 padding that
                        // clear mode applies.
                        data = com + Functions.IntToHexString(Convert.ToInt32(Global.macLenSF) + lenp) + atc + calcCrypt1 + dataP;
                        TreeNode temp2 = creMacT(com + Functions.IntToHexString(Convert.ToInt32(Global.macLenSF) + lenp), pan, psn, atc, null, crypt, keyZpk, dataP);
                        outTree.Nodes.Add(temp2);
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        break;
                    case "A000000658":
                        // A000000658 wraps dataP with 87 or 81 as in the clear path, but the
                        // wrapped data is not padded.
                        if (Global.SubstringN(com, 0, 4) == "8C24")
                        {
                            com = Global.add80(com);
                            if ((dataP != null) & (dataP != ""))
                            {
                                dataP = "87" + Global.createLen("01" + dataP) + "01" + dataP;
                            }
                            data = calcCrypt1 + com + dataP;
                        }
                        else
                        {
                            if (dataP != "" && dataP != null)
                            {
                                com = Global.add80(com);
                                if ((dataP != null) & (dataP != ""))
                                {
                                    dataP = "81" + Global.createLen(dataP) + dataP;
                                }
                                data = calcCrypt1 + com + dataP;
                            }
                        }
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        break;
                }
                string dataPP = "";
                // The card-key input is the calcPanPsn block followed by its byte inverse, each
                // byte XORed with FF, 16 bytes in all.
                des = calcPanPsn(pan, psn, out dataPP, out dataPP, out dataPP, out dataPP);
                string inverse = "";
                for (int i = 0; i < des.Length; i = i + 2)
                {
                    inverse += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(des, i, 2))[0] ^ 0xff);
                }
                switch (rid)
                {
                    // For A000000003, A000000025 and A000000029 the SafeNet calls work with a KEK.
                    // dern derives the card key, whose first 32 hex characters are kept when the
                    // reply is long enough. trxr forms the session key and mac2 computes the MAC.
                    // The session key is rebuilt on every call once a card key exists, and no MAC
                    // is computed when no session key exists.
                    case "A000000003":
                    case "A000000025":
                    case "A000000029":
                        kek = Global.cryptographia.safeNetNow.getKEK();
                        if (KEYMAC.keyCard == null)
                        {
                            string res = Global.cryptographia.safeNetNow.dern(keySet.keyMAC, kek, des + inverse, out temp);
                            if (res.Length >= 32)
                            {
                                KEYMAC.keyCard = Global.SubstringN(res, 0, 32);
                            }
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        string keySesData = datakeySesP("MAC", KEYMAC.keyCard, atc, crypt, out temp);
                        if (!Global.stopRun)
                        {
                            if (KEYMAC.keyCard != null)
                            {
                                if (keySesData != "")
                                {
                                    KEYMAC.keySes = Global.cryptographia.safeNetNow.trxr(KEYMAC.keyCard, kek, keySesData, out temp);
                                    outTree.Nodes.Add(temp);
                                    temp = new TreeNode();
                                }
                            }
                        }
                        if (KEYMAC.keySes != null)
                        {
                            result = Global.cryptographia.safeNetNow.mac2(KEYMAC.keySes, kek, data, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        break;
                    // The other RIDs derive both keys with calcCardKey, caching them in KEYMAC.
                    // They compute the MAC with calcMac and the mode string 0000, and a stop
                    // raised by calcMac returns null.
                    case "A000000004":
                    case "A000000658":
                    case "A000000333":
                        if (KEYMAC.keyCard == null)
                        {
                            KEYMAC.keyCard = Global.cryptographia.safeNetNow.calcCardKey(keySet.keyMAC, des + inverse, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        string derivData = null;
                        if (KEYMAC.keySes == null)
                        {
                            derivData = datakeySesP("MAC", KEYMAC.keyCard, atc, crypt, out temp);
                            if (!Global.stopRun)
                            {
                                if (derivData != "")
                                {
                                    if (KEYMAC.keySes == null)
                                    {
                                        KEYMAC.keySes = Global.cryptographia.safeNetNow.calcCardKey(KEYMAC.keyCard, derivData, out temp);
                                        outTree.Nodes.Add(temp);
                                        temp = new TreeNode();
                                    }
                                }
                            }
                        }
                        if (KEYMAC.keySes != null)
                        {
                            switch (rid)
                            {
                                case "A000000658":
                                    result = Global.cryptographia.safeNetNow.calcMac(KEYMAC.keySes, data, "0000", out temp);
                                    outTree.Nodes.Add(temp);
                                    temp = new TreeNode();
                                    if (Global.stopRun)
                                    {
                                        return null;
                                    }
                                    break;
                                case "A000000004":
                                case "A000000333":
                                    result = Global.cryptographia.safeNetNow.calcMac(KEYMAC.keySes, data, "0000", out temp);
                                    outTree.Nodes.Add(temp);
                                    temp = new TreeNode();
                                    if (Global.stopRun)
                                    {
                                        return null;
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Ввод набора ключей
        /// </summary>
        /// <param name="pan">pan</param>
        /// <param name="table">таблица доступных ключей</param>
        private void enterKeySet(string pan, DataTable table)
        {
            // Chooses the key set for the current mode by PAN, then lets the user confirm or
            // change it in a ChooseApp dialog. The dialog lists column 1 of table and preselects
            // the index found by PAN. Each load copies the matching Global MAC length into
            // keySet.macLen. When typeKeys matches none of the three modes, keySet stays as it
            // was.
            int ind = 0;
            if (typeKeys == "clear")
            {
                keySet = Global.findKey(pan, out ind);
                keySet.macLen = Global.macLen;
            }
            else
            if (typeKeys == "hsm")
            {
                keySet = Global.findKeyHSM(pan, out ind);
                keySet.macLen = Global.macLenHSM;
            }
            else
            if (typeKeys == "sf")
            {
                keySet = Global.findKeySF(pan, out ind);
                keySet.macLen = Global.macLenSF;
            }
            // The dialog list holds one entry per table row, so its positions are the indices
            // passed back through n.
            List<string> lst = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                lst.Add(row[1].ToString());
            }
            // The dialog receives this instance through Tag and reports the chosen index in n. If
            // the run is stopped, the key set found by PAN stays in place.
            ChooseApp chooseAppObj = new ChooseApp(lst, ind);
            chooseAppObj.Tag = this;
            chooseAppObj.ShowDialog();
            chooseAppObj.Dispose();
            if (Global.stopRun)
            {
                return;
            }
            // Only a changed choice reloads the key set, by index this time, replacing the PAN
            // match and its macLen.
            if (ind != chooseAppObj.n)
            {
                ind = chooseAppObj.n;
                if (typeKeys == "clear")
                {
                    keySet = Global.findKey(ind);
                    keySet.macLen = Global.macLen;
                }
                else
                if (typeKeys == "hsm")
                {
                    keySet = Global.findKeyHSM(ind);
                    keySet.macLen = Global.macLenHSM;
                }
                else
                if (typeKeys == "sf")
                {
                    keySet = Global.findKeySF(ind);
                    keySet.macLen = Global.macLenSF;
                }
            }
        }
        /// <summary>
        /// Подсчет криптограммы
        /// </summary>
        /// <param name="type">тип криптограммы</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="atc">atc</param>
        /// <param name="un">un</param>
        /// <param name="table">таблица доступных ключей</param>
        /// <param name="data">данные для расчета</param>
        /// <param name="crypt">крипта</param>
        /// <param name="iAUD">iAUD</param>
        /// <param name="outTree">вывод</param>
        /// <returns></returns>
        public string calculateCrypt(string type, string pan, string psn, string atc, string un, DataTable table, string data, string crypt, out string iAUD, out TreeNode outTree)
        {
            // Computes the application cryptogram and, depending on type, the issuer
            // authentication data. Type 1 derives missing AC keys, computes the cryptogram and the
            // IAUD. Type 2 only computes the cryptogram with the cached session key. Type 3 is
            // like type 1 with extra stop checks. The result is compared with crypt, the card's
            // cryptogram, and in clear and sf modes kept in calcCrypt1 or calcCrypt2 for later MAC
            // data.
            outTree = new TreeNode("Подсчет Криптограммы");
            outTree.ImageIndex = 0;
            // The first child lists only the data being checked, since creMacT skips every empty
            // or null field.
            TreeNode tempTag = creMacT(null, null, null, null, null, null, null, data);
            outTree.Nodes.Add(tempTag);
            tempTag = new TreeNode();
            string cryptCalc = "";
            iAUD = "";
            if (keySet == null)
            {
                enterKeySet(pan, table);
            }
            if (Global.stopRun)
            {
                return null;
            }
            string des = "";
            if (typeKeys == "clear")
            {
                // A missing AC key becomes 32 zeros after a warning and stays in keySet.
                if (keySet.keyAC == "")
                {
                    keySet.keyAC = "".PadRight(32, '0');
                    MessageBox.Show("Ключ AC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                tempTag = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyAC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyAC) : Global.addSpaceToHex(" " + keySet.keyAC)));
                outTree.Nodes.Add(tempTag);
                if (type == "1")
                {
                    // The AC card key is derived once with keyCard, and the session key with
                    // keySes, which uses the ATC and UN. Both are cached in KEYAC.
                    if (KEYAC.keyCard == null)
                    {
                        KEYAC.keyCard = keyCard("AC", keySet.keyAC, pan, psn, out des, out tempTag);
                        outTree.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                    }
                    if (KEYAC.keySes == null)
                    {
                        KEYAC.keySes = keySes("AC", KEYAC.keyCard, atc, un, out tempTag);
                        outTree.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                    }
                    // A stop raised while deriving the keys is cleared here before returning null,
                    // unlike the later checks, which leave Global.stopRun set.
                    if (Global.stopRun)
                    {
                        Global.stopRun = false;
                        return null;
                    }
                    cryptCalc = calculateCrypt(KEYAC.keySes, data);
                    if (Global.stopRun)
                    {
                        return null;
                    }
                    // calculateIAUD asks the user for the response code or CSU in a dialog and
                    // returns the IAUD built from this cryptogram with the card or session key.
                    iAUD = calculateIAUD(KEYAC.keyCard, KEYAC.keySes, cryptCalc, out tempTag);
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                }
                else if (type == "2")
                {
                    // Type 2 relies on KEYAC.keySes from an earlier type 1 or 3 call in the
                    // session; it neither derives keys nor builds an IAUD.
                    cryptCalc = calculateCrypt(KEYAC.keySes, data);
                    if (Global.stopRun)
                    {
                        return null;
                    }
                }
                else if (type == "3")
                {
                    if (KEYAC.keyCard == null)
                    {
                        KEYAC.keyCard = keyCard("AC", keySet.keyAC, pan, psn, out des, out tempTag);
                        outTree.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                    }
                    if (KEYAC.keySes == null)
                    {
                        KEYAC.keySes = keySes("AC", KEYAC.keyCard, atc, un, out tempTag);
                        outTree.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                    }
                    cryptCalc = calculateCrypt(KEYAC.keySes, data);
                    if (Global.stopRun)
                    {
                        return null;
                    }
                    iAUD = calculateIAUD(KEYAC.keyCard, KEYAC.keySes, cryptCalc, out tempTag);
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    if (Global.stopRun)
                    {
                        return null;
                    }
                }
            }
            else
            if (typeKeys == "hsm")
            {
                // In hsm mode the card's cryptogram, not a computed one, is saved: in calcCrypt1
                // for types 1 and 2 and in calcCrypt2 otherwise. The HSM calls below leave
                // cryptCalc empty, and the mapping of types here differs from the clear and sf
                // modes, which use calcCrypt1 for types 1 and 3.
                if (type == "1" || type == "2")
                {
                    calcCrypt1 = crypt;
                }
                else
                {
                    calcCrypt2 = crypt;
                }
                // The 33-character hsm placeholder is used for a missing AC key.
                if (keySet.keyAC == "")
                {
                    keySet.keyAC = "U".PadRight(33, '0');
                    MessageBox.Show("Ключ AC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                tempTag = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyAC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyAC) : Global.addSpaceToHex(" " + keySet.keyAC)));
                outTree.Nodes.Add(tempTag);
                keySet.mkKey = false;
                string typeLMK = "";
                // CVN 10 or 11 on A000000004 (typeLMK KQ11) and CVN 0A or 11 on A000000003 (KQ10)
                // use comKQ with the calcPanPsn block. iAUD comes back from the HSM and, for type
                // 1, gets the dialog-entered value appended by enterIAUD.
                if ((rid == "A000000004" && (Global.CVN.valTag == "10" || Global.CVN.valTag == "11")) || (rid == "A000000003" && (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11")))
                {
                    if (rid == "A000000004")
                    {
                        if (Global.CVN.valTag == "10" || Global.CVN.valTag == "11")
                        {
                            typeLMK = "KQ11";
                        }
                    }
                    if (rid == "A000000003")
                    {
                        if (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11")
                        {
                            typeLMK = "KQ10";
                        }
                    }
                    string des2 = "";
                    des = calcPanPsn(pan, psn, out des2, out des2, out des2, out des2);
                    encoderNow.comKQ(typeLMK, rid, des, atc, un, data, crypt, keySet, out iAUD, out tempTag);
                    if (type == "1")
                    {
                        iAUD = enterIAUD(iAUD);
                    }
                    // The last child of the HSM output is detached and added after it as a
                    // sibling, so the final HSM result shows at the top level of outTree. The HSM
                    // node must therefore have at least one child.
                    TreeNode tempTag2 = tempTag.Nodes[tempTag.Nodes.Count - 1];
                    tempTag.Nodes[tempTag.Nodes.Count - 1].Remove();
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    outTree.Nodes.Add(tempTag2);
                    tempTag = new TreeNode();
                }
                else
                if ((rid == "A000000003" && (Global.CVN.valTag == "0E" || Global.CVN.valTag == "12")) || (rid == "A000000004" && (Global.CVN.valTag == "12" || Global.CVN.valTag == "13" || Global.CVN.valTag == "14" || Global.CVN.valTag == "15")))
                {
                    if (rid == "A000000004")
                    {
                        typeLMK = "KW1";
                    }
                    else
                    if (rid == "A000000003")
                    {
                        typeLMK = "KW3";
                    }
                    if (rid == "A000000004")
                    {
                        if (Global.CVN.valTag == "12" || Global.CVN.valTag == "13")
                        {
                            if (keySet.option == "A")
                            {
                                typeLMK = typeLMK + "0";
                            }
                            else if (keySet.option == "B")
                            {
                                typeLMK = typeLMK + "1";
                            }
                        }
                    }
                    if ((rid == "A000000004" && (Global.CVN.valTag == "14" || Global.CVN.valTag == "15")) || rid == "A000000003")
                    {
                        if (keySet.option == "A")
                        {
                            typeLMK = typeLMK + "2";
                        }
                        else if (keySet.option == "B")
                        {
                            typeLMK = typeLMK + "3";
                        }
                    }
                    // Trailing F characters are stripped so the PAN can be joined directly with
                    // the PSN for comKW.
                    while (pan[pan.Length - 1] == 'F')
                    {
                        pan = Global.SubstringN(pan, 0, pan.Length - 1);
                    }
                    encoderNow.comKW(typeLMK, rid, pan + psn, atc, un, data, crypt, keySet, out iAUD, out tempTag);
                    if (type == "1")
                    {
                        iAUD = enterIAUD(iAUD);
                    }
                    TreeNode tempTag2 = tempTag.Nodes[tempTag.Nodes.Count - 1];
                    tempTag.Nodes[tempTag.Nodes.Count - 1].Remove();
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    outTree.Nodes.Add(tempTag2);
                    tempTag = new TreeNode();
                }
                else
                if (rid == "A000000658")
                {
                    typeLMK = "KW3";
                    if (keySet.option == "A")
                    {
                        typeLMK = typeLMK + "2";
                    }
                    else if (keySet.option == "B")
                    {
                        typeLMK = typeLMK + "3";
                    }
                    while (pan[pan.Length - 1] == 'F')
                    {
                        pan = Global.SubstringN(pan, 0, pan.Length - 1);
                    }
                    encoderNow.comKW(typeLMK, rid, pan + psn, atc, un, data, crypt, keySet, out iAUD, out tempTag);
                    if (type == "1")
                    {
                        iAUD = enterIAUD(iAUD);
                    }
                    TreeNode tempTag2 = tempTag.Nodes[tempTag.Nodes.Count - 1];
                    tempTag.Nodes[tempTag.Nodes.Count - 1].Remove();
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    outTree.Nodes.Add(tempTag2);
                    tempTag = new TreeNode();
                }
                else if (rid == "A000000333")
                {
                    typeLMK = "JS11";
                    while (pan[pan.Length - 1] == 'F')
                    {
                        pan = Global.SubstringN(pan, 0, pan.Length - 1);
                    }
                    string dataP1 = "";
                    des = calcPanPsn(pan, psn, out dataP1, out dataP1, out dataP1, out dataP1);
                    encoderNow.comJS(typeLMK, rid, des, atc, data, crypt, keySet, out iAUD, out tempTag);
                    if (type == "1")
                    {
                        iAUD = enterIAUD(iAUD);
                    }
                    TreeNode tempTag2 = tempTag.Nodes[tempTag.Nodes.Count - 1];
                    tempTag.Nodes[tempTag.Nodes.Count - 1].Remove();
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                    outTree.Nodes.Add(tempTag2);
                    tempTag = new TreeNode();
                }
                else
                {
                    // An unsupported pairing of RID and CVN only shows a message; cryptCalc stays
                    // empty, so the comparison below is skipped.
                    MessageBox.Show("Не поддерживается криптограмма № " + Global.CVN.valTag + " для RID: " + rid);
                }
            }
            else if (typeKeys == "sf")
            {

                string dataPP;
                // sf mode derives the card key from the calcPanPsn block followed by its byte
                // inverse, as in calculateMac and calculateEncPin.
                des = calcPanPsn(pan, psn, out dataPP, out dataPP, out dataPP, out dataPP);
                string inverse = "";
                for (int i = 0; i < des.Length; i = i + 2)
                {
                    inverse += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(des, i, 2))[0] ^ 0xff);
                }
                if (keySet.keyAC == "")
                {
                    keySet.keyAC = "".PadRight(32, '0');
                    MessageBox.Show("Ключ AC для выбранного набора ключей отсутствует!\r\n", "Внимание!");
                }
                tempTag = new TreeNode("Выбранный ключ".PadRight(pad - 2, ' ') + ": " + (keySet.keyAC.Length % 2 == 0 ? Global.addSpaceToHex(keySet.keyAC) : Global.addSpaceToHex(" " + keySet.keyAC)));
                outTree.Nodes.Add(tempTag);
                if (type == "1")
                {
                    if (KEYAC.keyCard == null)
                    {
                        KEYAC.keyCard = Global.cryptographia.safeNetNow.calcCardKey(keySet.keyAC, des + inverse, out tempTag);
                        outTree.Nodes.Add(tempTag);
                        tempTag = new TreeNode();
                    }
                    string keySesData = null;
                    if (KEYAC.keySes == null)
                    {
                        // dataForKeySes returns the session-key derivation data. For CVN 0A or 11
                        // on A000000003, and for A000000025 and A000000029, it copies the card key
                        // into KEYAC.keySes and returns empty. calcCardKey is then skipped and the
                        // card key serves as the session key.
                        keySesData = dataForKeySes("AC", KEYAC.keyCard, atc, un, out tempTag);
                        if (!Global.stopRun)
                        {
                            if (keySesData != "")
                            {
                                if (KEYAC.keySes == null)
                                {
                                    KEYAC.keySes = Global.cryptographia.safeNetNow.calcCardKey(KEYAC.keyCard, keySesData, out tempTag);
                                    outTree.Nodes.Add(tempTag);
                                    tempTag = new TreeNode();
                                }
                            }
                        }
                    }
                    if (KEYAC.keySes != null)
                    {
                        string iAUD2, arpc;
                        switch (rid)
                        {
                            case "A000000003":
                            case "A000000025":
                            case "A000000029":
                                // calcMac gets the mode string 1000 for A000000003, A000000025 and
                                // A000000029, and 0000 for the other RIDs.
                                cryptCalc = Global.cryptographia.safeNetNow.calcMac(KEYAC.keySes, data, "1000", out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                if (Global.stopRun)
                                {
                                    return null;
                                }
                                break;
                            case "A000000004":
                            case "A000000658":
                            case "A000000333":
                                cryptCalc = Global.cryptographia.safeNetNow.calcMac(KEYAC.keySes, data, "0000", out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                if (Global.stopRun)
                                {
                                    return null;
                                }
                                break;
                        }
                        // dataForIAUD asks for the response code or CSU and returns the block to
                        // be processed. arpc returns the entered value so it can be appended
                        // afterwards.
                        iAUD = dataForIAUD(cryptCalc, out tempTag, out arpc);
                        if (Global.stopRun)
                        {
                            return null;
                        }
                        iAUD2 = "";
                        // The IAUD block goes to dcrp under either the card key or the session
                        // key. For A000000004, the two characters at offset 5 of the CVN's bit
                        // string choose: 00 means the card key, 10 the session key. For
                        // A000000003, CVN 0A or 11 uses the card key and CVN 12 the session key,
                        // keeping only the first 8 hex characters. A000000658 truncates like CVN
                        // 12, while A000000333 keeps the full session-key result.
                        switch (rid)
                        {
                            case "A000000004":
                                switch (Global.SubstringN(Functions.HexStringToBitString(Global.CVN.valTag), 5, 2))
                                {
                                    case "00":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keyCard, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = iAUD2 + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                    case "10":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = iAUD2 + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                }
                                break;
                            case "A000000003":
                                switch (Global.CVN.valTag)
                                {
                                    case "0A":
                                    case "11":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keyCard, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = iAUD2 + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                    case "12":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = Global.SubstringN(iAUD2, 0, 8) + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                }
                                break;
                            case "A000000025":
                            case "A000000029":
                                iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keyCard, iAUD, out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                iAUD2 = iAUD2 + arpc;
                                outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                break;
                            case "A000000333":
                                iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                iAUD2 = iAUD2 + arpc;
                                outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                break;
                            case "A000000658":
                                iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                iAUD2 = Global.SubstringN(iAUD2, 0, 8) + arpc;
                                outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                break;
                        }
                        // The final IAUD replaces the block from dataForIAUD; when no case matched
                        // it is empty.
                        iAUD = iAUD2;
                    }
                }
                else
                {
                    // Type 2 again only computes the cryptogram with the cached KEYAC.keySes, and
                    // type 3 repeats the type 1 steps in this mode.
                    if (type == "2")
                    {
                        switch (rid)
                        {
                            case "A000000003":
                            case "A000000025":
                            case "A000000029":
                                cryptCalc = Global.cryptographia.safeNetNow.calcMac(KEYAC.keySes, data, "1000", out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                if (Global.stopRun)
                                {
                                    return null;
                                }
                                break;
                            case "A000000004":
                            case "A000000658":
                            case "A000000333":
                                cryptCalc = Global.cryptographia.safeNetNow.calcMac(KEYAC.keySes, data, "0000", out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                if (Global.stopRun)
                                {
                                    return null;
                                }
                                break;
                        }
                    }
                    else if (type == "3")
                    {
                        if (KEYAC.keyCard == null)
                        {
                            KEYAC.keyCard = Global.cryptographia.safeNetNow.calcCardKey(keySet.keyAC, des + inverse, out tempTag);
                            outTree.Nodes.Add(tempTag);
                            tempTag = new TreeNode();
                        }
                        string keySesData = null;
                        if (KEYAC.keySes == null)
                        {
                            keySesData = dataForKeySes("AC", KEYAC.keyCard, atc, un, out tempTag);
                            if (!Global.stopRun)
                            {
                                if (keySesData != "")
                                {
                                    if (KEYAC.keySes == null)
                                    {
                                        KEYAC.keySes = Global.cryptographia.safeNetNow.calcCardKey(KEYAC.keyCard, keySesData, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                    }
                                }
                            }
                        }
                        string iAUD2, arpc;
                        if (KEYAC.keySes != null)
                        {
                            switch (rid)
                            {
                                case "A000000003":
                                case "A000000025":
                                case "A000000029":
                                    cryptCalc = Global.cryptographia.safeNetNow.calcMac(KEYAC.keySes, data, "1000", out tempTag);
                                    outTree.Nodes.Add(tempTag);
                                    tempTag = new TreeNode();
                                    if (Global.stopRun)
                                    {
                                        return null;
                                    }
                                    break;
                                case "A000000004":
                                case "A000000658":
                                case "A000000333":
                                    cryptCalc = Global.cryptographia.safeNetNow.calcMac(KEYAC.keySes, data, "0000", out tempTag);
                                    outTree.Nodes.Add(tempTag);
                                    tempTag = new TreeNode();
                                    if (Global.stopRun)
                                    {
                                        return null;
                                    }
                                    break;
                            }
                        }
                        if (Global.stopRun)
                        {
                            return null;
                        }
                        iAUD = dataForIAUD(cryptCalc, out tempTag, out arpc);
                        if (Global.stopRun)
                        {
                            return null;
                        }
                        iAUD2 = "";
                        switch (rid)
                        {
                            case "A000000004":
                                switch (Global.SubstringN(Functions.HexStringToBitString(Global.CVN.valTag), 5, 2))
                                {
                                    case "00":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keyCard, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = iAUD2 + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                    case "10":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = iAUD2 + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                }
                                break;
                            case "A000000003":
                                switch (Global.CVN.valTag)
                                {
                                    case "0A":
                                    case "11":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keyCard, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = iAUD2 + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                    case "12":
                                        iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                        outTree.Nodes.Add(tempTag);
                                        tempTag = new TreeNode();
                                        iAUD2 = Global.SubstringN(iAUD2, 0, 8) + arpc;
                                        outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                        break;
                                }
                                break;
                            case "A000000025":
                            case "A000000029":
                                iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keyCard, iAUD, out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                iAUD2 = iAUD2 + arpc;
                                outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                break;
                            case "A000000333":
                                iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                iAUD2 = iAUD2 + arpc;
                                outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                break;
                            case "A000000658":
                                iAUD2 = Global.cryptographia.safeNetNow.dcrp(KEYAC.keySes, iAUD, out tempTag);
                                outTree.Nodes.Add(tempTag);
                                tempTag = new TreeNode();
                                iAUD2 = Global.SubstringN(iAUD2, 0, 8) + arpc;
                                outTree.Nodes.Add(createTag("IAUD", iAUD2));
                                break;
                        }
                        iAUD = iAUD2;
                    }
                }
            }
            // When a cryptogram was computed it is compared with the card's crypt. A match marks
            // outTree and the result node with image 0. A mismatch marks them with image 1, adds a
            // [Failed] prefix and adds an extra node showing the card's value.
            if (cryptCalc != null && cryptCalc != "")
            {
                if (cryptCalc == crypt)
                {
                    tempTag = new TreeNode("Посчитанная криптограмма".PadRight(pad - 2, ' ') + ": " + cryptCalc);
                    outTree.ImageIndex = tempTag.ImageIndex = 0;
                }
                else
                {
                    tempTag = new TreeNode("[Failed] Посчитанная криптограмма".PadRight(pad - 2, ' ') + ": " + cryptCalc);
                    outTree.ImageIndex = tempTag.ImageIndex = 1;
                }
                outTree.Nodes.Add(tempTag);
                tempTag = new TreeNode();
                if (cryptCalc != crypt)
                {
                    tempTag = new TreeNode("Криптограмма посчитанная картой".PadRight(pad - 2, ' ') + ": " + crypt);
                    outTree.Nodes.Add(tempTag);
                    tempTag = new TreeNode();
                }
            }
            // hsm mode returns here without touching calcCrypt1 or calcCrypt2, which its branch
            // already set from crypt.
            if (typeKeys == "hsm")
            {
                return cryptCalc;
            }
            // In clear and sf modes, types 1 and 3 store the computed value in calcCrypt1, which
            // calculateMac uses as the cryptogram in its data. Type 2 stores it in calcCrypt2.
            if (type == "1" || type == "3")
            {
                calcCrypt1 = cryptCalc;
            }
            else
            {
                calcCrypt2 = cryptCalc;
            }
            return cryptCalc;
        }
        /// <summary>
        /// Проверка PVV или CVV
        /// </summary>
        /// <param name="type">тип проверки CVV или PVV</param>
        /// <param name="pan">pan</param>
        /// <param name="date">срок действия карты или pvki</param>
        /// <param name="scode">сервисный код или pin</param>
        /// <param name="cvv">CVV или PVV</param>
        /// <param name="table">таблица доступных ключей</param>
        /// <param name="resp">рассчитанный кав или  PVV</param>
        /// <param name="outTree">вывод</param>
        /// <returns></returns>
        public bool checkCVV(string type, string pan, string date, string scode, string cvv, DataTable table, out string resp, out TreeNode outTree)
        {
            // Checks a CVV or a PVV. Type "PVV" uses the PVK, with date as the PVKI and scode as
            // the PIN; any other type uses the CVK, the expiry date and the service code. resp
            // returns the computed value in clear mode. The method returns true when resp equals
            // cvv or, in hsm mode, when the tree ends marked as success.
            outTree = new TreeNode("Расчет " + type);
            outTree.ImageIndex = 0;
            resp = "";
            if (keySet == null)
            {
                enterKeySet(pan, table);
            }
            if (Global.stopRun)
            {
                return false;
            }
            TreeNode temp;
            string key;
            // Spaces are removed from the stored key before its length is checked below.
            if (type != "PVV")
            {
                key = keySet.keyCVK.Replace(" ", "");
            }
            else
            {
                key = keySet.keyPVK.Replace(" ", "");
            }
            if (typeKeys == "clear")
            {
                // Clear mode needs a 32-character key; otherwise a [Failed] node is added and resp
                // stays empty.
                if (key != null && key.Length == 32)
                {
                    temp = new TreeNode("PAN".PadRight(pad - 2, ' ') + ": " + pan);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    if (type != "PVV")
                    {
                        temp = new TreeNode("Date".PadRight(pad - 2, ' ') + ": " + date);
                    }
                    else
                    {
                        temp = new TreeNode("PVKI".PadRight(pad - 2, ' ') + ": " + date);
                    }
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    if (type != "PVV")
                    {
                        temp = new TreeNode("Service Code".PadRight(pad - 2, ' ') + ": " + scode);
                    }
                    else
                    {
                        temp = new TreeNode("PIN".PadRight(pad - 2, ' ') + ": " + scode);
                    }
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    string data;
                    if (type != "PVV")
                    {
                        // The CVV data is PAN, date and service code, right-padded with zeros to
                        // 32 hex characters. A 16-digit PAN, a 4-character date and a 3-digit
                        // service code give 23 characters plus 9 zeros.
                        data = (pan + date + scode).PadRight(32, '0');
                    }
                    else
                    {
                        // The PVV data is the 11 PAN digits that end just before the last one,
                        // then the PVKI and the PIN. PAN 1234567890123456, PVKI 1 and PIN 1234
                        // give 5678901234511234.
                        data = Global.SubstringN(pan, pan.Length - 12, 11) + date + scode;
                    }

                    if (type != "PVV")
                    {
                        temp = new TreeNode("Дополненные данные".PadRight(pad - 2, ' ') + ": " + data);
                    }
                    else
                    {
                        temp = new TreeNode("Данные".PadRight(pad - 2, ' ') + ": " + data);
                    }
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();

                    string datapp1 = Global.SubstringN(data, 0, 16);
                    string datapp2 = Global.SubstringN(data, 16);
                    string key1 = Global.SubstringN(key, 0, 16);
                    string key2 = Global.SubstringN(key, 16);
                    temp = new TreeNode("Key".PadRight(pad - 2, ' ') + ": " + key);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    // The whole data is enciphered with CryptoPublic.EncryptDataSymmetric18 under
                    // the full key. The hex result then goes through decimalize.
                    string block = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(data), null));
                    temp = new TreeNode("Block".PadRight(pad - 2, ' ') + ": " + block);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    block = decimalize(block);
                    temp = new TreeNode("Converter Block".PadRight(pad - 2, ' ') + ": " + block);
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    // The check value is the first 3 decimalized digits for a CVV and the first 4
                    // for a PVV. It is compared with the cvv argument as a string.
                    if (type != "PVV")
                    {
                        resp = Global.SubstringN(block, 0, 3);
                    }
                    else
                    {
                        resp = Global.SubstringN(block, 0, 4);
                    }
                    if (resp == cvv)
                    {
                        if (type != "PVV")
                        {
                            temp = new TreeNode("Рассчитанный CVV".PadRight(pad - 2, ' ') + ": " + resp);
                        }
                        else
                        {
                            temp = new TreeNode("Рассчитанный PVV".PadRight(pad - 2, ' ') + ": " + resp);
                        }
                        temp.ImageIndex = 0;
                    }
                    else
                    {
                        if (type != "PVV")
                        {
                            temp = new TreeNode("[Failed] Рассчитанный CVV".PadRight(pad - 2, ' ') + ": " + resp);
                        }
                        else
                        {
                            temp = new TreeNode("[Failed] Рассчитанный PVV".PadRight(pad - 2, ' ') + ": " + resp);
                        }
                        temp.ImageIndex = 1;
                        outTree.ImageIndex = 1;
                    }
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                    if (type != "PVV")
                    {
                        temp = new TreeNode("Введенный CVV".PadRight(pad - 2, ' ') + ": " + cvv);
                    }
                    else
                    {
                        temp = new TreeNode("Введенный PVV".PadRight(pad - 2, ' ') + ": " + cvv);
                    }
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                }
                else
                {
                    temp = new TreeNode("[Failed] Отсутствует CVK/PVK ключ!".PadRight(pad - 2, ' '));
                    temp.ImageIndex = 1;
                    outTree.ImageIndex = 1;
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                }
            }
            else if (typeKeys == "hsm")
            {
                // hsm mode needs a 33-character key, the same length as the placeholder used
                // elsewhere in this class.
                if (key != null && key.Length == 33)
                {
                    if (type != "PVV")
                    {
                        // The code treats an empty reply from comCalcCVV as success. Anything else
                        // counts as failure and gets a [Failed] prefix on outTree's text.
                        resp = encoderNow.comCalcCVV(pan, date, scode, cvv, key, out outTree);
                        if (resp == "")
                        {
                            outTree.ImageIndex = 0;
                        }
                        else
                        {
                            outTree.Text = "[Failed] " + outTree.Text;
                            outTree.ImageIndex = 1;
                        }
                    }
                    else
                    {
                        string pinBlock;
                        string zpk = null;
                        // For a PVV in hsm mode, calculateEncPin first builds the PIN block, with
                        // null PSN, ATC and cryptogram so no MAC is computed there. It uses
                        // Global.dictTableHSM as the key table, and its pinBlock and zpk feed the
                        // PVV command.
                        string data = calculateEncPin(pan, null, null, null, Global.dictTableHSM, scode, out pinBlock, out zpk, out temp);
                        outTree.Nodes.Add(temp);
                        temp = new TreeNode();
                        // An encoder key type of TPK selects the DC command and any other key type
                        // the EC command. An empty reply again counts as success.
                        if (encoderNow.typeKey == "TPK")
                        {
                            resp = encoderNow.comCalcPVV_DCEC("DC", pan, date, pinBlock, cvv, key, zpk, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        else
                        {
                            resp = encoderNow.comCalcPVV_DCEC("EC", pan, date, pinBlock, cvv, key, zpk, out temp);
                            outTree.Nodes.Add(temp);
                            temp = new TreeNode();
                        }
                        if (resp == "")
                        {
                            outTree.ImageIndex = 0;
                        }
                        else
                        {
                            outTree.Text = "[Failed] " + outTree.Text;
                            outTree.ImageIndex = 1;
                        }
                    }
                }
                else
                {
                    temp = new TreeNode("[Failed] Отсутствует CVK/PVK ключ!".PadRight(pad - 2, ' '));
                    temp.ImageIndex = 1;
                    outTree.ImageIndex = 1;
                    outTree.Nodes.Add(temp);
                    temp = new TreeNode();
                }
            }
            // In hsm mode resp is empty on success, so the ImageIndex test decides the result. In
            // clear mode the string comparison decides.
            if (resp == cvv || (typeKeys == "hsm" && outTree.ImageIndex == 0))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Вывод карточного ключа
        /// </summary>
        /// <param name="typeK">тип ключа(MAC,AC...)</param>
        /// <param name="key">исходный ключ</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="des">из psn+pan</param>
        /// <param name="tag1">вывод</param>
        /// <returns></returns>
        public string keyCard(string typeK, string key, string pan, string psn, out string des, out TreeNode tag1)
        {
            // Derives a card key from a master key. When keySet.mkKey is false, clear mode
            // enciphers the PAN/PSN block from calcPanPsn under key for the left half and its byte
            // inverse for the right half. Other modes return an empty key. When mkKey is true, the
            // stored key is used as the card key without derivation. des returns the PAN/PSN block
            // and tag1 the explanation tree.
            des = "";
            string keyNew = "";
            string mkKey = null;
            string dataPP = null;
            string sha1 = null;
            string sha2 = null;
            string result = "";
            if (!keySet.mkKey)
            {
                // calcPanPsn's first out value is overwritten by key on the next line, so the tree
                // shows the master key under MK.
                des = calcPanPsn(pan, psn, out mkKey, out dataPP, out sha1, out sha2);
                mkKey = key;
                if (typeKeys == "clear")
                {
                    string keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(des), System.Security.Cryptography.CipherMode.ECB, null));
                    // Example: block 3456789012345601 gives the inverse CBA9876FEDCBA9FE. The card
                    // key is the ECB encryption of the block followed by the ECB encryption of
                    // that inverse.
                    for (int i = 0; i < des.Length; i = i + 2)
                    {
                        result += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(des, i, 2))[0] ^ 0xff);
                    }
                    string keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(result), System.Security.Cryptography.CipherMode.ECB, null));
                    keyNew = keyEnc + keyEnc2;
                    // Parity is adjusted here only when bitsPar is set. calculateEncPin separately
                    // forces parity on the ENC keys for some RIDs.
                    if (bitsPar)
                    {
                        keyNew = Functions.SetParity(keyNew);
                    }
                }
            }
            else
            {
                mkKey = key;
                keyNew = key;
            }
            // mkKey, dataPP, sha1, sha2, des and the inverse are passed along so creCardKT can
            // show each intermediate; empty ones are skipped there.
            tag1 = creCardKT(typeK, pan, psn, mkKey, dataPP, sha1, sha2, des, result, keyNew);
            return keyNew;
        }
        /// <summary>
        /// Вывод данных для сессионного ключа
        /// </summary>
        /// <param name="typeK">тип ключа(MAC,AC...)</param>
        /// <param name="key">карточный ключ</param>
        /// <param name="atc">нужный atc</param>
        /// <param name="un">нужный un</param>
        /// <param name="tag1">вывод</param>
        /// <returns></returns>
        public string dataForKeySes(string typeK, string key, string atc, string un, out TreeNode tag1)
        {
            // Builds, without any encryption, the two 8-byte blocks the SafeNet path uses to
            // derive the AC session key, chosen by RID and CVN. For RIDs where the card key serves
            // as session key, it stores the card key in KEYAC.keySes and returns empty.
            // Unsupported CVN or algorithm values show a message, set Global.stopRun and return
            // empty. tag1 is always null.
            string seance = "";
            string dataLeft = "";
            string dataRight = "";
            tag1 = null;
            switch (rid)
            {
                case "A000000004":
                    switch (Global.SubstringN(Functions.HexStringToBitString(Global.CVN.valTag), 5, 2))
                    {
                        case "00":
                            // With CVN bits 00 the UN is included: ATC 0012 and UN A1B2C3D4 give
                            // 0012F000A1B2C3D4 and 00120F00A1B2C3D4. With bits 10 the ATC is
                            // followed by fixed bytes instead.
                            dataLeft = atc + "F000" + un;
                            dataRight = atc + "0F00" + un;
                            seance = dataLeft + dataRight;
                            break;
                        case "10":
                            dataLeft = atc + "F00000000000";
                            dataRight = atc + "0F0000000000";
                            seance = dataLeft + dataRight;
                            break;
                        default:
                            seance = "";
                            MessageBox.Show("Данная криптограмма не поддерживается");
                            Global.stopRun = true;
                            return "";
                    }
                    break;
                case "A000000003":
                    switch (Global.CVN.valTag)
                    {
                        case "0A":
                        case "11":
                            seance = "";
                            // The card key is copied into the cache here, and the empty return
                            // tells the caller to skip calcCardKey.
                            KEYAC.keySes = KEYAC.keyCard;
                            break;
                        case "12":
                            dataLeft = atc + "F00000000000";
                            dataRight = atc + "0F0000000000";
                            seance = dataLeft + dataRight;
                            break;
                        default:
                            MessageBox.Show("Данная криптограмма не поддерживается");
                            Global.stopRun = true;
                            return "";
                    }
                    break;
                case "A000000025":
                case "A000000029":
                    seance = "";
                    KEYAC.keySes = KEYAC.keyCard;
                    break;
                case "A000000658":
                    dataLeft = atc + "F00000000000";
                    dataRight = atc + "0F0000000000";
                    seance = dataLeft + dataRight;
                    break;
                case "A000000333":
                    // For A000000333, Global.algInd selects the layout. Value 01 gives zeros plus
                    // the ATC and zeros plus the inverted ATC, so ATC 0012 gives 0000000000000012
                    // and 000000000000FFED.
                    switch (Global.algInd)
                    {
                        case "01":
                            dataLeft = "000000000000" + atc;
                            for (int i = 0; i < atc.Length; i = i + 2)
                            {
                                dataRight += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(atc, i, 2))[0] ^ 0xff);
                            }
                            dataRight = "000000000000" + dataRight;
                            seance = dataLeft + dataRight;
                            break;
                        case "02":
                            MessageBox.Show("SSF3 - Данная криптограмма временно не поддерживается");
                            Global.stopRun = true;
                            return "";
                        default:
                            MessageBox.Show("Неизвестный алгоритм - Данная криптограмма временно не поддерживается");
                            Global.stopRun = true;
                            return "";
                    }
                    break;
            }
            return seance;
        }
        /// <summary>
        /// Вывод сессионного ключа
        /// </summary>
        /// <param name="typeK">тип ключа(MAC,AC...)</param>
        /// <param name="key">карточный ключ</param>
        /// <param name="atc">нужный atc</param>
        /// <param name="un">нужный un</param>
        /// <param name="tag1">вывод</param>
        /// <returns></returns>
        string keySes(string typeK, string key, string atc, string un, out TreeNode tag1)
        {
            // Computes the clear-mode AC session key from the card key. Each half is the ECB
            // encryption of a derivation block chosen by RID and CVN, and some RIDs and CVNs use
            // the card key itself. tag1 explains the derivation and stays null on the paths that
            // stop the run.
            string keySes = "";
            string dataLeft = "";
            string dataRight = "";
            string keyEnc = "";
            string keyEnc2 = "";
            tag1 = null;
            switch (rid)
            {
                case "A000000004":
                    // The two characters at offset 5 of the CVN's bit string select the layout, as
                    // in dataForKeySes.
                    switch (Global.SubstringN(Functions.HexStringToBitString(Global.CVN.valTag), 5, 2))
                    {
                        case "00":
                            dataLeft = atc + "F000" + un;
                            dataRight = atc + "0F00" + un;
                            // Example: ATC 0012 and UN A1B2C3D4 are enciphered as 0012F000A1B2C3D4
                            // for the left half and 00120F00A1B2C3D4 for the right half.
                            keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                            keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                            keySes = keyEnc + keyEnc2;
                            if (bitsPar)
                            {
                                keySes = Functions.SetParity(keySes);
                            }
                            break;
                        case "10":
                            dataLeft = atc + "F00000000000";
                            dataRight = atc + "0F0000000000";
                            keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                            keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                            keySes = keyEnc + keyEnc2;
                            if (bitsPar)
                            {
                                keySes = Functions.SetParity(keySes);
                            }
                            break;
                        // Other bit values leave the session key empty without stopping the run,
                        // though the tree is still built.
                        default:
                            break;
                    }
                    tag1 = creSesKT(typeK, key, rid, atc, Global.CVN.valTag, un, dataLeft, dataRight, keySes);
                    break;
                case "A000000003":
                    switch (Global.CVN.valTag)
                    {
                        case "0A":
                        case "11":
                            // CVN 0A and 11 use the card key as the session key, adjusted for
                            // parity only when bitsPar is set.
                            keySes = key;
                            if (bitsPar)
                            {
                                keySes = Functions.SetParity(keySes);
                            }
                            break;
                        case "12":
                            dataLeft = atc + "F00000000000";
                            dataRight = atc + "0F0000000000";
                            keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                            keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                            keySes = keyEnc + keyEnc2;
                            if (bitsPar)
                            {
                                keySes = Functions.SetParity(keySes);
                            }
                            break;
                        default:
                            MessageBox.Show("Данная криптограмма временно не поддерживается");
                            Global.stopRun = true;
                            return "";
                    }
                    tag1 = creSesKT(typeK, key, rid, atc, Global.CVN.valTag, un, dataLeft, dataRight, keySes);
                    break;
                // A000000025 and A000000029 always use the card key as the session key, whatever
                // the CVN.
                case "A000000025":
                    keySes = key;
                    if (bitsPar)
                    {
                        keySes = Functions.SetParity(keySes);
                    }
                    tag1 = creSesKT(typeK, key, rid, atc, Global.CVN.valTag, un, dataLeft, dataRight, keySes);
                    break;
                case "A000000029":
                    keySes = key;
                    if (bitsPar)
                    {
                        keySes = Functions.SetParity(keySes);
                    }
                    tag1 = creSesKT(typeK, key, rid, atc, Global.CVN.valTag, un, dataLeft, dataRight, keySes);
                    break;
                case "A000000658":
                    dataLeft = atc + "F00000000000";
                    dataRight = atc + "0F0000000000";
                    keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                    keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                    keySes = keyEnc + keyEnc2;
                    if (bitsPar)
                    {
                        keySes = Functions.SetParity(keySes);
                    }
                    // CVN is passed as null, so the tree leaves it out for this RID.
                    tag1 = creSesKT(typeK, key, rid, atc, null, un, dataLeft, dataRight, keySes);
                    break;
                case "A000000333":
                    switch (Global.algInd)
                    {
                        case "01":
                            // Same zero-padded ATC and inverted-ATC blocks as dataForKeySes,
                            // enciphered here under the card key.
                            dataLeft = "000000000000" + atc;
                            for (int i = 0; i < atc.Length; i = i + 2)
                            {
                                dataRight += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(atc, i, 2))[0] ^ 0xff);
                            }
                            dataRight = "000000000000" + dataRight;
                            keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                            keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                            keySes = keyEnc + keyEnc2;
                            if (bitsPar)
                            {
                                keySes = Functions.SetParity(keySes);
                            }
                            tag1 = creSesKT(typeK, key, rid, atc, null, un, dataLeft, dataRight, keySes);
                            break;
                        case "02":
                            MessageBox.Show("SSF3 - Данная криптограмма временно не поддерживается");
                            Global.stopRun = true;
                            return "";
                        default:
                            MessageBox.Show("Неизвестный алгоритм - Данная криптограмма временно не поддерживается");
                            Global.stopRun = true;
                            return "";
                    }
                    break;
            }
            return keySes;
        }
        /// <summary>
        /// Вывод данных для сессионного ключа
        /// </summary>
        /// <param name="typeK">тип ключа(MAC,AC...)</param>
        /// <param name="key">карточный ключ</param>
        /// <param name="atc">нужный atc</param>
        /// <param name="crypt">криптограмма</param>
        /// <param name="tag1">вывод</param>
        /// <returns></returns>
        private string datakeySesP(string typeK, string key, string atc, string crypt, out TreeNode tag1)
        {
            // Builds the derivation data for ENC and MAC session keys on the SafeNet path, from
            // the same blocks that keySesP uses locally. Both halves are returned joined together
            // and shown in tag1.
            string seance = "";
            string dataLeft = "";
            string dataRight = "";
            switch (rid)
            {
                case "A000000004":
                case "A000000658":
                    // A000000004 and A000000658 take the blocks from crypt by replacing its third
                    // byte with F0 and 0F. crypt 1122334455667788 gives 1122F04455667788 and
                    // 11220F4455667788.
                    dataLeft = Global.SubstringN(crypt, 0, 4) + "F0" + Global.SubstringN(crypt, 6);
                    dataRight = Global.SubstringN(crypt, 0, 4) + "0F" + Global.SubstringN(crypt, 6);
                    seance = dataLeft + dataRight;
                    break;
                case "A000000003":
                case "A000000025":
                case "A000000029":
                    // A000000003, A000000025 and A000000029 use six zero bytes followed by the
                    // ATC, then six zero bytes followed by its inverse. ATC 0012 gives
                    // 0000000000000012 and 000000000000FFED. An unknown RID returns empty data.
                    dataRight = "";
                    for (int i = 0; i < atc.Length; i = i + 2)
                    {
                        dataRight += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(atc, i, 2))[0] ^ 0xff);
                    }
                    dataLeft = "000000000000" + atc;
                    dataRight = "000000000000" + dataRight;
                    seance = dataLeft + dataRight;
                    break;
                case "A000000333":
                    dataLeft = "000000000000" + atc;
                    for (int i = 0; i < atc.Length; i = i + 2)
                    {
                        dataRight += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(atc, i, 2))[0] ^ 0xff);
                    }
                    dataRight = "000000000000" + dataRight;
                    seance = dataLeft + dataRight;
                    break;
            }
            tag1 = creSesKT(typeK, key, rid, atc, null, null, dataLeft, dataRight, seance);
            return seance;
        }
        /// <summary>
        /// Вывод сессионного ключа
        /// </summary>
        /// <param name="typeK">тип ключа(MAC,AC...)</param>
        /// <param name="key">карточный ключ</param>
        /// <param name="atc">нужный atc</param>
        /// <param name="crypt">криптограмма</param>
        /// <param name="tag1">вывод</param>
        /// <returns></returns>
        private string keySesP(string typeK, string key, string atc, string crypt, out TreeNode tag1)
        {
            // Computes the clear-mode ENC or MAC session key from the card key, using the blocks
            // described in datakeySesP. A000000004, A000000658 and A000000333 encipher both blocks
            // in ECB mode. A000000003, A000000025 and A000000029 instead XOR each block into the
            // matching half of the card key, without encryption.
            string seance = "";
            string dataLeft = "";
            string dataRight = "";
            string keyEnc = "";
            string keyEnc2 = "";
            string keySes = "";
            switch (rid)
            {
                case "A000000004":
                case "A000000658":
                    dataLeft = Global.SubstringN(crypt, 0, 4) + "F0" + Global.SubstringN(crypt, 6);
                    keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                    dataRight = Global.SubstringN(crypt, 0, 4) + "0F" + Global.SubstringN(crypt, 6);
                    keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                    keySes = keyEnc + keyEnc2;
                    if (bitsPar)
                    {
                        keySes = Functions.SetParity(keySes);
                    }
                    break;
                case "A000000003":
                case "A000000025":
                case "A000000029":
                    dataRight = "";
                    for (int i = 0; i < atc.Length; i = i + 2)
                    {
                        dataRight += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(atc, i, 2))[0] ^ 0xff);
                    }
                    dataLeft = "000000000000" + atc;
                    dataRight = "000000000000" + dataRight;
                    for (int i = 0; i < dataLeft.Length; i = i + 2)
                    {
                        // The left block is XORed with key hex characters 0 to 15 and the right
                        // block with characters 16 to 31, so the card key needs at least 32 hex
                        // characters. With ATC 0012 only the last two bytes of each half change,
                        // by 0012 and FFED.
                        keyEnc += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(key, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(dataLeft, i, 2))[0]);
                    }
                    for (int i = 0; i < dataRight.Length; i = i + 2)
                    {
                        keyEnc2 += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(key, i + 16, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(dataRight, i, 2))[0]);
                    }
                    keySes = keyEnc + keyEnc2;
                    if (bitsPar)
                    {
                        keySes = Functions.SetParity(keySes);
                    }
                    seance = keySes;
                    break;
                case "A000000333":
                    dataLeft = "000000000000" + atc;
                    for (int i = 0; i < atc.Length; i = i + 2)
                    {
                        dataRight += Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(atc, i, 2))[0] ^ 0xff);
                    }
                    dataRight = "000000000000" + dataRight;
                    keyEnc = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataLeft), System.Security.Cryptography.CipherMode.ECB, null));
                    keyEnc2 = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(dataRight), System.Security.Cryptography.CipherMode.ECB, null));
                    keySes = keyEnc + keyEnc2;
                    if (bitsPar)
                    {
                        keySes = Functions.SetParity(keySes);
                    }
                    break;
            }
            // An unknown RID returns an empty key with a tree of empty halves.
            tag1 = creSesKT(typeK, key, rid, atc, null, null, dataLeft, dataRight, keySes);
            return keySes;
        }

        /// <summary>
        /// Подсчет криптограммы
        /// </summary>
        /// <param name="key">сессионный ключ</param>
        /// <param name="data">данные</param>
        /// <returns></returns>
        private string calculateCrypt(string key, string data)
        {
            // The cryptogram is the data padded by Global.add80 for the current RID, enciphered
            // with CryptoPublic.EncryptDataSymmetric18 under the given session key and returned as
            // hex.
            data = Global.add80(data, rid);
            return Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key), Functions.HexStringToByteArray(data), null));
        }
        /// <summary>
        /// Подсчет IAUD
        /// </summary>
        /// <param name="key1">карточный ключ</param>
        /// <param name="key2">сессионный ключ</param>
        /// <param name="data">данные под IAUD</param>
        /// <param name="tempTag">вывод</param>
        /// <returns></returns>
        private string calculateIAUD(string key1, string key2, string data, out TreeNode tempTag)
        {
            // Builds the clear-mode IAUD for type 1 and 3 cryptograms. The user enters the
            // response code or CSU in an EnterField dialog, and the result is the enciphered block
            // followed by that entered value. key1 is the card key and key2 the session key,
            // chosen per RID and CVN. An unmatched case returns empty.
            string IAUD = "";
            string arpc = "";
            string dataXOR = "";
            tempTag = new TreeNode("Расчет IAUD");
            tempTag.Nodes.Add(createTag("Данные для расчета", data));
            switch (rid)
            {
                case "A000000004":
                    EMWCheckKNew2018.EnterField arp0010obj = new EMWCheckKNew2018.EnterField(null, "arp0010");
                    arp0010obj.ShowDialog();
                    // The entered code is padded with six zero bytes and XORed with the
                    // cryptogram. Code 1234 and cryptogram 1111111111111111 give 0325111111111111.
                    arpc = arp0010obj.newName + "000000000000";
                    tempTag.Nodes.Add(createTag("ARPC", arpc));
                    for (int i = 0; i < arpc.Length; i = i + 2)
                    {
                        dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                    }
                    tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                    // For A000000004 the CVN bits at offset 5 choose the card key (00) or the
                    // session key (10); any other value leaves the IAUD empty.
                    switch (Global.SubstringN(Functions.HexStringToBitString(Global.CVN.valTag), 5, 2))
                    {
                        case "00":
                            IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key1), Functions.HexStringToByteArray(dataXOR), null));
                            tempTag.Nodes.Add(createTag("Ключ", key1));
                            tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                            IAUD = IAUD + arp0010obj.newName;
                            tempTag.Nodes.Add(createTag("IAUD", IAUD));
                            break;
                        case "10":
                            IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key2), Functions.HexStringToByteArray(dataXOR), null));
                            tempTag.Nodes.Add(createTag("Ключ", key2));
                            tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                            IAUD = IAUD + arp0010obj.newName;
                            tempTag.Nodes.Add(createTag("IAUD", IAUD));
                            break;
                        default:
                            break;
                    }
                    break;
                case "A000000003":
                    switch (Global.CVN.valTag)
                    {
                        case "0A":
                        case "11":
                            EMWCheckKNew2018.EnterField arc3030obj = new EMWCheckKNew2018.EnterField(null, "arc3030");
                            arc3030obj.ShowDialog();
                            arpc = arc3030obj.newName + "000000000000";
                            tempTag.Nodes.Add(createTag("ARC", arpc));
                            for (int i = 0; i < arpc.Length; i = i + 2)
                            {
                                dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                            }
                            tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                            IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key1), Functions.HexStringToByteArray(dataXOR), null));
                            tempTag.Nodes.Add(createTag("Ключ", key1));
                            tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                            IAUD = IAUD + arc3030obj.newName;
                            tempTag.Nodes.Add(createTag("IAUD", IAUD));
                            break;
                        case "12":
                            EMWCheckKNew2018.EnterField csu00800000obj = new EMWCheckKNew2018.EnterField(null, "csu00800000");
                            csu00800000obj.ShowDialog();
                            // The CSU layout is the cryptogram, the entered CSU and 80, followed
                            // by zero bytes until the byte count is a multiple of 8. An 8-byte
                            // cryptogram and a 4-byte CSU give 13 bytes, so three zero bytes bring
                            // it to 16.
                            dataXOR = data + csu00800000obj.newName + "80";
                            while (dataXOR.Length / 2 % 8 != 0)
                            {
                                dataXOR = dataXOR + "00";
                            }
                            tempTag.Nodes.Add(createTag("CSU", dataXOR));
                            IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key2), Functions.HexStringToByteArray(dataXOR), null));
                            tempTag.Nodes.Add(createTag("Ключ", key2));
                            tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                            // Only the first 4 bytes (8 hex characters) of the enciphered CSU
                            // block are kept before the CSU is appended.
                            IAUD = Global.SubstringN(IAUD, 0, 8) + csu00800000obj.newName;
                            tempTag.Nodes.Add(createTag("IAUD", IAUD));
                            break;
                        default:
                            break;
                    }
                    break;
                case "A000000025":
                case "A000000029":
                    EMWCheckKNew2018.EnterField arc3030obj2 = new EMWCheckKNew2018.EnterField(null, "arc3030");
                    arc3030obj2.ShowDialog();
                    arpc = arc3030obj2.newName + "000000000000";
                    tempTag.Nodes.Add(createTag("ARC", arpc));
                    for (int i = 0; i < arpc.Length; i = i + 2)
                    {
                        dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                    }
                    tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                    // A000000025 and A000000029 encipher the XOR block with the card key key1.
                    IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key1), Functions.HexStringToByteArray(dataXOR), null));
                    tempTag.Nodes.Add(createTag("Ключ", key1));
                    tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                    IAUD = IAUD + arc3030obj2.newName;
                    tempTag.Nodes.Add(createTag("IAUD", IAUD));
                    break;
                case "A000000658":
                    EMWCheckKNew2018.EnterField csu00800000obj2 = new EMWCheckKNew2018.EnterField(null, "csu00800000");
                    csu00800000obj2.ShowDialog();
                    dataXOR = data + csu00800000obj2.newName + "80";
                    while (dataXOR.Length / 2 % 8 != 0)
                    {
                        dataXOR = dataXOR + "00";
                    }
                    tempTag.Nodes.Add(createTag("CSU", dataXOR));
                    IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key2), Functions.HexStringToByteArray(dataXOR), null));
                    tempTag.Nodes.Add(createTag("Ключ", key2));
                    tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                    IAUD = Global.SubstringN(IAUD, 0, 8) + csu00800000obj2.newName;
                    tempTag.Nodes.Add(createTag("IAUD", IAUD));
                    break;
                case "A000000333":
                    EMWCheckKNew2018.EnterField arc3030obj3 = new EMWCheckKNew2018.EnterField(null, "arc3030");
                    arc3030obj3.ShowDialog();
                    arpc = arc3030obj3.newName + "000000000000";
                    tempTag.Nodes.Add(createTag("ARC", arpc));
                    for (int i = 0; i < arpc.Length; i = i + 2)
                    {
                        dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                    }
                    tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                    // Unlike A000000025 and A000000029, A000000333 enciphers the XOR block with
                    // the session key key2.
                    IAUD = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric18(Functions.HexStringToByteArray(key2), Functions.HexStringToByteArray(dataXOR), null));
                    tempTag.Nodes.Add(createTag("Ключ", key2));
                    tempTag.Nodes.Add(createTag("Зашифрованные данные", IAUD));
                    IAUD = IAUD + arc3030obj3.newName;
                    tempTag.Nodes.Add(createTag("IAUD", IAUD));
                    break;
                default:
                    break;
            }



            return IAUD;
        }
        /// <summary>
        /// получить введенное iAUD
        /// </summary>
        /// <param name="iAUD">iAUD</param>
        /// <returns></returns>
        private string enterIAUD(string iAUD)
        {
            // Completes the hsm-mode IAUD: it asks for the response code or CSU and appends it to
            // the value the HSM returned. A000000025, A000000029, unknown RIDs and A000000003 with
            // any other CVN get an empty string.
            string result = "";
            switch (rid)
            {
                case "A000000004":
                    EMWCheckKNew2018.EnterField arp0010obj = new EMWCheckKNew2018.EnterField(null, "arp0010");
                    arp0010obj.ShowDialog();
                    result = iAUD + arp0010obj.newName;
                    break;
                case "A000000003":
                    switch (Global.CVN.valTag)
                    {
                        case "0A":
                        case "11":
                            EMWCheckKNew2018.EnterField arc3030obj = new EMWCheckKNew2018.EnterField(null, "arc3030");
                            arc3030obj.ShowDialog();
                            result = iAUD + arc3030obj.newName;
                            break;
                        case "12":
                            EMWCheckKNew2018.EnterField csu00800000obj = new EMWCheckKNew2018.EnterField(null, "csu00800000");
                            csu00800000obj.ShowDialog();
                            result = iAUD + csu00800000obj.newName;
                            break;
                        default:
                            break;
                    }
                    break;
                case "A000000658":
                    EMWCheckKNew2018.EnterField csu00800000obj2 = new EMWCheckKNew2018.EnterField(null, "csu00800000");
                    csu00800000obj2.ShowDialog();
                    result = iAUD + csu00800000obj2.newName;
                    break;
                case "A000000333":
                    EMWCheckKNew2018.EnterField arc3030obj3 = new EMWCheckKNew2018.EnterField(null, "arc3030");
                    arc3030obj3.ShowDialog();
                    result = iAUD + arc3030obj3.newName;
                    break;
                default:
                    break;
            }
            return result;
        }
        /// <summary>
        /// получить данные для расчета iAUD
        /// </summary>
        /// <param name="data">данные</param>
        /// <param name="tempTag">вывод</param>
        /// <param name="arpc">АРПС</param>
        /// <returns></returns>
        private string dataForIAUD(string data, out TreeNode tempTag, out string arpc)
        {
            // Counterpart of calculateIAUD for the SafeNet path, without the encryption. It
            // returns the XOR or CSU block that the caller passes to dcrp, and returns through
            // arpc the entered code so the caller can append it.
            string arpc2 = "";
            string dataXOR = "";
            tempTag = new TreeNode("Расчет IAUD");
            tempTag.Nodes.Add(createTag("Данные для расчета", data));
            arpc = "";
            switch (rid)
            {
                case "A000000004":
                    EMWCheckKNew2018.EnterField arp0010obj = new EMWCheckKNew2018.EnterField(null, "arp0010");
                    arp0010obj.ShowDialog();
                    arpc = arp0010obj.newName;
                    // arpc keeps the bare entered value for appending, while arpc2 is padded with
                    // six zero bytes to the length of an 8-byte block for the XOR.
                    arpc2 = arp0010obj.newName + "000000000000";
                    tempTag.Nodes.Add(createTag("ARPC", arpc2));
                    for (int i = 0; i < arpc2.Length; i = i + 2)
                    {
                        dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc2, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                    }
                    tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                    break;
                case "A000000003":
                    switch (Global.CVN.valTag)
                    {
                        case "0A":
                        case "11":
                            EMWCheckKNew2018.EnterField arc3030obj = new EMWCheckKNew2018.EnterField(null, "arc3030");
                            arc3030obj.ShowDialog();
                            arpc = arc3030obj.newName;
                            arpc2 = arc3030obj.newName + "000000000000";
                            tempTag.Nodes.Add(createTag("ARC", arpc2));
                            for (int i = 0; i < arpc2.Length; i = i + 2)
                            {
                                dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc2, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                            }
                            tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                            break;
                        case "12":
                            EMWCheckKNew2018.EnterField csu00800000obj = new EMWCheckKNew2018.EnterField(null, "csu00800000");
                            csu00800000obj.ShowDialog();
                            arpc = csu00800000obj.newName;
                            // The CSU block is built as in calculateIAUD: cryptogram, CSU and 80,
                            // then zero bytes up to a multiple of 8 bytes.
                            dataXOR = data + csu00800000obj.newName + "80";
                            while (dataXOR.Length / 2 % 8 != 0)
                            {
                                dataXOR = dataXOR + "00";
                            }
                            tempTag.Nodes.Add(createTag("CSU", dataXOR));
                            break;
                        default:
                            break;
                    }
                    break;
                case "A000000025":
                case "A000000029":
                    EMWCheckKNew2018.EnterField arc3030obj2 = new EMWCheckKNew2018.EnterField(null, "arc3030");
                    arc3030obj2.ShowDialog();
                    arpc = arc3030obj2.newName;
                    arpc2 = arc3030obj2.newName + "000000000000";
                    tempTag.Nodes.Add(createTag("ARC", arpc2));
                    for (int i = 0; i < arpc2.Length; i = i + 2)
                    {
                        dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc2, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                    }
                    tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                    break;
                case "A000000658":
                    EMWCheckKNew2018.EnterField csu00800000obj2 = new EMWCheckKNew2018.EnterField(null, "csu00800000");
                    csu00800000obj2.ShowDialog();
                    arpc = csu00800000obj2.newName;
                    dataXOR = data + csu00800000obj2.newName + "80";
                    while (dataXOR.Length / 2 % 8 != 0)
                    {
                        dataXOR = dataXOR + "00";
                    }
                    tempTag.Nodes.Add(createTag("CSU", dataXOR));
                    break;
                case "A000000333":
                    EMWCheckKNew2018.EnterField arc3030obj3 = new EMWCheckKNew2018.EnterField(null, "arc3030");
                    arc3030obj3.ShowDialog();
                    arpc = arc3030obj3.newName;
                    arpc2 = arc3030obj3.newName + "000000000000";
                    tempTag.Nodes.Add(createTag("ARC", arpc2));
                    for (int i = 0; i < arpc2.Length; i = i + 2)
                    {
                        dataXOR = dataXOR + Functions.IntToHexString(Functions.HexStringToByteArray(Global.SubstringN(arpc2, i, 2))[0] ^ Functions.HexStringToByteArray(Global.SubstringN(data, i, 2))[0]);
                    }
                    tempTag.Nodes.Add(createTag("Результат XOR", dataXOR));
                    break;
                default:
                    break;
            }
            // Cases with no match return an empty block and an empty arpc.
            return dataXOR;
        }
        /// <summary>
        /// разбор криптограммы
        /// </summary>
        /// <param name="des">криптограмма</param>
        /// <returns></returns>
        private string decimalize(string des)
        {
            // Turns a hex string into digits: first all decimal digits in their order, then each A
            // to F in order mapped to 0 to 5. Example: 0A1B2C3D4E5F6789 gives 0123456789 then
            // 012345, that is 0123456789012345. Lower-case letters and any other characters are
            // dropped.
            string result = "";
            for (int i = 0; i < des.Length; i++)
            {
                if (des[i] == '0' || des[i] == '1' || des[i] == '2' || des[i] == '3' || des[i] == '4' || des[i] == '5' || des[i] == '6' || des[i] == '7' || des[i] == '8' || des[i] == '9')
                {
                    result = result + des[i];
                }
            }
            for (int i = 0; i < des.Length; i++)
            {
                if (des[i] == 'A')
                {
                    result = result + "0";
                }
                if (des[i] == 'B')
                {
                    result = result + "1";
                }
                if (des[i] == 'C')
                {
                    result = result + "2";
                }
                if (des[i] == 'D')
                {
                    result = result + "3";
                }
                if (des[i] == 'E')
                {
                    result = result + "4";
                }
                if (des[i] == 'F')
                {
                    result = result + "5";
                }
            }
            return result;
        }
        /// <summary>
        /// расчет pan + psn
        /// </summary>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn (только psn)</param>
        /// <param name="mkKey">psn+pan</param>
        /// <param name="dataPP">опциональный параметр</param>
        /// <param name="sha1">опциональный параметр</param>
        /// <param name="sha2">опциональный параметр</param>
        /// <returns></returns>
        private string calcPanPsn(string pan, string psn, out string mkKey, out string dataPP, out string sha1, out string sha2)
        {
            // Builds the 16-digit PAN/PSN block for card-key derivation. The PAN is cut at its
            // first A-F letter and PSN defaults to 00. keySet.option decides the layout, and a PAN
            // of 16 digits or fewer forces option A on the shared keySet. dataPP returns the
            // PAN+PSN string used, sha1 and sha2 return the option B steps, and mkKey stays null.
            string dataPP2 = "";
            string panOut = "";
            mkKey = null;
            dataPP = null;
            sha1 = null;
            sha2 = null;
            foreach (char item in pan)
            {
                if ((item == 'A') || (item == 'B') || (item == 'C') || (item == 'D') || (item == 'E') || (item == 'F'))
                {
                    break;
                }
                else
                {
                    panOut = panOut + item;
                }
            }
            pan = panOut;
            // The PAN must begin with a digit. An empty result of the cut would make the index
            // access here throw.
            while (pan[pan.Length - 1] == 'F')
            {
                pan = Global.SubstringN(pan, 0, pan.Length - 1);
            }
            // Setting option A here also changes which KW and KY suffixes the HSM paths pick and
            // which option calcdcvv sends.
            if (pan.Length <= 16)
            {
                keySet.option = "A";
            }
            if (psn == null || psn == "")
            {
                psn = "00";
            }
            dataPP2 = pan + psn;
            dataPP = dataPP2;
            switch (keySet.option)
            {
                // Option A keeps the last 16 characters or left-pads with zeros. PAN
                // 1234567890123456 and PSN 01 give 3456789012345601.
                case "A":
                    if (dataPP2.Length > 16)
                    {
                        dataPP2 = Global.SubstringN(dataPP2, dataPP2.Length - 16, 16);
                    }
                    if (dataPP2.Length < 16)
                    {
                        dataPP2 = dataPP2.PadLeft(16, '0');
                    }
                    dataPP = dataPP2;
                    break;
                // Option B prefixes a 0 when the length is odd, hashes the bytes with
                // CryptoPublic.GetSha1, and keeps the first 16 decimalized digits of the hash. Any
                // other option returns PAN+PSN unchanged.
                case "B":
                    if (dataPP2.Length % 2 != 0)
                    {
                        dataPP2 = "0" + dataPP2;
                        dataPP = dataPP2;
                    }
                    dataPP2 = Functions.ByteArrayToHexString(CryptoPublic.GetSha1(Functions.HexStringToByteArray(dataPP2)));
                    sha1 = dataPP2;
                    dataPP2 = Global.SubstringN(decimalize(dataPP2), 0, 16);
                    sha2 = dataPP2;
                    break;

            }
            return dataPP2;
        }
        /// <summary>
        /// создание вывода для подсчета отправленных данных
        /// </summary>
        /// <param name="com">команда</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="atc">atc</param>
        /// <param name="un">un</param>
        /// <param name="crypt">предыдущий криптограмма</param>
        /// <param name="keyZpk">ключ зпк</param>
        /// <param name="data">данные</param>
        /// <returns></returns>
        private TreeNode creMacT(string com, string pan, string psn, string atc, string un, string crypt, string keyZpk, string data)
        {
            // Builds the tree of inputs for a calculation, adding only non-empty fields. pad is
            // lowered by 2 so the children line up one level deeper, and it is restored before
            // returning.
            pad = pad - 2;
            TreeNode tag = new TreeNode("Данные для подсчета");
            TreeNode temp;
            if (pan != null&&pan != "")
            {
                temp = createTag("PAN", pan);
                tag.Nodes.Add(temp);
            }
            if (psn != null&&psn != "")
            {
                temp = createTag("PSN", psn);
                tag.Nodes.Add(temp);
            }
            if (atc != null&&atc != "")
            {
                temp = createTag("ATC", atc);
                tag.Nodes.Add(temp);
            }
            if (un != null && un != "")
            {
                temp = createTag("UN", un);
                tag.Nodes.Add(temp);
            }
            if (crypt != null && crypt != "")
            {
                temp = createTag("Имеющаяся криптограмма", crypt, true);
                tag.Nodes.Add(temp);
            }
            if (keyZpk != null && keyZpk != "")
            {
                temp = createTag("Ключ ZPK", " " + keyZpk, true);
                tag.Nodes.Add(temp);
            }
            if (data != null && data != "")
            {
                temp = createTag("Данные", data, true);
                tag.Nodes.Add(temp);
            }
            if (com != null && com != "")
            {
                // The command node shows header, ATC, the crypt argument and data joined together.
                // This is a display form and not necessarily the buffer that was MACed.
                temp = createTag("Сформированная команда", com + atc + crypt + data, true);
                tag.Nodes.Add(temp);
            }
            pad = pad + 2;
            return tag;
        }
        /// <summary>
        /// создание вывода для карточного ключа
        /// </summary>
        /// <param name="typeK">тип ключа</param>
        /// <param name="pan">pan</param>
        /// <param name="psn">psn</param>
        /// <param name="mkKey">MK</param>
        /// <param name="dataPP">dataPP</param>
        /// <param name="sha1">опц</param>
        /// <param name="sha2">опц</param>
        /// <param name="des">des</param>
        /// <param name="des2">des инвертированный</param>
        /// <param name="keyNew">наш выведенный ключ</param>
        /// <returns></returns>
        private TreeNode creCardKT(string typeK, string pan, string psn, string mkKey, string dataPP, string sha1, string sha2, string des, string des2, string keyNew)
        {
            // Builds the explanation tree for keyCard with three children: source data, derivation
            // steps and the derived key. pad is lowered by 4 while the tree is built and raised by
            // 2 twice at the end, so the caller's value is restored.
            TreeNode tag = new TreeNode("Вывод карточного ключа " + typeK);
            TreeNode tempTag = new TreeNode("Данные для вывода");
            pad = pad - 4;
            TreeNode tempTag2;
            if (mkKey != null && mkKey != "")
            {
                tempTag2 = new TreeNode("MK Ключ".PadRight(pad, ' ') + ": " + (mkKey.Length % 2 == 0 ? Global.addSpaceToHex(mkKey) : Global.addSpaceToHex(" " + mkKey)));
                tempTag.Nodes.Add(tempTag2);
            }
            if (pan != null && pan != "")
            {
                tempTag2 = createTag("PAN", pan);
                tempTag.Nodes.Add(tempTag2);
            }
            if (psn != null && psn != "")
            {
                tempTag2 = createTag("PSN", psn);
                tempTag.Nodes.Add(tempTag2);
            }
            TreeNode tempTag1 = new TreeNode("Вывод ключа");
            if (dataPP != null && dataPP != "")
            {
                tempTag2 = createTag("Данные для вывода(PAN+PSN)", dataPP);
                tempTag1.Nodes.Add(tempTag2);
            }
            if (sha1 != null && sha1 != "")
            {
                tempTag2 = createTag("Посчитанный HASH", sha1, true);
                tempTag1.Nodes.Add(tempTag2);
            }
            if (sha2 != null && sha2 != "")
            {
                tempTag2 = createTag("Преобразованный HASH", sha2, true);
                tempTag1.Nodes.Add(tempTag2);
            }
            if (des != null && des != "")
            {
                tempTag2 = createTag("Выведенные данные", des, true);
                tempTag1.Nodes.Add(tempTag2);
            }
            if (des2 != null && des2 != "")
            {
                tempTag2 = createTag("Инверсия данных", des2, true);
                tempTag1.Nodes.Add(tempTag2);
            }
            // The derived-key line is laid out at the reduced pad, the same width as the MK line.
            TreeNode tempTag3 = new TreeNode("Выведенный ключ".PadRight(pad, ' ') + ": " + Global.addSpaceToHex(keyNew));
            pad = pad + 2;
            tag.Nodes.Add(tempTag);
            tag.Nodes.Add(tempTag1);
            tag.Nodes.Add(tempTag3);
            pad = pad + 2;
            return tag;
        }
        /// <summary>
        /// создание вывода для сессионного ключа
        /// </summary>
        /// <param name="typeK">тип ключа</param>
        /// <param name="key">исходный ключ</param>
        /// <param name="rid">rid</param>
        /// <param name="atc">atc</param>
        /// <param name="cvn">cvn</param>
        /// <param name="un">un</param>
        /// <param name="dataLeft">данные для первой половины</param>
        /// <param name="dataRight">данные для второй половины</param>
        /// <param name="keySes">результат временный</param>
        /// <returns></returns>
        private TreeNode creSesKT(string typeK, string key, string rid, string atc, string cvn, string un, string dataLeft, string dataRight, string keySes)
        {
            // Builds the explanation tree for a session-key derivation. pad goes down by 6 for the
            // card-key line, up by 2 for the remaining fields, and up by 2 twice at the end,
            // finishing where it started.
            TreeNode tag = new TreeNode("Вывод сессионного ключа " + typeK);
            TreeNode tempTag = new TreeNode("Данные для вывода");
            pad = pad - 6;
            TreeNode tempTag2;
            if (key != null && key != "")
            {
                tempTag2 = new TreeNode("Карточный ключ".PadRight(pad, ' ') + ": " + (key.Length % 2 == 0 ? Global.addSpaceToHex(key) : Global.addSpaceToHex(" " + key)));
                tempTag.Nodes.Add(tempTag2);
            }
            pad = pad + 2;
            if (rid != null && rid != "")
            {
                tempTag2 = createTag("RID", rid);
                tempTag.Nodes.Add(tempTag2);
            }
            if (cvn != null && cvn != "")
            {
                tempTag2 = createTag("CVN", cvn);
                tempTag.Nodes.Add(tempTag2);
            }
            if (atc != null && atc != "")
            {
                tempTag2 = createTag("ATC", atc);
                tempTag.Nodes.Add(tempTag2);
            }
            if (un != null && un != "")
            {
                tempTag2 = createTag("UN", un);
                tempTag.Nodes.Add(tempTag2);
            }
            TreeNode tempTag1 = new TreeNode("Вывод ключа");
            if (dataLeft != null && dataLeft != "")
            {
                tempTag2 = createTag("Данные для первой половины", dataLeft, true);
                tempTag1.Nodes.Add(tempTag2);
            }
            if (dataRight != null && dataRight != "")
            {
                tempTag2 = createTag("Данные для второй половины", dataRight, true);
                tempTag1.Nodes.Add(tempTag2);
            }
            TreeNode tempTag3 = new TreeNode("Выведенный ключ".PadRight(pad, ' ') + ": " + Global.addSpaceToHex(keySes));
            pad = pad + 2;
            tag.Nodes.Add(tempTag);
            tag.Nodes.Add(tempTag1);
            tag.Nodes.Add(tempTag3);
            pad = pad + 2;
            return tag;
        }
        /// <summary>
        /// Создание простой выводимой ветки
        /// </summary>
        /// <param name="name">имя</param>
        /// <param name="str">данные</param>
        /// <param name="flag">параметр для деления строки пробельчиками</param>
        /// <returns></returns>
        private TreeNode createTag(string name, string str, bool flag = false)
        {
            // Makes a label-value node. Values longer than 32 characters, except under the label
            // Ключ ZPK, become child nodes of 32-character chunks at a further reduced pad. pad
            // returns to its entry value on exit, and str must not be null.
            pad = pad - 2;
            TreeNode tag = new TreeNode(name);
            string str2 = str;
            if (str2.Length > 32 && name != "Ключ ZPK")
            {
                pad = pad - 2;
                while (str2 != "")
                {
                    if (str2.Length > 32)
                    {
                        if (flag)
                        {
                            // With flag set, each child holds the next 32 characters, grouped by
                            // addSpaceToHex.
                            TreeNode temp = new TreeNode(" ".PadRight(pad, ' ') + ": " + Global.addSpaceToHex(Global.SubstringN(str2, 0, 32)));
                            str2 = Global.SubstringN(str2, 32);
                            tag.Nodes.Add(temp);
                        }
                        else
                        {
                            // Without flag, each child shows the whole remaining string before it
                            // is shortened, so a 70-character value yields children of 70, 38 and
                            // 6 characters.
                            TreeNode temp = new TreeNode(" ".PadRight(pad, ' ') + ": " + str2);
                            str2 = Global.SubstringN(str2, 32);
                            tag.Nodes.Add(temp);
                        }
                    }
                    else
                    {
                        if (flag)
                        {
                            TreeNode temp = new TreeNode(" ".PadRight(pad, ' ') + ": " + Global.addSpaceToHex(str2));
                            tag.Nodes.Add(temp);
                            str2 = "";
                        }
                        else
                        {
                            TreeNode temp = new TreeNode(" ".PadRight(pad, ' ') + ": " + str2);
                            tag.Nodes.Add(temp);
                            str2 = "";
                        }
                    }
                }

                pad = pad + 2;
            }
            else
            {
                // Short values stay on one line, with the label padded to the current width.
                tag = new TreeNode(name.PadRight(pad, ' ') + ": " + str2);
            }
            pad = pad + 2;
            return tag;
        }
    }
}
