/*
 * Lets the user edit a value for each DOL entry in a grid, and writes the values back into the
 * RecordTag objects only after every row passes. Each row's byte length comes from intLen, or from
 * lenTag read as hex when intLen is not a number. That length fixes how many hex characters the
 * value must have. Cancelling leaves every valTag as it was.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Ввод значений элементов DOL (начальные: valTag, иначе values[i]); ОК записывает dol[i].valTag:
    /// hex длиной 2*intLen (или 2*lenTag, если intLen не задан).
    /// </summary>
    public class EnterDol : SimpleDialog
    {
        public EnterDol(string dolName, List<RecordTag> dol, List<string> values) : base("Параметры " + dolName, true, 560)
        {
            DataGridView grid = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            grid.Columns.Add("tag", "Тег");
            grid.Columns.Add("name", "Название");
            grid.Columns.Add("len", "Длина (байт)");
            grid.Columns.Add("value", "Значение (hex)");
            // Only the value column is editable; tag, name and length are display-only.
            for (int i = 0; i < 3; i++)
                grid.Columns[i].ReadOnly = true;
            grid.Columns[1].FillWeight = 250;
            grid.Columns[3].FillWeight = 200;
            int[] lens = new int[dol.Count];
            for (int i = 0; i < dol.Count; i++)
            {
                // Fallback example: intLen "" with lenTag "0A" gives 10 bytes, so the value needs
                // 20 hex characters.
                if (!int.TryParse(dol[i].intLen, out lens[i]))
                    lens[i] = Convert.ToInt32(dol[i].lenTag, 16);
                // The start value is the existing valTag, else values[i] when the list is long
                // enough, else empty. A null values list makes the lifted comparison false, which
                // also gives empty.
                grid.Rows.Add(dol[i].numTag, dol[i].namTag, lens[i], dol[i].valTag ?? (i < values?.Count ? values[i] : ""));
            }
            addControl(grid, 260);
            addButtons(() =>
            {
                // EndEdit commits a cell that is still being edited, so its text is the one
                // checked.
                grid.EndEdit();
                string[] result = new string[dol.Count];
                for (int i = 0; i < dol.Count; i++)
                {
                    // Spaces are removed and letters upper-cased before the exact-length hex
                    // check.
                    string v = (grid.Rows[i].Cells[3].Value ?? "").ToString().Replace(" ", "").ToUpper();
                    if (!check(fits(v, false, 2 * lens[i], 2 * lens[i]), "Тег " + dol[i].numTag + ": нужно " + 2 * lens[i] + " hex-символов"))
                    {
                        // Focus moves to the failing cell so the user can correct it.
                        grid.CurrentCell = grid.Rows[i].Cells[3];
                        return false;
                    }
                    result[i] = v;
                }
                // Values are written in a second pass, so a failure partway through leaves all dol
                // entries unchanged.
                for (int i = 0; i < dol.Count; i++)
                    dol[i].valTag = result[i];
                return true;
            });
        }
    }
}
