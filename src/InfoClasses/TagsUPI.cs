/*
 * Sends one GetData command for each tag in a fixed list, in list order, and builds a tree from
 * each response whose status word is "9000". The constructor does all the work. It hands back a
 * fresh root with one child per successful read, plus the command and status word of every
 * request.
 */
using System;
using EMVCheckKNew2018.Tree;
using System.Collections.Generic;
using EMVCheckKNew2018;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018.InfoClasses {
    public class TagsUPI {

        public List<String> listNow;
        readonly List<String> tagsUPI = new List<string>() { "9F68", "5F28", "9F13", "9F17", "9F36", "9F4F", "9F51", "9F52", "9F53", "9F54", "9F56", "9F57", "9F58", "9F59", "9F72", "9F73", "9F75" }; 

        SmartCard cardReader;
        public TagsUPI(SmartCard cardReader, selApp selAid, out TreeNode<RecordTag> root, out List<String> coms, out List<String> sws) {
            this.cardReader = cardReader;
            root = new TreeNode<RecordTag>();
            coms = new List<string>();
            sws = new List<string>();
            listNow = tagsUPI;
            if (listNow != null) {
                String resp;
                String sw;
                String com;
                foreach (String item in listNow) {
                    // coms and sws get an entry for every tag, failed reads included, so index i
                    // in both lists matches tagsUPI[i].
                    resp = cardReader.GetData(item, out sw, out com);
                    coms.Add(com);
                    sws.Add(sw);
                    Logs.writeLog("GetData", com, sw, resp, Tagging.tag(com, 45, sw));
                    if (sw == "9000") {
                        CreateTree tree = new CreateTree(resp, Global.SubstringN(selAid.aid, 0, 10));
                        root.AddChild(tree.root);
                    }
                }
            }
        }
    }
}
