/*
 * Reads a fixed list of card data objects one at a time with GET DATA and parses each successful
 * answer into a tree of named tags. It can then read one record whose location comes from two of
 * those answers. All of the work happens in the constructor. For each tag it calls the card
 * reader, logs the exchange, and on status 9000 builds a subtree with CreateTree, naming tags from
 * the table that getTableMIR returns, and attaches it under the root handed back to the caller.
 * The values of C1 and C2 are kept from that pass; if both were read and one bit of C1 is set, C2
 * supplies two bytes of a READ RECORD request. Its parsed records go into a second tree and second
 * pair of lists.
 */
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;
using System;
using System.Collections.Generic;
using System.Data;

namespace EMVCheckKNew2018.InfoClasses
{
    /// <summary>
    /// Does all of its reading in the constructor, so creating an instance sends commands to the
    /// card. Callers get the results only through the constructor's out parameters and the listNow
    /// field.
    /// </summary>
    public class TagsMIR
    {
        /// <summary>
        /// Sets the order of the GET DATA requests, and so the order of children under root. It
        /// holds 35 tags: 23 of the form BFxx and 12 single ones. Each of them has a top-level row
        /// (empty TagParent) in getTableMIR, so the root of every parsed answer has a name entry. A
        /// tag added here needs a matching row there as well.
        /// </summary>
        private readonly List<string> tagsMIR = new List<string>() { "BF04", "BF03", "BF01", "BF02", "BF05", "BF14", "BF06", "BF0A", "BF09", "BF07", "BF08", "BF0B", "BF0D", "BF0C", "BF15", "BF16", "BF17", "BF0E", "BF0F", "BF13", "BF10", "BF11", "BF12", "C1", "9F7E", "C3", "9F50", "C9", "9F17", "C2", "C4", "CE", "CC", "9F77", "9F78" };
        /// <summary>
        /// The constructor sets this to the same list object as tagsMIR, not a copy, so anything
        /// added or removed through listNow changes the private list as well.
        /// </summary>
        public List<string> listNow;
        /// <summary>
        /// Holds the reader passed in. GET DATA in the loop goes through the constructor parameter
        /// and READ RECORD through this field; both refer to the same object.
        /// </summary>
        private SmartCard cardReader;

