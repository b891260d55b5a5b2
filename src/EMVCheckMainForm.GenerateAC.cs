/*
 * Runs the cryptogram stage of an EMV card check. It may first read application-control data with
 * GET DATA. It then sends a first GENERATE AC built from CDOL1, verifies a CDA signature when one
 * was requested, and picks the card cryptogram by RID and CVN to derive keys from. It may then
 * send EXTERNAL AUTHENTICATE, and for contact cards a second GENERATE AC built from CDOL2, which
 * gets the same verification and derivation. Each card exchange is logged and added to the shared
 * TREE view. Global.stopRun is checked after each DOL concatenation and set on any failed GENERATE
 * AC, which ends the method early; Global.CVR, Global.CVN and Global.cryptographia carry state
 * shared with retrCDA, hashGenAC, CryptKeysAC1 and CryptKeysAC2.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Net.Security;
using System.Management;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        /// <summary>
        /// Drives one or two GENERATE AC commands on cardReader and returns the cryptograms picked
        /// from the card responses in crypt1 and crypt2 (null when none was picked). tagsMC returns
        /// the extra GET DATA values read for the Material Check case. type1 and type2 are "ARQC",
        /// "AAC" or "TC", and cda1 and cda2 ask for a CDA signature on that command. type2 and cda2
        /// are value parameters, so when the method reassigns them after the first response, the
        /// new values steer only the second command and never reach the caller. An empty type2
        /// skips the second command.
        /// </summary>
        public void genAC(SmartCard cardReader,
            Tree.RecordTag tvr,
            Tree.RecordTag tsi,
            string type1,
            string type2,
            bool cda1,
            bool cda2,
            out List<string> tagsMC,
            out string crypt1,
            out string crypt2)
        {
            //На выходе - криптограммы
            crypt1 = null;
            // Both cryptograms start as null, so every early return below hands back null for any
            // cryptogram not yet picked, and callers can test for null.
            crypt2 = null;

            //Флаг результатов подписи
            bool resSignature = true;

            //Код ответа
            string sw12 = "";
            //Команда
            string command = "";

            //Tags to Material Check
            tagsMC = new List<string>();

            //Application Control (GET DATA D5/D7)
            Tree.RecordTag tagD5 = null;

            //GetData
            if (rid == "A000000004" && transactionType == "EMV")
            {
                // EMV transactions on RID A000000004 always read D5 here. An empty response skips
                // parsing, so tagD5 stays null and later tree entries get no application-control
                // context.
                string valueD5 = cardReader.GetData("00D5", out sw12, out command);
                // Two log calls record the same exchange: a detailed entry tagged for the command,
                // and a short command, status and value entry.
                Logs.writeLog("GetData", command, sw12, valueD5, Tagging.tag(command, 45, sw12));
                Logs.writeLog(command, sw12, valueD5);
                if (valueD5 != "")
                {
                    string tagError;
                    // The D5 response is parsed into a record tag with the EMV tag dictionary.
                    // tagError is discarded, so a parse problem shows only through the tag's own
                    // fields.
                    tagD5 = new Tree.RecordTag(valueD5, TREE.rid, null, Global.dictTableTEmv, false, out tagError);
                    TreeNode<Tree.RecordTag> nodeGetData = new TreeNode<Tree.RecordTag>(tagD5);
                    TREE.addList(nodeGetData, command, "GETDATA", sw12);
                    // lenTag is compared as a hex string, so only a D5 value of exactly 6 bytes
                    // ("06") triggers the four extra reads.
                    if (tagD5.lenTag == "06")
                    {
                        /* Material Check */
                        //Получение тегов
                        string valueDF11 = cardReader.GetData("DF11", out sw12, out command);
                        Logs.writeLog("GetData", command, sw12, valueDF11, Tagging.tag(command, 45, sw12));
                        // tagsMC is filled in a fixed order (DF11, DF14, DF1A, DF1D), and whatever
                        // GetData returns is added even on a failing status. Callers that read the
                        // list by position depend on this order and on its count of four.
                        tagsMC.Add(valueDF11);
                        string valueDF14 = cardReader.GetData("DF14", out sw12, out command);
                        Logs.writeLog("GetData", command, sw12, valueDF14, Tagging.tag(command, 45, sw12));
                        tagsMC.Add(valueDF14);
                        string valueDF1A = cardReader.GetData("DF1A", out sw12, out command);
                        Logs.writeLog("GetData", command, sw12, valueDF1A, Tagging.tag(command, 45, sw12));
                        tagsMC.Add(valueDF1A);
                        string valueDF1D = cardReader.GetData("DF1D", out sw12, out command);
                        Logs.writeLog("GetData", command, sw12, valueDF1D, Tagging.tag(command, 45, sw12));
                        tagsMC.Add(valueDF1D);
                    }
                }
            }
            else
            {
                // For RIDs other than A000000004, or interfaces other than Contact and
                // ContactLess, valueD5 stays empty and no application-control tag is built.
                string valueD5 = "";
                command = "";
                if (rid == "A000000004" && typeCl == "Contact")
                {
                    // The contact interface reads D5.
                    valueD5 = cardReader.GetData("00D5", out sw12, out command);
                    Logs.writeLog("GetData", command, sw12, valueD5, Tagging.tag(command, 45, sw12));
                    Logs.writeLog(command, sw12, valueD5);
                }
                else if (rid == "A000000004" && typeCl == "ContactLess")
                {
                    // The contactless interface reads D7 instead of D5. The result is still held
                    // in valueD5 and tagD5 and is handled the same way below.
                    valueD5 = cardReader.GetData("00D7", out sw12, out command);
                    Logs.writeLog("GetData", command, sw12, valueD5, Tagging.tag(command, 45, sw12));
                    Logs.writeLog(command, sw12, valueD5);
                }

                // An empty response leaves tagD5 null; later tree entries accept that null.
                if (valueD5 != "")
                {
                    string tagError;
                    tagD5 = new Tree.RecordTag(valueD5, TREE.rid, null, Global.dictTableTEmv, false, out tagError);
                    TreeNode<Tree.RecordTag> nodeGetData = new TreeNode<Tree.RecordTag>(tagD5);
                    TREE.addList(nodeGetData, command, "GETDATA", sw12);
                }
            }
            #region 1GENERATEAC
            //Конкатенация CDOL1 из данных записи СОС
            string dolMessage;
            // Builds the CDOL1 data sent with the first GENERATE AC. checkBox1 is passed through
            // as an option of the concatenation, and dolMessage is not used here.
            string concat = TREE.returnConcatDol("cdol1", checkBox1.Checked, out dolMessage);
            // The concatenation can set Global.stopRun when it fails. The method then returns
            // before any GENERATE AC, leaving both cryptograms null.
            if (Global.stopRun)
            {
                return;
            }
            //Символьная строка из слова AIP 
            string aipOV = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);

            //Сообщения терминала - GENERATE AC
            string sw12_GenerateAC, apdu_GenerateAC;
            // The response, status word and tree of the first GENERATE AC are reused by the second
            // command, which overwrites the response and status variables.
            string rApdu_GenerateAC = null;
            Tree.CreateTree NodeGen_AC = null;
            string valueTypeResponse = "";
            string valueTypeResponse2 = "";

            // Maps the requested cryptogram type to the GENERATE AC reference-control byte. In EMV
            // this byte is ARQC 0x80, TC 0x40 or AAC 0x00, and 0x10 is added to request a CDA
            // signature. For example, "ARQC" with cda1 set gives 0x80 + 0x10 = "90". An
            // unrecognised type1 leaves the value empty, and the command is still sent with it.
            switch (type1)
            {
                case "ARQC":
                    if (cda1)
                    {
                        valueTypeResponse = "90";
                        break;
                    }
                    valueTypeResponse = "80";
                    break;
                case "AAC":
                    if (cda1)
                    {
                        valueTypeResponse = "10";
                        break;
                    }
                    valueTypeResponse = "00";
                    break;
                case "TC":
                    if (cda1)
                    {
                        valueTypeResponse = "50";
                        break;
                    }
                    valueTypeResponse = "40";
                    break;
                default:
                    break;
            }
            Tree.CreateTree nodeAc = null;
            // Sends the first GENERATE AC with the chosen control byte and the CDOL1 data. The
            // response, status word and raw command come back as hex strings.
            rApdu_GenerateAC = cardReader.GenerateAc(valueTypeResponse, concat, out sw12_GenerateAC, out apdu_GenerateAC);
            Logs.writeLog("GENERATEAC", apdu_GenerateAC, sw12_GenerateAC, rApdu_GenerateAC, Tagging.tag(apdu_GenerateAC, 45, sw12_GenerateAC));
            // A response counts as successful only when it is non-null, non-empty and carries
            // status 9000. Anything else goes to the failure branch, which stops the run.
            if (rApdu_GenerateAC != null && rApdu_GenerateAC != "" && sw12_GenerateAC == "9000")
            {
                // The response is parsed into a tree tied to the current RID. Later steps look up
                // fields by their display names in this tree, such as the CID, the Application
                // Cryptogram and the signed data.
                NodeGen_AC = new Tree.CreateTree(rApdu_GenerateAC, "GENERATEAC", TREE.rid);
                TREE.addList(NodeGen_AC.root, apdu_GenerateAC, "GENERATEAC", sw12_GenerateAC, tagD5);

                if (cda1)
                {
                    string valueCertUn = null;
                    string valueCerExport = null;
                    TreeNode<Tree.RecordTag> cdaResp1 = null;
                    // Absence of a field is detected through a null Value on the returned node,
                    // not through a null node. The code relies on findForNameTag always returning
                    // a node.
                    TreeNode<Tree.RecordTag> SignedDynamicApplicationData = NodeGen_AC.findForNameTag("Signed Dynamic Application Data");
                    if (SignedDynamicApplicationData.Value != null)
                    {
                        // retrCDA recovers the signed dynamic data. It returns the recovered-data
                        // tree in nodeAc, the CDA response node and two certificate values that
                        // are used below for hashing and display.
                        retrCDA(cardReader, tvr, tsi, NodeGen_AC, out valueCertUn, out valueCerExport, out nodeAc, out cdaResp1);
                    }
                    else
                    {
                        // A CID of "50" (TC with the CDA bit) without signed data is flagged as
                        // its own tree entry under the application node, with image index 1.
                        if (NodeGen_AC.findForNameTag("Cryptogram Information Data (CID)").Value.valTag == "50")
                        {
                            System.Windows.Forms.TreeNode node = new System.Windows.Forms.TreeNode("На запрос CDA вернулась TC но без подписанных данных!");
                            node.ImageIndex = 1;
                            TREE.root.Nodes["Приложение"].Nodes.Add(node);
                        }
                    }

                    // nodeAc is non-null only when retrCDA ran. Hashing and certificate display
                    // run only then, and hashGenAC gets an empty CDOL2 string because only the
                    // first command has been sent.
                    if (nodeAc != null)
                    {
                        hashGenAC(concat, "", NodeGen_AC, nodeAc, cdaResp1, tvr, tsi);
                        TREE.fillingSert(nodeAc.root, cdaResp1, valueCertUn, valueCerExport);
                        // A verification result of false on the recovered data marks the first
                        // signature bad. The second command's CDA check needs resSignature to
                        // still be true.
                        if (!nodeAc.root.Value.right)
                        {
                            resSignature = false;
                        }
                    }
                }
                else
                {
                    // Without CDA on the first command there is no first signature, so
                    // resSignature is cleared. That also rules out CDA verification of the second
                    // command.
                    resSignature = false;
                }
                //Если сработало формирование второго кода - смена типа ответа
                if (transactionType != "EMV" && transactionType != "EMV6" && transactionType != "EMV5" && transactionType != "EMV4")//EMV независимо от признака онлайн/оффлайн независимо от тек сессии
                {
                    switch (NodeGen_AC.findForNameTag("Cryptogram Information Data (CID)").Value.valTag)
                    {
                        case "80":
                            type2 = "TC";
                            cda2 = false;
                            break;
                        case "90":
                            type2 = "TC";
                            if (aipOV[7] == '1') cda2 = true;
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                // Even a failed response is added to the tree so the status word is visible.
                // Global.stopRun is then set and the method returns, with crypt1 and crypt2 still
                // null.
                NodeGen_AC = new Tree.CreateTree(rApdu_GenerateAC, "GENERATEAC", TREE.rid);
                TREE.addList(NodeGen_AC.root, apdu_GenerateAC, "GENERATEAC", sw12_GenerateAC, tagD5);
                Global.stopRun = true;
                return;
            }


            //Контрольные данные транзакции
            if (Global.CVR != null)
            {
                // Global.CVR, filled outside this method, is added to the tree when present. When
                // it is absent, any transaction type other than EMV is treated as unrecognised
                // Issuer Application Data and stops the run.
                TREE.addList(Global.CVR, true);
            }
            else if (transactionType != "EMV")
            {
                TREE.fillingTree("Нераспознанный формат Issuer Application Data", 1);
                Global.stopRun = true;
                return;
            }
            //Расчетная криптограмма
            string calcC1 = null;
            //Признак расчета ключей по первой криптограмме
            bool deriveKeys1 = true;

            // Picks the card's first cryptogram and derives keys from it, but not for the EMV and
            // EMV1 transaction types; for those, calcC1 stays null.
            if (transactionType != "EMV" && transactionType != "EMV1")//для "offline-only"
            {
                switch (rid)
                {
                    case "A000000004":
                        // For RID A000000004, the two characters SubstringN returns for offset 5
                        // and count 2 of the CVN bit string decide the path. "00" or "10" allow
                        // key derivation; any other value only records the cryptogram and sets
                        // deriveKeys1 to false.
                        if (Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(Global.CVN.valTag), 5, 2) == "00" || Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(Global.CVN.valTag), 5, 2) == "10")
                        {
                            // With CDA, the cryptogram from the recovered signed data ("TC or
                            // ARQC") is preferred. The plain "Application Cryptogram (AC)" field
                            // of the response is used when recovery did not run or the field is
                            // missing.
                            if (cda1)
                            {
                                if (nodeAc != null)
                                {
                                    if (nodeAc.findForNameTag("TC or ARQC").Value != null)
                                    {
                                        crypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                                    }
                                    else
                                    {
                                        crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                    }
                                }
                                else
                                {
                                    crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                }
                            }
                            else
                            {
                                crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                            }
                            // Global.cryptographia.calcCrypt1 holds the chosen cryptogram for the
                            // key-derivation helpers and later display.
                            Global.cryptographia.calcCrypt1 = crypt1;
                        }
                        else
                        {
                            TREE.fillingTree("EMV2000 Method Key не поддерживается на открытых ключах", 2);
                            deriveKeys1 = false;
                            if (cda1 && nodeAc != null)
                            {
                                // This branch reads "TC or ARQC" without the null check used in
                                // the derivable branch, so it assumes the recovered data has that
                                // field.
                                crypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                                Global.cryptographia.calcCrypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                            }
                            else
                            {
                                crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                Global.cryptographia.calcCrypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                            }
                        }
                        break;
                    case "A000000003":
                        // For RID A000000003, only CVN 0A, 11 or 12 yield a cryptogram. Other
                        // values record an unknown-key-derivation message and leave crypt1 null,
                        // so derivation below is skipped.
                        if (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")
                        {
                            if (cda1 && nodeAc != null)
                            {
                                crypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                                Global.cryptographia.calcCrypt1 = crypt1;
                            }
                            else
                            {
                                crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                Global.cryptographia.calcCrypt1 = crypt1;
                            }
                        }
                        else
                        {
                            TREE.fillingTree("Неизвестный способ вывода ключей, CVN: " + Global.CVN.valTag, 1);
                        }
                        break;
                    case "A000000025":
                    case "A000000029":
                        // RIDs A000000025 and A000000029 do not check the CVN: the recovered CDA
                        // cryptogram is used when there is one, otherwise the response's AC.
                        if (cda1 && nodeAc != null)
                        {
                            crypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                            Global.cryptographia.calcCrypt1 = crypt1;
                        }
                        else
                        {
                            crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                            Global.cryptographia.calcCrypt1 = crypt1;
                        }
                        break;
                    case "A000000333":
                        // RID A000000333 accepts only CVN 01. Any other CVN records a message and
                        // leaves crypt1 null.
                        if (Global.CVN.valTag == "01")
                        {
                            if (cda1)
                            {
                                if (nodeAc != null)
                                {
                                    if (nodeAc.findForNameTag("TC or ARQC").Value != null)
                                    {
                                        crypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                                    }
                                    else
                                    {
                                        crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                    }
                                }
                                else
                                {
                                    crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                }
                            }
                            else
                            {
                                crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                            }
                            Global.cryptographia.calcCrypt1 = crypt1;
                        }
                        else
                        {
                            TREE.fillingTree("Неизвестный способ вывода ключей, CVN: " + Global.CVN.valTag, 1);
                        }
                        break;
                    case "A000000658":
                        // RID A000000658 follows the same choice as the derivable A000000004 path
                        // but does not check the CVN. Any RID not listed leaves crypt1 null.
                        if (cda1)
                        {
                            if (nodeAc != null)
                            {
                                if (nodeAc.findForNameTag("TC or ARQC").Value != null)
                                {
                                    crypt1 = nodeAc.findForNameTag("TC or ARQC").Value.valTag;
                                }
                                else
                                {
                                    crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                }
                            }
                            else
                            {
                                crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                            }
                            Global.cryptographia.calcCrypt1 = crypt1;
                        }
                        else
                        {
                            crypt1 = NodeGen_AC.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                            Global.cryptographia.calcCrypt1 = crypt1;
                        }
                        break;
                    default:
                        break;
                }
                //Расчет значения криптограммы генерации первой криптограммы
                if (deriveKeys1 && crypt1 != null)
                {
                    System.Windows.Forms.TreeNode outputNode1 = null;
                    // The fourth child of the response tree is passed by position, so this depends
                    // on the order in which CreateTree lays out the GENERATE AC fields.
                    CryptKeysAC1(crypt1, out calcC1, NodeGen_AC.root.Children[3].Value.valTag, out outputNode1);
                    if (outputNode1 != null)
                    {
                        TREE.fillingOutput(outputNode1, "Start Transaction");
                    }
                }
            }
            // TREE.iAUD takes calcC1 even when it is null, so the value from any earlier run is
            // always overwritten.
            TREE.iAUD = calcC1;
            // Repainting the form lets the progress bar update while this long, synchronous card
            // exchange runs on the UI thread.
            progressBar1.PerformStep();
            this.Refresh();

            //EXTERNAL AUTHENTICATE
            if (EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag)[5] == '1' && transactionType != "EMV" && transactionType != "Offline" && transactionType != "EMV7")
            {
                string tagErrorAuth;
                // Issuer Authentication Data is built as tag 91 with length 0x0A (10 bytes)
                // followed by calcC1, so calcC1 is expected to be 20 hex characters. For example,
                // a 20-character calcC1 gives "910A" plus those 20 characters.
                Tree.RecordTag issuerAuthData = new Tree.RecordTag("910A" + calcC1, rid, null, Global.dictTableTT, true, out tagErrorAuth);
                string sw12_ExtAuth, apdu_ExtAuth;
                string rApdu_ExtAuth = cardReader.ExternalAuth(issuerAuthData.valTag, out sw12_ExtAuth, out apdu_ExtAuth);
                // This response is parsed with the two-argument CreateTree overload and shown
                // through fillingTree. Its status is logged but never checked, so a card refusal
                // does not stop the run.
                Tree.CreateTree NodeExtAut = new Tree.CreateTree(rApdu_ExtAuth, rid);
                Logs.writeLog("EXTERNALAUTHENTICATE", apdu_ExtAuth, sw12_ExtAuth, rApdu_ExtAuth, Tagging.tag(apdu_ExtAuth, 45, sw12_ExtAuth));
                TREE.fillingTree(NodeExtAut.root, apdu_ExtAuth, "EXTERNALAUTHENTICATE", sw12_ExtAuth, null);
            }
            #endregion
            #region 2GENERATEAC
            // A second GENERATE AC is sent only on the contact interface and only when a second
            // type is set, possibly the TC chosen above.
            if (typeCl == "Contact" && type2 != "")
            {
                // The second command is skipped when the first CID is an AAC or TC, with or
                // without the 0x10 CDA bit ("00", "10", "40", "50"). Only other CIDs, such as an
                // ARQC, continue.
                if (NodeGen_AC.findForNameTag("Cryptogram Information Data (CID)").Value.valTag != "00" && NodeGen_AC.findForNameTag("Cryptogram Information Data (CID)").Value.valTag != "10" && NodeGen_AC.findForNameTag("Cryptogram Information Data (CID)").Value.valTag != "40" && NodeGen_AC.findForNameTag("Cryptogram Information Data (CID)").Value.valTag != "50")
                {
                    //Конкатенация CDOL2 из данных записи СОС
                    string concat2 = TREE.returnConcatDol("cdol2", checkBox1.Checked, out dolMessage);
                    if (Global.stopRun)
                    {
                        return;
                    }
                    Tree.CreateTree NodeGen_AC2 = null;
                    Tree.CreateTree nodeAc2 = null;

                    // Uses the same mapping to the reference-control byte as the first command;
                    // for example, "TC" with cda2 gives 0x40 + 0x10 = "50".
                    switch (type2)
                    {
                        case "ARQC":
                            if (cda2)
                            {
                                valueTypeResponse2 = "90";
                                break;
                            }
                            valueTypeResponse2 = "80";
                            break;
                        case "AAC":
                            if (cda2)
                            {
                                valueTypeResponse2 = "10";
                                break;
                            }
                            valueTypeResponse2 = "00";
                            break;
                        case "TC":
                            if (cda2)
                            {
                                valueTypeResponse2 = "50";
                                break;
                            }
                            valueTypeResponse2 = "40";
                            break;
                        default:
                            break;
                    }
                    // "Offline" and all other transaction types send the same command, but the
                    // offline path shows fewer entries and always picks crypt2. The other path
                    // also needs a correct verification flag on the response tree and skips
                    // cryptogram handling for EMV and EMV1.
                    switch (transactionType)
                    {
                        case "Offline":

                            rApdu_GenerateAC = cardReader.GenerateAc(valueTypeResponse2, concat2, out sw12_GenerateAC, out apdu_GenerateAC);
                            Logs.writeLog("GENERATEAC", apdu_GenerateAC, sw12_GenerateAC, rApdu_GenerateAC, Tagging.tag(apdu_GenerateAC, 45, sw12_GenerateAC));
                            if (rApdu_GenerateAC != null && rApdu_GenerateAC != "" && sw12_GenerateAC == "9000")
                            {
                                NodeGen_AC2 = new Tree.CreateTree(rApdu_GenerateAC, "GENERATEAC", TREE.rid);
                                TREE.fillingTree(NodeGen_AC2.root, apdu_GenerateAC, "GENERATEAC", sw12_GenerateAC, tagD5);
                                if (cda2)
                                {
                                    // The second signature is verified only if the first was good,
                                    // the signed data is present with a value, and type2 is not
                                    // "TC". A TC set by the CID switch above therefore skips
                                    // verification.
                                    if ((resSignature) && (NodeGen_AC2.findForNameTag("Signed Dynamic Application Data").Value != null) && (NodeGen_AC2.findForNameTag("Signed Dynamic Application Data").Value.valTag != null) && (type2 != "TC")) //если первая подпись была верной
                                    {
                                        string valueCertUn2, valueCerExport2;
                                        TreeNode<Tree.RecordTag> cdaRespond2;
                                        retrCDA(cardReader, tvr, tsi, NodeGen_AC2, out valueCertUn2, out valueCerExport2, out nodeAc2, out cdaRespond2);
                                        // hashGenAC gets both CDOL1 and CDOL2 data here, since the
                                        // second response is computed over both.
                                        hashGenAC(concat, concat2, NodeGen_AC2, nodeAc2, cdaRespond2, tvr, tsi);
                                        TREE.fillingSert(nodeAc2.root, cdaRespond2, valueCertUn2, valueCerExport2);
                                    }
                                }
                                //Отображение контрольных данных
                                if (Global.CVR != null)
                                {
                                    // Global.CVR is added again, as it may have been refreshed
                                    // while the second response was parsed.
                                    TREE.addList(Global.CVR, true);
                                }
                                switch (rid)
                                {
                                    case "A000000004":
                                        // On the offline path, an unsupported A000000004 key
                                        // method only records a message. Unlike the first command,
                                        // crypt2 is still picked and derivation still runs below.
                                        if (Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(Global.CVN.valTag), 5, 2) != "00" && Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(Global.CVN.valTag), 5, 2) != "10")
                                        {
                                            TREE.fillingTree("EMV2000 Method Key не поддерживается на открытых ключах", 2);
                                        }
                                        if (cda2 && nodeAc2 != null)
                                        {
                                            crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                            Global.cryptographia.calcCrypt2 = crypt2;
                                        }
                                        else
                                        {
                                            crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                            Global.cryptographia.calcCrypt2 = crypt2;
                                        }
                                        break;
                                    case "A000000003":
                                        // For A000000003, an unlisted CVN leaves crypt2 null with
                                        // no message, which skips CryptKeysAC2.
                                        if (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")
                                        {
                                            if (cda2 && nodeAc2 != null)
                                            {
                                                crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            else
                                            {
                                                crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                        }
                                        break;
                                    case "A000000333":
                                        if (Global.CVN.valTag == "01")
                                        {
                                            if (cda2 && nodeAc2 != null)
                                            {
                                                crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            else
                                            {
                                                crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                        }
                                        else
                                        {
                                            TREE.fillingTree("Неизвестный способ вывода ключей, CVN: " + Global.CVN.valTag, 1);
                                            break;
                                        }
                                        break;
                                    case "A000000658":
                                        if (cda2 && nodeAc2 != null)
                                        {
                                            crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                            Global.cryptographia.calcCrypt2 = crypt2;
                                        }
                                        else
                                        {
                                            crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                            Global.cryptographia.calcCrypt2 = crypt2;
                                        }
                                        break;
                                    case "A000000025":
                                    case "A000000029":
                                        if (cda2 && nodeAc2 != null)
                                        {
                                            crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                            Global.cryptographia.calcCrypt2 = crypt2;
                                        }
                                        else
                                        {
                                            crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                            Global.cryptographia.calcCrypt2 = crypt2;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                // Unlike the first command, this step has no key-method flag: any
                                // non-null crypt2 goes to CryptKeysAC2, again passing the fourth
                                // child of the response tree by position.
                                if (crypt2 != null)
                                {
                                    System.Windows.Forms.TreeNode outputNode2 = null;
                                    CryptKeysAC2(crypt2, NodeGen_AC2.root.Children[3].Value.valTag, out outputNode2);
                                    if (outputNode2 != null)
                                    {
                                        TREE.fillingOutput(outputNode2, "Start Transaction");
                                    }
                                }
                            }
                            else
                            {
                                // A failed second command is still shown in the tree, then
                                // Global.stopRun is set and the method returns with crypt2 null.
                                NodeGen_AC2 = new Tree.CreateTree(rApdu_GenerateAC, "GENERATEAC", TREE.rid);
                                TREE.fillingTree(NodeGen_AC2.root, apdu_GenerateAC, "GENERATEAC", sw12_GenerateAC, tagD5);
                                Global.stopRun = true;
                                return;
                            }
                            break;
                        default:
                            rApdu_GenerateAC = cardReader.GenerateAc(valueTypeResponse2, concat2, out sw12_GenerateAC, out apdu_GenerateAC);
                            Logs.writeLog("GENERATEAC", apdu_GenerateAC, sw12_GenerateAC, rApdu_GenerateAC, Tagging.tag(apdu_GenerateAC, 45, sw12_GenerateAC));
                            if (rApdu_GenerateAC != null && rApdu_GenerateAC != "" && sw12_GenerateAC == "9000")
                            {
                                NodeGen_AC2 = new Tree.CreateTree(rApdu_GenerateAC, "GENERATEAC", TREE.rid);
                                TREE.fillingTree(NodeGen_AC2.root, apdu_GenerateAC, "GENERATEAC", sw12_GenerateAC, tagD5);
                                if (cda2)
                                {
                                    // The default path also needs the verification flag on the
                                    // second response tree to be true before the second signature
                                    // is checked.
                                    if ((resSignature) && (NodeGen_AC2.root.Value.right) && (NodeGen_AC2.findForNameTag("Signed Dynamic Application Data").Value != null) && (NodeGen_AC2.findForNameTag("Signed Dynamic Application Data").Value.valTag != null) && (type2 != "TC")) //если первая подпись была верной
                                    {
                                        string valueCertUn2, valueCerExport2;
                                        TreeNode<Tree.RecordTag> cdaRespond2;
                                        retrCDA(cardReader, tvr, tsi, NodeGen_AC2, out valueCertUn2, out valueCerExport2, out nodeAc2, out cdaRespond2);
                                        // The PDOL, CDOL1 and CDOL2 data are logged as "null",
                                        // "empty" or their value, to record what went into the
                                        // hashed data.
                                        string concatForPrint = TREE.returnConcatDol("pdol", false, out dolMessage);
                                        if (concatForPrint == null)
                                        {
                                            Logs.writeLog("pdol ", "null");
                                        }
                                        else
                                        {
                                            if (concatForPrint == "")
                                            {
                                                Logs.writeLog("pdol ", "empty");
                                            }
                                            else
                                            {
                                                Logs.writeLog("pdol ", concatForPrint);
                                            }
                                        }
                                        if (concat == null)
                                        {
                                            Logs.writeLog("cdol1 ", "null");
                                        }
                                        else
                                        {
                                            if (concat == "")
                                            {
                                                Logs.writeLog("cdol1 ", "empty");
                                            }
                                            else
                                            {
                                                Logs.writeLog("cdol1 ", concat.ToString());
                                            }
                                        }
                                        if (concat2 == null)
                                        {
                                            Logs.writeLog("cdol2 ", "null");
                                        }
                                        else
                                        {
                                            if (concat2 == "")
                                            {
                                                Logs.writeLog("cdol2 ", "empty");
                                            }
                                            else
                                            {
                                                Logs.writeLog("cdol2 ", concat2.ToString());
                                            }
                                        }
                                        if (nodeAc2 == null)
                                        {
                                            Logs.writeLog("cdaResp2 ", "null");
                                        }
                                        else
                                        {
                                            // Logs the recovered data's verification result and
                                            // its first child's value. Both are read from nodeAc2,
                                            // which retrCDA was expected to fill.
                                            Logs.writeLog("cdaResp2 ", nodeAc2.root.Value.right.ToString() + " / " + nodeAc2.root.Children[0].Value.valTag.ToString());
                                        }
                                        hashGenAC(concat, concat2, NodeGen_AC2, nodeAc2, cdaRespond2, tvr, tsi);
                                        TREE.fillingSert(nodeAc2.root, cdaRespond2, valueCertUn2, valueCerExport2);
                                    }
                                }
                                // On this path the second response's root and each top-level child
                                // are also added to the list, so the fields appear on their own as
                                // well as in the tree.
                                TREE.addList(NodeGen_AC2.root.Value, true);
                                foreach (TreeNode<Tree.RecordTag> item in NodeGen_AC2.root.Children)
                                {
                                    TREE.addList(item.Value, true);
                                }
                                if (Global.CVR != null)
                                {
                                    TREE.addList(Global.CVR, true);
                                }
                                // As with the first command, EMV and EMV1 leave crypt2 null here,
                                // so CryptKeysAC2 does not run for them.
                                if ((transactionType != "EMV") && (transactionType != "EMV1"))
                                {
                                    switch (rid)
                                    {
                                        case "A000000004":
                                            // An unsupported A000000004 key method only records a
                                            // message; crypt2 is still picked below.
                                            if (Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(Global.CVN.valTag), 5, 2) != "00" && Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(Global.CVN.valTag), 5, 2) != "10")
                                            {
                                                TREE.fillingTree("EMV2000 Method Key не поддерживается на открытых ключах", 2);
                                            }
                                            if (cda2 && nodeAc2 != null)
                                            {
                                                crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            else
                                            {
                                                crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            break;
                                        case "A000000003":
                                            if (Global.CVN.valTag == "0A" || Global.CVN.valTag == "11" || Global.CVN.valTag == "12")
                                            {
                                                if (cda2 && nodeAc2 != null)
                                                {
                                                    crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                    Global.cryptographia.calcCrypt2 = crypt2;
                                                }
                                                else
                                                {
                                                    crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                    Global.cryptographia.calcCrypt2 = crypt2;
                                                }

                                            }
                                            break;
                                        case "A000000333":
                                            if (Global.CVN.valTag == "01")
                                            {
                                                if (cda2 && nodeAc2 != null)
                                                {
                                                    crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                    Global.cryptographia.calcCrypt2 = crypt2;
                                                }
                                                else
                                                {
                                                    crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                    Global.cryptographia.calcCrypt2 = crypt2;
                                                }
                                            }
                                            else
                                            {
                                                // An unknown CVN for A000000333 records a message
                                                // and leaves crypt2 null.
                                                TREE.fillingTree("Неизвестный способ вывода ключей, CVN: " + Global.CVN.valTag, 1);
                                                break;
                                            }
                                            break;
                                        case "A000000658":
                                            if (cda2 && nodeAc2 != null)
                                            {
                                                crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            else
                                            {
                                                crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            break;
                                        case "A000000025":
                                        case "A000000029":
                                            if (cda2 && nodeAc2 != null)
                                            {
                                                crypt2 = nodeAc2.findForNameTag("TC or ARQC").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            else
                                            {
                                                crypt2 = NodeGen_AC2.findForNameTag("Application Cryptogram (AC)").Value.valTag;
                                                Global.cryptographia.calcCrypt2 = crypt2;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // Derives the second-cryptogram values from the chosen
                                    // cryptogram, passing the fourth child of the response tree by
                                    // position. Any output node is shown under the same heading as
                                    // the first.
                                    if (crypt2 != null)
                                    {
                                        System.Windows.Forms.TreeNode outputNode2 = null;
                                        CryptKeysAC2(crypt2, NodeGen_AC2.root.Children[3].Value.valTag, out outputNode2);
                                        if (outputNode2 != null)
                                        {
                                            TREE.fillingOutput(outputNode2, "Start Transaction");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A failed second command on this path is shown, then the run is
                                // stopped with Global.stopRun and the method returns.
                                NodeGen_AC2 = new Tree.CreateTree(rApdu_GenerateAC, "GENERATEAC", TREE.rid);
                                TREE.fillingTree(NodeGen_AC2.root, apdu_GenerateAC, "GENERATEAC", sw12_GenerateAC, tagD5);
                                Global.stopRun = true;
                                return;
                            }
                            break;
                    }
                }
            }
            #endregion
        }
    }
}
