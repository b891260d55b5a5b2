/*
 * Tree view control that adds the 0x80 window style bit when its native window is created.
 */
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    public class MyTreeView : TreeView
    {

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myParams = base.CreateParams;
                // The OR keeps every style bit the base class set and only adds this one.
                myParams.Style |= 0x80;
                return myParams;
            }
        }
    }
}
