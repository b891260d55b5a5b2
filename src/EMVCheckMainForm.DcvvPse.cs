  /*
   * Runs two card checks for the main form: a mag-stripe dynamic CVC3 check and a read of the
   * payment system environment (PSE) directory. dCVVCheck takes track templates, bitmasks and
   * counters from the shared TREE. It asks the card for a cryptographic checksum over UDOL data
   * and rebuilds Track 1 and Track 2 with ATC, unpredictable number and CVC3 digits. It then
   * recomputes CVC3 and appends each result as nodes under the "Приложение" node of TREE. It ends
   * early by returning after a warning node, sometimes also setting Global.stopRun, which is also
   * read after each dialog as a cancel signal. readPSE selects the PSE, reads its directory
   * records and fills the form's PSE fields with the parsed trees, the sent commands and the AIDs
   * found.
   */
  using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;
using EMWCheckKNew2018;
using System.Security.Permissions;
using EMVCheckKNew2018.Tree;
using System.Security.Principal;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        #region dCVV

        /// <summary>
        /// Expects TREE to already hold the card's records, since every value comes from
        /// TREE.findTag(...)[0] and an absent tag is detected through its isEmpty flag. The steps
        /// run in a fixed order: gather tags and the PSN, derive the unpredictable number, request
        /// the checksum, rebuild the tracks, then use GET DATA D7 to decide whether IVCVC3 and CVC3
        /// are recomputed. The radio buttons choose between clear-key, HSM, and a mode that only
        /// sets typeKeys.
        /// </summary>
        public void dCVVCheck()
        {
            // Each track value becomes null when its tag is empty, so the completeness check below
            // can test all of them with plain null comparisons.
            string PANTrack1 = TREE.findTag("56")[0].isEmpty ? null : TREE.findTag("56")[0].valTag;
            string PANTrack2 = TREE.findTag("9F6B")[0].isEmpty ? null : TREE.findTag("9F6B")[0].valTag;
            // Drops the final hex digit of the Track 2 data; the digit placement, bitmask
            // alignment and final digit replacement below all count from this shortened string.
            if (PANTrack2 != null) PANTrack2 = Global.SubstringN(PANTrack2, 0, PANTrack2.Length - 1);

            // PCVC3 bitmasks mark which track positions receive CVC3 digits; only the Track 2 one
            // is required by the check below.
            string pcvc3Track1 = TREE.findTag("9F62")[0].isEmpty ? null : TREE.findTag("9F62")[0].valTag;
            string pcvc3Track2 = TREE.findTag("9F65")[0].isEmpty ? null : TREE.findTag("9F65")[0].valTag;

            // PUNATC bitmasks mark the positions for unpredictable number and ATC digits; NATC
            // gives how many of those positions carry ATC digits.
            string punatcTrack1 = TREE.findTag("9F63")[0].isEmpty ? null : TREE.findTag("9F63")[0].valTag;
            string punatcTrack2 = TREE.findTag("9F66")[0].isEmpty ? null : TREE.findTag("9F66")[0].valTag;

            string nATCTrack1 = TREE.findTag("9F64")[0].isEmpty ? null : TREE.findTag("9F64")[0].valTag;
            string nATCTrack2 = TREE.findTag("9F67")[0].isEmpty ? null : TREE.findTag("9F67")[0].valTag;

            // Masks start as dots of the same length as each track and get A, U or C written where
            // ATC, unpredictable number or CVC3 digits are placed, so the MAC input can later zero
            // exactly those positions.
            string maskTrack1 = ".".PadRight(PANTrack1?.Length ?? 0, '.');
            string maskTrack2 = "".PadRight(PANTrack2?.Length ?? 0, '.');
            // Card PAN from tag 5A; it and the PSN are passed to every MAC and HSM call below.
            string pan = TREE.findTag("5A")[0].valTag;

            // Ввод PSN
            string psn = TREE.findTag("5F34")[0].valTag;
            // The dialog is seeded with the card's PSN; a cancel shows up through Global.stopRun,
            // and an empty answer falls back to "00".
            EMWCheckKNew2018.EnterField enterValueForm = new EMWCheckKNew2018.EnterField(null, "psn" + psn); enterValueForm.ShowDialog();
            if (Global.stopRun) return;
            psn = enterValueForm.newName;
            if (psn == "") psn = "00";

            // проверка данных
            if (PANTrack1 == null || PANTrack2 == null || (pcvc3Track2 == null) || (punatcTrack2 == null) || (nATCTrack2 == null) || (nATCTrack1 == null) || (punatcTrack1 == null))
            {
                // Both track templates, both PUNATC masks, both NATC values and the Track 2 PCVC3
                // are required; the digit placement below indexes into these strings.
                TreeNode node_ = new TreeNode("[Warning] Отсутствуют необходимые данные!");
                node_.ImageIndex = 2;
                TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                // stopRun lives in Global, so this failure stays visible to other code after the
                // method returns.
                Global.stopRun = true;
                return;
            }

            // PAN берется из Track 2 до разделителя
            if (pan == null || pan == "")
            {
                // Without tag 5A, the PAN is taken as the Track 2 digits before the first hex
                // letter A–F, which acts as the separator: Track 2 "1234567890123456D2512..."
                // yields "1234567890123456".
                pan = "";
                for (int i = 0; PANTrack2[i] != 'A' && PANTrack2[i] != 'B' && PANTrack2[i] != 'C' && PANTrack2[i] != 'D' && PANTrack2[i] != 'E' && PANTrack2[i] != 'F'; i++)
                {
                    pan += PANTrack2[i].ToString();
                }
            }

            // Bitmasks are expanded to strings of '0' and '1', one character per bit, so positions
            // can be indexed from the right end.
            string bitStringPUNATCTrack1 = EMWCheckKNew2018.Functions.HexStringToBitString(punatcTrack1);
            string bitStringPUNATCTrack2 = EMWCheckKNew2018.Functions.HexStringToBitString(punatcTrack2);
            // Counts the set bits of the Track 1 PUNATC mask, which is the number of track
            // positions that take dynamic digits.
            int numPUNATCTrack1 = 0;
            for (int i = 0; i < bitStringPUNATCTrack1.Length; i++)
            {
                if (bitStringPUNATCTrack1[i] == '1')
                    numPUNATCTrack1++;
            }

            // Unpredictable number length equals the dynamic positions minus the ATC positions,
            // taken from Track 1 and used for both tracks. Example: 7 set bits in PUNATC Track 1
            // and NATC Track 1 = 3 give nUN = 4.
            int nUN = numPUNATCTrack1 - EMWCheckKNew2018.Functions.HexStringToInt(nATCTrack1);

            TreeNode node;
            // A non-positive count only adds a warning; the run continues, and the number built
            // below ends up as eight zeros.
            if (nUN <= 0)
            {
                node = new TreeNode("[Warning] UN <= 0!");
                node.ImageIndex = 2;
                TREE.root.Nodes["Приложение"].Nodes.Add(node);
            }

            // Builds nUN random decimal digits and left-pads them to eight characters: nUN = 4
            // with digits 5817 gives "00005817". PadLeft never shortens, so an nUN above 8 yields
            // a longer string.
            string untN = "";
            Random rnd = new Random();
            for (int i = 0; i < nUN; i++)
            {
                untN += rnd.Next(10).ToString();
            }
            untN = untN.PadLeft(8, '0');

            string UDOLData = "";
            // Whether tag 9F69 (UDOL) is present decides how the checksum input is built.
            RecordTag udolTag = TREE.findTag("9F69")[0];
            if (udolTag.isEmpty)
            {
                string errM;
                // With no UDOL on the card, a default list holding only 9F6A is built around the
                // unpredictable number, and the checksum input is just that number.
                udolTag = new RecordTag("9F6907" + "9F6A04" + untN, rid, null, Global.dictTableTEmv, false, out errM);
                UDOLData = untN;
            }
            else
            {
                List<string> valuesUDOL;
                string errM;
                // returnDol yields the UDOL entries in order, together with their values; the loop
                // below overwrites or concatenates those values.
                List<RecordTag> UDOL = TREE.returnDol("udol", out valuesUDOL, out errM);

                // When manual DOL input is enabled, the user may edit the entry values first;
                // cancelling there ends the check.
                if (inputDol && UDOL.Count > 0)
                {
                    inputDols("UDOL", UDOL, valuesUDOL);
                    if (Global.stopRun) return;
                }

                var myOwnUDOLTree = new EMVCheckKNew2018.Tree.CreateTree(udolTag, UDOL);

                int indexUDOL = 0;
                foreach (RecordTag tagUDOL in UDOL)
                {
                    // Any 9F6A entry gets the generated number even after manual input, so the
                    // checksum and the later CVC3 MAC share the same unpredictable number.
                    if (tagUDOL.numTag == "9F6A")
                    {
                        tagUDOL.valTag = untN;
                    }

                    UDOLData += tagUDOL.valTag;
                    indexUDOL++;
                }
            }

            string sw, com;
            // The checksum input is the UDOL values joined in list order; entries holding
            // "00005817" and "01" send "0000581701".
            string CRC = cardReader.ComputeCRCS(UDOLData, out sw, out com);

            // CRCS
            if (sw != "9000")
            {
                // Any status other than 9000 ends the check, because the ATC and CVC3 values used
                // below come only from this response.
                node = new TreeNode("[Warning] Неверный ответ карты!");
                node.ImageIndex = 2;
                TREE.root.Nodes["Приложение"].Nodes.Add(node);
                Global.stopRun = true;
                return;
            }
            // The response gets its own parsed tree; findForNameTag on it supplies the ATC and the
            // CVC3 values for both tracks.
            var myOwnTreeCRCS = new EMVCheckKNew2018.Tree.CreateTree(CRC, com, rid);
            TREE.addList(myOwnTreeCRCS.root, com,"Cryptographic Checksum", sw, null, true); // Добавление данных в дерево

            // Mag-stripe
            TreeNode counterNode = new TreeNode("Mag Stripe");
            // The Name lets later steps find this node with Nodes["MagStripe"]; all mag-stripe
            // results below are appended under it.
            counterNode.Name = "MagStripe";
            counterNode.ImageIndex = 0;
            TREE.root.Nodes["Приложение"].Nodes.Add(counterNode);

            // Unpredictable Number (9F6A)
            TreeNode counterNodeUNID = new TreeNode("Unpredictable Number (9F6A) : " + untN);
            counterNodeUNID.ImageIndex = 0;
            // The ATC and CVC3 lines that follow show the hex values as decimal padded to five
            // digits, the same form whose digits are later placed into the tracks.
            TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
            // ATC
            counterNodeUNID = new TreeNode("ATC (decimal)               : " + EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Application Transaction Counter (ATC)").Value.valTag).ToString().PadLeft(5, '0'));
            counterNodeUNID.ImageIndex = 0;
            TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
            // CVC3(Track1)
            counterNodeUNID = new TreeNode("CVC3 Track 1 (decimal)      : " + EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.valTag).ToString().PadLeft(5, '0'));
            counterNodeUNID.ImageIndex = 0;
            TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
            // NATC(Track1)
            counterNodeUNID = new TreeNode("NATC Track 1 (decimal)      : " + EMWCheckKNew2018.Functions.HexStringToInt(nATCTrack1).ToString());
            counterNodeUNID.ImageIndex = 0;
            TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
            // Track1
            counterNodeUNID = new TreeNode("Исходный Track 1 Data       : " + Global.addSpaceToHex(TREE.findTag("56")[0].valTag));
            // The bitmask line that follows is aligned with the spaced hex track: a longer spaced
            // bitmask keeps only its tail, and a shorter one is left-padded with spaces, so both
            // end in the same column.
            counterNodeUNID.ImageIndex = 0;
            TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
            // punatcTrack1
            counterNodeUNID = new TreeNode("Битовая маска PUNATC Track 1: " + (
                                Global.addSpace(bitStringPUNATCTrack1).Length > Global.addSpaceToHex(PANTrack1).Length ?
                                    Global.SubstringN(Global.addSpace(bitStringPUNATCTrack1), Global.addSpace(bitStringPUNATCTrack1).Length - Global.addSpaceToHex(PANTrack1).Length) :
                                    Global.addSpace(bitStringPUNATCTrack1).PadLeft(Global.addSpaceToHex(PANTrack1).Length, ' '))
                            );
            counterNodeUNID.ImageIndex = 0;
            TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);

            // Track 1 digits are placed only when the card returned a Track 1 CVC3.
            if (!myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.isEmpty)
            {
                // PUNATCTrack 1
                int natc_ = EMWCheckKNew2018.Functions.HexStringToInt(nATCTrack1);
                // ATC digits come from its decimal form padded to five digits; ATC hex 0017 gives
                // "00023".
                string natcValues = EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Application Transaction Counter (ATC)").Value.valTag).ToString().PadLeft(5, '0');
                int numATC_ = (natcValues).Length - 1;
                int numUN_ = untN.Length - 1;
                int length = PANTrack1.Length - bitStringPUNATCTrack1.Length;
                // Track 1 holds hex-encoded characters of two hex digits each, so the track index
                // j steps back by two for each bitmask bit; both indexes walk from the right end
                // and stop when either runs out.
                for (int i = bitStringPUNATCTrack1.Length - 1, j = PANTrack1.Length - 1; i >= 0 && j >= 0; i--, j--, j--)
                {
                    if (bitStringPUNATCTrack1[i] == '1')
                    {
                        // The first natc_ set bits from the right take ATC digits, starting at the
                        // right; later set bits take unpredictable number digits. With NATC 3 and
                        // ATC "00023", the lowest three set positions get 3, 2 and 0.
                        if (natc_ != 0)
                        {
                            // The decimal digit is written as the hex of its UTF-8 byte, so '3'
                            // becomes "33", replacing the character pair that ends at j.
                            PANTrack1 = Global.SubstringN(PANTrack1, 0, j - 1) + EMWCheckKNew2018.Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(natcValues, numATC_, 1))) + Global.SubstringN(PANTrack1, j + 1);
                            // The mask gets a two-character marker for the same pair, keeping its
                            // length in step with the hex track.
                            maskTrack1 = Global.SubstringN(maskTrack1, 0, j - 1) + " A" + Global.SubstringN(maskTrack1, j + 1);
                            numATC_--;
                            natc_--;
                        }
                        else
                        {
                            // Unpredictable number digits are consumed from the last one; with
                            // "00005817", the first such position gets 7, written as "37".
                            PANTrack1 = Global.SubstringN(PANTrack1, 0, j - 1) + EMWCheckKNew2018.Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(untN, numUN_, 1))) + Global.SubstringN(PANTrack1, j + 1);
                            maskTrack1 = Global.SubstringN(maskTrack1, 0, j - 1) + " U" + Global.SubstringN(maskTrack1, j + 1);
                            numUN_--;
                        }
                    }
                }

                // CVC3(Track1)
                string bitStringPCVC3Track1 = EMWCheckKNew2018.Functions.HexStringToBitString(pcvc3Track1);
                // The CVC3 pass works on the track that already holds the ATC and unpredictable
                // number digits, with its bitmask aligned for display in the same way as PUNATC.
                counterNodeUNID = new TreeNode("Битовая маска PCVC3 Track 1 : " + (
                            Global.addSpace(bitStringPCVC3Track1).Length > Global.addSpaceToHex(PANTrack1).Length ?
                                    Global.SubstringN(Global.addSpace(bitStringPCVC3Track1), Global.addSpace(bitStringPCVC3Track1).Length - Global.addSpaceToHex(PANTrack1).Length) :
                                    Global.addSpace(bitStringPCVC3Track1).PadLeft(Global.addSpaceToHex(PANTrack1).Length, ' '))
                    );
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);

                // Track 1 CVC3 from the card, as decimal padded to five digits; its digits are
                // placed from the right using the same two-hex-digit stepping as the ATC pass.
                string CVC3Track1Values = EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.valTag).ToString().PadLeft(5, '0');
                int numCVC3_ = CVC3Track1Values.Length - 1;
                length = PANTrack1.Length - bitStringPCVC3Track1.Length;
                for (int i = bitStringPCVC3Track1.Length - 1, j = PANTrack1.Length - 1; i >= 0 && j >= 0; i--, j--, j--)
                {
                    if (bitStringPCVC3Track1[i] == '1')
                    {
                        PANTrack1 = Global.SubstringN(PANTrack1, 0, j - 1) + EMWCheckKNew2018.Functions.ByteArrayToHexString(System.Text.Encoding.UTF8.GetBytes(Global.SubstringN(CVC3Track1Values, numCVC3_, 1))) + Global.SubstringN(PANTrack1, j + 1);
                        maskTrack1 = Global.SubstringN(maskTrack1, 0, j - 1) + " C" + Global.SubstringN(maskTrack1, j + 1);
                        numCVC3_--;
                    }
                }
                // The converted track and its mask are shown one after the other, so the replaced
                // positions can be compared with the original line above.
                counterNodeUNID = new TreeNode("Преобразованный Track 1 Data: " + Global.addSpaceToHex(PANTrack1));
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                counterNodeUNID = new TreeNode("Маска Track 1 Data          : " + Global.addSpaceToHex(maskTrack1));
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
            }

            // Everything from here on, including GET DATA and the CVC3 recomputation for both
            // tracks, runs only when the card returned a Track 2 CVC3.
            if (!myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.isEmpty)
            {
                #region Track2

                // CVC3(Track2)
                counterNodeUNID = new TreeNode("CVC3 Track 2 (decimal)      : " + EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.valTag).ToString().PadLeft(5, '0'));
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                // NATC(Track2)
                counterNodeUNID = new TreeNode("NATC Track 2 (decimal)      : " + EMWCheckKNew2018.Functions.HexStringToInt(nATCTrack2).ToString());
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                // Track2
                counterNodeUNID = new TreeNode("Исходный Track 2 Data       : " + TREE.findTag("9F6B")[0].valTag);
                // Track 2 holds one digit per character, so its bitmask is shown left-padded to
                // the track length and each bit maps to one character.
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                // punatcTrack2
                counterNodeUNID = new TreeNode("Битовая маска PUNATC Track 2: " + bitStringPUNATCTrack2.PadLeft(PANTrack2.Length, ' '));
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                // PUNATCTrack 2
                int natc = EMWCheckKNew2018.Functions.HexStringToInt(nATCTrack2);
                string natcValues = EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Application Transaction Counter (ATC)").Value.valTag).ToString().PadLeft(5, '0');
                int numATC = (natcValues).Length - 1;
                int numUN = untN.Length - 1;
                // length is the offset that aligns the bitmask's last bit with the track's last
                // character: a 38-digit track and a 16-bit mask give 22, so bit i addresses
                // character 22 + i.
                int length = PANTrack2.Length - bitStringPUNATCTrack2.Length;
                // Bits are walked from the right; the first natc set bits take ATC digits and the
                // rest take unpredictable number digits, each taken from the right end of its own
                // string.
                for (int i = bitStringPUNATCTrack2.Length - 1; i >= 0; i--)
                {
                    if (bitStringPUNATCTrack2[i] == '1')
                    {
                        if (natc != 0)
                        {
                            // The pieces rebuild the string so that only the character at position
                            // length + i is replaced by the next ATC digit; the mask gets A at the
                            // same spot.
                            PANTrack2 = Global.SubstringN(PANTrack2, 0, length) + Global.SubstringN(PANTrack2, length, i) + natcValues[numATC].ToString() + Global.SubstringN(PANTrack2, length + i + 1);
                            maskTrack2 = Global.SubstringN(maskTrack2, 0, length) + Global.SubstringN(maskTrack2, length, i) + "A" + Global.SubstringN(maskTrack2, length + i + 1);
                            numATC--;
                            natc--;
                        }
                        else
                        {
                            // Same replacement, with the next unpredictable number digit and a U
                            // in the mask.
                            PANTrack2 = Global.SubstringN(PANTrack2, 0, length) + Global.SubstringN(PANTrack2, length, i) + untN[numUN].ToString() + Global.SubstringN(PANTrack2, length + i + 1);
                            maskTrack2 = Global.SubstringN(maskTrack2, 0, length) + Global.SubstringN(maskTrack2, length, i) + "U" + Global.SubstringN(maskTrack2, length + i + 1);
                            numUN--;
                        }
                    }
                }

                // CVC3(Track2)
                string bitStringPCVC3Track2 = EMWCheckKNew2018.Functions.HexStringToBitString(pcvc3Track2);
                counterNodeUNID = new TreeNode("Битовая маска PCVC3 Track 2 : " + bitStringPCVC3Track2.PadLeft(PANTrack2.Length, ' '));
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                // Track 2 CVC3 digits are placed the same way into the track that already holds
                // ATC and unpredictable number digits, with C in the mask.
                string CVC3Track2Values = EMWCheckKNew2018.Functions.HexStringToInt(myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.valTag).ToString().PadLeft(5, '0');
                int numCVC3 = CVC3Track2Values.Length - 1;
                // The offset is recomputed because the PCVC3 mask can differ in length from the
                // PUNATC mask.
                length = PANTrack2.Length - bitStringPCVC3Track2.Length;
                for (int i = bitStringPCVC3Track2.Length - 1; i >= 0; i--)
                {
                    if (bitStringPCVC3Track2[i] == '1')
                    {
                        PANTrack2 = Global.SubstringN(PANTrack2, 0, length) + Global.SubstringN(PANTrack2, length, i) + CVC3Track2Values[numCVC3].ToString() + Global.SubstringN(PANTrack2, length + i + 1);
                        maskTrack2 = Global.SubstringN(maskTrack2, 0, length) + Global.SubstringN(maskTrack2, length, i) + "C" + Global.SubstringN(maskTrack2, length + i + 1);
                        numCVC3--;
                    }
                }

                // The last digit of the converted track is replaced by the unpredictable number
                // length in decimal; with nUN = 4 the track ends in 4. A value of 10 or more, or a
                // negative one, puts more than one character there.
                PANTrack2 = Global.SubstringN(PANTrack2, 0, PANTrack2.Length - 1) + nUN.ToString();

                counterNodeUNID = new TreeNode("Преобразованный Track 2 Data: " + PANTrack2);
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);
                counterNodeUNID = new TreeNode("Маска Track 2 Data          : " + maskTrack2);
                counterNodeUNID.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(counterNodeUNID);

                #endregion

                // GET DATA (получение счетчиков)
                #region Send GETDATA

                TreeNode node_;
                // GET DATA for tag D7; its third byte decides whether IVCVC3 is computed and
                // whether the ATC enters the CVC3 MAC.
                string dataCounter = cardReader.GetData("00D7", out sw, out com);
                Logs.writeLog("GetData", com, sw, dataCounter, Tagging.tag(com, 45, sw));
                // если не ответили - берется значение по умолчанию
                if (dataCounter == null || dataCounter == "")
                {
                    // A missing answer is replaced by a default D7 record whose value the warning
                    // shows as 00 00 00, so the check continues.
                    dataCounter = "D703000000";
                    node_ = new TreeNode("[Warning] Не найден тег D7 - взято значение по умолчанию: 00 00 00");
                    node_.ImageIndex = 2;
                    TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                }

                if (dataCounter != null && dataCounter != "")
                {
                    string errM;
                    // The answer is parsed as a tag record and added to the tree under GETDATA.
                    RecordTag myOwnCounterData = new RecordTag(dataCounter, TREE.rid, null, Global.dictTableTEmv, false, out errM);
                    TreeNode<RecordTag> counterTreeData = new TreeNode<RecordTag>(myOwnCounterData);
                    TREE.addList(counterTreeData, com, "GETDATA", sw, null, true); // Добавление данных в дерево

                    // valTag needs at least six hex digits to hold a third byte.
                    if (myOwnCounterData.valTag.Length >= 6)
                    {
                        // The third byte, at hex offset 4, is expanded to bits; bitstring[0] is
                        // its most significant bit and bitstring[1] is the next one.
                        string bitstring = EMWCheckKNew2018.Functions.HexStringToBitString(Global.SubstringN(myOwnCounterData.valTag, 4, 2));
                        // A clear top bit allows the IVCVC3 work; a set top bit ends the check
                        // with a warning.
                        if (bitstring[0] == '0')
                        {
                            string iVCVC3Track1 = "";
                            // For each track that has a CVC3, the user may type an IVCVC3; an
                            // empty entry makes the code derive it from the track data in
                            // clear-key mode.
                            if (!myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.isEmpty)
                            {
                                // ввод IVCVC3 вручную
                                EMWCheckKNew2018.EnterField enterValueForm1 = new EMWCheckKNew2018.EnterField(null, "IVCVC3 Track 1"); enterValueForm1.ShowDialog();
                                //// если отменили вычисления
                                if (Global.stopRun) return;
                                iVCVC3Track1 = enterValueForm1.newName;
                            }

                            string iVCVC3Track2 = "";
                            if (!myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.isEmpty)
                            {
                                // ввод IVCVC3 вручную
                                EMWCheckKNew2018.EnterField enterValueForm2 = new EMWCheckKNew2018.EnterField(null, "IVCVC3 Track 2"); enterValueForm2.ShowDialog();
                                //// если отменили вычисления
                                if (Global.stopRun) return;
                                iVCVC3Track2 = enterValueForm2.newName;
                            }

                            if (!myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.isEmpty)
                            {
                                string dataForMac1 = "";
                                // Derivation happens only in clear-key mode; in the other modes an
                                // empty IVCVC3 stays empty and is passed on as it is.
                                if (iVCVC3Track1 == "")
                                {
                                    if (radioButton1.Checked)
                                    {
                                        // MAC input is the converted Track 1, with each position
                                        // marked A, C or U set to "30" (the hex of '0'), so the
                                        // dynamic digits do not affect IVCVC3.
                                        dataForMac1 = PANTrack1;
                                        for (int i = 0; i < dataForMac1.Length; i++)
                                        {
                                            if ((maskTrack1[i] == 'A') || (maskTrack1[i] == 'C') || (maskTrack1[i] == 'U'))
                                            {
                                                dataForMac1 = Global.SubstringN(dataForMac1, 0, i - 1) + "30" + Global.SubstringN(dataForMac1, i + 1);
                                            }
                                        }
                                        // The last character pair is also forced to "30".
                                        dataForMac1 = Global.SubstringN(dataForMac1, 0, dataForMac1.Length - 2) + "30";
                                        node = new TreeNode("Данные для подсчета MAC1    : " + Global.addSpaceToHex(dataForMac1));
                                        node.ImageIndex = 0;
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);

                                        #region Расчет MAC 1

                                        // typeKeys sits on the shared Global.cryptographia object,
                                        // and each branch sets it just before its calculateMac or
                                        // calcdcvv call.
                                        Global.cryptographia.typeKeys = "clear";
                                        iVCVC3Track1 = Global.cryptographia.calculateMac(dataForMac1, "", "", pan, psn, Global.dictTableKBC, out node_);
                                        if (Global.stopRun) return;
                                        // Only the last four hex digits (two bytes) of the MAC are
                                        // kept as IVCVC3.
                                        iVCVC3Track1 = Global.SubstringN(iVCVC3Track1, iVCVC3Track1.Length - 4);
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node_);
                                        node = new TreeNode("IVCVC3 Track 1              : " + Global.addSpaceToHex(iVCVC3Track1));
                                        node.ImageIndex = 0;
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);
                                        #endregion
                                    }
                                }
                                else
                                {
                                    // A typed IVCVC3 is shown and used as it is, without any
                                    // derivation.
                                    node = new TreeNode("IVCVC3 Track 1              : " + Global.addSpaceToHex(iVCVC3Track1));
                                    node.ImageIndex = 0;
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);
                                }

                                #region Расчет CVC3(Track 1)

                                // ATC in hex from the checksum response, the form used as MAC
                                // input.
                                string val = myOwnTreeCRCS.findForNameTag("Application Transaction Counter (ATC)").Value.valTag;
                                string cvc3 = "";

                                if (radioButton1.Checked)
                                {
                                    Global.cryptographia.typeKeys = "clear";
                                    // Bit 1 of the D7 third byte decides whether the ATC takes
                                    // part in the CVC3 MAC; when it does not, an empty string is
                                    // passed in its place.
                                    if (bitstring[1] == '1') cvc3 = Global.cryptographia.calculateMac(iVCVC3Track1, val, untN, pan, psn, Global.dictTableKBC, out node_);
                                    else cvc3 = Global.cryptographia.calculateMac(iVCVC3Track1, "", untN, pan, psn, Global.dictTableKBC, out node_);
                                    if (Global.stopRun) return;
                                    // The last four hex digits are compared as strings with the
                                    // card's CVC3; a mismatch adds the card value and then a
                                    // Failed node with image 1.
                                    cvc3 = Global.SubstringN(cvc3, cvc3.Length - 4);
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node_);
                                    if (cvc3 == myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.valTag)
                                    {
                                        node = new TreeNode("CVC3 Track 1 Calculated     : " + Global.addSpaceToHex(cvc3));
                                        node.ImageIndex = 0;
                                    }
                                    else
                                    {
                                        node = new TreeNode("[Failed] CVC3 Track 1 Calculated: " + Global.addSpaceToHex(cvc3));
                                        node.ImageIndex = 1;
                                        TreeNode node10 = new TreeNode("CVC3 Track 1 from card      : " + Global.addSpaceToHex(myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.valTag));
                                        node10.ImageIndex = 0;
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node10);
                                    }
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);
                                }
                                else if (radioButton2.Checked)
                                {
                                    Global.cryptographia.typeKeys = "hsm";
                                    // HSM mode passes the IVCVC3, the card's CVC3, the original
                                    // Track 1 data, the unpredictable number and the decimal ATC
                                    // to calcdcvv, which supplies its own result node; the
                                    // returned value is not compared here.
                                    cvc3 = Global.cryptographia.calcdcvv(iVCVC3Track1, myOwnTreeCRCS.findForNameTag("Track 1 CVC3").Value.valTag, TREE.findTag("56")[0].valTag, untN, natcValues, pan, psn, Global.dictTableHSM, out node_);
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node_);
                                }
                                else if (radioButton3.Checked)
                                {
                                    // This mode only records the key type; no CVC3 is computed for
                                    // it.
                                    Global.cryptographia.typeKeys = "sf";
                                }
                                #endregion
                            }

                            #region Track 2
                            if (!myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.isEmpty)
                            {
                                string dataForMac2 = "";
                                if (iVCVC3Track2 == "")
                                {
                                    if (radioButton1.Checked)
                                    {
                                        // In Track 2 the marked positions are single digits, so
                                        // each one is set to "0".
                                        dataForMac2 = PANTrack2;
                                        for (int i = 0; i < dataForMac2.Length; i++)
                                        {
                                            if ((maskTrack2[i] == 'A') || (maskTrack2[i] == 'C') || (maskTrack2[i] == 'U'))
                                            {
                                                dataForMac2 = Global.SubstringN(dataForMac2, 0, i) + "0" + Global.SubstringN(dataForMac2, i + 1);
                                            }
                                        }

                                        // The final digit, which holds the unpredictable number
                                        // length, is dropped and "0F" is appended; a track ending
                                        // in ...4 becomes ...0F.
                                        dataForMac2 = Global.SubstringN(dataForMac2, 0, dataForMac2.Length - 1) + "0F";

                                        node = new TreeNode("Данные для подсчета MAC2    : " + dataForMac2);
                                        node.ImageIndex = 0;
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);

                                        #region Расчет MAC 2

                                        Global.cryptographia.typeKeys = "clear";
                                        iVCVC3Track2 = Global.cryptographia.calculateMac(dataForMac2, "", "", pan, psn, Global.dictTableKBC, out node_);
                                        if (Global.stopRun) return;

                                        // As for Track 1, only the last four hex digits of the MAC
                                        // are kept as IVCVC3.
                                        iVCVC3Track2 = Global.SubstringN(iVCVC3Track2, iVCVC3Track2.Length - 4);
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node_);
                                        node = new TreeNode("IVCVC3 Track 2              : " + Global.addSpaceToHex(iVCVC3Track2));
                                        node.ImageIndex = 0;
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);
                                        #endregion
                                    }
                                }
                                else
                                {
                                    node = new TreeNode("IVCVC3 Track 2              : " + Global.addSpaceToHex(iVCVC3Track2));
                                    node.ImageIndex = 0;
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);
                                }

                                #region Расчет CVC3(Track 2)

                                string val = myOwnTreeCRCS.findForNameTag("Application Transaction Counter (ATC)").Value.valTag;
                                string cvc3 = "";

                                if (radioButton1.Checked)
                                {
                                    Global.cryptographia.typeKeys = "clear";
                                    // The same D7 bit decides whether the ATC enters the Track 2
                                    // MAC.
                                    if (bitstring[1] == '1') cvc3 = Global.cryptographia.calculateMac(iVCVC3Track2, val, untN, pan, psn, Global.dictTableKBC, out node_);
                                    else cvc3 = Global.cryptographia.calculateMac(iVCVC3Track2, "", untN, pan, psn, Global.dictTableKBC, out node_);
                                    if (Global.stopRun) return;
                                    cvc3 = Global.SubstringN(cvc3, cvc3.Length - 4);
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node_);
                                    // String comparison with the card's Track 2 CVC3 decides
                                    // between a plain result node and a Failed node.
                                    if (cvc3 == myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.valTag)
                                    {
                                        node = new TreeNode("CVC3 Track 2 Calculated     : " + Global.addSpaceToHex(cvc3));
                                        node.ImageIndex = 0;
                                    }
                                    else
                                    {
                                        node = new TreeNode("[Failed] CVC3 Track 2 Calculated: " + Global.addSpaceToHex(cvc3));
                                        node.ImageIndex = 1;
                                        TreeNode node10 = new TreeNode("CVC3 Track 2 from card      : " + Global.addSpaceToHex(myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.valTag));
                                        node10.ImageIndex = 0;
                                        TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node10);
                                    }
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node);
                                }
                                else if (radioButton2.Checked)
                                {
                                    Global.cryptographia.typeKeys = "hsm";
                                    // HSM mode gets the unshortened Track 2 data straight from tag
                                    // 9F6B, not the converted track.
                                    cvc3 = Global.cryptographia.calcdcvv(iVCVC3Track2, myOwnTreeCRCS.findForNameTag("Track 2 CVC3").Value.valTag, TREE.findTag("9F6B")[0].valTag, untN, natcValues, pan, psn, Global.dictTableHSM, out node_);
                                    TREE.root.Nodes["Приложение"].Nodes["MagStripe"].Nodes.Add(node_);
                                }
                                else if (radioButton3.Checked)
                                {
                                    Global.cryptographia.typeKeys = "sf";
                                }
                                #endregion
                            }
                            else
                            {
                                node_ = new TreeNode("[Warning] Тег \"Track 2 CVC3\" не вернулся с карты!");
                                node_.ImageIndex = 2;
                                TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                                return;
                            }
                            #endregion
                        }
                        else
                        {
                            // A set top bit in the D7 third byte ends the check here without
                            // setting stopRun.
                            node_ = new TreeNode("[Warning] IVCVC3 не поддерживается!");
                            node_.ImageIndex = 2;
                            TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                            return;
                        }
                    }
                    else
                    {
                        // A D7 value shorter than three bytes ends the check with a warning.
                        node_ = new TreeNode("[Warning] В D7 нет третьего байта!");
                        node_.ImageIndex = 2;
                        TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                        return;
                    }
                }
                else
                {
                    node_ = new TreeNode("[Warning] Не найден тег D7 для включения или не включения счетчиков!");
                    node_.ImageIndex = 2;
                    TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                    return;
                }
                #endregion
            }
            else
            {
                // Without a Track 2 CVC3 the check ends here and sets stopRun; any Track 1 result
                // nodes already added stay in the tree.
                TreeNode node_ = new TreeNode("[Warning] Тег \"Track 2 CVC3\" не вернулся с карты!");
                node_.ImageIndex = 2;
                TREE.root.Nodes["Приложение"].Nodes.Add(node_);
                Global.stopRun = true;
                return;
            }
        }

        #endregion

        #region Read PSE
        /// <summary>
        /// Работа с PSE - выбор и чтение записей.
        /// </summary>
        public void readPSE(SmartCard cardReader)
        {
            // comSel collects readable lines about the PSE commands; it is reset on each call,
            // even when the transaction type skips the PSE.
            comSel = new List<string>();
            // The PSE is read only for EMV or contact transactions; other types leave the
            // remaining PSE fields as they were.
            if (transactionType == "EMV" || transactionType == "Contact")
            {
                // The PSE name is sent as the hex of its bytes, which SELECT takes as the AID
                // argument.
                string PSE = EMWCheckKNew2018.Functions.ByteArrayToHexString(Encoding.UTF8.GetBytes("1PAY.SYS.DDF01"));
                try
                {
                    // получение приложений с PSE
                    outPSESel = new TreeNode<RecordTag>();
                    // These fields are reset before the card is accessed, so a failed run does not
                    // leave the previous card's AIDs behind.
                    aidsFromPSE = new List<string>();

                    string sw, com;
                    // SELECT by name with P2 "00"; the command text and status go to comSel and to
                    // the log.
                    string resultP = cardReader.SelectAid(PSE, "00", out sw, out com);
                    comSel.Add("Послана команда (PSE): " + com + " || Ответ: " + sw + " || (" + resultP + ")");
                    Logs.writeLog("SELECT", com, sw, resultP, Tagging.tag(com, 45, sw));
                    if (sw == "9000")
                    {
                        // On success the response is parsed into a tree and kept in outPSESel,
                        // together with the sent command.
                        EMVCheckKNew2018.Tree.CreateTree selectTreePSE = new EMVCheckKNew2018.Tree.CreateTree(resultP, "SELECT", "");
                        outPSESel = selectTreePSE.root;
                        comPSESel = com;

                        // The SFI tag names the directory file whose records list the
                        // applications.
                        TreeNode<RecordTag> nsfi = selectTreePSE.findForNameTag("SFI of the Directory Elementary File");
                        if (nsfi.Value != null)
                        {
                            string sfi = nsfi.Value.valTag;
                            // READ RECORD P2 puts the SFI in the upper five bits and 100 in the
                            // lower three: SFI "01" gives bits 00000001, bits 3–7 give "00001",
                            // adding "100" gives 00001100, which is hex 0C.
                            string readSFIparam = EMWCheckKNew2018.Functions.BitStringToHexString(Global.SubstringN(EMWCheckKNew2018.Functions.HexStringToBitString(sfi), 3, 5) + "100");

                            // sw is preset to 9000 so the loop condition lets the first read
                            // through.
                            sw = "9000";
                            int i = 1;
                            List<string> resSend = new List<string>();
                            List<string> resR = new List<string>();
                            List<string> resResR = new List<string>();
                            // Records are read starting at 1 while the card answers 9000, up to
                            // record 37; the first other status ends the loop, and that answer is
                            // not stored.
                            for (; sw == "9000" && i <= 37; i++)
                            {
                                // READ RECORD command: class 00, instruction B2, record number i
                                // in hex, the P2 above and Le 00.
                                string readCommand = "00B2" + EMWCheckKNew2018.Functions.IntToHexString(i) + readSFIparam + "00";
                                string resultR = cardReader.Apdu(readCommand, false, out sw);
                                Logs.writeLog("READRECORD", readCommand, sw, resultR, Tagging.tag(readCommand, 45, sw));
                                // Only successful reads are stored, and the three lists stay
                                // aligned by index.
                                if (sw == "9000")
                                {
                                    resSend.Add(readCommand);
                                    resR.Add(sw);
                                    resResR.Add(resultR);
                                }
                            }
                            // Output lists are rebuilt from scratch, so comPSERead[k] is the
                            // command that produced outPSERead[k].
                            aidsFromPSE = new List<string>();
                            comPSERead = new List<string>();
                            outPSERead = new List<TreeNode<RecordTag>>();
                            for (int k = 0; k < resResR.Count; k++)
                            {
                                EMVCheckKNew2018.Tree.CreateTree selectTree = new EMVCheckKNew2018.Tree.CreateTree(resResR[k], "READRECORD", "");
                                outPSERead.Add(selectTree.root);
                                comPSERead.Add(resSend[k]);
                                // Every AID tag in a record is added, so a record with several
                                // entries contributes several AIDs, in read order.
                                List<TreeNode<RecordTag>> l = selectTree.findTagsForName("Application Identifier (AID)");
                                foreach (TreeNode<RecordTag> item in l)
                                {
                                    aidsFromPSE.Add(item.Value.valTag);
                                }
                            }
                        }
                        else
                        {
                            // Without an SFI no records are read, and the reason goes to comSel.
                            comSel.Add("В PSE не найден тег: \"SFI of the Directory Elementary File\"");
                        }
                    }
                    else
                    {
                        // A failed SELECT is stored as a single RecordTag whose numTag holds the
                        // status word and whose imInd is 1, so the caller still has a node to
                        // display.
                        RecordTag err = new RecordTag();
                        err.numTag = sw;
                        err.imInd = 1;
                        outPSESel = new TreeNode<RecordTag>(err);
                        comPSESel = com;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged and not rethrown; the fields keep whatever was
                    // assigned before it occurred.
                    Logs.writeLog("getAppsFC Error" + PSE + "00", ex.ToString());
                }
            }
        }
        #endregion
    }
}
