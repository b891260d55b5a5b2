/*
 * Reads card data objects for the selected application on an M/Chip Advance or M/Chip 4 card and
 * builds a tree of the results. The constructor selects the application by its AID, then picks a
 * tag list from Global.nowPay. The matching edit method first removes tags that the card's own
 * data shows are not worth requesting. Each remaining tag is then fetched with GET DATA, and every
 * command and status word is logged and returned to the caller.
 */
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;
using System.Collections.Generic;
using System;

namespace EMVCheckKNew2018.InfoClasses
{
    public class TagsMChip
    {
        #region Переменные

        /// <summary>
        /// Points at one of the two lists below once a payment type matches, and stays null for any
        /// other value of Global.nowPay.
        /// </summary>
        public List<string> listNow;
        private SmartCard cardReader;
        /// <summary>
        /// Field initializers build new lists for every instance, so the Remove calls in the edit
        /// methods change only this instance's copy.
        /// </summary>
        private readonly List<string> tagsMCAdv = new List<string> { "00D5","DF3B","DF11","DF12","00C9","00D1","DF28","DF29","00CA","00CB","DF13","DF14","DF15","DF16","DF17",
            "DF2A","DF2B","DF18","DF19","00D3","00D7","0094","00D9","0082","00D8","9F7E","00C3","00C4","00C5","00CF","00CD","00CE","00C7","DF1A","DF1B","DF2C","DF2D",
            "9F14","DF1C","9F23","DF1D","DF1E","DF2E","DF2F","DF1F","DF20","DF21","00C8","DF3C","DF3D","00D6","DF41","DF30","DF73","00DE","9F4F","DF04","DF74","DF05","DF75",
            "DF24","DF22","DF23","DF25","DF26","DF27","9F50","9F58","9F7A","9F59","9F17","00C6","DF3F","DF40","9F70","9F71","9F72","9F73","9F74","DF02","DF35",
            "DF37","DF0B","DF76","9F75","9F76","9F77","9F78","9F79" };
        private readonly List<string> tagsMC4 = new List<string> { "00D5", "00D6", "9F14", "9F23", "00CA", "00CB", "00C4", "00C5", "00C3", "00C9", "00D1", "9F4F", "00C8", "9F7E", "9F17", "9F50", "00C7", "00D3", "00C6", "DF02" };

        #endregion Переменные    

        /// <summary>
        /// The tree, commands and status words are handed back through out parameters, so the
        /// caller gets empty collections even when no tag list applies.
        /// </summary>
        public TagsMChip(SmartCard cardReader, List<RecordTag> infTags, selApp selAid, out TreeNode<RecordTag> root, out List<string> coms, out List<string> sws)
        {
            this.cardReader = cardReader;
            root = new TreeNode<RecordTag>();
            coms = new List<string>();
            sws = new List<string>();

            string sw, com;
            // The select has to run first so that the GET DATA calls that follow are answered for
            // this application.
            string resq = cardReader.SelectAid(selAid.aid, "00", out sw, out com);            
            Logs.writeLog("SELECT", com, sw, resq, Tagging.tag(com, 45, sw));
            switch (Global.nowPay)
            {
                case "M/Chip Advance":
                    listNow = tagsMCAdv;
                    editTagsMC(infTags);
                    break;
                case "M/Chip 4":
                    listNow = tagsMC4;
                    editTags4();
                    break;
                default:
                    break;
            }
            // If nowPay matched neither case, listNow is null and only the select is sent.
            if (listNow != null)
            {
                int countTag = 0;
                foreach (string s in listNow)
                {
                    countTag++;
                    // Each command and status word is stored at the same position in coms and sws,
                    // so entry n in both belongs to the nth tag requested.
                    string data = cardReader.GetData(s, out sw, out com);
                    coms.Add(com);
                    sws.Add(sw); 
                    Logs.writeLog("GetData", com, sw, data, Tagging.tag(com, 45, sw));
                    // A 9000 status means success under ISO 7816, and the node is built straight
                    // from the returned data.
                    if (sw == "9000")
                    {
                        // Only the first ten characters of the AID are passed to CreateTree.
                        CreateTree tr = new CreateTree(data, Global.SubstringN(selAid.aid, 0, 10));
                        root.AddChild(tr.root);
                    }
                    else if (Global.SubstringN(sw, 0, 2) == "6F")
                    {
                        // When the card returns no data, the tag name itself is parsed instead, so
                        // the tag still gets a node in the tree.
                        if (data == "") data = s;
                        CreateTree tr = new CreateTree(data, Global.SubstringN(selAid.aid, 0, 10));
                        // imInd is set to 2 here and to 0 for the other failures, which keeps the
                        // two kinds of failed reads apart from the success nodes.
                        tr.root.Value.imInd = 2;
                        root.AddChild(tr.root);
                    }
                    else
                    {
                        if (data == "") data = s;
                        CreateTree tr = new CreateTree(data, Global.SubstringN(selAid.aid, 0, 10));
                        tr.root.Value.imInd = 0;
                        root.AddChild(tr.root);
                    }                    
                }
            }
        }

