/*
 * Runs two card steps for the main form: offline PIN verification and powering the card up to pick
 * the application to use. operationVerify asks for a PIN, sends VERIFY either as plain text or
 * RSA-enciphered under a card key with a fresh card challenge, logs the exchange and adds the
 * status word as a tree node. openApp opens the reader and log, reads the ATR, then gets candidate
 * applications and either chooses one automatically or asks the user. Both methods stop early when
 * Global.stopRun is set, which the dialogs and error paths use to halt the run.
 */
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    partial class EMVCheckMainForm
    {
        // Вариант VERIFY
        public void operationVerify()
        {
            string SW = "";
            string com = "";
            RecordTag swTag = new RecordTag();
            // The dialog gets the form through Tag, and a set Global.stopRun after it closes means
            // the user cancelled, so nothing is sent to the card.
            InputDate pinEnter = new InputDate("Введите PIN (4-12 цифр)");
            pinEnter.Tag = this;
            pinEnter.ShowDialog();
            pinEnter.Dispose();
            if (Global.stopRun) return;
            string pin = pinEnter.text;
            TreeNode<RecordTag> root = null;
            switch (transactionType)
            {
                case "EMV1":
                    {
                        // P2 "80" sends the PIN as entered, without encipherment.
                        cardReader.Verify(pin, "80", out SW, out com);
                        Logs.writeLog("VERIFY", com, SW, "", Tagging.tag(com, 45, SW));
                        swTag.numTag = SW;
                        swTag.imInd = 0;
                        root = new TreeNode<RecordTag>(swTag);
                        TREE.fillingTree(root, com, "VERIFY", SW, null);
                    }
                    break;
                case "EMV2":
                    {
                        // The card's random challenge is built into the enciphered block, so each
                        // VERIFY cryptogram can be used only with this challenge.
                        string rand = cardReader.GetChallenge(out SW, out com);
                        Logs.writeLog("GETCHALLENGE", com, SW, rand, Tagging.tag(com, 45, SW));
                        // The PIN is padded to 14 hex digits with F, e.g. "1234" becomes
                        // "1234FFFFFFFFFF", and follows "2" and a digit taken from the PIN length.
                        string pinData = "2" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(14, 'F');
                        string encode = "7F" + pinData + rand;
                        string dataVerify = "";
                        string exp;
                        // The PIN encipherment key is tried first and the ICC key only when it is
                        // absent; exp is read back as a hex exponent.
                        if (pk.getPinIcc(out exp) != null)
                        {
                            // Random bytes fill the block to the modulus length: with a
                            // 256-hex-digit modulus and a 34-digit block, (256-34)/2 = 111 bytes
                            // are added, giving exactly 256 digits.
                            encode += Functions.ByteArrayToHexString(CryptoPublic.GetRandom((pk.getPinIcc(out exp).Length - encode.Length) / 2));
                            dataVerify = Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(Functions.HexStringToByteArray(encode),
                                                                        Functions.HexStringToByteArray(pk.getPinIcc(out exp)), Convert.ToUInt32(exp, 16)));

                        }
                        else
                        {
                            if (pk.getIccKey(out exp) != null)
                            {
                                encode += Functions.ByteArrayToHexString(CryptoPublic.GetRandom((pk.getIccKey(out exp).Length - encode.Length) / 2));
                                dataVerify = Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(Functions.HexStringToByteArray(encode),
                                                                            Functions.HexStringToByteArray(pk.getIccKey(out exp)), Convert.ToUInt32(exp, 16)));
                            }
                        }
                        Logs.writeLog("VERIFYDATA", dataVerify + " " + "88");
                        // P2 "88" tells the card the PIN data is enciphered.
                        cardReader.Verify(dataVerify, "88", out SW, out com);
                        Logs.writeLog("VERIFY", com, SW, "", Tagging.tag(com, 45, SW));
                        swTag.numTag = SW;
                        swTag.imInd = 0;
                        // The status word becomes the root of a tree, and fillingTree adds the
                        // parsed response under it.
                        root = new TreeNode<RecordTag>(swTag);
                        TREE.fillingTree(root, com, "VERIFY", SW, null);
                    }
                    break;
            }
        }

        //opening Application
        public void openApp(SmartCard cardReader, string nameReader, out selApp selAid, out string atr)
        {
            cardReader.ReaderOpen(nameReader);
            Logs.openFile(nameReader);
            atr = "";
            // Every field of the out struct is set to null up front so selAid is definitely
            // assigned on each early return.
            selAid.aid = null;
            selAid.code = null;
            selAid.com = null;
            selAid.inf = null;
            selAid.pay = null;
            selAid.sw = null;
            selAid.tag50 = null;

            try
            {
                // A failed power-on usually means no card or the wrong reader; in ICVV mode the
                // warning is not shown, but the run is still stopped.
                cardReader.PowerOn(out atr);
                Logs.writeLog(atr);
            }
            catch (Exception ex)
            {
                if (transactionType != "ICVV")
                {
                    MessageBox.Show("Возможно карта отсутствует в ридере!\r\nЛибо выбран неправильный считыватель.\r\nLog-файл сохранен в папке Logs.", "Внимание!");
                    Logs.writeLog("Reader connect error: ", ex.ToString());
                }
                Global.stopRun = true;
                return;
            }

            // An empty or null list stops the run and fills the tree with comSel and the AID lists
            // instead, image 1 for one group and image 2 for the other, so the user can see which
            // AIDs failed to match.
            List<selApp> appsToSelect = getAppsFC(cardReader);
            if ((appsToSelect == null) || (appsToSelect.Count == 0))
            {
                selAid.aid = null;
                selAid.code = null;
                selAid.com = null;
                selAid.inf = null;
                selAid.pay = null;
                selAid.sw = null;
                selAid.tag50 = null;
                this.Refresh();
                Global.stopRun = true;
                foreach (var cs in comSel)
                {
                    var val = new TreeNode(cs);
                    val.ImageIndex = 2;
                    treeView1.Nodes.Add(val);
                }
                if (aidsOnPseNocard != null)
                {
                    foreach (var pse in aidsOnPseNocard)
                    {
                        var val = new TreeNode(pse);
                        val.ImageIndex = 1;
                        treeView1.Nodes.Add(val);
                    }
                }
                if (aidsOnCardNoPPse != null)
                {
                    foreach (var nocPPse in aidsOnCardNoPPse)
                    {
                        var val = new TreeNode(nocPPse);
                        val.ImageIndex = 2;
                        treeView1.Nodes.Add(val);
                    }
                }
                if (aidsOnPPseNocard != null)
                {
                    foreach (var Ppse in aidsOnPPseNocard)
                    {
                        var val = new TreeNode(Ppse);
                        val.ImageIndex = 1;
                        treeView1.Nodes.Add(val);
                    }
                }
                if (aidsOnCardNoPse != null)
                {
                    foreach (var nocpse in aidsOnCardNoPse)
                    {
                        var val = new TreeNode(nocpse);
                        val.ImageIndex = 2;
                        treeView1.Nodes.Add(val);
                    }
                }
                MessageBox.Show("В базе отсутствует нужный AID, либо приложений на карте не найдено");
                return;
            }
            else if (appsToSelect.Count > 1)
            {
                // With several candidates the user picks one; ChooseApp reaches the form through
                // Tag and leaves the chosen index in n.
                var dialog = new ChooseApp(appsToSelect);
                dialog.Tag = this;
                dialog.ShowDialog();
                dialog.Dispose();
                // After a cancel, the tree shows the existing TREE root if there is one, or is
                // cleared otherwise.
                if (Global.stopRun == true)
                {
                    if (TREE != null)
                    {
                        treeView1.Nodes.Add(TREE.root);
                    }
                    else
                    {
                        treeView1.Nodes.Clear();
                    }
                    myTreeView1.Nodes.Clear();
                    this.Refresh();
                    return;
                }
                selAid = appsToSelect[dialog.n];
            }
            else
            {
                // A single candidate is selected without asking.
                selAid = appsToSelect[0];
            }
        }
    }
}