        /// <summary>
        /// On return, root has one child per tag answered with 9000. coms and sws hold the command
        /// and status for those tags only, index-aligned with root's children. rootR holds the READ
        /// RECORD trees. comRR and swsRR stay null unless the READ RECORD step runs, so callers
        /// must check them for null. selAid supplies the AID whose first part is passed to every
        /// CreateTree call.
        /// </summary>
        public TagsMIR(SmartCard cardReader, selApp selAid, out TreeNode<RecordTag> root, out List<string> coms, out List<string> sws, out TreeNode<RecordTag> rootR, out List<string> comRR, out List<string> swsRR)
        {
            this.cardReader = cardReader;

            // Every out parameter is assigned before any card exchange, as C# requires of out
            // parameters. root and rootR start as empty nodes, so callers get a node even when no
            // tag answers.
            root = new TreeNode<RecordTag>();
            coms = new List<string>();
            sws = new List<string>();
            // These two get values only from ReadRecord below. If that step is skipped, null
            // reaches the caller.
            comRR = null;
            swsRR = null;
            rootR = new TreeNode<RecordTag>();
            System.Data.DataTable gmirTags = new System.Data.DataTable("Tags");
            DataColumn colP = new DataColumn("TagParent", typeof(System.String));
            gmirTags.Columns.Add(colP);
            DataColumn colT = new DataColumn("TagChild", typeof(System.String));
            gmirTags.Columns.Add(colT);
            DataColumn colN = new DataColumn("Name", typeof(System.String));
            gmirTags.Columns.Add(colN);

            // This name table is built once and shared by every CreateTree call in the loop, so
            // each answer is parsed against the same parent and child names.
            gmirTags = getTableMIR();
            listNow = tagsMIR;
            // Each stays null unless its tag is read with status 9000. The READ RECORD step after
            // the loop needs both.
            RecordTag tagC1 = null;
            RecordTag tagC2 = null;

            int i = 0;
            // Each GetData call overwrites sw and com, so only the current iteration's values are
            // added to the lists.
            string sw;
            string com;
            foreach (string tag in listNow)
            {
                i++;

                // GetData returns the response data and reports the status word and the command
                // sent through out parameters. Each tag is requested once, whatever happened with
                // earlier tags, so one failing tag does not stop the others.
                string dataTag = cardReader.GetData(tag, out sw, out com);
                // Every exchange is logged, failed ones included, before the status is checked.
                Logs.writeLog("GetData", com, sw, dataTag, Tagging.tag(com, 45, sw));

                // Only 9000, the ISO 7816 success status, counts. Any other status leaves no node
                // and no entry in coms or sws, so those lists and root's children can be shorter
                // than listNow. For example, if 3 of the 35 tags fail, each holds 32 entries.
                if (sw == "9000")
                {
                    // Command and status are added together, so coms[k] and sws[k] stay paired
                    // with each other and with the k-th child attached to root.
                    coms.Add(com);
                    sws.Add(sw);

                    // Parses the response into a subtree, with names looked up in gmirTags. The
                    // root of that subtree is the node for the requested tag and is what gets
                    // attached and kept below.
                    CreateTree ct = new CreateTree(dataTag, Global.SubstringN(selAid.aid, 0, 10), gmirTags);

                    #region Есть альтернативная запись!    
                    // When the parsed root's right flag is false, a node with a null or empty
                    // value gets marked: its name gains a "[Warning] " prefix and imInd becomes 2.
                    // With a value present, or with right set, the node is left as CreateTree
                    // built it.
                    if (!ct.root.Value.right && sw == "9000") //Есть альтернативная запись!
                    {
                        if (ct.root.Value.valTag == "" || ct.root.Value.valTag == null) //Если нет значения тега
                        {
                            // The marker is put in front of the existing name, so the original
                            // name is still shown after it.
                            ct.root.Value.namTag = "[Warning] " + ct.root.Value.namTag;
                            ct.root.Value.imInd = 2;
                        }
                    }
                    #endregion

                    // Nodes are attached in listNow order; failed tags are skipped, not stood in
                    // for by empty nodes.
                    root.AddChild(ct.root);

                    // The parsed values of C1 and C2 are kept for the READ RECORD step after the
                    // loop. Only the value object is kept, so the later check reads whatever
                    // valTag CreateTree produced.
                    if (tag == "C1")//для КРЗ
                        tagC1 = ct.root.Value;
                    if (tag == "C2")//для КРЗ
                        tagC2 = ct.root.Value;
                }

            }
            #region КРЗ: read record если есть в C1 - 000100
            // Both C1 and C2 must have been read successfully. If either failed, no READ RECORD is
            // sent, rootR stays empty, and comRR and swsRR stay null.
            if (tagC1 != null && tagC2 != null)
            {
                // C1's hex value is turned into a string of '0' and '1' characters, so one bit can
                // be tested by its index.
                string val = Functions.HexStringToBitString(tagC1.valTag);
                // The Length > 12 test keeps a short or empty C1 value from throwing when index 12
                // is read. Taking the helper as four bits per hex digit, most significant first,
                // C1 = "0008" gives "0000000000001000": index 12 is '1', so the record is read. C1
                // = "0004" gives "0000000000000100": index 12 is '0', so nothing is read.
                if (val.Length > 12 && val[12] == '1') //000100
                {
                    // C2's value supplies the two bytes that surround the fixed parts of the
                    // request.
                    string request = tagC2.valTag;
                    // Builds the request from C2's first byte, then "01", then C2's second byte,
                    // then "00". Taking SubstringN as start and length, C2 = "0C05" gives "0C" +
                    // "01" + "05" + "00" = "0C010500". Characters of C2 after the fourth are not
                    // used.
                    request = Global.SubstringN(request, 0, 2) + "01" + Global.SubstringN(request, 2, 2) + "00";
                    // ReadRecord fills comRR and swsRR and overwrites sw. It returns one readR per
                    // record it got back; an empty list adds nothing to rootR.
                    List<readR> cr = this.cardReader.ReadRecord(request, out sw, out comRR, out swsRR);
                    foreach (readR r in cr)
                    {
                        // Record data is parsed with the "READRECORD" label and the same AID
                        // prefix. The gmirTags table is not passed to this call.
                        CreateTree ct = new CreateTree(r.rrValue, "READRECORD", Global.SubstringN(selAid.aid, 0, 10));

                        // Each record becomes one child of rootR, in the order ReadRecord returned
                        // them.
                        rootR.AddChild(ct.root);
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Builds a new DataTable on every call, so one caller changing the result does not affect
        /// another. Its three string columns are TagParent, TagChild and Name. A row with an empty
        /// TagParent names a top-level tag; a row with a parent names a tag nested under it. Child
        /// codes such as D0 repeat under many parents, so a child is only identified by the pair of
        /// parent and child.
        /// </summary>
        public static System.Data.DataTable getTableMIR()
        {
            // DataRowCollection.Add(object[]) fills columns by position, so the column order set
            // here must match every array below: parent, child, name.
            System.Data.DataTable gmirTags = new System.Data.DataTable("Tags");
            DataColumn colP = new DataColumn("TagParent", typeof(System.String));
            gmirTags.Columns.Add(colP);
            DataColumn colT = new DataColumn("TagChild", typeof(System.String));
            gmirTags.Columns.Add(colT);
            DataColumn colN = new DataColumn("Name", typeof(System.String));
            gmirTags.Columns.Add(colN);
            // BF04 group: the parent row comes first, then fifteen children, D0 to DE, one per hex
            // digit 0 to E. Most BF groups below follow this same D0-to-DE pattern.
            gmirTags.Rows.Add(new object[] { "", "BF04", "Accumulator Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D0", "Accumulator 0 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D1", "Accumulator 1 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D2", "Accumulator 2 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D3", "Accumulator 3 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D4", "Accumulator 4 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D5", "Accumulator 5 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D6", "Accumulator 6 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D7", "Accumulator 7 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D8", "Accumulator 8 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "D9", "Accumulator 9 Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "DA", "Accumulator A Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "DB", "Accumulator B Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "DC", "Accumulator C Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "DD", "Accumulator D Control" });
            gmirTags.Rows.Add(new object[] { "BF04", "DE", "Accumulator E Control" });
            // BF03 uses the same fifteen child codes as BF04 with different names, which is why a
            // lookup has to include the parent.
            gmirTags.Rows.Add(new object[] { "", "BF03", "Accumulator Profile Control" });
            gmirTags.Rows.Add(new object[] { "BF03", "D0", "Accumulator Profile Control 0" });
            gmirTags.Rows.Add(new object[] { "BF03", "D1", "Accumulator Profile Control 1" });
            gmirTags.Rows.Add(new object[] { "BF03", "D2", "Accumulator Profile Control 2" });
            gmirTags.Rows.Add(new object[] { "BF03", "D3", "Accumulator Profile Control 3" });
            gmirTags.Rows.Add(new object[] { "BF03", "D4", "Accumulator Profile Control 4" });
            gmirTags.Rows.Add(new object[] { "BF03", "D5", "Accumulator Profile Control 5" });
            gmirTags.Rows.Add(new object[] { "BF03", "D6", "Accumulator Profile Control 6" });
            gmirTags.Rows.Add(new object[] { "BF03", "D7", "Accumulator Profile Control 7" });
            gmirTags.Rows.Add(new object[] { "BF03", "D8", "Accumulator Profile Control 8" });
            gmirTags.Rows.Add(new object[] { "BF03", "D9", "Accumulator Profile Control 9" });
            gmirTags.Rows.Add(new object[] { "BF03", "DA", "Accumulator Profile Control A" });
            gmirTags.Rows.Add(new object[] { "BF03", "DB", "Accumulator Profile Control B" });
            gmirTags.Rows.Add(new object[] { "BF03", "DC", "Accumulator Profile Control C" });
            gmirTags.Rows.Add(new object[] { "BF03", "DD", "Accumulator Profile Control D" });
            gmirTags.Rows.Add(new object[] { "BF03", "DE", "Accumulator Profile Control E" });
            // BF01 again uses D0 to DE; the name text is kept as written here, lower-case "value"
            // included.
            gmirTags.Rows.Add(new object[] { "", "BF01", "Accumulator value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D0", "Accumulator 0 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D1", "Accumulator 1 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D2", "Accumulator 2 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D3", "Accumulator 3 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D4", "Accumulator 4 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D5", "Accumulator 5 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D6", "Accumulator 6 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D7", "Accumulator 7 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D8", "Accumulator 8 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "D9", "Accumulator 9 value" });
            gmirTags.Rows.Add(new object[] { "BF01", "DA", "Accumulator A value" });
            gmirTags.Rows.Add(new object[] { "BF01", "DB", "Accumulator B value" });
            gmirTags.Rows.Add(new object[] { "BF01", "DC", "Accumulator C value" });
            gmirTags.Rows.Add(new object[] { "BF01", "DD", "Accumulator D value" });
            gmirTags.Rows.Add(new object[] { "BF01", "DE", "Accumulator E value" });
            // BF02 closes the four accumulator groups that share child codes D0 to DE.
            gmirTags.Rows.Add(new object[] { "", "BF02", "Accumulator Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D0", "Accumulator 0 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D1", "Accumulator 1 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D2", "Accumulator 2 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D3", "Accumulator 3 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D4", "Accumulator 4 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D5", "Accumulator 5 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D6", "Accumulator 6 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D7", "Accumulator 7 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D8", "Accumulator 8 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "D9", "Accumulator 9 Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "DA", "Accumulator A Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "DB", "Accumulator B Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "DC", "Accumulator C Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "DD", "Accumulator D Limits" });
            gmirTags.Rows.Add(new object[] { "BF02", "DE", "Accumulator E Limits" });
            // BF05 has only two children, D1 and D2. No D0 row exists for it, so a D0 under BF05
            // has no name here.
            gmirTags.Rows.Add(new object[] { "", "BF05", "Additional Check Table" });
            gmirTags.Rows.Add(new object[] { "BF05", "D1", "Additional Check Table 1" });
            gmirTags.Rows.Add(new object[] { "BF05", "D2", "Additional Check Table 2" });
            // BF14 follows BF05 here as in tagsMIR. The order of root's children follows tagsMIR
            // in any case, not the order of rows here.
            gmirTags.Rows.Add(new object[] { "", "BF14", "AIP/AFL Entry" });
            gmirTags.Rows.Add(new object[] { "BF14", "D0", "AIP/AFL Entry 0" });
            gmirTags.Rows.Add(new object[] { "BF14", "D1", "AIP/AFL Entry 1" });
            gmirTags.Rows.Add(new object[] { "BF14", "D2", "AIP/AFL Entry 2" });
            gmirTags.Rows.Add(new object[] { "BF14", "D3", "AIP/AFL Entry 3" });
            gmirTags.Rows.Add(new object[] { "BF14", "D4", "AIP/AFL Entry 4" });
            gmirTags.Rows.Add(new object[] { "BF14", "D5", "AIP/AFL Entry 5" });
            gmirTags.Rows.Add(new object[] { "BF14", "D6", "AIP/AFL Entry 6" });
            gmirTags.Rows.Add(new object[] { "BF14", "D7", "AIP/AFL Entry 7" });
            gmirTags.Rows.Add(new object[] { "BF14", "D8", "AIP/AFL Entry 8" });
            gmirTags.Rows.Add(new object[] { "BF14", "D9", "AIP/AFL Entry 9" });
            gmirTags.Rows.Add(new object[] { "BF14", "DA", "AIP/AFL Entry A" });
            gmirTags.Rows.Add(new object[] { "BF14", "DB", "AIP/AFL Entry B" });
            gmirTags.Rows.Add(new object[] { "BF14", "DC", "AIP/AFL Entry C" });
            gmirTags.Rows.Add(new object[] { "BF14", "DD", "AIP/AFL Entry D" });
            gmirTags.Rows.Add(new object[] { "BF14", "DE", "AIP/AFL Entry E" });
            // BF06 follows the same fifteen-child pattern, D0 to DE.
            gmirTags.Rows.Add(new object[] { "", "BF06", "CIACs Entry" });
            gmirTags.Rows.Add(new object[] { "BF06", "D0", "CIACs Entry 0" });
            gmirTags.Rows.Add(new object[] { "BF06", "D1", "CIACs Entry 1" });
            gmirTags.Rows.Add(new object[] { "BF06", "D2", "CIACs Entry 2" });
            gmirTags.Rows.Add(new object[] { "BF06", "D3", "CIACs Entry 3" });
            gmirTags.Rows.Add(new object[] { "BF06", "D4", "CIACs Entry 4" });
            gmirTags.Rows.Add(new object[] { "BF06", "D5", "CIACs Entry 5" });
            gmirTags.Rows.Add(new object[] { "BF06", "D6", "CIACs Entry 6" });
            gmirTags.Rows.Add(new object[] { "BF06", "D7", "CIACs Entry 7" });
            gmirTags.Rows.Add(new object[] { "BF06", "D8", "CIACs Entry 8" });
            gmirTags.Rows.Add(new object[] { "BF06", "D9", "CIACs Entry 9" });
            gmirTags.Rows.Add(new object[] { "BF06", "DA", "CIACs Entry A" });
            gmirTags.Rows.Add(new object[] { "BF06", "DB", "CIACs Entry B" });
            gmirTags.Rows.Add(new object[] { "BF06", "DC", "CIACs Entry C" });
            gmirTags.Rows.Add(new object[] { "BF06", "DD", "CIACs Entry D" });
            gmirTags.Rows.Add(new object[] { "BF06", "DE", "CIACs Entry E" });
            // BF0A, BF09, BF07 and BF08 are the counter groups, laid out like the four accumulator
            // groups above.
            gmirTags.Rows.Add(new object[] { "", "BF0A", "Counter Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D0", "Counter 0 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D1", "Counter 1 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D2", "Counter 2 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D3", "Counter 3 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D4", "Counter 4 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D5", "Counter 5 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D6", "Counter 6 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D7", "Counter 7 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D8", "Counter 8 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "D9", "Counter 9 Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "DA", "Counter A Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "DB", "Counter B Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "DC", "Counter C Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "DD", "Counter D Control" });
            gmirTags.Rows.Add(new object[] { "BF0A", "DE", "Counter E Control" });
            gmirTags.Rows.Add(new object[] { "", "BF09", "Counter Profile Control" });
            gmirTags.Rows.Add(new object[] { "BF09", "D0", "Counter Profile Control 0" });
            gmirTags.Rows.Add(new object[] { "BF09", "D1", "Counter Profile Control 1" });
            gmirTags.Rows.Add(new object[] { "BF09", "D2", "Counter Profile Control 2" });
            gmirTags.Rows.Add(new object[] { "BF09", "D3", "Counter Profile Control 3" });
            gmirTags.Rows.Add(new object[] { "BF09", "D4", "Counter Profile Control 4" });
            gmirTags.Rows.Add(new object[] { "BF09", "D5", "Counter Profile Control 5" });
            gmirTags.Rows.Add(new object[] { "BF09", "D6", "Counter Profile Control 6" });
            gmirTags.Rows.Add(new object[] { "BF09", "D7", "Counter Profile Control 7" });
            gmirTags.Rows.Add(new object[] { "BF09", "D8", "Counter Profile Control 8" });
            gmirTags.Rows.Add(new object[] { "BF09", "D9", "Counter Profile Control 9" });
            gmirTags.Rows.Add(new object[] { "BF09", "DA", "Counter Profile Control A" });
            gmirTags.Rows.Add(new object[] { "BF09", "DB", "Counter Profile Control B" });
            gmirTags.Rows.Add(new object[] { "BF09", "DC", "Counter Profile Control C" });
            gmirTags.Rows.Add(new object[] { "BF09", "DD", "Counter Profile Control D" });
            gmirTags.Rows.Add(new object[] { "BF09", "DE", "Counter Profile Control E" });
            // BF07 keeps lower-case "value" in its names, matching BF01.
            gmirTags.Rows.Add(new object[] { "", "BF07", "Counter value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D0", "Counter 0 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D1", "Counter 1 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D2", "Counter 2 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D3", "Counter 3 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D4", "Counter 4 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D5", "Counter 5 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D6", "Counter 6 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D7", "Counter 7 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D8", "Counter 8 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "D9", "Counter 9 value" });
            gmirTags.Rows.Add(new object[] { "BF07", "DA", "Counter A value" });
            gmirTags.Rows.Add(new object[] { "BF07", "DB", "Counter B value" });
            gmirTags.Rows.Add(new object[] { "BF07", "DC", "Counter C value" });
            gmirTags.Rows.Add(new object[] { "BF07", "DD", "Counter D value" });
            gmirTags.Rows.Add(new object[] { "BF07", "DE", "Counter E value" });
            // BF08 has one more child than the other counter groups: DF after DE, sixteen in all.
            gmirTags.Rows.Add(new object[] { "", "BF08", "Counter Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D0", "Counter 0 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D1", "Counter 1 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D2", "Counter 2 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D3", "Counter 3 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D4", "Counter 4 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D5", "Counter 5 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D6", "Counter 6 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D7", "Counter 7 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D8", "Counter 8 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "D9", "Counter 9 Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "DA", "Counter A Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "DB", "Counter B Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "DC", "Counter C Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "DD", "Counter D Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "DE", "Counter E Limits" });
            gmirTags.Rows.Add(new object[] { "BF08", "DF", "Counter F Limits" });
            // BF0B uses D0 to DE like most groups.
            gmirTags.Rows.Add(new object[] { "", "BF0B", "Currency Conversion Table" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D0", "Currency Conversion Table 0" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D1", "Currency Conversion Table 1" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D2", "Currency Conversion Table 2" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D3", "Currency Conversion Table 3" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D4", "Currency Conversion Table 4" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D5", "Currency Conversion Table 5" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D6", "Currency Conversion Table 6" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D7", "Currency Conversion Table 7" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D8", "Currency Conversion Table 8" });
            gmirTags.Rows.Add(new object[] { "BF0B", "D9", "Currency Conversion Table 9" });
            gmirTags.Rows.Add(new object[] { "BF0B", "DA", "Currency Conversion Table A" });
            gmirTags.Rows.Add(new object[] { "BF0B", "DB", "Currency Conversion Table B" });
            gmirTags.Rows.Add(new object[] { "BF0B", "DC", "Currency Conversion Table C" });
            gmirTags.Rows.Add(new object[] { "BF0B", "DD", "Currency Conversion Table D" });
            gmirTags.Rows.Add(new object[] { "BF0B", "DE", "Currency Conversion Table E" });
            // BF0D, BF0C, BF15, BF16 and BF17 are the cyclic accumulator groups. Each again has D0
            // to DE, and each child code repeats across all five.
            gmirTags.Rows.Add(new object[] { "", "BF0D", "Cyclic Accumulator Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D0", "Cyclic Accumulator 0 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D1", "Cyclic Accumulator 1 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D2", "Cyclic Accumulator 2 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D3", "Cyclic Accumulator 3 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D4", "Cyclic Accumulator 4 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D5", "Cyclic Accumulator 5 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D6", "Cyclic Accumulator 6 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D7", "Cyclic Accumulator 7 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D8", "Cyclic Accumulator 8 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "D9", "Cyclic Accumulator 9 Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "DA", "Cyclic Accumulator A Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "DB", "Cyclic Accumulator B Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "DC", "Cyclic Accumulator C Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "DD", "Cyclic Accumulator D Control" });
            gmirTags.Rows.Add(new object[] { "BF0D", "DE", "Cyclic Accumulator E Control" });
            gmirTags.Rows.Add(new object[] { "", "BF0C", "Cyclic Accumulator Profile Control" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D0", "Cyclic Accumulator Profile Control 0" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D1", "Cyclic Accumulator Profile Control 1" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D2", "Cyclic Accumulator Profile Control 2" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D3", "Cyclic Accumulator Profile Control 3" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D4", "Cyclic Accumulator Profile Control 4" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D5", "Cyclic Accumulator Profile Control 5" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D6", "Cyclic Accumulator Profile Control 6" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D7", "Cyclic Accumulator Profile Control 7" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D8", "Cyclic Accumulator Profile Control 8" });
            gmirTags.Rows.Add(new object[] { "BF0C", "D9", "Cyclic Accumulator Profile Control 9" });
            gmirTags.Rows.Add(new object[] { "BF0C", "DA", "Cyclic Accumulator Profile Control A" });
            gmirTags.Rows.Add(new object[] { "BF0C", "DB", "Cyclic Accumulator Profile Control B" });
            gmirTags.Rows.Add(new object[] { "BF0C", "DC", "Cyclic Accumulator Profile Control C" });
            gmirTags.Rows.Add(new object[] { "BF0C", "DD", "Cyclic Accumulator Profile Control D" });
            gmirTags.Rows.Add(new object[] { "BF0C", "DE", "Cyclic Accumulator Profile Control E" });
            gmirTags.Rows.Add(new object[] { "", "BF15", "Cyclic Accumulator" });
            gmirTags.Rows.Add(new object[] { "BF15", "D0", "Cyclic Accumulator 0" });
            gmirTags.Rows.Add(new object[] { "BF15", "D1", "Cyclic Accumulator 1" });
            gmirTags.Rows.Add(new object[] { "BF15", "D2", "Cyclic Accumulator 2" });
            gmirTags.Rows.Add(new object[] { "BF15", "D3", "Cyclic Accumulator 3" });
            gmirTags.Rows.Add(new object[] { "BF15", "D4", "Cyclic Accumulator 4" });
            gmirTags.Rows.Add(new object[] { "BF15", "D5", "Cyclic Accumulator 5" });
            gmirTags.Rows.Add(new object[] { "BF15", "D6", "Cyclic Accumulator 6" });
            gmirTags.Rows.Add(new object[] { "BF15", "D7", "Cyclic Accumulator 7" });
            gmirTags.Rows.Add(new object[] { "BF15", "D8", "Cyclic Accumulator 8" });
            gmirTags.Rows.Add(new object[] { "BF15", "D9", "Cyclic Accumulator 9" });
            gmirTags.Rows.Add(new object[] { "BF15", "DA", "Cyclic Accumulator A" });
            gmirTags.Rows.Add(new object[] { "BF15", "DB", "Cyclic Accumulator B" });
            gmirTags.Rows.Add(new object[] { "BF15", "DC", "Cyclic Accumulator C" });
            gmirTags.Rows.Add(new object[] { "BF15", "DD", "Cyclic Accumulator D" });
            gmirTags.Rows.Add(new object[] { "BF15", "DE", "Cyclic Accumulator E" });
            gmirTags.Rows.Add(new object[] { "", "BF16", "Cyclic Accumulator Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D0", "Cyclic Accumulator 0 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D1", "Cyclic Accumulator 1 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D2", "Cyclic Accumulator 2 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D3", "Cyclic Accumulator 3 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D4", "Cyclic Accumulator 4 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D5", "Cyclic Accumulator 5 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D6", "Cyclic Accumulator 6 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D7", "Cyclic Accumulator 7 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D8", "Cyclic Accumulator 8 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "D9", "Cyclic Accumulator 9 Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "DA", "Cyclic Accumulator A Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "DB", "Cyclic Accumulator B Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "DC", "Cyclic Accumulator C Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "DD", "Cyclic Accumulator D Reference Date" });
            gmirTags.Rows.Add(new object[] { "BF16", "DE", "Cyclic Accumulator E Reference Date" });
            gmirTags.Rows.Add(new object[] { "", "BF17", "Cyclic Accumulator Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D0", "Cyclic Accumulator 0 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D1", "Cyclic Accumulator 1 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D2", "Cyclic Accumulator 2 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D3", "Cyclic Accumulator 3 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D4", "Cyclic Accumulator 4 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D5", "Cyclic Accumulator 5 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D6", "Cyclic Accumulator 6 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D7", "Cyclic Accumulator 7 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D8", "Cyclic Accumulator 8 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "D9", "Cyclic Accumulator 9 Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "DA", "Cyclic Accumulator A Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "DB", "Cyclic Accumulator B Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "DC", "Cyclic Accumulator C Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "DD", "Cyclic Accumulator D Reference Day" });
            gmirTags.Rows.Add(new object[] { "BF17", "DE", "Cyclic Accumulator E Reference Day" });
            // BF0E: Issuer Options Profile Control, D0 to DE.
            gmirTags.Rows.Add(new object[] { "", "BF0E", "Issuer Options Profile Control" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D0", "Issuer Options Profile Control 0" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D1", "Issuer Options Profile Control 1" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D2", "Issuer Options Profile Control 2" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D3", "Issuer Options Profile Control 3" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D4", "Issuer Options Profile Control 4" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D5", "Issuer Options Profile Control 5" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D6", "Issuer Options Profile Control 6" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D7", "Issuer Options Profile Control 7" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D8", "Issuer Options Profile Control 8" });
            gmirTags.Rows.Add(new object[] { "BF0E", "D9", "Issuer Options Profile Control 9" });
            gmirTags.Rows.Add(new object[] { "BF0E", "DA", "Issuer Options Profile Control A" });
            gmirTags.Rows.Add(new object[] { "BF0E", "DB", "Issuer Options Profile Control B" });
            gmirTags.Rows.Add(new object[] { "BF0E", "DC", "Issuer Options Profile Control C" });
            gmirTags.Rows.Add(new object[] { "BF0E", "DD", "Issuer Options Profile Control D" });
            gmirTags.Rows.Add(new object[] { "BF0E", "DE", "Issuer Options Profile Control E" });
            // BF0F: Limit Entry, D0 to DE.
            gmirTags.Rows.Add(new object[] { "", "BF0F", "Limit Entry" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D0", "Limit Entry 0" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D1", "Limit Entry 1" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D2", "Limit Entry 2" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D3", "Limit Entry 3" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D4", "Limit Entry 4" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D5", "Limit Entry 5" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D6", "Limit Entry 6" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D7", "Limit Entry 7" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D8", "Limit Entry 8" });
            gmirTags.Rows.Add(new object[] { "BF0F", "D9", "Limit Entry 9" });
            gmirTags.Rows.Add(new object[] { "BF0F", "DA", "Limit Entry A" });
            gmirTags.Rows.Add(new object[] { "BF0F", "DB", "Limit Entry B" });
            gmirTags.Rows.Add(new object[] { "BF0F", "DC", "Limit Entry C" });
            gmirTags.Rows.Add(new object[] { "BF0F", "DD", "Limit Entry D" });
            gmirTags.Rows.Add(new object[] { "BF0F", "DE", "Limit Entry E" });
            // BF13 has three children, D1 to D3, each with its own descriptive name rather than a
            // numbered one.
            gmirTags.Rows.Add(new object[] { "", "BF13", "Log Data Table" });
            gmirTags.Rows.Add(new object[] { "BF13", "D1", "First GEN AC Log Data Table" });
            gmirTags.Rows.Add(new object[] { "BF13", "D2", "Second GEN AC Log Data Table" });
            gmirTags.Rows.Add(new object[] { "BF13", "D3", "First GEN AC Unchanging Log Data Table" });
            // BF10 is another fifteen-child group.
            gmirTags.Rows.Add(new object[] { "", "BF10", "MTA Profile Control" });
            gmirTags.Rows.Add(new object[] { "BF10", "D0", "MTA Profile Control 0" });
            gmirTags.Rows.Add(new object[] { "BF10", "D1", "MTA Profile Control 1" });
            gmirTags.Rows.Add(new object[] { "BF10", "D2", "MTA Profile Control 2" });
            gmirTags.Rows.Add(new object[] { "BF10", "D3", "MTA Profile Control 3" });
            gmirTags.Rows.Add(new object[] { "BF10", "D4", "MTA Profile Control 4" });
            gmirTags.Rows.Add(new object[] { "BF10", "D5", "MTA Profile Control 5" });
            gmirTags.Rows.Add(new object[] { "BF10", "D6", "MTA Profile Control 6" });
            gmirTags.Rows.Add(new object[] { "BF10", "D7", "MTA Profile Control 7" });
            gmirTags.Rows.Add(new object[] { "BF10", "D8", "MTA Profile Control 8" });
            gmirTags.Rows.Add(new object[] { "BF10", "D9", "MTA Profile Control 9" });
            gmirTags.Rows.Add(new object[] { "BF10", "DA", "MTA Profile Control A" });
            gmirTags.Rows.Add(new object[] { "BF10", "DB", "MTA Profile Control B" });
            gmirTags.Rows.Add(new object[] { "BF10", "DC", "MTA Profile Control C" });
            gmirTags.Rows.Add(new object[] { "BF10", "DD", "MTA Profile Control D" });
            gmirTags.Rows.Add(new object[] { "BF10", "DE", "MTA Profile Control E" });
            // BF12's single child row has the literal text DFXX as its TagChild, not a numbered
            // code like the other groups.
            gmirTags.Rows.Add(new object[] { "", "BF12", "Profile Controls" });
            gmirTags.Rows.Add(new object[] { "BF12", "DFXX", "Profile Controls [XX]" });
            // Single-value tags: each has a top-level row and no children. C1 and C2 are among
            // them; the constructor reads their parsed values for the READ RECORD step.
            gmirTags.Rows.Add(new object[] { "", "C1", "Application Control" });
            gmirTags.Rows.Add(new object[] { "", "9F7E", "Application Life Cycle Data" });
            gmirTags.Rows.Add(new object[] { "", "C3", "Number of Days Offline Limit" });
            gmirTags.Rows.Add(new object[] { "", "9F50", "Offline Balance" });
            gmirTags.Rows.Add(new object[] { "", "C9", "Offline Balance Currency Code" });
            gmirTags.Rows.Add(new object[] { "", "9F17", "PIN Try Counter" });
            gmirTags.Rows.Add(new object[] { "", "C2", "Profile Selection File Entry" });
            gmirTags.Rows.Add(new object[] { "", "C4", "Security Limits Status" });
            gmirTags.Rows.Add(new object[] { "", "CE", "Unique logical application identifier" });
            gmirTags.Rows.Add(new object[] { "", "CC", "Global PIN Control" });
            gmirTags.Rows.Add(new object[] { "", "9F77", "VLP Funds Limit" });
            gmirTags.Rows.Add(new object[] { "", "9F78", "VLP Single Transaction Limit" });
            // BF11 comes after the single-value tags here, although tagsMIR lists it before BF12.
            // Row order does not affect the order in which tags are read.
            gmirTags.Rows.Add(new object[] { "", "BF11", "GPO Parametrs" });
            gmirTags.Rows.Add(new object[] { "BF11", "D0", "GPO Parametr 0" });
            gmirTags.Rows.Add(new object[] { "BF11", "D1", "GPO Parametr 1" });
            gmirTags.Rows.Add(new object[] { "BF11", "D2", "GPO Parametr 2" });
            gmirTags.Rows.Add(new object[] { "BF11", "D3", "GPO Parametr 3" });
            gmirTags.Rows.Add(new object[] { "BF11", "D4", "GPO Parametr 4" });
            gmirTags.Rows.Add(new object[] { "BF11", "D5", "GPO Parametr 5" });
            gmirTags.Rows.Add(new object[] { "BF11", "D6", "GPO Parametr 6" });
            gmirTags.Rows.Add(new object[] { "BF11", "D7", "GPO Parametr 7" });
            gmirTags.Rows.Add(new object[] { "BF11", "D8", "GPO Parametr 8" });
            gmirTags.Rows.Add(new object[] { "BF11", "D9", "GPO Parametr 9" });
            gmirTags.Rows.Add(new object[] { "BF11", "DA", "GPO Parametr A" });
            gmirTags.Rows.Add(new object[] { "BF11", "DB", "GPO Parametr B" });
            gmirTags.Rows.Add(new object[] { "BF11", "DC", "GPO Parametr C" });
            gmirTags.Rows.Add(new object[] { "BF11", "DD", "GPO Parametr D" });
            gmirTags.Rows.Add(new object[] { "BF11", "DE", "GPO Parametr E" });

            // The returned table has a top-level row for every tag in tagsMIR, so each GET DATA
            // answer the constructor parses has a name entry for its root tag.
            return gmirTags;
        }
    }
}