        private void editTagsMC(List<RecordTag> infTags)
        {           
            // Inside this switch, `continue` moves on to the next tag, while `break` leaves the
            // switch after a removal, so both paths keep looping.
            for (int i = 0; i < infTags.Count; i++)
            {
                switch (infTags[i].numTag)
                {
                    case "DF11":
                        string tmp = Functions.HexStringToBitString(infTags[i].valTag);
                        // The value is turned into a bit string and the character at index 5 is
                        // read. The paired tag is dropped only when that bit is "0".
                        if (Global.SubstringN(tmp, 5, 1) != "0")
                        {
                            continue;
                        }
                        listNow.Remove("DF3B");
                        break;
                    case "DF14":
                        tmp = Functions.HexStringToBitString(infTags[i].valTag);
                        if (Global.SubstringN(tmp, 5, 1) != "0")
                        {
                            continue;
                        }
                        listNow.Remove("DF13");
                        break;
                    case "DF1A":
                        tmp = Functions.HexStringToBitString(infTags[i].valTag);
                        if (Global.SubstringN(tmp, 5, 1) != "0")
                        {
                            continue;
                        }
                        listNow.Remove("DF1C");
                        break;
                    case "DF1D":
                        tmp = Functions.HexStringToBitString(infTags[i].valTag);
                        if (Global.SubstringN(tmp, 5, 1) != "0")
                        {
                            continue;
                        }
                        listNow.Remove("DF20");
                        break;
                    default:
                        continue;
                }
            }
            string resq, sw, com;
            // This probe is sent outside the main loop, so tag 0082 is requested twice when it
            // stays in the list.
            resq = cardReader.GetData("0082", out sw, out com);
            Logs.writeLog("GetData", com, sw, resq, Tagging.tag(com, 45, sw));
            // Any status other than 9000 for 0082 removes that tag together with its dependent
            // group.
            if (sw != "9000")
            {
                listNow.Remove("0082");
                listNow.Remove("00D8");
                listNow.Remove("DF04");
                listNow.Remove("DF74");
                listNow.Remove("DF05");
                listNow.Remove("DF75");
                listNow.Remove("DF76");
                listNow.Remove("DF0B");
                listNow.Remove("DF73");
                listNow.Remove("DF76");
                
            }
            // DF41 acts as the probe for the 9F70 to 9F79 group in the same way.
            resq = cardReader.GetData("DF41", out sw, out com);
            Logs.writeLog("GetData", com, sw, resq, Tagging.tag(com, 45, sw));
            if (sw != "9000")
            {
                listNow.Remove("9F70");
                listNow.Remove("9F71");
                listNow.Remove("9F72");
                listNow.Remove("9F73");
                listNow.Remove("9F74");
                listNow.Remove("9F75");
                listNow.Remove("9F76");
                listNow.Remove("9F77");
                listNow.Remove("9F78");
                listNow.Remove("9F79");
      
            }
            resq = cardReader.GetData("00D5", out sw, out com);
            Logs.writeLog("GetData", com, sw, resq, Tagging.tag(com, 45, sw));
            // The first four hex characters of the response are skipped before the bit at index 13
            // is tested. For example, response "D5020000" leaves "0000", and every bit of that is
            // "0".
            resq = Global.SubstringN(resq, 4);
            // The short-circuit order means the bit test runs only on a successful, non-empty
            // response.
            if (sw == "9000" && !String.IsNullOrEmpty(resq) && 
                Global.SubstringN(Functions.HexStringToBitString(resq), 13, 1) == "0")
            {
                listNow.Remove("9F50");
                listNow.Remove("9F58");
                listNow.Remove("9F7A");
                listNow.Remove("9F59");
            }
        }

        private void editTags4()
        {           
            string sw, com;
            string resq = cardReader.GetData("00D5", out sw, out com);
            // If a stop was requested, the method returns before logging, and the list stays as it
            // was.
            if (Global.stopRun) return;
            Logs.writeLog("GetData", com, sw, resq, Tagging.tag(com, 45, sw));
            resq = Global.SubstringN(resq, 4);
            if (sw == "9000" && resq != "" && resq != null && 
                Global.SubstringN(Functions.HexStringToBitString(resq), 13, 1) == "0")
            {
                listNow.Remove("9F50");
            }            
        }
    }
}
