/*
 * Models one node of a tag tree. A node can be a placeholder, a name label, a copy, a wrapped
 * response value, or the next TLV element parsed off the front of a hex string. The two parsing
 * constructors strip padding and read tag, length and value through crTag, crLen and crVal. They
 * look up the name and format in a DataTable and run verifyTag. They return the unread rest
 * through newStr, so callers can loop until it is used up. Problems are recorded in right, imInd
 * and failed.
 */
using System;
using System.Windows.Forms;

using System.Data;
using EMVCheckKNew2018.InfoClasses;
using EMWCheckKNew2018;
using static EMWCheckKNew2018.Functions;
using static EMWCheckKNew2018.Operations;
using static EMWCheckKNew2018.Program;
using static EMVCheckKNew2018.Global;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018.Tree {
    [Serializable]
    public class RecordTag {
        /// <summary>
        /// numTag, lenTag and valTag hold hex text as read, with lenTag including any long-form
        /// prefix byte. intLen is the value's byte count as a decimal string.
        /// </summary>
        public String numTag;
        public String lenTag;
        public String intLen;
        public String valTag;
        public String namTag;
        public String format;
        public String txtVal;
        public Boolean isNumT;
        public Boolean repeat;
        public Boolean right;
        public int imInd;
        public String failed;
        public Boolean isEmpty;
        public Boolean concat;
        /// <summary>
        /// Set only by the parsing constructor that takes a parent and by the copy constructor;
        /// everywhere else it stays null.
        /// </summary>
        public String numPar;
        public enum INCON { NONE = 0, ERROR = 1, WARNING = 2 }

        public RecordTag() {
            this.numTag = null;
            this.lenTag = null;
            this.intLen = null;
            this.valTag = null;       
            namTag = null;
            format = null;
            txtVal = null;
            isNumT = false;
            repeat = false;
            right = false;
            imInd = 2;
            failed = "Empty Node";
            isEmpty = true;
            concat = false;
        }
        //Для имени тэга
        public RecordTag(String name) {
            numTag = null;
            lenTag = null;
            intLen = null;
            valTag = null;
            namTag = name;
            format = "txt";
            txtVal = null;
            isNumT = false;
            repeat = false;
            right = true;
            imInd = 0;
            failed = "Name Node";
            isEmpty = false;
            concat = false;
        }
        /// <summary>
        /// Copies every field one by one, numPar included.
        /// </summary>
        public RecordTag(RecordTag temp) {
            this.numTag = temp.numTag;
            this.lenTag = temp.lenTag;
            this.intLen = temp.intLen;
            this.valTag = temp.valTag;
            this.namTag = temp.namTag;
            this.format = temp.format;
            this.txtVal = temp.txtVal;
            this.isNumT = temp.isNumT;
            this.repeat = temp.repeat;
            this.right = temp.right;
            this.imInd = temp.imInd;
            this.failed = temp.failed;
            this.isEmpty = temp.isEmpty;
            this.concat = temp.concat;
            this.numPar = temp.numPar;
        }
        //Последов цепочка тагов.
        public RecordTag(String tlv, String rid, String parent, DataTable table, Boolean hexadd, out String newStr) {
            this.failed = "";
            // Skips leading 00 and FF byte pairs but keeps at least two characters. For example,
            // "00FF9F3602..." becomes "9F3602...".
            while (tlv.Length > 2 && (SubstringN(tlv, 0, 2) == "00" || SubstringN(tlv, 0, 2) == "FF"))
                tlv = SubstringN(tlv, 2);
            String tempName;
            numPar = parent;
            // crTag and crLen each return their piece and pass back the rest, so tag, length and
            // value must be read in this order.
            numTag = crTag(tlv, out tlv);
            lenTag = crLen(tlv, out tlv, out intLen);
            // An empty lenTag means crLen had fewer than two characters to read. The sentinel
            // stored here is turned back into an empty value by verifyTag.
            if (lenTag == "") {
                this.imInd = 2;
                this.valTag = "Tag Length Not Right";
                intLen = "0";
            }
            else if (lenTag == "00") {
                this.imInd = 0;
                this.valTag = "";
                intLen = "0";
            }
            else {
                valTag = crVal(tlv, intLen, out tlv);
            }
                        
            // This branch applies only when table is the same object as Global.dictTableTT and the
            // value came back empty with imInd 1 from crLen or crVal. The failure is then cleared,
            // and valTag is taken from findNameTag's last output; in every other case that output
            // is dropped into tempName.
            if (valTag == "" && imInd==1 && table == Global.dictTableTT) {
                this.imInd = 0;
                this.failed = "";
                right = true;
                namTag = findNameTag(table, numTag, rid, out tempName, out format, out valTag);
            }
            else {
                namTag = findNameTag(table, numTag, rid, out tempName, out format, out tempName);
            }
                                                                   
            if (namTag == "Unknown Tag Name") {
                Logs.writeLog(numTag, rid, true);
                Logs.writeLog("[Unknown Tag] " + rid + ": ", numTag);               
            }
            if (format == "a" || format == "an" || format == "ans")
                this.txtVal = ByteArrayToASCII(Functions.HexStringToByteArray(valTag), tag9F11);
            else {
                this.txtVal = null;
            }
            // hexStringAdd rewrites valTag only after txtVal was decoded, so txtVal comes from the
            // value as read.
            if (hexadd) {
                valTag = hexStringAdd(valTag, format, lenTag);
            }
            this.isNumT = true;
            this.repeat = false;
            // verifyTag reads the final numTag, lenTag, valTag and failed, so it must run after
            // parsing and naming. It may also prefix namTag with "[Failed] ".
            this.right = verifyTag();
            // Leading 00 pairs are stripped first, then leading FF pairs; the next parsing call
            // strips both again before reading its tag.
            newStr = tlv;
            if (newStr.Length >= 2) {
                while (newStr.Length >= 2 && SubstringN(newStr, 0, 2) == "00")
                    newStr = SubstringN(newStr, 2);
            }
            if (newStr.Length >= 2) {
                while (newStr.Length >= 2 && SubstringN(newStr, 0, 2) == "FF")
                    newStr = SubstringN(newStr, 2);
            }
            // The final imInd depends on right alone and replaces any 2 set by the length branches
            // or by verifyTag.
            if (right) {
                imInd = 0;
            }
            else {
                imInd = 1;
            }
            
            isEmpty = false;
            concat = false;
        }
        //Подготовка тэга для ответа
        public RecordTag(String resp, String name, String format = null) {
            // Wraps a response as a value node. For example, "A1B2C3" is 3 bytes, giving lenTag
            // "03", padded to an even digit count, and intLen "3". An empty response leaves lenTag
            // null and intLen unset.
            numTag = null;
            isNumT = false;
            String hexLen;
            if (resp != null) {
                hexLen = IntToHexString(resp.Length / 2);
                if (resp.Length != 0) {
                    if (hexLen.Length % 2 != 0) {
                        hexLen = "0" + hexLen;
                    }
                    this.intLen = (resp.Length / 2).ToString();
                }
                else {
                    hexLen = null;
                }
            }
            else {
                hexLen = null;
                this.intLen = null;
            }
            this.lenTag = hexLen;
            valTag = resp;
            namTag = name;
            this.format = format;
            txtVal = null;
            repeat = false;
            right = true;
            imInd = 0;           
            failed = "";
            isEmpty = false;
            concat = false;
        }
        /// <summary>
        /// Parses like the constructor above, with three differences. It takes the name from
        /// findElement using the parent tag tagP. It takes only the format from
        /// Global.dictTableTEmv. It has no separate branch for an empty length and no hexadd step.
        /// </summary>
        public RecordTag(String str, String tagP, String rid, DataTable table, out String newStr) {
            failed = "";
            while (str.Length > 2 && (SubstringN(str, 0, 2) == "00" || SubstringN(str, 0, 2) == "FF"))
                str = SubstringN(str, 2);
            String tempName;
            numTag = crTag(str, out str);
            lenTag = crLen(str, out str, out intLen);
            if (lenTag == "00") {
                this.valTag = "";
                intLen = "0";
                this.imInd = 0;
            }
            else {
                valTag = crVal(str, intLen, out str);
            }
            namTag = findElement(table, tagP, 0, numTag, 1, 2, out tempName);
            // A template containing [XX] gets the tag text after its first byte; for example, tag
            // "9F36" fills in "36".
            if (namTag.Contains("[XX]")) {
                namTag = namTag.Replace("[XX]", SubstringN(numTag, 2));
            }
            if (namTag == "" || namTag == null) {
                namTag = "Unknown Tag Name";
                Logs.writeLog(numTag, rid, true);
                Logs.writeLog("[Unknown Tag Name] " + rid + ": ", numTag);
            }
            findNameTag(Global.dictTableTEmv, numTag, rid, out tempName, out format, out tempName);
            if (format == "a" || format == "an" || format == "ans")
                this.txtVal = ByteArrayToASCII(Functions.HexStringToByteArray(valTag), tag9F11);
            else {
                this.txtVal = null;
            }

            this.isNumT = true;
            this.repeat = false;
            this.right = verifyTag();
            newStr = str;
            if (newStr.Length >= 2) {
                while (newStr.Length >= 2 && SubstringN(newStr, 0, 2) == "00")
                    newStr = SubstringN(newStr, 2);
            }
            if (newStr.Length >= 2) {
                while (newStr.Length >= 2 && SubstringN(newStr, 0, 2) == "FF")
                    newStr = SubstringN(newStr, 2);
            }
            if (right) {
                imInd = 0;
            }
            else {
                imInd = 1;
            }
            isEmpty = false;
            concat = false;
        }
        /// <summary>
        /// Returns the new value for right and appends reasons to failed. Several cases fail: tag
        /// 5A whose value Luna rejects, a positive length with an empty value, an empty tag or
        /// length, and failed text holding crLen's message. The length sentinel alone leaves the
        /// result true.
        /// </summary>
        private Boolean verifyTag() {
            Boolean result;
            result = true;
            String fails = "";
            String tempL;
            String tempLen;
            int mLen = 0;
            if (numTag == "5A" && ! Luna(valTag)) {
                result = false;
                imInd = 1;
                namTag = "[Failed] " + namTag;
                fails = fails + "Последняя цифра ПАН не прошла проверку";
            }
            // For a long-form lenTag such as "8180", crLen reparses the length itself to get the
            // decimal count; a short form is converted directly.
            if (lenTag.Length > 2) {
                tempLen = crLen(lenTag, out tempL, out tempL);
                mLen = Convert.ToInt32( tempL);
            }
            else {
                tempLen = lenTag;
                mLen = HexStringToInt(tempLen);
            }
            
            if (valTag == "Tag Length Not Right") {
                valTag = "";
                result = true;
                imInd = 2;
                fails += "Tag Length Not Right";
            }
            if (HexStringToInt(lenTag) > 0 && valTag == "") {
                result = false;
                imInd = 1;
                fails += "Tag Value Not Right";
            }
            if (failed.Contains("Tag Length Not Right")) {
                result = false;
                imInd = 1;
            }
            if (numTag == "" || lenTag == "") {
                imInd = 1;
                result = false;
                fails += "Tag not right";
            }
            failed = failed + fails;
            return result;
        }
        /// <summary>
        /// Reads a one- to three-byte tag. If the bit string of the first byte has 11111 from index
        /// 3, a second byte follows, and a 1 at index 8 of the two-byte string adds a third. For
        /// example, "9F36..." yields "9F36". Input of two characters or fewer returns "-1".
        /// </summary>
        private String crTag(String str, out String newResp)//str HEX
        {
            String result = "";
            if (str != "" && str != null) {
                if (str.Length > 2)
                    result = SubstringN(str, 0, 2);
                else {
                    failed += " Неверный формат тега";
                    newResp = "";
                    return ("-1");
                }
                String temp = HexStringToBitString(SubstringN(str, 0, 2));
                if (SubstringN(temp, 3, 5) == "11111")
                {
                    if (str.Length >= 4)
                        result = SubstringN(str, 0, 4);
                    else {
                        failed += " Неверный формат тега";
                        newResp = "";
                        return "";
                    }
                    temp = HexStringToBitString(result);
                    if (temp[8] == '1')
                        result = SubstringN(str, 0, 6);
                }
                if (result.Length == (str).Length) {
                    newResp = "";
                }
                else {
                    newResp = SubstringN(str, (result).Length);
                }
            }
            else {
                result = "";
                newResp = "";
            }
            return (result);
        }
        /// <summary>
        /// A first byte with top bit 0 is the length itself, so "10" gives intLen "16". With top
        /// bit 1, its other seven bits count the following length bytes, so "8180" returns "8180"
        /// with intLen "128". If those bytes are missing, the node is marked failed.
        /// </summary>
        private String crLen(String str, out String newResp, out String intLen)//str HEX
        {
            String l1;
            String result = "";
            intLen = "";
            if (str != "" && str != null && str.Length >= 2) {
                l1 = SubstringN(str, 0, 2);
                result = "";
                String LL = "";
                if (HexStringToBitString(l1)[0] == '1')
                {
                    LL = (HexStringToBitString(l1));
                    LL = SubstringN(LL, 1);
                    LL = BitStringToHexString(LL);
                    result = (SubstringN(str, 2, HexStringToInt(LL) * 2));
                    if (result == "") {
                        right = false;
                        this.imInd = 1;
                        this.failed = "Tag Length Not Right";
                    }
                }
                newResp = SubstringN(str, (l1 + result).Length);
                if (result == "") {
                    intLen = HexStringToInt(l1) + "";
                }
                else {
                    intLen = HexStringToInt(result) + "";
                }
            }
            else {
                l1 = "";
                newResp = "";
            }
            return (l1 + result);
        }
        /// <summary>
        /// Takes len bytes, len*2 hex characters, as the value and passes back the rest. If the
        /// input is too short, the value is empty, the node is marked failed, and the whole input
        /// is returned unconsumed.
        /// </summary>
        private String crVal(String str, String len, out String newResp) {
            if (str != "" && str != null) {
                if ((Convert.ToInt32(len)) * 2 <= str.Length) {
                    newResp = SubstringN(str, Convert.ToInt32(len) * 2);
                    return (SubstringN(str, 0, Convert.ToInt32(len) * 2));
                }
                else {
                    newResp = str;
                    imInd = 1;
                    this.failed = "Tag Length not right";
                    right = false;
                    str = "";
                    return str;
                }
            }
            else {
                str = "";
                newResp = "";
                imInd = 1;
                this.failed = "Tag Length not right";
                right = false;
                return str;
            }
        }
    }
}
