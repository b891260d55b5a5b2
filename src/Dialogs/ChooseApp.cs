/*
 * Shows a modal list and stores the picked index in n. Both public constructors turn their input
 * into display strings and call the private one, which fills the list, checks the choice on OK and
 * lets a double-click act as OK. For selApp items each line is aid, tag50 and inf, with pay in
 * brackets.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    /// <summary>Выбор одного элемента списка (приложение карты или набор ключей); n - индекс выбранного.</summary>
    public class ChooseApp : SimpleDialog
    {
        public int n;

        public ChooseApp(List<selApp> apps) : this(apps.ConvertAll(a => a.aid + "   " + a.tag50 + "   " + a.inf + " (" + a.pay + ")"), 0, "Выберите приложение")
        {
        }

        public ChooseApp(List<string> items, int selected) : this(items, selected, "Выберите набор ключей")
        {
        }

        private ChooseApp(List<string> items, int selected, string title) : base(title, true, 420)
        {
            // n starts at the preselected index, so it keeps that value when the dialog is
            // cancelled.
            n = selected;
            ListBox list = new ListBox { IntegralHeight = false };
            list.Items.AddRange(items.ToArray());
            // An out-of-range starting index leaves nothing selected, so OK refuses until the user
            // picks an item.
            if (selected >= 0 && selected < items.Count)
                list.SelectedIndex = selected;
            addControl(list, 180);
            addButtons(() =>
            {
                if (!check(list.SelectedIndex >= 0, "Выберите элемент списка"))
                    return false;
                n = list.SelectedIndex;
                return true;
            });
            // A double-click runs the OK button's click handler, so the same selection check
            // applies.
            list.DoubleClick += (s, e) => AcceptButton.PerformClick();
        }
    }
}
