/*
 * Sends EMV card commands through a SmartCard reader, turns each response into a CreateTree of
 * parsed tags, and logs every command with its status word. getAppsFC drives application
 * discovery. It calls readPSE and readPPSE to fill the directory AID lists, selects each listed
 * AID, then probes every AID in Global.dictTableAL with a first SELECT and then repeated
 * next-occurrence SELECTs, merging the results into one list and noting mismatches between
 * directory and card. selectApp, GPO and readRec then act on a chosen application. The methods
 * share form fields such as typeCl, comSel, aidsFromPSE and aidsFromPPSE, and in getAppsFC,
 * selectApp and GPO a reader exception sets Global.stopRun and yields null results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;
using Logs = EMWCheckKNew2018.Logs;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form 
    {
        #region Public Methods
        /// <summary>
        /// Selects the contactless directory (PPSE) and collects the AIDs it lists, and does
        /// nothing unless typeCl is "ContactLess". comSel must already be a list, which getAppsFC
        /// ensures by creating it before the call.
        /// </summary>
        public void readPPSE(SmartCard cardReader)
        {
            if (typeCl == "ContactLess")
            {
                // The directory name is sent as its bytes in hex, because SelectAid takes a hex
                // string; for these plain characters UTF-8 gives the same bytes as ASCII.
                string ppse = Functions.ByteArrayToHexString(Encoding.UTF8.GetBytes("2PAY.SYS.DDF01"));
                try
                {
                    // These fields are reset before the command, so a rejected or failed select
                    // leaves empty results rather than those of an earlier card.
                    outPPSESel = new TreeNode<RecordTag>();
                    aidsFromPPSE = new List<string>();
                    fileAids = new List<string>();
                    string sw;
                    string com;
                    string resp = cardReader.SelectAid(ppse, "00", out sw, out com);
                    comSel.Add("Послана команда (PPSE): " + com + " || Ответ: " + sw);
                    Logs.writeLog("SELECT", com, sw, resp, Tagging.tag(com, 45, sw));
                    // Only 9000 counts as success here, while the AID selects in getAppsFC also
                    // accept 6283.
                    if (sw == "9000")
                    {
                        var rozb = new CreateTree(resp, "SELECTPPSE", "");
                        outPPSESel = rozb.root;
                        comPPSESel = com;
                        // Each node named "Application Identifier (AID)" in the response
                        // contributes its value, so a PPSE listing three applications yields three
                        // entries.
                        var aidsTags = rozb.findTagsForName("Application Identifier (AID)");
                        foreach (TreeNode<RecordTag> node in aidsTags)
                        {
                            aidsFromPPSE.Add(node.Value.valTag);
                        }
                    }
                    else
                    {
                        // On any other status, a one-node tree is stored whose numTag holds the
                        // status word and whose imInd is 1, so outPPSESel still holds something to
                        // show after the call.
                        RecordTag recordTag = new RecordTag();
                        recordTag.numTag = sw;
                        recordTag.imInd = 1;
                        comPPSESel = com;
                        this.outPPSESel = new TreeNode<RecordTag>(recordTag);
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and swallowed, so aidsFromPPSE may stay empty and
                    // getAppsFC goes on to the table scan.
                    Logs.writeLog("getAppsFC Error" + ppse + "00", e.ToString());

                }
            }

        }

        /// <summary>
        /// Builds the list of applications found on the card, or returns null if any SELECT throws.
        /// Directory-listed AIDs for the current interface are tried first, then every table AID. A
        /// table hit that the directory also listed replaces the matching entry in the result, and
        /// any other hit is appended and noted.
        /// </summary>
        public List<selApp> getAppsFC(SmartCard cardReader)
        {
            selApp app = new selApp();
            selApp app2 = new selApp();
            selApp app3 = new selApp();
            comSel = new List<string>();
            var apps = new List<selApp>();



            ////Читаем PSE
            readPSE(cardReader);

            //Читаем PPSE
            readPPSE(cardReader);


            List<string> aidsOnCard = new List<string>();

            // Only one directory is used per run: contact mode walks aidsFromPSE and contactless
            // mode walks aidsFromPPSE.
            if (typeCl == "Contact")
            {
                if (aidsFromPSE != null)
                {
                    if (aidsFromPSE.Count > 0)
                    {
                        aidsOnPseNocard = new List<string>();
                        for (int i = 0; i < aidsFromPSE.Count; i++)
                        {
                            string sw;
                            string aid = aidsFromPSE[i];
                            string resp;
                            app.aid = aid;
                            app.inf = "";
                            app.pay = "";
                            try
                            {

                                // P2 "00" asks for the first or only occurrence of the AID.
                                resp = cardReader.SelectAid(aid, "00", out sw, out app.com);
                                comSel.Add("Послана команда: " + app.com + " || Ответ: " + sw);
                                Logs.writeLog("SELECT", app.com, sw, resp, Tagging.tag(app.com, 45, sw));
                            }
                            catch (Exception e)
                            {
                                // A reader exception aborts the whole scan: Global.stopRun is
                                // raised and null is returned, discarding the applications
                                // gathered so far.
                                Global.stopRun = true;
                                Logs.writeLog("getAppsFC Error" + aid + "00", e.ToString());
                                return null;

                            }
                            // 6283 is accepted alongside 9000, so an application the card answers
                            // with that warning status is still listed.
                            if ((sw == "9000") | (sw == "6283"))
                            {
                                // The first 10 hex digits of the AID, its 5-byte RID, go to the
                                // tree builder together with the response.
                                var rozb = new CreateTree(resp, "SELECT", Global.SubstringN(aid, 0, 10));
                                app.code = rozb.findTag("9F11").valTag;
                                var tag84 = rozb.findTag("84");
                                // The requested AID is replaced by tag 84 from the response, the
                                // DF name the card holds, which can be longer than the requested
                                // prefix. Later comparisons against the directory lists and the
                                // aid match in the table scan use this value.
                                app.aid = tag84.valTag;
                                var tag50 = rozb.findTag("50");
                                // Tag 50 text is kept when the tag is present, and null is stored
                                // otherwise.
                                if (!tag50.isEmpty)
                                    app.tag50 = tag50.txtVal;
                                else
                                {
                                    app.tag50 = null;
                                }
                                app.sw = sw;
                                apps.Add(app);
                            }
                            else
                            {
                                // A directory entry the card refuses is reported in this list
                                // rather than added to the result.
                                aidsOnPseNocard.Add("Приложение: " + aid + " перечисленно в PSE, но найти на карте его не удалось");
                            }


                        }
                    }
                }
            }
            else if (typeCl == "ContactLess")
            {
                if (aidsFromPPSE != null && aidsFromPPSE.Count > 0)
                {
                    aidsOnPPseNocard = new List<string>();
                    for (int i = 0; i < aidsFromPPSE.Count; i++)
                    {
                        string sw;
                        string aid = aidsFromPPSE[i];
                        string resp;
                        app2.aid = aid;
                        app2.inf = "";
                        app2.pay = "";
                        try
                        {

                            resp = cardReader.SelectAid(aid, "00", out sw, out app2.com);
                            comSel.Add("Послана команда: " + app2.com + " || Ответ: " + sw);
                            Logs.writeLog("SELECT", app2.com, sw, resp, Tagging.tag(app2.com, 45, sw));
                        }
                        catch (Exception e)
                        {
                            Global.stopRun = true;
                            Logs.writeLog("getAppsFC Error" + aid + "00", e.ToString());
                            return null;

                        }
                        if ((sw == "9000") | (sw == "6283"))
                        {
                            var rozb = new CreateTree(resp, "SELECT", Global.SubstringN(aid, 0, 10));
                            app2.code = rozb.findTag("9F11").valTag;
                            var tag84 = rozb.findTag("84");
                            app2.aid = tag84.valTag;
                            var tag50 = rozb.findTag("50");
                            if (!tag50.isEmpty)
                                app2.tag50 = tag50.txtVal;
                            else
                            {
                                app2.tag50 = null;
                            }                                
                            app2.sw = sw;
                            apps.Add(app2);
                        }
                        else
                        {
                            aidsOnPPseNocard.Add("Приложение: " + aid + " перечисленно в PPSE, но найти на карте его не удалось");
                        }


                    }
                }
            }

            // These lists are rebuilt on every call, so the mismatch notes describe only the
            // current card.
            aidsOnCard = new List<string>();
            aidsOnCardNoPPse = new List<string>();
            aidsOnCardNoPse = new List<string>();
            // Each row of Global.dictTableAL gives the AID in column 0 and the inf and pay texts
            // in columns 1 and 2. Directory hits start with empty inf and pay and gain them only
            // when a table hit replaces them.
            for (int i = 0; i < Global.dictTableAL.Rows.Count; i++)
            {
                string sw;
                string aid = Global.dictTableAL.Rows[i][0].ToString();
                string resp;
                app3.aid = aid;
                app3.inf = Global.dictTableAL.Rows[i][1].ToString();
                app3.pay = Global.dictTableAL.Rows[i][2].ToString();
                try
                {

                    resp = cardReader.SelectAid(aid, "00", out sw, out app3.com);
                    comSel.Add("Послана команда: " + app3.com + " || Ответ: " + sw);
                    Logs.writeLog("SELECT", app3.com, sw, resp, Tagging.tag(app3.com, 45, sw));
                }
                catch (Exception e)
                {
                    Global.stopRun = true;
                    Logs.writeLog("getAppsFC Error" + aid + "00", e.ToString());
                    return null;

                }
                if ((sw == "9000") | (sw == "6283"))
                {
                    

                    var rozb = new CreateTree(resp, "SELECT", Global.SubstringN(aid, 0, 10));
                    app3.code = rozb.findTag("9F11").valTag;
                    var tag84 = rozb.findTag("84");
                    app3.aid = tag84.valTag;
                    var tag50 = rozb.findTag("50");
                    if (!tag50.isEmpty)
                        app3.tag50 = tag50.txtVal;
                    else
                    {
                        app3.tag50 = null;
                    }
                    app3.sw = sw;

                    // aidsOnCard gathers every DF name the card answered with, from both first and
                    // next-occurrence selects.
                    aidsOnCard.Add(tag84.valTag);

                    if (typeCl == "ContactLess")
                    {
                        if (aidsFromPPSE != null && aidsFromPPSE.Count > 0)
                        {
                            // Example: table AID A0000000991010 answers with DF name
                            // A0000000991010. If PPSE listed that name, the earlier entry with
                            // that aid is overwritten by app3. If it did not, a note is recorded
                            // and app3 is appended. When the directory list is null or empty, no
                            // note is made and every hit is appended.
                            if (!aidsFromPPSE.Contains(tag84.valTag))
                            {
                                aidsOnCardNoPPse.Add("Приложение: " + aid + " найдено на карте, но в PPSE не перечислено");
                                apps.Add(app3);
                            }
                            else
                            {
                                for (int j = 0; j < apps.Count; j++)
                                {
                                    if (apps[j].aid == app3.aid)
                                    {
                                        apps[j] = app3;
                                    }
                                }
                            }
                        }
                        else apps.Add(app3);
                    }
                    else if (typeCl == "Contact")
                    {
                        // The nested checks in this branch all test the same list, so a note is
                        // written whenever the card's DF name is missing from a non-empty PSE
                        // list.
                        if (aidsFromPSE != null && aidsFromPSE.Count > 0)
                        {
                            if (aidsFromPSE.Count > 0)
                            {
                                if (!aidsFromPSE.Contains(tag84.valTag))
                                {
                                    if (aidsFromPSE != null && aidsFromPSE.Count > 0)
                                    {
                                        aidsOnCardNoPse.Add("Приложение: " + aid + " найдено на карте, но в PSE не перечислено");
                                    }

                                    apps.Add(app3);
                                }
                                else
                                {
                                    for (int j = 0; j < apps.Count; j++)
                                    {
                                        if (apps[j].aid == app3.aid)
                                        {
                                            apps[j] = app3;
                                        }
                                    }
                                }
                            }
                        }
                        else apps.Add(app3);
                    }

                    // After a successful first select, P2 "02" asks the card for the next
                    // application whose name starts with the same AID, so one partial table AID
                    // can reveal several applications.
                    bool rsp = false;
                    while (!rsp)
                    {
                        try
                        {

                            resp = cardReader.SelectAid(aid, "02", out sw, out app3.com);
                            Logs.writeLog("SELECT", app3.com, sw, resp, Tagging.tag(app3.com, 45, sw));
                        }
                        catch (Exception e)
                        {
                            Global.stopRun = true;
                            Logs.writeLog("getAppsFC Error" + aid + "02", e.ToString());
                            return null;
                        }
                        // Each next-occurrence hit is handled exactly like a first hit: it is
                        // recorded in aidsOnCard, then appended or used to replace the entry with
                        // the same aid.
                        if ((sw == "9000") | (sw == "6283"))
                        {
                            rozb = new CreateTree(resp, "SELECT", Global.SubstringN(aid, 0, 10));
                            app3.code = rozb.findTag("9F11").valTag;
                            tag84 = rozb.findTag("84");
                            app3.aid = tag84.valTag;
                            tag50 = rozb.findTag("50");
                            if (!tag50.isEmpty)
                                app3.tag50 = tag50.txtVal;
                            else
                            {
                                app3.tag50 = null;
                            }

                            app3.sw = sw;

                            aidsOnCard.Add(tag84.valTag);
                            if (typeCl == "ContactLess")
                            {
                                if (aidsFromPPSE != null && aidsFromPPSE.Count > 0)
                                {
                                    if (!aidsFromPPSE.Contains(tag84.valTag))
                                    {
                                        aidsOnCardNoPPse.Add("Приложение: " + aid + " найдено на карте, но в PPSE не перечислено");
                                        apps.Add(app3);
                                    }
                                    else
                                    {
                                        for (int j = 0; j < apps.Count; j++)
                                        {
                                            if (apps[j].aid == app3.aid)
                                            {
                                                apps[j] = app3;
                                            }
                                        }
                                    }
                                }
                                else apps.Add(app3);
                            }
                            else if (typeCl == "Contact")
                            {
                                if (aidsFromPSE != null && aidsFromPSE.Count > 0)
                                {
                                    if (aidsFromPSE.Count > 0)
                                    {
                                        if (!aidsFromPSE.Contains(tag84.valTag))
                                        {
                                            if (aidsFromPSE != null && aidsFromPSE.Count > 0)
                                            {
                                                aidsOnCardNoPse.Add("Приложение: " + aid + " найдено на карте, но в PSE не перечислено");
                                            }

                                            apps.Add(app3);
                                        }
                                        else
                                        {
                                            for (int j = 0; j < apps.Count; j++)
                                            {
                                                if (apps[j].aid == app3.aid)
                                                {
                                                    apps[j] = app3;
                                                }
                                            }
                                        }
                                    }
                                }
                                else apps.Add(app3);
                            }
                        }
                        // The loop continues while the card answers 9000 or 6283 and ends at the
                        // first other status.
                        if ((sw == "9000") | (sw == "6283"))
                        {
                            rsp = false;
                        }
                        else rsp = true;
                    }
                }




            }
            // Global.tags is cleared once discovery ends.
            Global.tags = new List<string>();

            return apps;
        }

        /// <summary>
        /// Selects the chosen application with P2 "00" and parses the reply. Global.rid is set from
        /// the first 10 hex digits of its aid before the command is sent. If the reader throws,
        /// Resp stays null and Global.stopRun is set, so callers must check Resp before using it.
        /// </summary>
        public void selectApp(SmartCard cardReader, selApp selAid, out CreateTree Resp, out string sw, out string com)
        {
            Global.rid = Global.SubstringN(selAid.aid, 0, 10);
            Resp = null;
            sw = null;
            com = null;
            string resp;
            try
            {

                resp = cardReader.SelectAid(selAid.aid, "00", out sw, out com);
                Logs.writeLog("SELECT", com, sw, resp, Tagging.tag(com, 45, sw));
            }
            catch (Exception e)
            {
                Global.stopRun = true;
                Logs.writeLog("selectApp Error" + selAid.aid + "00", e.ToString());
                return;

            }
            Resp = new CreateTree(resp, "SELECT", TREE.rid);

        }

        /// <summary>
        /// Sends the GPO command with concatDOL as supplied by the caller and parses the reply as a
        /// "GPO" tree. On a reader exception, Resp stays null and Global.stopRun is set.
        /// </summary>
        public void GPO(SmartCard cardReader, string concatDOL, out CreateTree Resp, out string sw, out string com)
        {
            Resp = null;
            sw = null;
            com = null;
            string resp;
            try
            {
                // The thread sleeps for time milliseconds on each side of the exchange, so every
                // GPO adds twice that delay to the card's own response time.
                Thread.Sleep(time);
                resp = cardReader.GPO(concatDOL, out sw, out com);
                Thread.Sleep(time);
                Logs.writeLog("GPO", com, sw, resp, Tagging.tag(com, 45, sw));
            }
            catch (Exception e)
            {
                Global.stopRun = true;
                Logs.writeLog("GPO Error " + concatDOL, e.ToString());
                return;
            }
            Resp = new CreateTree(resp, "GPO", TREE.rid);
        }

        /// <summary>
        /// Reads every record named by the AFL entries and parses each one into a tree, returning
        /// the trees together with all commands and status words in the order the reader returned
        /// them. concat is passed by value, so the extended string is handed back through concat2.
        /// </summary>
        public void readRec(SmartCard cardReader, string concat, List<string> afl, string rid, out List<CreateTree> Resp, out List<string> com, out List<string> sws, out string concat2)
        {
            List<readR> rrs = new List<readR>();

            String sw;
            List<string> com1 = new List<string>();
            com = new List<string>();
            List<string> sws1 = new List<string>();
            sws = new List<string>();

            Resp = new List<CreateTree>();
            int k = afl.Count;
            foreach (string afl1 in afl)
            {
                Thread.Sleep(time);
                // One AFL entry can cover several records, so ReadRecord returns a batch, and its
                // command and status lists are added to the running totals.
                rrs.AddRange(cardReader.ReadRecord(afl1, out sw, out com1, out sws1));
                Thread.Sleep(time);
                com.AddRange(com1);
                sws.AddRange(sws1);
                // For each AFL entry, only the last command of the batch and the last record read
                // so far are logged.
                Logs.writeLog("READREC", com1[com1.Count - 1], sw, rrs[rrs.Count - 1].rrValue, Tagging.tag(com1[com1.Count - 1], 45, sw));
            }

            for (int i = 0; i < rrs.Count; i++)
            {
                // SFI is read as hex: "0B" gives 11 and takes this branch, while "02" gives 2 and
                // takes the other one.
                if (EMWCheckKNew2018.Functions.HexStringToInt(rrs[i].sfi) > 10)
                {
                    // For SFI above 10, the record is first wrapped as a RecordTag and rebuilt
                    // from its tag, length and value before parsing.
                    RecordTag tge = new RecordTag(rrs[i].rrValue);
                    CreateTree tree = new CreateTree(tge.numTag + tge.lenTag + tge.valTag, "READRECORD", rid);
                    // Records whose numR starts with FFFFFF are flagged with concat = true on
                    // their root and added to concat. In this branch the root's tag, length and
                    // value all go in.
                    if (Global.SubstringN(rrs[i].numR, 0, 6) == "FFFFFF")
                    {
                        concat += tree.root.Value.numTag + tree.root.Value.lenTag + tree.root.Value.valTag;
                        tree.root.Value.concat = true;
                    }
                    Resp.Add(tree);
                }
                else
                {
                    CreateTree tree = new CreateTree(rrs[i].rrValue, "READRECORD", rid);
                    if (Global.SubstringN(rrs[i].numR, 0, 6) == "FFFFFF")
                    {
                        // For SFI 10 or less, only the root value is appended, without its tag and
                        // length.
                        concat += tree.root.Value.valTag;
                        tree.root.Value.concat = true;
                    }
                    Resp.Add(tree);
                }
            }
            // concat2 returns the combined string, which equals the input concat when no record
            // was flagged.
            concat2 = concat;
        }


        #endregion
    }
}
