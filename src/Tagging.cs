/*
 * Turns hex record values and command strings into Windows Forms TreeNode trees for display. The
 * first tag overload decodes one record against an XML layout read from Xml\Tags\<tag number>.xml
 * under the current directory. It walks the layout's Byte elements in order and hands each slice
 * of the value to analysisBit2 or analysisHex2. tagOld walks the same files but threads one bit
 * string through analysisBit and analysisHex via out parameters. For D5 a layout is first written
 * to D5.xml from D5All.xml, and the D5.xml and 9F10.xml files are deleted before either method
 * returns; decoding 9F10 also stores pieces of the value in Global.CVR, Global.CVN,
 * Global.Counters and Global.algInd. The string overload labels the fields of a command hex
 * string, and cvmCodeSup tests a rule code against bits of a capabilities value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Management;
using System.Configuration.Install;
using System.Collections;
using EMWCheckKNew2018;
using EMVCheckKNew2018;
using EMVCheckKNew2018.Tree;


namespace EMVCheckKNew2018
{
    [Serializable()]
    public static class Tagging
    {

        /// <summary>
        /// Builds the decoding tree for one record: a header node is chosen first, then each pass
        /// of the while loop cuts the next slice of the value into pieces sized by the layout's
        /// Byte elements, in file order, each piece becoming a "Байт" node with its bit or value
        /// breakdown underneath. The result is null whenever the header ends with no children, so
        /// callers must accept a null return. pay selects the D5 layout and is passed, with tagD5,
        /// to tag9F10.
        /// </summary>
        public static TreeNode tag(RecordTag inTag, string pay, RecordTag tagD5)
        {
            // parentNodePad is subtracted from the label width of 15 and raised by 2 around each
            // nested analysis call, so deeper labels are padded narrower; every +2 below is paired
            // with a -2, bringing it back to 0 after each Byte element.
            int parentNodePad = 0;
            // These four flags mark which named 9F10 field the current Byte element is; each is
            // recomputed whenever a Name attribute is read and is consulted only in the branch
            // where the element has both a Name and a Length.
            bool cvr = false; ;
            bool cvn = false;
            bool plain = false;
            bool alid = false;

            // Only built for 9F10; its payTag, payTagEm and verTag values choose the header text
            // below, so it must be non-null whenever numTag is "9F10".
            tag9F10 iadFormat = null;
            if (inTag.numTag == "9F10")
            {
                iadFormat = new tag9F10(inTag.valTag, pay, tagD5);
            }

            TreeNode tagR = null;
            // valI is the slice decoded in the current loop pass and left holds what later passes
            // will take; the initial "0000" is always replaced by one of the branches below.
            string valI = "0000";
            string left;

            // For 8E the first 16 hex characters (8 bytes) are skipped and the rest is decoded
            // four hex characters (2 bytes) per pass: with 16 characters followed by "11112222",
            // the first pass gets "1111" and left keeps "2222" for the second pass.
            if (inTag.numTag == "8E")
            {
                left = Global.SubstringN(inTag.valTag, 16);
                valI = Global.SubstringN(left, 0, 4);
                if (left.Length > 4)
                {
                    // When the part after the skipped prefix is four characters or fewer, left
                    // empties and only one pass runs.
                    left = Global.SubstringN(left, 4);
                }
                else { left = ""; }
            }
            else
            {
                // Any other tag is decoded in one pass over its whole value; the empty left makes
                // the loop end after that pass.
                valI = inTag.valTag;
                left = "";
            }

            if (inTag.numTag == "9F10")
            {
                // payTagEm is appended in parentheses only when it differs from payTag.
                if (iadFormat.payTag == iadFormat.payTagEm)
                {
                    tagR = new TreeNode("Разбор тега: " + iadFormat.payTag + "-" + iadFormat.verTag);
                }
                else
                {
                    tagR = new TreeNode("Разбор тега: " + iadFormat.payTag + "-" + iadFormat.verTag + "(" + iadFormat.payTagEm + ")");
                }
                // The two checks below overwrite the header chosen above, so "Unknown" or "CPA"
                // replaces the application and version text.
                if (iadFormat.payTag == "Unknown")
                {
                    tagR = new TreeNode("Unknown app");
                }
                if (iadFormat.payTag == "CPA")
                {
                    tagR = new TreeNode("CPA is not supported now");
                }
            }
            else if (inTag.numTag == "D5")
            {
                // The D5 header shows the raw value; the layout it is decoded with is prepared
                // from D5All.xml just below.
                tagR = new TreeNode("Разбор тега: " + inTag.valTag);
                if (File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5All.xml"))
                {
                    XDocument xmlFile = XDocument.Load(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5All.xml");
                    // lenTag is compared as text with the Length attribute, so "05" and "5" do not
                    // match.
                    string len = inTag.lenTag;
                    // Every AppTag whose Pay equals pay and whose Length equals lenTag is written
                    // out as D5.xml. When several match, each Save overwrites the file and the
                    // last match wins; with no match no D5.xml is written, and the decoding step
                    // below finds no layout for D5.
                    foreach (var els in xmlFile.Elements("MetaData").Elements("AppTag"))
                    {
                        if (els.Attribute("Pay").Value == pay)
                        {
                            if (els.Attribute("Length").Value == len)
                            {
                                // The new root carries the Value text "Application Control
                                // (Contact)", which the namTag check in the loop must find, so D5
                                // records only decode when their namTag is exactly that text.
                                XDocument xmlFileD5 = new XDocument();
                                XElement metadataD5 = new XElement("MetaData");
                                XAttribute attributeD5 = new XAttribute("Tag", "D5");
                                metadataD5.Add(attributeD5);
                                attributeD5 = new XAttribute("Value", "Application Control (Contact)");
                                metadataD5.Add(attributeD5);
                                // An AppTag without Byte children writes nothing, so the record
                                // falls through to the missing-layout case.
                                if (els.Elements("Byte").Count() > 0)
                                {
                                    foreach (var ell in els.Elements("Byte"))
                                    {
                                        // LINQ to XML clones an element that already has a parent
                                        // when it is added elsewhere, so the loaded D5All.xml tree
                                        // is left as it was.
                                        metadataD5.Add(ell);
                                    }
                                    xmlFileD5.Add(metadataD5);
                                    // Saved under the name the generic lookup below builds from
                                    // numTag, which is how the D5 branch feeds the common decoding
                                    // path.
                                    xmlFileD5.Save(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5.xml");
                                }
                            }
                        }
                    }
                }
            }

            else
            {
                // This exact text is what the missing-layout branch tests, so a tag with no layout
                // file returns null instead of a bare header.
                tagR = new TreeNode("Разбор тега:");
            }
            // The path is built from Directory.GetCurrentDirectory(), not the executable's folder,
            // so the result depends on the process working directory.
            if (File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\" + inTag.numTag + ".xml"))
            {


                //analysis mechanism new
                while (valI != "")
                {
                    // tagRA collects the nodes of one pass and tagRB those of one Byte element;
                    // both start null each pass, so a pass whose layout name does not match adds
                    // nothing to tagR.
                    TreeNode tagRA = null;
                    TreeNode tagRB = null;
                    // The layout is reloaded on every pass, so for 8E each 2-byte chunk is decoded
                    // against a fresh copy of the same file.
                    XDocument xmlFile = XDocument.Load(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\" + inTag.numTag + ".xml");
                    // MetaData must carry a Value attribute, otherwise .Value throws
                    // NullReferenceException; its text must equal namTag exactly or this pass
                    // decodes nothing.
                    var currTag = xmlFile.Element("MetaData").Attribute("Value").Value;
                    string valNow = null;
                    if (currTag != null && currTag == inTag.namTag)
                    {
                        // The pass node shows the whole slice being decoded, spaced by
                        // addSpaceToHex.
                        tagRA = new TreeNode("Hex - " + Global.addSpaceToHex(valI));
                        if (xmlFile.Element("MetaData").Elements("Byte").Count() > 0)
                        {
                            // k is the 1-based byte position in the slice. A multi-byte element
                            // moves it to its last byte inside the branch, and the k++ at the end
                            // of the loop body moves past it: k = 3 with Length "2" labels "Байт 3
                            // - 4", k becomes 4, then 5 for the next element.
                            int k = 1;
                            foreach (var el in xmlFile.Element("MetaData").Elements("Byte"))
                            {
                                // Once the slice is used up, the remaining Byte elements produce
                                // no nodes, though k still counts them.
                                if (valI != "")
                                {
                                    string elName = null;
                                    string elLen = null;
                                    // Name and Length are read only for 9F10. For every other tag
                                    // elName and elLen stay null, so each Byte element there takes
                                    // exactly one byte and shows no name, whatever attributes the
                                    // file gives it.
                                    if (inTag.numTag == "9F10")
                                    {
                                        foreach (var atr in el.Attributes())
                                        {
                                            if (atr.Name == "Name")
                                            {
                                                elName = atr.Value;
                                                if (inTag.numTag == "9F10")
                                                {
                                                    // Each of the four checks below resets its flag when
                                                    // the name differs, so after a Name attribute at
                                                    // most one flag is true, the one matching this
                                                    // element.
                                                    if (elName == "Card Verification Results")
                                                    {
                                                        cvr = true;
                                                    }
                                                    else
                                                    {
                                                        cvr = false;
                                                    }
                                                }
                                                if (inTag.numTag == "9F10")
                                                {
                                                    if (elName == "Cryptogram Version Number")
                                                    {
                                                        cvn = true;
                                                    }
                                                    else
                                                    {
                                                        cvn = false;
                                                    }
                                                }
                                                if (inTag.numTag == "9F10")
                                                {
                                                    if (elName == "Plaintext/Encrypted Counters")
                                                    {
                                                        plain = true;
                                                    }
                                                    else
                                                    {
                                                        plain = false;
                                                    }
                                                }
                                                if (inTag.numTag == "9F10")
                                                {
                                                    if (elName == "Algorithm Identifier")
                                                    {
                                                        alid = true;
                                                    }
                                                    else
                                                    {
                                                        alid = false;
                                                    }
                                                }
                                            }
                                            // Length is a decimal count of bytes, later multiplied
                                            // by 2 to get hex characters.
                                            if (atr.Name == "Length")
                                            {
                                                elLen = atr.Value;
                                                if (inTag.numTag == "9F10")
                                                {
                                                    // "8/16" becomes 16 when at least 32 hex characters
                                                    // (16 bytes) remain and 8 otherwise: with 40
                                                    // characters left elLen becomes "16", with 24 it
                                                    // becomes "8". Any other form containing '/' is kept
                                                    // as is and makes Convert.ToInt32 throw a
                                                    // FormatException further down.
                                                    if (elLen.Contains('/') && elLen == "8/16")
                                                    {
                                                        if (valI.Length >= 32)
                                                        {
                                                            elLen = Global.SubstringN(elLen, elLen.IndexOf('/') + 1);
                                                        }
                                                        else
                                                        {
                                                            elLen = Global.SubstringN(elLen, 0, elLen.IndexOf('/'));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Elements without a name get a plain "Байт" label; with no
                                    // Length they take one byte.
                                    if (elName == null)
                                    {
                                        if (elLen == null)
                                        {
                                            // The label is padded to 15 - parentNodePad characters
                                            // and the hex value right-aligned in 20, which keeps
                                            // the " : " separators in a column.
                                            tagRB = new TreeNode(("Байт " + k).PadRight(15 - parentNodePad) + " : " + Global.SubstringN(valI, 0, 2).PadLeft(20));
                                            // valNow holds exactly the hex this element consumed
                                            // and is what the bit or value analysis below decodes.
                                            valNow = Global.SubstringN(valI, 0, 2);
                                            // With two or fewer characters left, valI is set to ""
                                            // so the outer loops see the slice as used up.
                                            if (valI.Length > 2)
                                            {
                                                valI = Global.SubstringN(valI, 2);
                                            }
                                            else { valI = ""; }
                                        }
                                        else
                                        {
                                            string Num;
                                            // The test holds only for a Length of 1, which gives a
                                            // single number; otherwise the label shows the byte
                                            // range and k jumps to its last byte.
                                            if (k + Convert.ToInt32(elLen) - 1 == k)
                                            {
                                                Num = k.ToString();
                                            }
                                            else
                                            {
                                                Num = k + " - " + (k + Convert.ToInt32(elLen) - 1);
                                                k = k + Convert.ToInt32(elLen) - 1;
                                            }
                                            // Length*2 hex characters form the field; if fewer
                                            // remain, whatever is left is shown.
                                            tagRB = new TreeNode(("Байт " + Num).PadRight(15 - parentNodePad) + " : " + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2).PadLeft(20));
                                            valNow = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                            // The field is cut off the front of valI, or valI
                                            // empties when nothing would remain after it.
                                            if (valI.Length > Convert.ToInt32(elLen) * 2)
                                            {
                                                valI = Global.SubstringN(valI, Convert.ToInt32(elLen) * 2);
                                            }
                                            else { valI = ""; }
                                        }
                                    }
                                    else
                                    {
                                        if (elLen == null)
                                        {
                                            // A named single-byte element appends " - " and the
                                            // name to the same label layout.
                                            tagRB = new TreeNode(("Байт " + k).PadRight(15 - parentNodePad) + " : " + Global.SubstringN(valI, 0, 2).PadLeft(20) + " - " + elName);
                                            valNow = Global.SubstringN(valI, 0, 2);
                                            if (valI.Length > 2)
                                            {
                                                valI = Global.SubstringN(valI, 2);
                                            }
                                            else { valI = ""; }
                                        }
                                        else
                                        {
                                            string Num;
                                            if (k + Convert.ToInt32(elLen) - 1 == k)
                                            {
                                                Num = k.ToString();
                                            }
                                            else
                                            {
                                                Num = k + " - " + (k + Convert.ToInt32(elLen) - 1);
                                                k = k + Convert.ToInt32(elLen) - 1;
                                            }
                                            // A named element of Length bytes: the label, then the
                                            // captured globals, then valNow, all read from the
                                            // same front of valI before it is shortened.
                                            tagRB = new TreeNode(("Байт " + Num).PadRight(15 - parentNodePad) + " : " + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2).PadLeft(20) + " - " + elName);
                                            // When this element is the CVR, a RecordTag for it is
                                            // stored in Global.CVR. For two of the listed
                                            // Global.rid values it is parsed by the RecordTag
                                            // constructor; for the other four it is filled field
                                            // by field with numTag "00" and a fixed name. A
                                            // Global.rid not listed here leaves Global.CVR as it
                                            // was.
                                            if (cvr == true)
                                            {
                                                string inputCVR = null;
                                                string tagName;
                                                switch (Global.rid)
                                                {
                                                    case "A000000004":
                                                        // The input string is "9F52", the two-character
                                                        // Length and the field's hex: Length "5" and bytes
                                                        // "0102030405" give "9F52050102030405", which the
                                                        // constructor reads with Global.rid and
                                                        // Global.dictTableTEmv.
                                                        inputCVR = "9F52" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        Global.CVR = new RecordTag(inputCVR, Global.rid, null, Global.dictTableTEmv, false, out tagName);
                                                        break;
                                                    case "A000000658":
                                                        inputCVR = "9F52" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        Global.CVR = new RecordTag(inputCVR, Global.rid, null, Global.dictTableTEmv, false, out tagName);
                                                        break;
                                                    case "A000000003":
                                                        inputCVR = "00" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        // Built directly instead of parsed; valTag holds the
                                                        // same Length*2 hex characters as the tree node and
                                                        // lenTag the Length padded with '0' to two
                                                        // characters.
                                                        RecordTag newCVR = new RecordTag();
                                                        newCVR.imInd = 0;
                                                        newCVR.right = true;
                                                        newCVR.numTag = "00";
                                                        newCVR.lenTag = elLen.PadLeft(2, '0');
                                                        newCVR.valTag = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        newCVR.namTag = "Card Verification Results";
                                                        newCVR.isEmpty = false;
                                                        Global.CVR = newCVR;
                                                        break;
                                                    case "A000000025":
                                                        inputCVR = "00" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        RecordTag newCVR2 = new RecordTag();
                                                        newCVR2.imInd = 0;
                                                        newCVR2.right = true;
                                                        newCVR2.numTag = "00";
                                                        newCVR2.lenTag = elLen.PadLeft(2, '0');
                                                        newCVR2.valTag = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        newCVR2.namTag = "Card Verification Results";
                                                        newCVR2.isEmpty = false;
                                                        Global.CVR = newCVR2;
                                                        break;
                                                    case "A000000029":
                                                        inputCVR = "00" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        RecordTag newCVR3 = new RecordTag();
                                                        newCVR3.imInd = 0;
                                                        newCVR3.right = true;
                                                        newCVR3.numTag = "00";
                                                        newCVR3.lenTag = elLen.PadLeft(2, '0');
                                                        newCVR3.valTag = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        newCVR3.namTag = "Card Verification Results";
                                                        newCVR3.isEmpty = false;
                                                        Global.CVR = newCVR3;
                                                        break;
                                                    case "A000000333":
                                                        inputCVR = "00" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        RecordTag newCVR4 = new RecordTag();
                                                        newCVR4.imInd = 0;
                                                        newCVR4.right = true;
                                                        newCVR4.numTag = "00";
                                                        newCVR4.lenTag = elLen.PadLeft(2, '0');
                                                        newCVR4.valTag = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                                        newCVR4.namTag = "Card Verification Results";
                                                        newCVR4.isEmpty = false;
                                                        Global.CVR = newCVR4;
                                                        break;
                                                }
                                            }
                                            // CVN is stored with the same shape as the directly
                                            // built CVR records, so later readers can treat them
                                            // alike.
                                            if (cvn == true)
                                            {
                                                Global.CVN = new RecordTag
                                                {
                                                    imInd = 0,
                                                    right = true,
                                                    numTag = "00",
                                                    lenTag = elLen.PadLeft(2, '0'),
                                                    valTag = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2),
                                                    namTag = "Cryptogram Version Number",
                                                    isEmpty = false
                                                };
                                            }
                                            // Counters may be overwritten later in the same pass
                                            // by the leftover Issuer Discretionary Data.
                                            if (plain == true)
                                            {
                                                Global.Counters = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                            }
                                            // algInd keeps the raw hex of this field.
                                            if (alid == true)
                                            {
                                                Global.algInd = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                            }
                                            // Taken after the globals, from the same start of
                                            // valI, so the node, the globals and the analysis all
                                            // see the same bytes.
                                            valNow = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                            if (valI.Length > Convert.ToInt32(elLen) * 2)
                                            {
                                                valI = Global.SubstringN(valI, Convert.ToInt32(elLen) * 2);
                                            }
                                            else { valI = ""; }
                                        }
                                    }
                                    // Every Byte element that is reached must have a Format
                                    // attribute, or .Value throws. A Format other than Binary or
                                    // Hex goes to default, where tagRB is never added, so the
                                    // bytes it consumed do not appear in the tree.
                                    var typeVal = el.Attribute("Format").Value;
                                    switch (typeVal)
                                    {
                                        // Binary needs Bit children. Without them an error node
                                        // naming the layout file takes the place of this element's
                                        // node.
                                        case "Binary":
                                            // The bits sit one level below the byte node, so the
                                            // pad is raised by 2 only for the analysisBit2 call.
                                            if (el.Elements("Bit").Count() > 0)
                                            {
                                                parentNodePad = parentNodePad + 2;
                                                analysisBit2(tagRB, el, valNow, parentNodePad);
                                                tagRA.Nodes.Add(tagRB);
                                                parentNodePad = parentNodePad - 2;
                                            }
                                            else
                                            { tagRB = new TreeNode("Неверный формат файла \"" + inTag.numTag + ".xml\""); tagRA.Nodes.Add(tagRB); }
                                            break;
                                        case "Hex":
                                            // Hex with Value children matches the whole valNow as
                                            // one value. Without them the element must list ByteI
                                            // children, each decoding one byte of valNow.
                                            if (el.Elements("Value").Count() > 0)
                                            {
                                                parentNodePad = parentNodePad + 2;
                                                analysisHex2(tagRB, el, valNow, parentNodePad);
                                                parentNodePad = parentNodePad - 2;
                                            }
                                            else //case some byte to be analisised -> another Nord <ByteI>
                                            {
                                                // Neither Value nor ByteI children: an error node
                                                // replaces tagRB, and it is still added after the
                                                // if-else.
                                                if (el.Elements("ByteI").Count() > 0)
                                                {
                                                    // r is a 1-based character index stepped by 2, so
                                                    // r-1 is the 0-based start of the next byte: with
                                                    // valNow "1A2B" the first ByteI reads "1A" from
                                                    // index 0 and the second "2B" from index 2. byteNo
                                                    // numbers the ByteI nodes from 1 within this
                                                    // element.
                                                    int r = 1;
                                                    TreeNode tagRC = new TreeNode();
                                                    int byteNo = 1;
                                                    foreach (var byteIElement in el.Elements("ByteI"))
                                                    {
                                                        // This +2 and the -2 at the end of the loop body
                                                        // bracket each ByteI label; the inner +2/-2 indents
                                                        // its bit or value nodes one level further.
                                                        parentNodePad = parentNodePad + 2;
                                                        tagRC = new TreeNode(("Байт " + byteNo).PadRight(15 - parentNodePad) + " : " + Global.SubstringN(valNow, r - 1, 2).PadLeft(20));
                                                        var byteIFormat = byteIElement.Attribute("Format").Value;
                                                        // A ByteI whose Format is neither Binary nor Hex, or
                                                        // a Binary one without Bit children, still gets its
                                                        // label node, just with no children.
                                                        switch (byteIFormat)
                                                        {
                                                            case "Binary":
                                                                if (byteIElement.Elements("Bit").Count() > 0)
                                                                {
                                                                    parentNodePad = parentNodePad + 2;
                                                                    analysisBit2(tagRC, byteIElement, Global.SubstringN(valNow, r - 1, 2), parentNodePad);
                                                                    parentNodePad = parentNodePad - 2;
                                                                }
                                                                break;
                                                            case "Hex":
                                                                parentNodePad = parentNodePad + 2;
                                                                analysisHex2(tagRC, byteIElement, Global.SubstringN(valNow, r - 1, 2), parentNodePad);
                                                                parentNodePad = parentNodePad - 2;
                                                                break;
                                                        }
                                                        byteNo++;
                                                        // Each ByteI node is attached under this element's
                                                        // node, which is added to tagRA once the loop is
                                                        // done.
                                                        tagRB.Nodes.Add(tagRC);
                                                        // Two hex characters per ByteI, matching the
                                                        // two-character slices read above.
                                                        r++; r++;
                                                        parentNodePad = parentNodePad - 2;
                                                    }
                                                }
                                                else
                                                { tagRB = new TreeNode("Неверный формат файла \"" + inTag.numTag + ".xml\""); }
                                            }
                                            // Added for every Hex outcome, including the error
                                            // node.
                                            tagRA.Nodes.Add(tagRB);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                // k advances even for elements skipped after the slice ran out.
                                k++;
                            }
                            // Hex left after the last Byte element is shown as Issuer
                            // Discretionary Data and replaces Global.Counters, including a value
                            // set from the counters field: a 20-character value whose layout
                            // covers 7 bytes leaves 6 characters here.
                            if (valI != "" && tagRA != null)
                            {
                                TreeNode tagC = new TreeNode("");
                                tagC = new TreeNode("Issuer Discretionary Data: " + valI);
                                Global.Counters = valI;
                                tagRA.Nodes.Add(tagC);
                            }
                        }
                        else
                        { tagRA = new TreeNode("Неверный формат файла \"" + inTag.numTag + ".xml\""); }
                    }
                    else if (valI != "" && pay == "Visa" && tagRA != null)
                    {
                        TreeNode tagC = new TreeNode("");
                        tagC = new TreeNode("Issuer Discretionary Data: " + valI);
                        Global.Counters = valI;
                        tagRA.Nodes.Add(tagC);
                    }
                    // Refills valI from the next four characters of left (8E) or clears it. This
                    // runs on every pass whatever the pass did, so the loop ends once left is
                    // empty even when a pass decoded nothing.
                    if (left != "")
                    {
                        valI = Global.SubstringN(left, 0, 4);
                        if (left.Length > 4)
                        {
                            left = Global.SubstringN(left, 4);
                        }
                        else { left = ""; }
                    }
                    else
                    {
                        valI = "";
                    }
                    // tagRA is null only when the layout name did not match namTag.
                    if (tagRA != null)
                    {
                        tagR.Nodes.Add(tagRA);
                    }
                }
            }
            else if (tagR.Text == "Разбор тега:")
            { tagR = null; }
            // The per-call files are removed whether or not decoding produced anything, so D5.xml
            // is rebuilt on each D5 call and 9F10.xml must exist again before the next 9F10
            // decode. An exception earlier in the method skips this cleanup.
            if ((inTag.numTag == "9F10") && File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\9F10.xml"))
            { File.Delete(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\9F10.xml"); }
            if ((inTag.numTag == "D5") && File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5.xml"))
            { File.Delete(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5.xml"); }
            // A header without children is never returned, so a 9F10 or D5 header alone also
            // becomes null.
            if (tagR != null)
            {
                if (tagR.Nodes.Count == 0)
                { tagR = null; }
            }
            return tagR;
        }

        /// <summary>
        /// Decodes the bits of one byte group. valNow is turned into a bit string and each Bit
        /// element takes the next bits from the left; its Values are matched against them, and each
        /// match adds a labelled node under tagR. i is the bit number shown in labels, starting at
        /// 8 for the leftmost bit.
        /// </summary>
        private static void analysisBit2(TreeNode tagR, XElement xByte, string valNow, int pad)
        {
            int i = 8;
            // bS shrinks from the front as Bit elements consume it; fields beyond its end read
            // from an empty string.
            string bS = EMWCheckKNew2018.Functions.HexStringToBitString(valNow);
            foreach (var bitElement in xByte.Elements("Bit"))
            {
                string curVal = "";
                // The field width comes from the Number text: one character such as "8" means one
                // bit, anything longer is read as "from-to".
                int lenBit = bitElement.Attribute("Number").Value.Length;
                if (lenBit == 1)
                {
                    // A single-bit field takes the first character of bS, and bS empties once its
                    // last bit is taken.
                    curVal = Global.SubstringN(bS, 0, lenBit);
                    if (bS.Length > lenBit)
                    {
                        bS = Global.SubstringN(bS, lenBit);
                    }
                    else { bS = ""; }
                }
                else if (lenBit > 1)
                {
                    string numBit = bitElement.Attribute("Number").Value;
                    // from is parsed before '-' and to after it, and the field is from - to + 1
                    // bits wide: "8-5" takes 4 bits, "6-4" takes 3.
                    int from = Convert.ToInt32(Global.SubstringN(numBit, 0, numBit.IndexOf('-')));
                    int to = Convert.ToInt32(Global.SubstringN(numBit, numBit.IndexOf('-') + 1));
                    // Number must contain '-' here; from and to must be decimal integers, or
                    // Convert.ToInt32 throws.
                    curVal = Global.SubstringN(bS, 0, from - to + 1);
                    if (bS.Length > from - to + 1)
                    {
                        bS = Global.SubstringN(bS, from - to + 1);
                    }
                    else { bS = ""; }
                }

                // Every Value that matches adds its own node, so overlapping entries can each be
                // shown; when none matches, one "Нет описания в файле" node with the raw bits is
                // added.
                bool valueFound = false;
                foreach (var valueElement in bitElement.Elements("Value"))
                {
                    // A Value without '-' is an exact bit pattern; one with '-' is an inclusive
                    // range.
                    if (valueElement.Attribute("Value").Value.IndexOf("-") == -1)
                    {
                        // Exact matching compares the bit text itself, so "01" in the file matches
                        // a two-bit field holding 0 then 1, but "1" does not.
                        if (curVal == valueElement.Attribute("Value").Value)
                        {
                            valueFound = true;
                            TreeNode tagRRR;
                            if (curVal.Length == 1)
                            {
                                tagRRR = new TreeNode(("Бит " + i).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            }
                            else
                            {
                                // Multi-bit labels run from i down to i - width + 1 and then move
                                // i to that low end; the i-- after the Value loop steps to the
                                // next bit. With i = 8 and field "8-7" holding "10", the label is
                                // "Бит 8 - 7", i becomes 7, then 6.
                                tagRRR = new TreeNode(("Бит " + i + " - " + (i - curVal.Length + 1)).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                                // This adjustment happens once per matching Value, so the bit
                                // number that follows depends on how many entries matched.
                                i = i - curVal.Length + 1;
                            }
                            tagR.Nodes.Add(tagRRR);
                        }
                    }
                    else //processing diapason  20 000005
                    {
                        TreeNode tagRRR;
                        // Range bounds are bit strings on either side of '-'. Each bound and
                        // curVal go through BitStringToHexString and HexStringToInt, and curVal
                        // matches when its number lies between the two, inclusive.
                        int fromVal = EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(Global.SubstringN(valueElement.Attribute("Value").Value, 0, valueElement.Attribute("Value").Value.IndexOf("-"))));
                        int toVal = EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(Global.SubstringN(valueElement.Attribute("Value").Value, valueElement.Attribute("Value").Value.IndexOf("-") + 1)));
                        if ((EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(curVal)) >= fromVal && EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(curVal)) <= toVal))
                        {
                            valueFound = true;
                            if (curVal.Length == 1)
                            {
                                tagRRR = new TreeNode(("Бит " + i).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            }
                            else
                            {
                                tagRRR = new TreeNode(("Бит " + i + " - " + (i - curVal.Length + 1)).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                                i = i - curVal.Length + 1;
                            }
                            tagR.Nodes.Add(tagRRR);
                        }
                    }
                }
                // The fallback label pads the raw bits to 8 characters instead of using the bit
                // number.
                if (!valueFound)
                {
                    TreeNode tagRRR = new TreeNode((curVal).PadRight(8) + " - Нет описания в файле");
                    tagR.Nodes.Add(tagRRR);
                }
                // One step per Bit element, on top of any range adjustment above.
                i--;
            }
        }

        /// <summary>
        /// Decodes a byte group as one hex value matched against the element's Value entries. The
        /// byte count comes from Number: "a-b" gives b - a + 1 ("3-4" gives 2), text from '/' on in
        /// b is dropped ("5-12/16" gives 8), and a Number without '-' gives 1.
        /// </summary>
        private static void analysisHex2(TreeNode tagR, XElement xByte, string valNow, int pad)
        {
            int i = 1;
            bool valueFound = false;
            int lenVal;
            // The hex is turned into bits and back so the field can be cut by bit count, 8 per
            // byte.
            string bS = EMWCheckKNew2018.Functions.HexStringToBitString(valNow);
            // Both ends of the Number range must be decimal integers, or Convert.ToInt32 throws.
            if (xByte.Attribute("Number").Value.Contains('-'))
            {
                int firstByte = Convert.ToInt32(Global.SubstringN(xByte.Attribute("Number").Value, 0, xByte.Attribute("Number").Value.IndexOf('-')));
                string lastText = Global.SubstringN(xByte.Attribute("Number").Value, xByte.Attribute("Number").Value.IndexOf('-') + 1);
                if (lastText.Contains('/'))
                {
                    lastText = Global.SubstringN(lastText, 0, lastText.IndexOf('/'));
                }
                int lastByte = Convert.ToInt32(lastText);
                lenVal = (lastByte - firstByte) + 1;
            }
            else
            {
                lenVal = 1;
            }
            // curVal is the hex of the first 8*lenVal bits, left-padded with '0' to 2*lenVal
            // characters: with lenVal 2, a converted value of "1A" becomes "001A".
            string curVal = EMWCheckKNew2018.Functions.BitStringToHexString(Global.SubstringN(bS, 0, 8 * lenVal)).PadLeft(lenVal * 2, '0');
            // bS keeps the bits beyond this field; it is read only to decide when to stop scanning
            // Values.
            if (bS.Length > 8 * lenVal)
            {
                bS = Global.SubstringN(bS, 8 * lenVal);
            }
            else { bS = ""; }
            // Values are tried in file order, so when the scan stops at the first match, the
            // earlier entry wins.
            foreach (var valueElement in xByte.Elements("Value"))
            {
                if (valueElement.Attribute("Value").Value.IndexOf("-") == -1)
                {
                    // The comparison is plain text, so the width and letter case of the Value in
                    // the file must match curVal.
                    if (curVal == valueElement.Attribute("Value").Value)
                    {
                        valueFound = true;
                        TreeNode tagRRR;
                        if (curVal.Length == 2)
                        {
                            tagRRR = new TreeNode(("Байт " + i).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                        }
                        else
                        {
                            // Multi-byte labels number bytes within this field, from i = 1 to i +
                            // length - 1, and move i to the last of them.
                            tagRRR = new TreeNode(("Байт " + i + " - " + (i + curVal.Length / 2 - 1)).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            i = i + curVal.Length / 2 - 1;
                        }
                        tagR.Nodes.Add(tagRRR);
                        // When the field used all of valNow, the first matching Value ends the
                        // scan; with bits left over, later matches are added as well.
                        if (bS == "")
                        {
                            break;
                        }
                    }
                }
                else //processing -> means <Value> only one  C0-FF 
                {
                    TreeNode tagRRR;
                    // Range bounds are hex text such as "C0-FF". A bound that converts to -1 makes
                    // the entry match every value.
                    int fromVal = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(valueElement.Attribute("Value").Value, 0, valueElement.Attribute("Value").Value.IndexOf("-")));
                    int toVal = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(valueElement.Attribute("Value").Value, valueElement.Attribute("Value").Value.IndexOf("-") + 1));
                    // Otherwise curVal matches when its integer lies between the bounds,
                    // inclusive: "D5" against "C0-FF" matches.
                    if ((EMWCheckKNew2018.Functions.HexStringToInt(curVal) >= fromVal && EMWCheckKNew2018.Functions.HexStringToInt(curVal) <= toVal) || (fromVal == -1 || toVal == -1))
                    {
                        valueFound = true;
                        if (curVal.Length == 2)
                        {
                            tagRRR = new TreeNode(("Байт " + i).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                        }
                        else
                        {
                            tagRRR = new TreeNode(("Байт " + i + " - " + (i + curVal.Length / 2 - 1)).PadRight(15 - pad) + " : " + curVal.PadLeft(20) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            i = i + curVal.Length / 2 - 1;
                        }
                        tagR.Nodes.Add(tagRRR);
                        if (bS == "")
                        {
                            break;
                        }
                    }
                }
            }
            // No Value matched: one node with curVal padded to 8 characters and the "not
            // described" text is added.
            if (!valueFound)
            {
                TreeNode tagRRR = new TreeNode((curVal).PadRight(8) + " - Нет описания в файле");
                tagR.Nodes.Add(tagRRR);
            }
        }

        /// <summary>
        /// Follows the same header choice, D5 preparation, 8E chunking and cleanup as tag, but
        /// decodes bytes differently. Name and Length are read for every tag, and each pass
        /// converts its slice to one bit string that analysisBit and analysisHex consume through
        /// their out parameters. Labels use fixed pad widths, Global.algInd is not set, and
        /// Global.CVR is always parsed from a "9F52" string.
        /// </summary>
        public static TreeNode tagOld(RecordTag inTag, string pay, RecordTag tagD5)
        {
            bool cvr = false; ;
            bool cvn = false;
            bool plain = false;

            tag9F10 iadFormat = null;
            if (inTag.numTag == "9F10")
            {
                iadFormat = new tag9F10(inTag.valTag, pay, tagD5);
            }

            TreeNode tagR = null;
            // Same slicing as in tag: for 8E the first 16 hex characters are skipped and
            // 4-character chunks follow, one per pass; any other tag is one pass over its whole
            // value.
            string valI = "0000";
            string left;

            // After this point left drives the loop exactly as in tag, so a pass always ends with
            // valI refilled from left or cleared.
            if (inTag.numTag == "8E")
            {
                left = Global.SubstringN(inTag.valTag, 16);
                valI = Global.SubstringN(left, 0, 4);
                if (left.Length > 4)
                {
                    left = Global.SubstringN(left, 4);
                }
                else { left = ""; }
            }
            else
            {
                valI = inTag.valTag;
                left = "";
            }

            if (inTag.numTag == "9F10")
            {
                if (iadFormat.payTag == iadFormat.payTagEm)
                {
                    tagR = new TreeNode("Разбор тега: " + iadFormat.payTag + "-" + iadFormat.verTag);
                }
                else
                {
                    tagR = new TreeNode("Разбор тега: " + iadFormat.payTag + "-" + iadFormat.verTag + "(" + iadFormat.payTagEm + ")");
                }
                if (iadFormat.payTag == "Unknown")
                {
                    tagR = new TreeNode("Unknown app");
                }
                if (iadFormat.payTag == "CPA")
                {
                    tagR = new TreeNode("CPA is not supported now");
                }
            }
            else if (inTag.numTag == "D5")
            {
                // D5 writes D5.xml from the AppTag elements of D5All.xml whose Pay and Length
                // match, the last match winning, as in tag.
                tagR = new TreeNode("Разбор тега: " + inTag.valTag);
                if (File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5All.xml"))
                {
                    XDocument xmlFile = XDocument.Load(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5All.xml");
                    string len = inTag.lenTag;
                    foreach (var els in xmlFile.Elements("MetaData").Elements("AppTag"))
                    {
                        if (els.Attribute("Pay").Value == pay)
                        {
                            if (els.Attribute("Length").Value == len)
                            {
                                XDocument xmlFileD5 = new XDocument();
                                XElement metadataD5 = new XElement("MetaData");
                                XAttribute attributeD5 = new XAttribute("Tag", "D5");
                                metadataD5.Add(attributeD5);
                                attributeD5 = new XAttribute("Value", "Application Control (Contact)");
                                metadataD5.Add(attributeD5);
                                if (els.Elements("Byte").Count() > 0)
                                {
                                    foreach (var ell in els.Elements("Byte"))
                                    {
                                        metadataD5.Add(ell);
                                    }
                                    xmlFileD5.Add(metadataD5);
                                    xmlFileD5.Save(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5.xml");
                                }
                            }
                        }
                    }
                }
            }

            else
            {
                tagR = new TreeNode("Разбор тега:");
            }

            // The layout lookup depends on the current directory, as in tag.
            if (File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\" + inTag.numTag + ".xml"))
            {

                //first analisys mechanism
                while (valI != "")
                {
                    TreeNode tagRA = null;
                    TreeNode tagRB = null;
                    // bitsLeft is filled once per pass from the whole slice and shared by all Byte
                    // elements, so each analysis call starts where the previous one stopped rather
                    // than at its own element's hex. valI and bitsLeft stay in step only when each
                    // element's Bit or Value definitions use exactly its bytes.
                    string bitsLeft = Functions.HexStringToBitString(valI);
                    XDocument xmlFile = XDocument.Load(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\" + inTag.numTag + ".xml");
                    var currTag = xmlFile.Element("MetaData").Attribute("Value").Value;
                    // If the layout name does not match, valI is cleared here, and the refill from
                    // left below still decides whether another pass runs.
                    if (currTag == inTag.namTag && currTag != null)
                    {
                        tagRA = new TreeNode("Hex - " + Global.addSpaceToHex(valI));
                        if (xmlFile.Element("MetaData").Elements("Byte").Count() > 0)
                        {
                            int k = 1;
                            foreach (var el in xmlFile.Element("MetaData").Elements("Byte"))
                            {
                                string elName = null;
                                string elLen = null;
                                // Name and Length attributes are read for every tag, and the four
                                // flags are set only for 9F10 names.
                                foreach (var atr in el.Attributes())
                                {
                                    if (atr.Name == "Name")
                                    {
                                        elName = atr.Value;
                                        if (inTag.numTag == "9F10")
                                        {
                                            if (elName == "Card Verification Results")
                                            {
                                                cvr = true;
                                            }
                                            else
                                            {
                                                cvr = false;
                                            }
                                        }
                                        if (inTag.numTag == "9F10")
                                        {
                                            if (elName == "Cryptogram Version Number")
                                            {
                                                cvn = true;
                                            }
                                            else
                                            {
                                                cvn = false;
                                            }
                                        }
                                        if (inTag.numTag == "9F10")
                                        {
                                            if (elName == "Plaintext/Encrypted Counters")
                                            {
                                                plain = true;
                                            }
                                            else
                                            {
                                                plain = false;
                                            }
                                        }
                                    }
                                    // Length is used as written, with no handling for '/', so it
                                    // must be a plain integer for Convert.ToInt32.
                                    if (atr.Name == "Length")
                                    {
                                        elLen = atr.Value;
                                    }
                                }
                                if (elName == null)
                                {
                                    if (elLen == null)
                                    {
                                        // Fixed widths: the byte number is padded to 7 and the
                                        // value to 8, independent of nesting depth.
                                        tagRB = new TreeNode("Байт " + k.ToString().PadLeft(7) + " : " + Global.SubstringN(valI, 0, 2).PadLeft(8));
                                        if (valI.Length > 2)
                                        {
                                            valI = Global.SubstringN(valI, 2);
                                        }
                                        else { valI = ""; }
                                    }
                                    else
                                    {
                                        string Num;
                                        if (k + Convert.ToInt32(elLen) - 1 == k)
                                        {
                                            Num = k.ToString().PadLeft(7);
                                        }
                                        else
                                        {
                                            // Range labels pad each end to two characters, so
                                            // Length "2" at k = 3 reads " 3 -  4".
                                            Num = k.ToString().PadLeft(2) + " - " + (k + Convert.ToInt32(elLen) - 1).ToString().PadLeft(2); ;
                                            k = k + Convert.ToInt32(elLen) - 1;
                                        }
                                        tagRB = new TreeNode("Байт " + Num + " : " + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2).PadLeft(8));
                                        if (valI.Length > Convert.ToInt32(elLen) * 2)
                                        {
                                            valI = Global.SubstringN(valI, Convert.ToInt32(elLen) * 2);
                                        }
                                        else { valI = ""; }
                                    }
                                }
                                else
                                {
                                    if (elLen == null)
                                    {
                                        tagRB = new TreeNode("Байт " + k.ToString().PadLeft(7) + " : " + Global.SubstringN(valI, 0, 2).PadLeft(8) + " - " + elName);
                                        if (valI.Length > 2)
                                        {
                                            valI = Global.SubstringN(valI, 2);
                                        }
                                        else { valI = ""; }
                                    }
                                    else
                                    {
                                        string Num;
                                        if (k + Convert.ToInt32(elLen) - 1 == k)
                                        {
                                            Num = k.ToString().PadLeft(7);
                                        }
                                        else
                                        {
                                            Num = k.ToString().PadLeft(2) + " - " + (k + Convert.ToInt32(elLen) - 1).ToString().PadLeft(2); ;
                                            k = k + Convert.ToInt32(elLen) - 1;
                                        }
                                        tagRB = new TreeNode("Байт " + Num + " : " + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2).PadLeft(8) + " - " + elName);
                                        // Unlike tag, the CVR is always parsed through the
                                        // RecordTag constructor with Global.rid and
                                        // Global.dictTableTEmv, whatever Global.rid holds.
                                        if (cvr == true)
                                        {
                                            // "9F52", the two-character Length and the field's
                                            // hex; Length "4" and "0A0B0C0D" give
                                            // "9F52040A0B0C0D".
                                            string inputCVR = "9F52" + elLen.PadLeft(2, '0') + Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                            string tagName;
                                            Global.CVR = new RecordTag(inputCVR, Global.rid, null, Global.dictTableTEmv, false, out tagName);
                                        }
                                        if (cvn == true)
                                        {
                                            Global.CVN = new RecordTag
                                            {
                                                imInd = 0,
                                                right = true,
                                                numTag = "00",
                                                lenTag = elLen.PadLeft(2, '0'),
                                                valTag = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2),
                                                namTag = "Cryptogram Version Number",
                                                isEmpty = false
                                            };
                                        }
                                        if (plain == true)
                                        {
                                            Global.Counters = Global.SubstringN(valI, 0, Convert.ToInt32(elLen) * 2);
                                        }
                                        if (valI.Length > Convert.ToInt32(elLen) * 2)
                                        {
                                            valI = Global.SubstringN(valI, Convert.ToInt32(elLen) * 2);
                                        }
                                        else { valI = ""; }
                                    }
                                }
                                // Every reached Byte element needs a Format attribute; any Format
                                // other than Binary or Hex adds no node for the element.
                                var typeVal = el.Attribute("Format").Value;
                                switch (typeVal)
                                {
                                    case "Binary":
                                        if (el.Elements("Bit").Count() > 0)
                                        {
                                            // analysisBit decodes from the front of bitsLeft and
                                            // hands back the unused bits, which the next element
                                            // starts from.
                                            analysisBit(tagRB, el, bitsLeft, out bitsLeft);
                                            tagRA.Nodes.Add(tagRB);
                                        }
                                        else
                                        { tagRB = new TreeNode("Неверный формат файла \"" + inTag.numTag + ".xml\""); tagRA.Nodes.Add(tagRB); }
                                        break;
                                    case "Hex":
                                        if (el.Elements("Value").Count() > 0)
                                        {
                                            // analysisHex takes the bytes named by the element's
                                            // Number from bitsLeft and returns the rest the same
                                            // way.
                                            analysisHex(tagRB, el, bitsLeft, out bitsLeft);
                                        }
                                        else
                                        {
                                            //case some byte to be analisised -> another Nord <ByteI>
                                            if (el.Elements("ByteI").Count() > 0)
                                            {
                                                // r numbers ByteI nodes from 1 within this element.
                                                int r = 1;
                                                TreeNode tagRC = new TreeNode();
                                                foreach (var byteIElement in el.Elements("ByteI"))
                                                {
                                                    // The label shows the first 8 bits of bitsLeft as
                                                    // hex, read before this ByteI's analysis consumes
                                                    // them.
                                                    tagRC = new TreeNode("Байт " + r.ToString().PadLeft(7) + " : " + Functions.BitStringToHexString(Global.SubstringN(bitsLeft, 0, 8)));
                                                    var byteIFormat = byteIElement.Attribute("Format").Value;
                                                    switch (byteIFormat)
                                                    {
                                                        case "Binary":
                                                            if (byteIElement.Elements("Bit").Count() > 0)
                                                            {
                                                                analysisBit(tagRC, byteIElement, bitsLeft, out bitsLeft);
                                                            }
                                                            break;
                                                        case "Hex":
                                                            analysisHex(tagRC, byteIElement, bitsLeft, out bitsLeft);
                                                            break;
                                                    }
                                                    // Each ByteI node hangs under the element node,
                                                    // which is added to tagRA after this block.
                                                    tagRB.Nodes.Add(tagRC);
                                                    r++;
                                                }
                                            }
                                            else
                                            { tagRA = new TreeNode("Неверный формат файла \"" + inTag.numTag + ".xml\""); tagR.Nodes.Add(tagRA); }
                                        }
                                        tagRA.Nodes.Add(tagRB);
                                        break;
                                    default:
                                        break;
                                }

                                k++;
                            }
                        }
                        else
                        { tagRA = new TreeNode("Неверный формат файла \"" + inTag.numTag + ".xml\""); }
                    }
                    else
                    {
                        valI = "";
                    }
                    // For pay "Visa" only, bits left after all Byte elements are shown in hex as
                    // "Remainder" and saved to Global.Counters; other pay values leave them out of
                    // the tree and the global.
                    if (bitsLeft != "" && pay == "Visa" && tagRA != null)
                    {
                        TreeNode tagC = new TreeNode("");
                        tagC = new TreeNode("Remainder: " + Functions.BitStringToHexString(bitsLeft));
                        Global.Counters = Functions.BitStringToHexString(bitsLeft);
                        tagRA.Nodes.Add(tagC);
                    }
                    // Next 8E chunk or end of the loop, exactly as in tag.
                    if (left != "")
                    {
                        valI = Global.SubstringN(left, 0, 4);
                        if (left.Length > 4)
                        {
                            left = Global.SubstringN(left, 4);
                        }
                        else { left = ""; }
                    }
                    else
                    {
                        valI = "";
                    }
                    if (tagRA != null)
                    {
                        tagR.Nodes.Add(tagRA);
                    }
                }
            }
            else if (tagR.Text == "Разбор тега:")
            { tagR = null; }
            if ((inTag.numTag == "9F10") && File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\9F10.xml"))
            { File.Delete(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\9F10.xml"); }
            if ((inTag.numTag == "D5") && File.Exists(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5.xml"))
            { File.Delete(Directory.GetCurrentDirectory() + "\\Xml\\Tags\\D5.xml"); }
            // A header with no children is dropped, so null is returned for anything not decoded.
            if (tagR != null)
            {
                if (tagR.Nodes.Count == 0)
                { tagR = null; }
            }
            return tagR;
        }

        /// <summary>
        /// Same bit matching as analysisBit2, but valTag is the shared bit string of the whole
        /// pass: bits are taken from its front, and val returns what is left so the caller
        /// continues after them. With 16 bits in and Bit elements covering 8, val holds the last 8.
        /// </summary>
        private static void analysisBit(TreeNode tagR, XElement xByte, string valTag, out string val)
        {
            int i = 8;
            foreach (var bitElement in xByte.Elements("Bit"))
            {
                string curVal = "";
                int lenBit = bitElement.Attribute("Number").Value.Length;
                if (lenBit == 1)
                {
                    // A single-character Number takes one bit; valTag empties once its last bit is
                    // taken.
                    curVal = Global.SubstringN(valTag, 0, lenBit);
                    if (valTag.Length > lenBit)
                    {
                        valTag = Global.SubstringN(valTag, lenBit);
                    }
                    else { valTag = ""; }
                }
                else if (lenBit > 1)
                {
                    string numBit = bitElement.Attribute("Number").Value;
                    int from = Convert.ToInt32(Global.SubstringN(numBit, 0, numBit.IndexOf('-')));
                    int to = Convert.ToInt32(Global.SubstringN(numBit, numBit.IndexOf('-') + 1));
                    // A "from-to" Number takes from - to + 1 bits, so "4-1" takes 4 bits off the
                    // front.
                    curVal = Global.SubstringN(valTag, 0, from - to + 1);
                    if (valTag.Length > from - to + 1)
                    {
                        valTag = Global.SubstringN(valTag, from - to + 1);
                    }
                    else { valTag = ""; }
                }

                bool valueFound = false;
                // As in analysisBit2, each matching Value adds a node and no match adds the
                // fallback node.
                foreach (var valueElement in bitElement.Elements("Value"))
                {
                    if (valueElement.Attribute("Value").Value.IndexOf("-") == -1)
                    {
                        if (curVal == valueElement.Attribute("Value").Value)
                        {
                            valueFound = true;
                            TreeNode tagRRR;
                            if (curVal.Length == 1)
                            {
                                tagRRR = new TreeNode("Бит  " + i.ToString().PadLeft(5) + " : " + curVal.PadLeft(8) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            }
                            else
                            {
                                // Range labels run from i down to i - width + 1, and i moves to
                                // the low end before the i-- at the end of the element.
                                tagRRR = new TreeNode("Бит  " + i + " - " + (i - curVal.Length + 1) + " : " + curVal.PadLeft(8) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                                i = i - curVal.Length + 1;
                            }
                            tagR.Nodes.Add(tagRRR);
                        }
                    }
                    else //processing diapason  20 000005
                    {
                        TreeNode tagRRR;
                        // Bit-string bounds and curVal are compared as integers via hex, inclusive
                        // on both ends.
                        int fromVal = Functions.HexStringToInt(Functions.BitStringToHexString(Global.SubstringN(valueElement.Attribute("Value").Value, 0, valueElement.Attribute("Value").Value.IndexOf("-"))));
                        int toVal = Functions.HexStringToInt(Functions.BitStringToHexString(Global.SubstringN(valueElement.Attribute("Value").Value, valueElement.Attribute("Value").Value.IndexOf("-") + 1)));
                        if ((Functions.HexStringToInt(Functions.BitStringToHexString(curVal)) >= fromVal && Functions.HexStringToInt(Functions.BitStringToHexString(curVal)) <= toVal))
                        {
                            valueFound = true;
                            if (curVal.Length == 1)
                            {
                                tagRRR = new TreeNode("Бит  " + i.ToString().PadLeft(5) + " : " + curVal.PadLeft(8) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            }
                            else
                            {
                                tagRRR = new TreeNode("Бит  " + i + " - " + (i - curVal.Length + 1) + " : " + curVal.PadLeft(8) + " - " +
                                valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                                i = i - curVal.Length + 1;
                            }
                            tagR.Nodes.Add(tagRRR);
                        }
                    }
                }
                // The fallback node shows only the raw bits padded to 8 characters.
                if (!valueFound)
                {
                    TreeNode tagRRR = new TreeNode((curVal).PadRight(8) + " - Нет описания в файле");
                    tagR.Nodes.Add(tagRRR);
                }
                i--;
            }
            // Handed back whether or not anything matched; with no Bit elements val equals valTag
            // unchanged.
            val = valTag;

        }

        /// <summary>
        /// Takes 8*lenVal bits from the front of the shared bit string, matches their hex against
        /// the Value entries, and returns the remaining bits in val. lenVal comes from Number as in
        /// analysisHex2. Unlike analysisHex2, every matching Value adds a node and the scan never
        /// stops early.
        /// </summary>
        private static void analysisHex(TreeNode tagR, XElement xByte, string valTag, out string val)
        {
            int i = 1;
            bool valueFound = false;
            int lenVal;
            if (xByte.Attribute("Number").Value.Contains('-'))
            {
                int firstByte = Convert.ToInt32(Global.SubstringN(xByte.Attribute("Number").Value, 0, xByte.Attribute("Number").Value.IndexOf('-')));
                string lastText = Global.SubstringN(xByte.Attribute("Number").Value, xByte.Attribute("Number").Value.IndexOf('-') + 1);
                if (lastText.Contains('/'))
                {
                    lastText = Global.SubstringN(lastText, 0, lastText.IndexOf('/'));
                }
                int lastByte = Convert.ToInt32(lastText);
                lenVal = (lastByte - firstByte) + 1;
            }
            else
            {
                lenVal = 1;
            }
            // With lenVal 1 and valTag "0001101011111111", curVal is the hex of "00011010" padded
            // to two characters, and the other eight bits go back through val.
            string curVal = Functions.BitStringToHexString(Global.SubstringN(valTag, 0, 8 * lenVal)).PadLeft(lenVal * 2, '0');
            if (valTag.Length > 8 * lenVal)
            {
                valTag = Global.SubstringN(valTag, 8 * lenVal);
            }
            else { valTag = ""; }
            // Values are tried in file order and all matches are shown.
            foreach (var valueElement in xByte.Elements("Value"))
            {
                if (valueElement.Attribute("Value").Value.IndexOf("-") == -1)
                {
                    if (curVal == valueElement.Attribute("Value").Value)
                    {
                        valueFound = true;
                        TreeNode tagRRR;
                        if (curVal.Length == 2)
                        {
                            tagRRR = new TreeNode("Байт " + i.ToString().PadLeft(7) + " : " + curVal.PadLeft(8) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                        }
                        else
                        {
                            tagRRR = new TreeNode("Байт " + i.ToString().PadLeft(2) + " - " + (i + curVal.Length / 2 - 1).ToString().PadLeft(2) + " : " + curVal.PadLeft(8) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            i = i + curVal.Length / 2 - 1;
                        }
                        tagR.Nodes.Add(tagRRR);
                    }
                }
                else //processing -> means <Value> only one  C0-FF 
                {
                    TreeNode tagRRR;
                    // Hex bounds; a bound converting to -1 makes the entry match any value, as in
                    // analysisHex2.
                    int fromVal = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(valueElement.Attribute("Value").Value, 0, valueElement.Attribute("Value").Value.IndexOf("-")));
                    int toVal = EMWCheckKNew2018.Functions.HexStringToInt(Global.SubstringN(valueElement.Attribute("Value").Value, valueElement.Attribute("Value").Value.IndexOf("-") + 1));
                    if ((EMWCheckKNew2018.Functions.HexStringToInt(curVal) >= fromVal && EMWCheckKNew2018.Functions.HexStringToInt(curVal) <= toVal) || (fromVal == -1 || toVal == -1))
                    {
                        valueFound = true;
                        if (curVal.Length == 2)
                        {
                            tagRRR = new TreeNode("Байт " + i.ToString().PadLeft(7) + " : " + curVal.PadLeft(8) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                        }
                        else
                        {
                            tagRRR = new TreeNode("Байт " + i.ToString().PadLeft(2) + " - " + (i + curVal.Length / 2 - 1).ToString().PadLeft(2) + " : " + curVal.PadLeft(8) + " - " +
                            valueElement.Value + "(" + valueElement.Attribute("Value").Value + ")");
                            i = i + curVal.Length / 2 - 1;
                        }
                        tagR.Nodes.Add(tagRRR);
                    }
                }
            }
            // No Value matched: one fallback node with curVal.
            if (!valueFound)
            {
                TreeNode tagRRR = new TreeNode((curVal).PadRight(8) + " - Нет описания в файле");
                tagR.Nodes.Add(tagRRR);
            }
            // The caller's bit string continues after this field.
            val = valTag;

        }

        /// <summary>
        /// Labels the fields of a command hex string under a "Разбор команды:" root. The first four
        /// characters give CLA and INS and choose how the rest is split; fields are cut from the
        /// front of com one at a time, each step relying on the previous one having shortened it. A
        /// CLA INS pair not listed gets only its CLA and INS nodes.
        /// </summary>
        public static TreeNode tag(string com, int pad, string sw)
        {
            TreeNode tagR = null;
            // pad is forced to 70, so every label is padded to 75 - 70 = 5 characters whatever the
            // caller passes.
            pad = 70;
            tagR = new TreeNode("Разбор команды:".PadRight(75 - pad));
            tagR.ImageIndex = 5;
            // claIns is both shown and used as the switch key, so it must be uppercase hex to hit
            // a case.
            string claIns = Global.SubstringN(com, 0, 4);
            // A com of four characters or fewer is left whole, so the following fields are read
            // from its start again.
            if (com.Length > 4)
            {
                com = Global.SubstringN(com, 4);
            }
            // CLA is the first two characters of claIns and INS the next two.
            TreeNode tagRR = new TreeNode("CLA".PadRight(75 - pad) + " = " + Global.SubstringN(claIns, 0, 2));
            tagR.ImageIndex = 5;
            tagR.Nodes.Add(tagRR);
            tagRR = new TreeNode("INS".PadRight(75 - pad) + " = " + Global.SubstringN(claIns, 2, 2));
            tagR.ImageIndex = 5;
            tagR.Nodes.Add(tagRR);
            int lenCom = 0;
            string param = "";
            string paramBits = "";
            string paramNote = "";
            // Each case reads P1 and P2 and, where present, LC, DATA and LE, in that order.
            switch (claIns)
            {
                case "00A4":
                    // P1 gets a fixed note; P2 gets a node only when it is "00" or "02", so any
                    // other P2 is not shown.
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2) + " (Select by name)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // Both SubstringN calls take the same first two characters.
                    switch (Global.SubstringN(Global.SubstringN(com, 0, 2), 0, 2))
                    {
                        case "00":
                            tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(Global.SubstringN(com, 0, 2), 0, 2) + " (First or only occurrence)");
                            tagR.ImageIndex = 5;
                            tagR.Nodes.Add(tagRR);
                            break;
                        case "02":
                            tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(Global.SubstringN(com, 0, 2), 0, 2) + " (Next occurrence)");
                            tagR.ImageIndex = 5;
                            tagR.Nodes.Add(tagRR);
                            break;
                    }
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // LC is read as a hex byte count and DATA takes 2*LC characters:
                    // "00A4040003AABBCC00" gives P1 "04", P2 "00", LC "03" (3 bytes), DATA
                    // "AABBCC" and LE "00".
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // DATA is shown even when fewer than 2*LC characters remain.
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (File name)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        // After DATA, the first two remaining characters are shown as LE.
                        com = Global.SubstringN(com, lenCom * 2);
                    }
                    tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
                case "80A8":
                    // P1 and P2 are shown raw with the same fixed note, then LC, 2*LC characters
                    // of DATA and LE, as for select.
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2) + " (all other values are RFU)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2) + " (all other values are RFU)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // LC must be two hex characters; its value sets how much of com is shown as
                    // DATA.
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (Processing Options Data Object List (PDOL) related data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, lenCom * 2);
                    }
                    tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
                // Read-record and the DC variants share the record-number P1 and the P2 check.
                case "00B2":
                case "84DC":
                case "04DC":
                case "0CDC":
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2) + " (Record number)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    string p2 = Global.SubstringN(com, 0, 2);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // maskP2 is the last three of P2's eight bits. "100" labels P1 as a record
                    // number and anything else labels P2 as SFI: "0C" gives "00001100", ending
                    // "100"; "0D" gives "101" and the SFI label.
                    string maskP2 = Global.SubstringN(Functions.HexStringToBitString(p2), 5);
                    if (maskP2 == "100")
                    {
                        tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + p2 + " (P1 is a record number)");
                        tagR.ImageIndex = 5;
                        tagR.Nodes.Add(tagRR);
                    }
                    else
                    {
                        tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + p2 + " (SFI)");
                        tagR.ImageIndex = 5;
                        tagR.Nodes.Add(tagRR);
                    }
                    // The DC variants show everything after P2 as DATA without splitting off LC;
                    // read-record shows LE.
                    if (claIns == "84DC" || claIns == "04DC" || claIns == "0CDC")
                    {
                        tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + com);
                        tagR.ImageIndex = 5;
                        tagR.Nodes.Add(tagRR);
                    }
                    else
                    {
                        tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                        tagR.ImageIndex = 5;
                        tagR.Nodes.Add(tagRR);
                    }
                    break;
                case "80CA":
                case "84DA":
                case "0CDA":
                case "04DA":
                    // P1 and P2 are shown together as one 4-character data object tag.
                    tagRR = new TreeNode("P1 P2".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 4) + " (Data object tag)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        // The 4-character P1 P2 is cut off, leaving DATA or LE at the front.
                        com = Global.SubstringN(com, 4);
                    }
                    // The DA variants show the rest as DATA; 80CA shows LE.
                    if (claIns == "84DA" || claIns == "0CDA" || claIns == "04DA")
                    {
                        tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + com);
                        tagR.ImageIndex = 5;
                        tagR.Nodes.Add(tagRR);
                    }
                    else
                    {
                        tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                        tagR.ImageIndex = 5;
                        tagR.Nodes.Add(tagRR);
                    }
                    break;
                case "80AE":
                    // P1 is kept as param for its note, which is built from its bits before the P1
                    // node is created.
                    param = Global.SubstringN(com, 0, 2);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    paramBits = Functions.HexStringToBitString(param);
                    // The first two bits choose AAC, TC, ARQC or RFU, and the fourth from the left
                    // (index 3) chooses whether CDA is requested: P1 "90" is "10010000", giving
                    // "(ARQC, CDA signature requested)", and "40" is "01000000", giving "(TC, CDA
                    // signature not requested)".
                    switch ((Global.SubstringN(paramBits, 0, 2)))
                    {
                        case "00":
                            if (Global.SubstringN(paramBits, 3, 1) == "1")
                            {
                                paramNote = " (AAC, CDA signature requested)";
                            }
                            else
                            {
                                paramNote = " (AAC, CDA signature not requested)";
                            }
                            break;
                        case "01":
                            if (Global.SubstringN(paramBits, 3, 1) == "1")
                            {
                                paramNote = " (TC, CDA signature requested)";
                            }
                            else
                            {
                                paramNote = " (TC, CDA signature not requested)";
                            }
                            break;
                        case "10":
                            if (Global.SubstringN(paramBits, 3, 1) == "1")
                            {
                                paramNote = " (ARQC, CDA signature requested)";
                            }
                            else
                            {
                                paramNote = " (ARQC, CDA signature not requested)";
                            }
                            break;
                        case "11":
                            if (Global.SubstringN(paramBits, 3, 1) == "1")
                            {
                                paramNote = " (RFU, CDA signature requested)";
                            }
                            else
                            {
                                paramNote = " (RFU, CDA signature not requested)";
                            }
                            break;
                    }
                    // paramNote stays "" when P1 is not two hex digits and no bit case matched.
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + param + paramNote);
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // LC, DATA and LE then follow the same pattern as in select.
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (Transaction-related data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, lenCom * 2);
                    }
                    tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
                // Fields are shown raw, with fixed notes on LC and DATA; DATA again takes 2*LC
                // characters.
                case "0088":
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    // LC sets the length of the authentication data shown next.
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2) + " (Length of authentication-related data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (Authentication-related data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, lenCom * 2);
                    }
                    tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
                // P1 is shown raw; P2 is annotated from its whole 8-bit pattern.
                case "0020":
                case "0C20":
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    // P2 is cut off before its note is chosen, leaving LC at the front of com.
                    param = Global.SubstringN(com, 0, 2);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    paramBits = Functions.HexStringToBitString(param);
                    // Only three exact patterns have a note: "00" gives "00000000", "80" gives
                    // "10000000" and "88" gives "10001000"; any other P2 is shown without one.
                    switch (paramBits)
                    {
                        case "00000000":
                            paramNote = " (As defined in ISO/IEC 7816-4)";
                            break;
                        case "10000000":
                            paramNote = " (Plaintext PIN)";
                            break;
                        case "10001000":
                            paramNote = " (Enciphered PIN)";
                            break;
                    }
                    tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + param + paramNote);
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    // This command ends at DATA; no LE node is added.
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (Transaction PIN Data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
                // Same layout as above without a P2 note: P1, P2, LC and 2*LC characters of DATA,
                // with no LE.
                case "8424":
                case "8C24":
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (Transaction PIN Data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
                // P1, P2, LC, DATA and LE, all shown raw apart from the fixed DATA note.
                case "0082":
                case "0C82":
                    tagRR = new TreeNode("P1".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("P2".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    lenCom = Functions.HexStringToInt(Global.SubstringN(com, 0, 2));
                    tagRR = new TreeNode("LC".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, 2);
                    }
                    tagRR = new TreeNode("DATA".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, lenCom * 2) + " (Data)");
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    if (com.Length > 2)
                    {
                        com = Global.SubstringN(com, lenCom * 2);
                    }
                    tagRR = new TreeNode("LE".PadRight(75 - pad) + " = " + Global.SubstringN(com, 0, 2));
                    tagR.ImageIndex = 5;
                    tagR.Nodes.Add(tagRR);
                    break;
            }
            // Never null: even an unlisted CLA INS pair returns the root with its CLA and INS
            // nodes.
            return tagR;
        }

        /// <summary>
        /// Returns true only when rule is one of the seven listed codes and the bits it needs are
        /// set in the second byte of tCap.valTag; any other rule returns false.
        /// </summary>
        public static bool cvmCodeSup(RecordTag tCap, string rule)
        {
            bool res = false;
            // termCapMask holds bits 8 to 15 of the value, index 0 being the most significant bit
            // of the second byte. valTag "00F800" gives "11111000". The highest index read is 4,
            // so the value must hold at least two bytes.
            string termCapMask = Global.SubstringN(Functions.HexStringToBitString(tCap.valTag), 8, 8);
            // rule is compared as a six-character bit string, so "000011" and "11" are different
            // keys.
            switch (rule)
            {


                // Each case checks one or two positions. With "11111000", "000011" needs indexes 0
                // and 2 and returns true, while "011111" needs index 4 and returns false.
                case "000001":
                    if (termCapMask[0] == '1')
                    {
                        res = true;
                    }
                    break;
                case "000010":
                    if (termCapMask[1] == '1')
                    {
                        res = true;
                    }
                    break;
                case "000011":
                    if (termCapMask[0] == '1' && termCapMask[2] == '1')
                    {
                        res = true;
                    }
                    break;
                case "000100":
                    if (termCapMask[3] == '1')
                    {
                        res = true;
                    }
                    break;
                case "000101":
                    if (termCapMask[3] == '1' && termCapMask[2] == '1')
                    {
                        res = true;
                    }
                    break;
                // "011110" needs only index 2, the same bit that "000011" and "000101" also test.
                case "011110":
                    if (termCapMask[2] == '1')
                    {
                        res = true;
                    }
                    break;
                case "011111":
                    if (termCapMask[4] == '1')
                    {
                        res = true;
                    }
                    break;
            }
            return res;
        }
    }
}
