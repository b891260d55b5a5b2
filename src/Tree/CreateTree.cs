/*
 * Builds display trees of RecordTag nodes from hex strings. Card responses are parsed as nested
 * tag-length-value data, fixed-layout responses are split into named fields, and recovered
 * certificate or signed-data blocks are cut at fixed offsets and checked against expected header,
 * format and trailer bytes. The constructors pick a parse path from the first byte, the command
 * name, the rid or a kind string. They then hand the remaining hex to recursive helpers
 * (createAll, createAllVisaMIR) that add children under the shared root field. Parsed tag numbers
 * also go into the shared Global.tags set, so repeats are flagged across calls. The find methods
 * walk the finished tree depth first, by tag number or by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EMWCheckKNew2018;
using Global = EMVCheckKNew2018.Global;

namespace EMVCheckKNew2018.Tree
{
    /// <summary>
    /// Holds one parsed tree in root. The constructors fill root or leave it null, and the find
    /// methods read it afterward, so a tree must be constructed before any lookup.
    /// </summary>
    public class CreateTree
    {
        /// <summary>
        /// Top node of the tree; the parse helpers replace it and add children under it. It is null
        /// after the default constructor, and after the list constructor receives a null list.
        /// </summary>
        public TreeNode<RecordTag> root;
        /// <summary>
        /// Rid passed to RecordTag parsing and tested by the rid-specific branches; only some
        /// constructors set it, so it stays null for the others.
        /// </summary>
        public string rid;

        /// <summary>
        /// Leaves root null; the find methods need root set before use.
        /// </summary>
        public CreateTree()
        {
        }

        /// <summary>
        /// Wraps one RecordTag built from text as a childless root.
        /// </summary>
        public CreateTree(string text)
        {
            var t = new RecordTag(text);
            root = new TreeNode<RecordTag>(t);
        }


        /// <summary>
        /// Parses a card response resp for command com. The first two hex characters choose the
        /// path: 6F, 77 or 70 go through full nested parsing, and 80 goes through the
        /// command-specific split in createRoot80. Anything else goes either to the READRECORD
        /// entry layout or to a single Unknown node holding the whole response.
        /// </summary>
        public CreateTree(string resp, string com, string rid)
        {
            this.rid = rid;
            // root starts null and is set by whichever branch below runs.
            root = null;

            string newResp;
            var type = "";
            // An empty response leaves type empty, which falls to the default branch.
            if (resp != "")
            {
                type = Global.SubstringN(resp, 0, 2);
            }

            switch (type)
            {
                case "6F":
                case "77":
                case "70":
                    // createRootTreeTag sets root and returns the root's value in newResp, and
                    // createAll then parses that value into children, so these two calls must run
                    // in this order.
                    createRootTreeTag(resp, rid, out newResp);
                    createAll(newResp, root);
                    break;
                case "80":
                    createRoot80(resp, com);
                    break;
                default:
                    // The entry layout is chosen only when the first byte, read as a count, equals
                    // the number of bytes after it. Example: "03AABBCC" gives 0x03 = 3, and the
                    // six remaining characters / 2 = 3, so it matches.
                    if (com == "READRECORD" && rid == "A000000658" &&
                        EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(resp, 0, 2)) ==
                        Global.SubstringN(resp, 2).Length / 2)
                    {
                        createRRMIR(resp);
                    }
                    else
                    {
                        // Fallback: the raw response is kept unparsed as the value of a single
                        // node with imInd 2.
                        var t = new RecordTag();
                        t.isEmpty = false;
                        t.namTag = "Unknown";
                        t.valTag = resp;
                        t.imInd = 2;
                        root = new TreeNode<RecordTag>();
                        root.Value = t;
                    }

                    break;
            }
        }

        /// <summary>
        /// For the two rids checked below, parses the first tag of resp and names it from table
        /// when findElement returns a usable name; nested content is parsed with createAllVisaMIR.
        /// For any other rid, t stays null, so the root node holds a null value and nothing else is
        /// parsed.
        /// </summary>
        public CreateTree(string resp, string rid, DataTable table)
        {
            this.rid = rid;
            string newResp;
            RecordTag t = null;

            if (rid == "A000000003" || rid == "A000000658")
            {
                t = new RecordTag(resp, rid, null, Global.dictTableTEmv, false, out newResp);
                string s;
                // Looks up t.numTag in table; an empty, null or "Unknown Tag Name" result keeps
                // the name RecordTag already gave.
                var val = Global.findElement(table, "", 0, t.numTag, 1, 2, out s);
                if (val != "" && val != null && val != "Unknown Tag Name")
                {
                    t.namTag = val;
                }
            }

            // The root node is created even when t is null.
            root = new TreeNode<RecordTag>(t);

            if (rid == "A000000003" || rid == "A000000658")
            {
                var str = EMWCheckKNew2018.Functions.HexStringToBitString(t.numTag);
                // The third character of the tag's bit string is treated as the constructed flag,
                // and only then is the value parsed as nested tags. The empty-string test keeps
                // the index from being read on an empty result.
                if (str != "" && str[2] == '1')
                {
                    // Nested parsing starts from the root tag's value, not from whatever followed
                    // the tag in resp.
                    newResp = t.valTag;
                    createAllVisaMIR(newResp, root, table);
                }
            }
        }

        /// <summary>
        /// Builds a one-level tree with tag as the root and each element of nodes as a direct
        /// child, in list order. A null list gives a null root instead of a childless one.
        /// </summary>
        public CreateTree(RecordTag tag, List<RecordTag> nodes)
        {
            root = new TreeNode<RecordTag>(tag);
            if (nodes == null)
            {
                root = null;
                return;
            }

            foreach (var t in nodes)
            {
                root.AddChild(t);
            }
        }

        /// <summary>
        /// Parses only the first tag of str against the EMV dictionary into a childless root; the
        /// unparsed remainder in newStr is dropped.
        /// </summary>
        public CreateTree(string str, string rid)
        {
            this.rid = rid;
            string newStr;
            var t = new RecordTag(str, rid, null, Global.dictTableTEmv, false, out newStr);
            root = new TreeNode<RecordTag>(t);
        }

        /// <summary>
        /// Splits a recovered block resp (hex) into fixed-width fields by kind: "iss", "sda",
        /// "icc", "pin", "dda" or "cda"; any other kind leaves root null. Each field is cut from
        /// the front of newResp, which shrinks as fields are taken. Header, format, hash-algorithm
        /// and trailer bytes are compared with fixed values. A mismatch marks both the field and
        /// the root with imInd 1, right false and failed text. tVR and tSI are not read.
        /// </summary>
        public CreateTree(string resp, string kind, RecordTag tVR, RecordTag tSI)
        {
            var newResp = resp;
            RecordTag t;
            // Length in bytes of the public key, read from the key length field; it is doubled
            // when cutting hex characters.
            var len = 0;
            try
            {
                switch (kind)
                {
                    case "iss":
                        t = new RecordTag(resp, "Расшифрованный сертификат ISSUER", "b");
                        root = new TreeNode<RecordTag>(t);

                        // Each field's width is given in hex characters, two per byte.
                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Header", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        // Any header other than 6A flags this field and the root, but parsing
                        // continues so all fields stay visible.
                        if (t.valTag != "6A")
                        {
                            t.namTag = "Unknown  [Expected]: \"6A\"";
                            t.failed = t.failed + " Expected \"6A\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        // The child is added after its check, so a field that failed still appears
                        // in the tree.
                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Certificate Format", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "02")
                        {
                            t.namTag = "Unknown [Expected]: \"02\"";
                            t.failed = t.failed + " Expected \"02\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 8), "Issuer Identifier",
                            "b");
                        newResp = Global.SubstringN(newResp, 8);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 4),
                            "Certificate Expiration Date", "b");
                        newResp = Global.SubstringN(newResp, 4);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 6),
                            "Certificate Serial Number", "b");
                        newResp = Global.SubstringN(newResp, 6);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Hash Algorithm Indicator", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "01")
                        {
                            t.namTag = "Unknown [Expected]: \"01\"";
                            t.failed = t.failed + " Expected \"01\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Issuer Public Key Algorithm Indicator", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        // len is read from the same two characters before the field is consumed.
                        len = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(newResp, 0, 2));
                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Issuer Public Key Length", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Issuer Public Key Exponent Length", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);


                        // 72 is the hex width of all fixed fields in this layout:
                        // 2+2+8+4+6+2+2+2+2 before the key, plus 40 hash and 2 trailer, so
                        // resp.Length - 72 is the room for key and aggregate. Example: resp of 256
                        // characters and len 0x50 = 80 gives 160 < 184, so the key takes 160
                        // characters and Aggregate takes the other 24. With len 0x80 = 128, 256 is
                        // not below 184, and the key takes all 184.
                        if (len * 2 < resp.Length - 72)
                        {
                            t = new RecordTag(Global.SubstringN(newResp, 0, len * 2),
                                "Issuer Public Key or Leftmost Digits of the Issuer Public Key", "b");
                            newResp = Global.SubstringN(newResp, len * 2);
                            root.AddChild(t);

                            t = new RecordTag(Global.SubstringN(newResp, 0, resp.Length - 72 - len * 2),
                                "Aggregate", "b");
                            newResp = Global.SubstringN(newResp, resp.Length - 72 - len * 2);
                            root.AddChild(t);
                        }
                        else
                        {
                            // Here the key takes all the room left for key and aggregate.
                            t = new RecordTag(Global.SubstringN(newResp, 0, resp.Length - 72),
                                "Issuer Public Key or Leftmost Digits of the Issuer Public Key", "b");
                            newResp = Global.SubstringN(newResp, resp.Length - 72);
                            root.AddChild(t);

                            // When the key fills all remaining room, Aggregate is added as an
                            // empty field so the child list keeps the same shape.
                            t = new RecordTag("", "Aggregate", "b");
                            root.AddChild(t);
                        }

                        // Hash Result is a fixed 40 hex characters (20 bytes).
                        t = new RecordTag(Global.SubstringN(newResp, 0, 40), "Hash Result", "b");
                        newResp = Global.SubstringN(newResp, 40);
                        root.AddChild(t);

                        // The trailer is read without advancing newResp, so a well-formed block
                        // leaves exactly the two trailer characters; anything longer means extra
                        // data after the expected fields.
                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Recovered Data Trailer", "b");
                        if (t.valTag != "BC")
                        {
                            t.namTag = "Error [Expected]: \"BC\"";
                            t.failed = t.failed + " Expected \"BC\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);
                        // The extra characters are appended to the root's failed text rather than
                        // replacing it.
                        if (newResp.Length != 2)
                        {
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = root.Value.failed + " Trash in the tail: " + newResp;
                        }
                        break;
                    case "sda":
                        // Signed static data layout: header, format, hash algorithm, a 4-character
                        // authentication code, pad, hash and trailer.
                        t = new RecordTag(resp, "Проверка SDA", "b");
                        root = new TreeNode<RecordTag>(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Header", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "6A")
                        {
                            t.namTag = "Unknown [Expected]: \"6A\"";
                            t.failed = t.failed + " Expected \"6A\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Signed Data Format",
                            "b");
                        newResp = Global.SubstringN(newResp, 2);
                        // Both 03 and 93 pass the format check.
                        if (t.valTag != "03" && t.valTag != "93")
                        {
                            t.namTag = "Unknown [Expected]: \"03\"";
                            t.failed = t.failed + " Expected \"03\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Hash Algorithm Indicator", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "01")
                        {
                            t.namTag = "Unknown [Expected]: \"01\"";
                            t.failed = t.failed + " Expected \"01\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 4),
                            "Data Authentication Code", "b");
                        newResp = Global.SubstringN(newResp, 4);
                        root.AddChild(t);

                        // 52 is the total hex width of the fixed fields (2+2+2+4+40+2), so the pad
                        // takes everything else. Example: a 256-character block gives a
                        // 204-character pad.
                        t = new RecordTag(Global.SubstringN(newResp, 0, resp.Length - 52), "Pad Pattern",
                            "b");
                        newResp = Global.SubstringN(newResp, resp.Length - 52);
                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 40), "Hash Result", "b");
                        newResp = Global.SubstringN(newResp, 40);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Recovered Data Trailer", "b");
                        if (t.valTag != "BC")
                        {
                            t.namTag = "Error [Expected]: \"BC\"";
                            t.failed = t.failed + " Expected \"BC\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);
                        if (newResp.Length != 2)
                        {
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = root.Value.failed + " Trash in the tail: " + newResp;
                        }
                        break;
                    case "icc":
                    case "pin":
                        // icc and pin share one layout and differ only in the field names chosen
                        // by these conditionals.
                        t = kind == "icc"
                            ? new RecordTag(resp, "Расшифрованный сертификат ICC", "b")
                            : new RecordTag(resp, "Расшифрованный сертификат Enchipherment PIN", "b");

                        root = new TreeNode<RecordTag>(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Header", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "6A")
                        {
                            t.namTag = "Unknown [Expected]: \"6A\"";
                            t.failed = t.failed + " Expected \"6A\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Certificate Format", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        // This layout expects format 04, where the issuer layout expects 02.
                        if (t.valTag != "04")
                        {
                            t.namTag = "Unknown [Expected]: \"04\"";
                            t.failed = t.failed + " Expected \"04\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        // The PAN field is a fixed 20 hex characters (10 bytes).
                        t = new RecordTag(Global.SubstringN(newResp, 0, 20), "Application PAN", "b");
                        newResp = Global.SubstringN(newResp, 20);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 4),
                            "Certificate Expiration Date", "b");
                        newResp = Global.SubstringN(newResp, 4);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 6),
                            "Certificate Serial Number", "b");
                        newResp = Global.SubstringN(newResp, 6);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Hash Algorithm Indicator", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "01")
                        {
                            t.namTag = "Unknown [Expected]: \"01\"";
                            t.failed = t.failed + " Expected \"01\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        t = kind == "icc"
                            ? new RecordTag(Global.SubstringN(newResp, 0, 2), "ICC Public Key Algorithm Indicator", "b")
                            : new RecordTag(Global.SubstringN(newResp, 0, 2), "ICC PIN Encipherment Public Key Algorithm Indicator", "b");

                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        len = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(newResp, 0, 2));
                        t = kind == "icc"
                            ? new RecordTag(Global.SubstringN(newResp, 0, 2), "ICC Public Key Length", "b")
                            : new RecordTag(Global.SubstringN(newResp, 0, 2), "ICC PIN Encipherment Public Key Length", "b");

                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        t = kind == "icc"
                            ? new RecordTag(Global.SubstringN(newResp, 0, 2), "ICC Public Key Exponent Length", "b")
                            : new RecordTag(Global.SubstringN(newResp, 0, 2), "ICC PIN Encipherment Public Key Exponent Length", "b");

                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);


                        // 84 is the total width of the fixed fields here: 2+2+20+4+6+2+2+2+2+40+2.
                        // Example: resp of 288 characters leaves room of 204. A len of 0x60 = 96
                        // gives 192 < 204, so the key takes 192 characters and Aggregate takes 12.
                        if (len * 2 < resp.Length - 84)
                        {
                            t = kind == "icc"
                                ? new RecordTag(Global.SubstringN(newResp, 0, len * 2), "ICC Public Key or Leftmost Digits of the ICC Public Key", "b")
                                : new RecordTag(Global.SubstringN(newResp, 0, len * 2),
                                    "ICC PIN Encipherment Public Key or Leftmost Digits of the ICC PIN Encipherment Public Key", "b");
                            newResp = Global.SubstringN(newResp, len * 2);
                            root.AddChild(t);

                            t = new RecordTag(Global.SubstringN(newResp, 0, resp.Length - 84 - len * 2),
                                "Aggregate", "b");
                            newResp = Global.SubstringN(newResp, resp.Length - 84 - len * 2);
                            root.AddChild(t);
                        }
                        else
                        {
                            t = kind == "icc"
                                ? new RecordTag(Global.SubstringN(newResp, 0, resp.Length - 84), "ICC Public Key or Leftmost Digits of the ICC Public Key",
                                    "b")
                                : new RecordTag(Global.SubstringN(newResp, 0, resp.Length - 84),
                                    "ICC PIN Encipherment Public Key or Leftmost Digits of the ICC PIN Encipherment Public Key", "b");
                            newResp = Global.SubstringN(newResp, resp.Length - 84);
                            root.AddChild(t);

                            t = new RecordTag("", "Aggregate", "b");
                            root.AddChild(t);
                        }

                        t = new RecordTag(Global.SubstringN(newResp, 0, 40), "Hash Result", "b");
                        newResp = Global.SubstringN(newResp, 40);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Trailer",
                            "b");
                        if (t.valTag != "BC")
                        {
                            t.namTag = "Error [Expected]: \"BC\"";
                            t.failed = t.failed + " Expected \"BC\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        if (newResp.Length != 2)
                        {
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = root.Value.failed + " Trash in the tail: " + newResp;
                        }
                        break;
                    case "dda":
                        // Dynamic signed data layout: the dynamic data length byte sets how much
                        // of the block is dynamic data, and the pad is whatever remains before the
                        // hash and trailer.
                        t = new RecordTag(resp, "Проверка DDA", "b");
                        root = new TreeNode<RecordTag>(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Header", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "6A")
                        {
                            t.namTag = "Unknown [Expected]: \"6A\"";
                            t.failed = t.failed + " Expected \"6A\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Signed Data Format ",
                            "b");
                        newResp = Global.SubstringN(newResp, 2);
                        // Both 05 and 95 pass the format check.
                        if (t.valTag != "05" && t.valTag != "95")
                        {
                            t.namTag = "Unknown [Expected]: \"05/95\"";
                            t.failed = t.failed + " Expected \"05/95\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        // The hash algorithm byte is recorded but not compared in this layout.
                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Hash Algorithm Indicator", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "ICC Dynamic Data Length", "b");
                        // Dynamic data length in bytes, read before the length field is consumed.
                        var ddaDynLen = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(newResp, 0, 2));
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, ddaDynLen * 2), "ICC Dynamic Data",
                            "b");
                        newResp = Global.SubstringN(newResp, ddaDynLen * 2);
                        root.AddChild(t);

                        
                        // (ddaDynLen + 1 + 24) bytes is the dynamic data plus the 25 bytes of
                        // fixed fields: header, format, hash algorithm, length, 20-byte hash and
                        // trailer. Example: resp of 256 characters and ddaDynLen 9 gives 256 - 68
                        // = 188 pad characters.
                        t = new RecordTag(Global.SubstringN(newResp, 0, resp.Length - (ddaDynLen + 1 + 24) * 2),
                            "Pad Pattern", "b");
                        newResp = Global.SubstringN(newResp, resp.Length - (ddaDynLen + 1 + 24) * 2);
                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 40), "Hash Result", "b");
                        newResp = Global.SubstringN(newResp, 40);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Trailer",
                            "b");
                        if (t.valTag != "BC")
                        {
                            t.namTag = "Error [Expected]: \"BC\"";
                            t.failed = t.failed + " Expected \"BC\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        if (newResp.Length != 2)
                        {
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = root.Value.failed + " Trash in the tail: " + newResp;
                        }
                        break;
                    case "cda":
                        // Same outer layout as dda, but only format 05 passes, and the dynamic
                        // data is further split into child fields under its own node.
                        t = new RecordTag(resp, "Проверка CDA", "b");
                        root = new TreeNode<RecordTag>(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Header", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "6A")
                        {
                            t.namTag = "Unknown [Expected]: \"6A\"";
                            t.failed = t.failed + " Expected \"6A\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);


                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Signed Data Format ",
                            "b");
                        newResp = Global.SubstringN(newResp, 2);
                        if (t.valTag != "05")
                        {
                            t.namTag = "Unknown [Expected]: \"05\"";
                            t.failed = t.failed + " Expected \"05\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "Hash Algorithm Indicator", "b");
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2),
                            "ICC Dynamic Data Length", "b");
                        var cdaDynLen = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(newResp, 0, 2));
                        newResp = Global.SubstringN(newResp, 2);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, cdaDynLen * 2), "ICC Dynamic Data",
                            "b");
                        newResp = Global.SubstringN(newResp, cdaDynLen * 2);
                        root.AddChild(t);


                        // dynData is a separate string, so cutting it leaves newResp pointing at
                        // the pad.
                        var dynData = t.valTag;
                        if (dynData != "" && dynData.Length >= 2)
                        {
                            t = new RecordTag(Global.SubstringN(dynData, 0, 2),
                                "ICC Dynamic Number Length", "b");
                            dynData = Global.SubstringN(dynData, 2);
                            var dynNumberLen = EMWCheckKNew2018.Functions.HexStringToInt(t.valTag);
                            // Children[4] is the ICC Dynamic Data node, because header, format,
                            // hash algorithm and length were added at indexes 0 to 3.
                            root.Children[4].AddChild(t);

                            // The number must leave characters after it for the following fields.
                            // Otherwise the length tag just added is marked failed and nothing
                            // else is split out. Example: a length of 08 needs more than 16
                            // characters remaining.
                            if (dynNumberLen * 2 < dynData.Length)
                            {
                                t = new RecordTag(Global.SubstringN(dynData, 0, dynNumberLen * 2),
                                    "ICC Dynamic Number", "b");
                                dynData = Global.SubstringN(dynData, dynNumberLen * 2);
                                root.Children[4].AddChild(t);

                                t = new RecordTag(Global.SubstringN(dynData, 0, 2),
                                    "Cryptogram Information Data (CID)", "b");
                                dynData = Global.SubstringN(dynData, 2);
                                root.Children[4].AddChild(t);

                                // Fixed widths after the number: 2 characters, then 16, then 40.
                                t = new RecordTag(Global.SubstringN(dynData, 0, 16), "TC or ARQC", "b");
                                dynData = Global.SubstringN(dynData, 16);
                                root.Children[4].AddChild(t);

                                t = new RecordTag(Global.SubstringN(dynData, 0, 40),
                                    "Transaction Data Hash Code", "b");
                                root.Children[4].AddChild(t);
                            }
                            else
                            {
                                t.namTag = "[Failed] Длина ICC Dynamic Length не совпадает с реальной";
                                t.failed = t.failed + " Длина ICC Dynamic Length не совпадает с реальной";
                                t.imInd = 1;
                                t.right = false;
                                root.Value.right = false;
                                root.Value.imInd = 1;
                                root.Value.failed = "Not Right";
                            }
                        }

                        // Same pad formula as dda, using cdaDynLen.
                        t = new RecordTag(Global.SubstringN(newResp, 0, resp.Length - (cdaDynLen + 1 + 24) * 2),
                            "Pad Pattern", "b");
                        newResp = Global.SubstringN(newResp, resp.Length - (cdaDynLen + 1 + 24) * 2);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 40), "Hash Result", "b");
                        newResp = Global.SubstringN(newResp, 40);
                        root.AddChild(t);

                        t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Recovered Data Trailer",
                            "b");
                        if (t.valTag != "BC")
                        {
                            t.namTag = "Error [Expected]: \"BC\"";
                            t.failed = t.failed + " Expected \"BC\"";
                            t.imInd = 1;
                            t.right = false;
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = "Not Right";
                        }

                        root.AddChild(t);

                        if (newResp.Length != 2)
                        {
                            root.Value.right = false;
                            root.Value.imInd = 1;
                            root.Value.failed = root.Value.failed + " Trash in the tail: " + newResp;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // Any exception while cutting fields sets the shared Global.stopRun flag and marks
                // the root failed. The Replace call removes any earlier [Failed] marker before the
                // prefix is added, so only one remains.
                Global.stopRun = true;
                root.Value.imInd = 1;
                root.Value.namTag = "[Failed] " + root.Value.namTag.Replace("[Failed]", "");
                root.Value.right = false;
            }
        }

        /// <summary>
        /// Parses the first tag of resp against the EMV dictionary and retries against the second
        /// dictionary when the name is unknown. It makes that tag the root and returns its value,
        /// so the caller can parse the nested content.
        /// </summary>
        private void createRootTreeTag(string resp, string rid, out string newResp)
        {
            string newStr;
            var t = new RecordTag(resp, rid, null, Global.dictTableTEmv, false, out newStr);
            if (t.namTag == "Unknown Tag Name")
            {
                t = new RecordTag(resp, rid, null, Global.dictTableTT, false, out newStr);
            }

            newResp = t.valTag;

            root = new TreeNode<RecordTag>(t);
        }

        /// <summary>
        /// Recursively parses newResp as a run of tags under root. Each call takes one tag and adds
        /// it as a child. For a constructed tag it recurses into the value, then into the rest of
        /// the string as siblings under the same parent. Any exception adds the unparsed remainder
        /// as an Unknown child with imInd 1 instead of abandoning the tree.
        /// </summary>
        private void createAll(string newResp, TreeNode<RecordTag> root)
        {
            try
            {
                if (newResp != "")
                {
                    string newStr;
                    // The parent's tag number is passed here; the retry with the second dictionary
                    // passes null instead.
                    var t = new RecordTag(newResp, rid, root.Value.numTag, Global.dictTableTEmv, false,
                        out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag(newResp, rid, null, Global.dictTableTT, false, out newStr);
                    }

                    // A tag already in the shared Global.tags set is flagged as repeated, except
                    // when its parent is 77. The set is not cleared here, so tags from earlier
                    // parses also count.
                    if (t.numPar != "77" && Global.tags.Contains(t.numTag))
                    {
                        t.imInd = 1;
                        t.failed = "Тег уже присутствует в дереве!";
                        t.repeat = true;
                        t.right = false;
                        t.namTag = t.namTag + " (повторяющийся)";
                    }

                    // Every parsed tag is recorded, including repeats.
                    Global.tags.Add(t.numTag);

                    // newStr holds what follows this tag, and becomes the sibling input.
                    newResp = newStr;
                    var respchild = "";
                    var respnextbrother = "";
                    var flagConstructed = EMWCheckKNew2018.Functions.HexStringToBitString(t.numTag);
                    root.AddChild(t);
                    // For a constructed tag, the value becomes the child input and the remainder
                    // becomes the sibling input. The new child is the last entry in root.Children,
                    // so the recursion attaches nested tags to it.
                    if (flagConstructed[2] == '1')
                    {
                        respchild = t.valTag;
                        respnextbrother = newResp;
                        if (respchild != "")
                        {
                            createAll(respchild, root.Children[root.Children.Count - 1]);
                        }
                        if (respnextbrother != "")
                        {
                            createAll(respnextbrother, root);
                        }
                    }
                    else
                    {
                        // A primitive tag has no nested content, so only the remainder is parsed,
                        // as further siblings under root.
                        respchild = newResp;
                        if (respchild != "")
                        {
                            createAll(respchild, root);
                        }
                    }
                }
            }
            catch
            {
                var t = new RecordTag();
                t.isEmpty = false;
                t.namTag = "Unknown";
                t.valTag = newResp;
                t.imInd = 1;
                root.AddChild(t);
            }
        }

        /// <summary>
        /// Splits a template whose value holds data without their own tags. Each piece is cut out
        /// and given a synthetic tag and length, so RecordTag can parse and name it. A command
        /// other than the three cases gives a root with no children.
        /// </summary>
        private void createRoot80(string resp, string com)
        {
            string newResp, newStr;
            var t = new RecordTag(resp, rid, null, Global.dictTableTEmv, false, out newStr);
            if (t.namTag == "Unknown Tag Name")
            {
                t = new RecordTag(resp, rid, null, Global.dictTableTT, false, out newStr);
            }

            newResp = t.valTag;

            root = new TreeNode<RecordTag>(t);
            var len = "";
            switch (com)
            {
                case "GPO":
                    // The first 4 hex characters are wrapped as 8202 + value, and the rest of the
                    // value goes under 94.
                    t = new RecordTag("8202" + Global.SubstringN(newResp, 0, 4), rid, null, Global.dictTableTEmv,
                        false,
                        out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("8202" + Global.SubstringN(newResp, 0, 4), rid, null, Global.dictTableTT,
                            false,
                            out newStr);
                    }

                    newResp = Global.SubstringN(newResp, 4);
                    root.AddChild(t);

                    // Builds the length byte from the remaining character count. Example: 16
                    // characters → 8 bytes → "8" → padded to "08".
                    len = EMWCheckKNew2018.Functions.IntToHexString(newResp.Length / 2);
                    if (len.Length % 2 != 0)
                    {
                        len = "0" + len;
                    }

                    t = new RecordTag("94" + len + newResp, rid, null, Global.dictTableTEmv, false, out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("94" + len + newResp, rid, null, Global.dictTableTT, false, out newStr);
                    }

                    root.AddChild(t);

                    break;
                case "INTERNALAUTHENTICATE":
                    // The whole value goes under 9F4B, reusing the root tag's length string
                    // because the value is unchanged.
                    len = t.lenTag;
                    t = new RecordTag("9F4B" + len + newResp, rid, null, Global.dictTableTEmv, false, out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("9F4B" + len + newResp, rid, null, Global.dictTableTT, false, out newStr);
                    }

                    root.AddChild(t);
                    break;
                case "GENERATEAC":
                    // Fixed widths in order: 2 characters under 9F27, 4 under 9F36 and 16 under
                    // 9F26, each with its length byte written in. Whatever remains goes under 9F10
                    // with a computed length.
                    t = new RecordTag("9F27" + "01" + Global.SubstringN(newResp, 0, 2), rid, null, Global.dictTableTEmv,
                        false,
                        out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("9F27" + "01" + Global.SubstringN(newResp, 0, 2), rid, null, Global.dictTableTT,
                            false,
                            out newStr);
                    }

                    newResp = Global.SubstringN(newResp, 2);
                    root.AddChild(t);

                    t = new RecordTag("9F36" + "02" + Global.SubstringN(newResp, 0, 4), rid, null, Global.dictTableTEmv,
                        false,
                        out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("9F36" + "02" + Global.SubstringN(newResp, 0, 4), rid, null, Global.dictTableTT,
                            false,
                            out newStr);
                    }

                    newResp = Global.SubstringN(newResp, 4);
                    root.AddChild(t);

                    t = new RecordTag("9F26" + "08" + Global.SubstringN(newResp, 0, 16), rid, null, Global.dictTableTEmv,
                        false,
                        out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("9F26" + "08" + Global.SubstringN(newResp, 0, 16), rid, null, Global.dictTableTT,
                            false,
                            out newStr);
                    }

                    newResp = Global.SubstringN(newResp, 16);
                    root.AddChild(t);

                    len = EMWCheckKNew2018.Functions.IntToHexString(newResp.Length / 2);
                    if (len.Length % 2 != 0)
                    {
                        len = "0" + len;
                    }

                    t = new RecordTag("9F10" + len + newResp, rid, null, Global.dictTableTEmv, false,
                        out newStr);
                    if (t.namTag == "Unknown Tag Name")
                    {
                        t = new RecordTag("9F10" + len + newResp, rid, null, Global.dictTableTT, false,
                            out newStr);
                    }

                    root.AddChild(t);

                    break;
            }
        }

        /// <summary>
        /// Splits a READRECORD entry into fixed fields: entry length, position, comparison block
        /// length and block count. These are followed by that many blocks of the block length, a
        /// check type and two action bytes. The block length and the count drive the loop. Example:
        /// length byte 04 and count 02 give ofs 8 characters and two blocks.
        /// </summary>
        private void createRRMIR(string newResp)
        {
            RecordTag t;
            t = new RecordTag(newResp, "Read Record Profile Selection Entry", "b");

            root = new TreeNode<RecordTag>(t);
            t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Entry Length", "b");
            newResp = Global.SubstringN(newResp, 2);
            root.AddChild(t);

            t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Position in GPO Command Data", "b");
            newResp = Global.SubstringN(newResp, 2);
            root.AddChild(t);

            t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Comparison Block Length", "b");
            // ofs is the block length converted to hex characters.
            var ofs = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(newResp, 0, 2)) * 2;
            newResp = Global.SubstringN(newResp, 2);
            root.AddChild(t);

            t = new RecordTag(Global.SubstringN(newResp, 0, 2), "Number of Comparison Blocks", "b");
            var num = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(newResp, 0, 2));
            newResp = Global.SubstringN(newResp, 2);
            root.AddChild(t);

            // The first block is labelled as the bit mask, and label numbering starts at 0. A
            // count of 0 adds no blocks.
            for (var i = 0; i < num; i++)
            {
                if (i == 0)
                {
                    t = new RecordTag(Global.SubstringN(newResp, 0, ofs),
                        "Comparison Block №" + i.ToString() + " (Bit Mask)", "b");
                }
                else
                {
                    t = new RecordTag(Global.SubstringN(newResp, 0, ofs),
                        "Comparison Block №" + i.ToString(), "b");
                }

                newResp = Global.SubstringN(newResp, ofs);
                root.AddChild(t);
            }

            var str = "Check Type ";
            // Codes 00, 01 and 02 are named; any other value is labelled Unknown but still kept.
            switch (Global.SubstringN(newResp, 0, 2))
            {
                case "00":
                    str += "(Match)";
                    break;
                case "01":
                    str += "(Less Than)";
                    break;
                case "02":
                    str += "(Greater Than)";
                    break;
                default:
                    str += "(Unknown)";
                    break;
            }

            t = new RecordTag(Global.SubstringN(newResp, 0, 2), str, "b");
            newResp = Global.SubstringN(newResp, 2);
            root.AddChild(t);


            str = "Positive Action ";
            // 7F is checked first. Otherwise the leading bit of the byte picks the label: 0 for a
            // profile id, 1 for a skip count. Example: 85 starts with bit 1, so it reads as a skip
            // count; 05 reads as a profile id.
            if (Global.SubstringN(newResp, 0, 2) == "7F")
            {
                str += "(Transaction failure)";
            }
            else if (EMWCheckKNew2018.Functions.HexStringToBitString(Global.SubstringN(newResp, 0, 2))[0] == '0')
            {
                str += "(Profile ID)";
            }
            else
            {
                str += "(Number of Profile Selection Entries to Skip)";
            }

            t = new RecordTag(Global.SubstringN(newResp, 0, 2), str, "b");
            newResp = Global.SubstringN(newResp, 2);
            root.AddChild(t);


            str = "Negative Action ";
            if (Global.SubstringN(newResp, 0, 2) == "7F")
            {
                str += "(Transaction failure)";
            }
            else if (EMWCheckKNew2018.Functions.HexStringToBitString(Global.SubstringN(newResp, 0, 2))[0] == '0')
            {
                str += "(Profile ID)";
            }
            else
            {
                str += "(Number of Profile Selection Entries to Skip)";
            }

            // The negative action is the last field, and newResp is not advanced after it, so
            // trailing characters are not shown.
            t = new RecordTag(Global.SubstringN(newResp, 0, 2), str, "b");
            root.AddChild(t);
        }

        /// <summary>
        /// Recursive parser for the two rids of the table constructor. It uses the table-aware
        /// RecordTag constructor, passing the tree root's tag number at every depth, and falls back
        /// to the two global dictionaries for names. Constructed tags recurse into their value and
        /// then the remainder; primitive tags recurse into the remainder only. Unlike createAll, it
        /// neither catches exceptions nor records tags in Global.tags.
        /// </summary>
        private void createAllVisaMIR(string newResp, TreeNode<RecordTag> root, DataTable table)
        {
            // newResp is overwritten with the text that follows this tag.
            var t = new RecordTag(newResp, this.root.Value.numTag, rid, table, out newResp);

            if (t.namTag == "Unknown Tag Name")
            {
                string r;
                // The three out values are discarded into one variable; only the returned name is
                // used.
                t.namTag = Global.findNameTag(Global.dictTableTEmv, t.numTag, rid, out r, out r, out r);
                if (t.namTag == "Unknown Tag Name")
                {
                    t.namTag = Global.findNameTag(Global.dictTableTT, t.numTag, rid, out r, out r, out r);
                }
            }

            root.AddChild(t);

            var respchild = "";
            var respnextbrother = "";
            // Only these two rids continue the recursion; with any other rid the single tag is
            // added and parsing stops.
            switch (rid)
            {
                case "A000000003":
                case "A000000658":
                    var flagConstructed = EMWCheckKNew2018.Functions.HexStringToBitString(t.numTag);
                    if (flagConstructed[2] == '1')
                    {
                        respchild = t.valTag;
                        respnextbrother = newResp;
                        if (respchild != "")
                        {
                            createAllVisaMIR(respchild, root.Children[root.Children.Count - 1], table);
                        }
                        if (respnextbrother != "")
                        {
                            createAllVisaMIR(respnextbrother, root, table);
                        }
                    }
                    else
                    {
                        respchild = newResp;
                        if (respchild != "")
                        {
                            createAllVisaMIR(respchild, root, table);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns the first tag whose number equals num. It checks root, then each subtree depth
        /// first in child order. On a miss it returns a RecordTag that did not match, so callers
        /// test numTag rather than null.
        /// </summary>
        public RecordTag findTag(string num)
        {
            var t = new RecordTag();
            
            if (root.Value.numTag != num)
            {
                for (var i = 0; i < root.Children.Count; i++)
                {
                    t = findTNTag(num, root.Children[i]);
                    if (t.numTag == num)
                    {
                        return t;
                    }
                }
            }
            else
            {
                t = root.Value;
            }

            return t;
        }

        /// <summary>
        /// Depth-first search of one subtree: the node itself first, then its children in order,
        /// stopping at the first match. A miss returns the last child's miss result or a fresh
        /// RecordTag.
        /// </summary>
        private RecordTag findTNTag(string num, TreeNode<RecordTag> root)
        {
            var t = new RecordTag();
            // A leaf only tests itself.
            if (!root.HasChild)
            {
                if (root.Value.numTag == num)
                {
                    t = root.Value;
                }

                return t;
            }

            if (root.Value.numTag == num)
            {
                t = root.Value;
                return t;
            }

            for (var i = 0; i < root.Children.Count; i++)
            {
                t = findTNTag(num, root.Children[i]);
                if (t.numTag == num)
                {
                    return t;
                }
            }

            return t;
        }

        /// <summary>
        /// Same search as findTag but by name, returning the node. The Value null test skips the
        /// empty nodes returned on a miss.
        /// </summary>
        public TreeNode<RecordTag> findForNameTag(string name)
        {
            // Placeholder returned when no node matches.
            var node = new TreeNode<RecordTag>();
            if (root.Value.namTag != name)
            {
                for (var i = 0; i < root.Children.Count; i++)
                {
                    node = findnameR(name, root.Children[i]);
                    if (node.Value != null && node.Value.namTag == name)
                    {
                        return node;
                    }
                }
            }
            else
            {
                node = root;
            }

            return node;
        }

        /// <summary>
        /// Recursive half of findForNameTag; a matching node is returned without searching below
        /// it.
        /// </summary>
        private TreeNode<RecordTag> findnameR(string name, TreeNode<RecordTag> root)
        {
            var node = new TreeNode<RecordTag>();
            if (!root.HasChild)
            {
                if (root.Value.namTag == name)
                {
                    node = root;
                }

                return node;
            }

            if (root.Value.namTag == name)
            {
                node = root;
                return node;
            }

            for (var i = 0; i < root.Children.Count; i++)
            {
                node = findnameR(name, root.Children[i]);
                if (node.Value != null && node.Value.namTag == name)
                {
                    return node;
                }
            }

            return node;
        }

        /// <summary>
        /// Collects every node named name below the root, in depth-first child order; the root
        /// itself is not tested.
        /// </summary>
        public List<TreeNode<RecordTag>> findTagsForName(string name)
        {
            var lt = new List<TreeNode<RecordTag>>();
            for (var i = 0; i < root.Children.Count; i++)
            {
                lt.AddRange(findTagsnameR(name, root.Children[i]));
            }

            return lt;
        }

        /// <summary>
        /// A matching node is added and its children are not searched, so a matching descendant of
        /// a matching node is left out.
        /// </summary>
        private List<TreeNode<RecordTag>> findTagsnameR(string name, TreeNode<RecordTag> root)
        {
            var lt = new List<TreeNode<RecordTag>>();
            if (!root.HasChild)
            {
                if (root.Value.namTag == name)
                {
                    lt.Add(root);
                }

                return lt;
            }

            if (root.Value.namTag == name)
            {
                lt.Add(root);
                return lt;
            }

            for (var i = 0; i < root.Children.Count; i++)
            {
                lt.AddRange(findTagsnameR(name, root.Children[i]));
            }

            return lt;
        }
    }
}
