/*
 * Handles the form's magnetic-stripe CVV check button and computes application cryptograms from
 * card data parsed into TREE. The button handler locks the form, resets the per-run state, asks
 * for card details in WindowEnterCVV, and passes them to Global.cryptographia.checkCVV. It then
 * adds any result node to treeView1. CryptKeysAC1 and CryptKeysAC2 read EMV tags from TREE, build
 * the cryptogram input with getCrypt, and call calculateCrypt with mode "1", "3" or "2". In every
 * path, the checked radio button picks both the typeKeys string and the key dictionary. TREE must
 * already hold the card's tags before either AC method runs.
 */
using System;
using System.Windows.Forms;
using EMVCheckKNew2018.Tree;
using Microsoft.Win32;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        private void button37_Click(object sender, EventArgs e)
        {   
            
            Enabled = false;
            Application.DoEvents();
            try
            {
                // The clicked button's caption becomes the transaction type passed to the dialog
                // and to checkCVV.
                transactionType = ((Button)sender).Text;
                typeCl = "Magnetic";
                rid = null;
                this.nameButton = ((Button)sender).Text;
                // The following steps reset the previous run's state: both trees are emptied, TREE
                // and concat are cleared, and numTreeSave is incremented.
                globalNull();
                numTreeSave++;
                label2.Text = "";
                label1.Text = "";
                progressBar1.Value = 0;
                tabControl3.SelectTab(0);
                treeView1.Nodes.Clear();
                myTreeView1.Nodes.Clear();
                this.TREE = null;
                this.concat = "";

                Refresh();
                WindowEnterCVV w = new WindowEnterCVV(this.transactionType, null);
                // Tag gives the dialog a reference back to this form.
                w.Tag = this;
                w.ShowDialog();
                if (!w.close)
                {
                    string bufOut;
                    // nOut starts null, so when no key source produces a node, nothing is added to
                    // treeView1.
                    TreeNode nOut = null;
                    //clear
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        // Only the first four characters of the service code field are passed on,
                        // via SubstringN.
                        Global.cryptographia.checkCVV(this.transactionType, w.pan.Text, w.date.Text, Global.SubstringN(w.service.Text, 0, 4), w.cvv.Text, Global.dictTableKBC, out bufOut, out nOut);
                    }
                    //hsm
                    else if (radioButton2.Checked)
                    {
                        Global.cryptographia.typeKeys = "hsm";
                        Global.cryptographia.checkCVV(this.transactionType, w.pan.Text, w.date.Text, Global.SubstringN(w.service.Text, 0, 4), w.cvv.Text, Global.dictTableHSM, out bufOut, out nOut);
                    }
                    //soft
                    else if (radioButton3.Checked)
                    {
                        Global.cryptographia.typeKeys = "sf";
                    }

                    // A result node exists only if checkCVV was called and returned one.
                    if (nOut != null)
                        this.treeView1.Nodes.Add(nOut);
                }
                w.Dispose();
            }
            catch (Exception error)
            {
                Logs.writeLog("Unknown Error:\r\n", error.ToString());
                MessageBox.Show("Произошла неизвестная ошибка!\r\nВ папке Logs записано ее описание\r\n\r\n" + error.ToString(), "Внимание!");
            }

            // The progress bar is set to full whether the check succeeded, was cancelled or
            // failed.
            progressBar1.Value = 100;
            Refresh();
            Application.DoEvents();

            Enabled = true;
        }

        public void CryptKeysAC1(string crypt, out string iAUD, string tag9F10, out TreeNode outTree)
        {
            // The outputs are preset to null, so an early return or an unmatched transaction type
            // leaves both iAUD and outTree null.
            iAUD = null;
            string cryptData = "";
            outTree = null;

            // Each lookup takes element [0] of findTag's result, so tags 98, 5A, 5F34, 9F36 and
            // 9F37 must each have at least one match in TREE.
            string bit98 = TREE.findTag("98")[0].valTag;

            // The cryptogram input data is built from the tag 98 value together with the tag9F10
            // argument.
            cryptData = getCrypt(bit98, tag9F10);

            string PAN = TREE.findTag("5A")[0].valTag;
            string PAN_sequence_Number = TREE.findTag("5F34")[0].valTag;
            string ATC = TREE.findTag("9F36")[0].valTag;
            string UNPR_NUM = TREE.findTag("9F37")[0].valTag;

            if (PAN == null || PAN == "")
            {
                // When tag 5A is empty, the PAN is taken from tag 57 (Track 2 Equivalent Data) as
                // everything before the 'D' separator. For example, "4000123412341234D2512…"
                // yields "4000123412341234".
                PAN = Global.SubstringN(TREE.findTag("57")[0].valTag, 0, TREE.findTag("57")[0].valTag.IndexOf('D'));
            }

            if (PAN == null || PAN == "")
            {
                // Setting Global.stopRun and attaching an error node under the "Приложение" node
                // of TREE reports the missing PAN, and the method returns without computing
                // anything.
                Global.stopRun = true;
                TreeNode outs = new TreeNode("Отсутсвтвует PAN на карте, либо тег № 57");
                outs.ImageIndex = 1;
                this.TREE.root.Nodes["Приложение"].Nodes.Add(outs);
                return;
            }

            // Offline, Online, OnlineVISA, OnlineUPI and MAGAMEX use calculateCrypt mode "1",
            // while EMV4 through EMV7 use mode "3". Within each group, radioButton1 selects
            // "clear" keys with dictTableKBC, radioButton2 selects "hsm" keys with dictTableHSM,
            // and radioButton3 selects "sf" keys with dictTableSF.
            switch (this.transactionType)
            {
                    case "Offline":
                    case "Online":
                    case "OnlineVISA":
                    case "OnlineUPI":
                    case "MAGAMEX":
                    {
                        //clear
                        if (radioButton1.Checked)
                        {
                            Global.cryptographia.typeKeys = "clear";
                            Global.cryptographia.calculateCrypt("1", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableKBC, cryptData, crypt, out iAUD, out outTree);
                        }
                        //hsm
                        else if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            Global.cryptographia.calculateCrypt("1", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableHSM, cryptData, crypt, out iAUD, out outTree);
                        }
                        //soft
                        else if (radioButton3.Checked)
                        {
                            Global.cryptographia.typeKeys = "sf";
                            Global.cryptographia.calculateCrypt("1", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableSF, cryptData, crypt, out iAUD, out outTree);
                        }
                        break;
                    }
                    case "EMV4":
                    case "EMV5":
                    case "EMV6":
                    case "EMV7":
                    {
                        if (radioButton1.Checked)
                        {
                            Global.cryptographia.typeKeys = "clear";
                            Global.cryptographia.calculateCrypt("3", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableKBC, cryptData, crypt, out iAUD, out outTree);
                        }
                        else if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            Global.cryptographia.calculateCrypt("3", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableHSM, cryptData, crypt, out iAUD, out outTree);
                        }
                        else if (radioButton3.Checked)
                        {
                            Global.cryptographia.typeKeys = "sf";
                            Global.cryptographia.calculateCrypt("3", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableSF, cryptData, crypt, out iAUD, out outTree);
                        }
                        break;
                    }
            }
        }


        /// <summary>
        /// Uses the same tag lookups and PAN fallback as CryptKeysAC1, but always calls
        /// calculateCrypt in mode "2" whatever the transaction type. Only the result tree is
        /// returned to the caller; the computed cryptogram in outCrypt stays local.
        /// </summary>
        public void CryptKeysAC2(string crypt, string tag9F10, out TreeNode outTree)
        {
            outTree = null;
            string cryptData = "";
            string outCrypt;

            string bit98 = TREE.findTag("98")[0].valTag;

            cryptData = getCrypt(bit98, tag9F10);

            string PAN = TREE.findTag("5A")[0].valTag;
            string PAN_sequence_Number = TREE.findTag("5F34")[0].valTag;
            string ATC = TREE.findTag("9F36")[0].valTag;
            string UNPR_NUM = TREE.findTag("9F37")[0].valTag;

            if (PAN == null || PAN == "")
            {
                PAN = Global.SubstringN(TREE.findTag("57")[0].valTag, 0, TREE.findTag("57")[0].valTag.IndexOf('D'));
            }

            //clear
            if (radioButton1.Checked)
            {
                Global.cryptographia.typeKeys = "clear";
                Global.cryptographia.calculateCrypt("2", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableKBC, cryptData, crypt, out outCrypt, out outTree);
            }
            //hsm
            else if (radioButton2.Checked)
            {
                Global.cryptographia.typeKeys = "hsm";
                Global.cryptographia.calculateCrypt("2", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableHSM, cryptData, crypt, out outCrypt, out outTree);
            }
            //soft
            else if (radioButton3.Checked)
            {
                Global.cryptographia.typeKeys = "sf";
                Global.cryptographia.calculateCrypt("2", PAN, PAN_sequence_Number, ATC, UNPR_NUM, Global.dictTableSF, cryptData, crypt, out outCrypt, out outTree);
            }
        }

    }
}
