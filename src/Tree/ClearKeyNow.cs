/*
 * Holds one named set of key values and options in public fields. The constructor copies its
 * eleven arguments without checking them.
 */
using System;
using System.Windows.Forms;

using EMVCheckKNew2018.InfoClasses;
using EMWCheckKNew2018;
using static EMWCheckKNew2018.Functions;
using static EMWCheckKNew2018.Operations;
using static EMWCheckKNew2018.Program;
using static EMVCheckKNew2018.Global;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018.Tree {
    public class ClearKeyNow {
        public String name;
        public String bin;
        public Boolean mkKey;
        public String option;
        public String keyAC;
        public String keyMAC;
        public String keyENC;
        public String keyIDN;
        public String keyDCVV;
        public String keyCVK;
        public String keyPVK;
        /// <summary>
        /// Taken from Global.macLen when the object is created, before the constructor body runs,
        /// and not passed as an argument. Reassigning Global.macLen afterwards does not change
        /// objects already built.
        /// </summary>
        public String macLen = Global.macLen;
        public ClearKeyNow(String name, String bin, Boolean mkKey, String option, String keyAC, String keyMAC, String keyENC, String keyIDN, String keyDCVV, String keyCVK, String keyPVK) {
            this.name = name;
            this.bin = bin;
            this.mkKey = mkKey;
            this.option = option;
            this.keyAC = keyAC;
            this.keyMAC = keyMAC;
            this.keyENC = keyENC;
            this.keyIDN = keyIDN;
            this.keyDCVV = keyDCVV;
            this.keyCVK = keyCVK;
            this.keyPVK = keyPVK;
        }
    }
}
