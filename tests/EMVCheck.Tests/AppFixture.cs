using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EMVCheckKNew2018;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program as it starts: a run folder with the Xml tree (main data, then the stand-ins' data) and the card
/// profiles, the main form shown once (its Load fills the tables and the reader lists).
/// </summary>
public class AppFixture : IDisposable
{
    /// <summary>
    /// Repo is five folders above the folder that holds the test assembly, so moving the build
    /// output changes it.
    /// </summary>
    public static readonly string Bin = new Uri(typeof(AppFixture).Assembly.CodeBase).LocalPath + "/..";
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));
    public EMVCheckMainForm Form;
    public readonly string RunDir;

    public AppFixture()
    {
        RunDir = Path.Combine(Path.GetTempPath(), "emvcheck-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(RunDir);
        copyTree(Path.Combine(Repo, "src", "Xml"), Path.Combine(RunDir, "Xml"));
        copyTree(Path.Combine(Repo, "stubs", "Xml"), Path.Combine(RunDir, "Xml"));
        copyTree(Path.Combine(Repo, "stubs", "Cards"), Path.Combine(RunDir, "Cards"));
        // The run folder becomes the working directory, so relative paths resolve into it rather
        // than into the repository.
        Directory.SetCurrentDirectory(RunDir);
        // WinForms under Mono serves one GUI thread: the form and every dialog run on it, tests call into it
        ManualResetEvent shown = new ManualResetEvent(false);
        Exception failed = null;
        Thread gui = new Thread(() =>
        {
            try
            {
                Form = new EMVCheckMainForm();
                Form.Shown += (s, e) => shown.Set();
                // Application.Idle belongs to the thread that subscribes, so the dialog answerer
                // must be started here, on the GUI thread, before Application.Run.
                Ui.Start();
                Application.Run(Form);
            }
            catch (Exception e)
            {
                failed = e;
                // Setting shown on failure too makes the constructor report the exception at once
                // instead of waiting out the 60 seconds.
                shown.Set();
            }
        });
        // WinForms dialogs and controls need a single-threaded apartment.
        gui.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the test process alive once the tests end.
        gui.IsBackground = true;
        gui.Start();
        Assert.True(shown.WaitOne(60000) && failed == null, "the main window did not open: " + failed);
    }

    public void Dispose()
    {
        // The working directory is moved out of RunDir before deleting it; files still held open
        // leave the folder behind.
        Directory.SetCurrentDirectory(Bin);
        try { Directory.Delete(RunDir, true); } catch (IOException) { }
    }

    /// <summary>Runs on the GUI thread, as a user's action</summary>
    public void Do(Action act) { Form.Invoke(act); }

    /// <summary>
    /// A missing source copies nothing. Paths are mapped by replacing from with to everywhere in
    /// the path, so from must not occur again inside a path.
    /// </summary>
    public static void copyTree(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(from, to), true);
    }

    /// <summary>A private or public member of the form (controls are private fields)</summary>
    public T Get<T>(string name)
    {
        // An unknown name gives no field, and the call then throws NullReferenceException.
        return (T)typeof(EMVCheckMainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);
    }

    /// <summary>Calls a private handler of the form on the GUI thread</summary>
    public void Call(string method, params object[] args)
    {
        Do(() => typeof(EMVCheckMainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args));
    }

    /// <summary>A click on the button, wherever its tab is</summary>
    public void Click(string button)
    {
        // Calling OnClick directly raises Click even for a button on a hidden tab, where
        // PerformClick does nothing because the button cannot be selected.
        Do(() => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<Button>(button), new object[] { EventArgs.Empty }));
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }

/// <summary>
/// Answers the modal windows a job opens: each handler gets the next open dialog of its type;
/// message boxes are closed and their texts kept.
/// </summary>
public static class Ui
{
    public static readonly List<string> Messages = new List<string>();
    static readonly List<KeyValuePair<Type, Action<Form>>> handlers = new List<KeyValuePair<Type, Action<Form>>>();

    public static void Start()
    {
        Application.Idle += (s, e) =>
        {
            // OpenForms is copied first, because closing a form inside the loop changes the
            // collection.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Modal || !f.Visible) continue;
                // This relies on Mono's internal message box class and its private msgbox_text
                // field.
                if (f.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add(f.Text + ": " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.Close();
                    continue;
                }
                // The first registered handler whose type matches wins, and subclasses of T match
                // as well.
                int i = handlers.FindIndex(h => h.Key.IsInstanceOfType(f));
                if (i < 0) continue;
                Action<Form> act = handlers[i].Value;
                // The handler is removed before it runs, so it answers exactly one dialog.
                handlers.RemoveAt(i);
                act(f);
            }
        };
    }

    /// <summary>Next dialog of type T: fill it and close it</summary>
    public static void Answer<T>(Action<T> act) where T : Form
    {
        handlers.Add(new KeyValuePair<Type, Action<Form>>(typeof(T), f => act((T)f)));
    }

    public static void Reset() { Messages.Clear(); handlers.Clear(); }

    /// <summary>Presses the button with this text, wherever it is in the window</summary>
    public static void Press(Control c, string text)
    {
        Button b = find<Button>(c).First(x => x.Text == text);
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
    }

    public static IEnumerable<T> find<T>(Control c) where T : Control
    {
        foreach (Control x in c.Controls)
        {
            if (x is T) yield return (T)x;
            foreach (T y in find<T>(x)) yield return y;
        }
    }

    /// <summary>Presses the dialog's ОК button</summary>
    public static void Ok(Form f) { ((Button)f.AcceptButton).PerformClick(); }

    /// <summary>Whole text of a tree, one node a line</summary>
    public static string Text(TreeNodeCollection nodes, string pad = "")
    {
        string s = "";
        // Each line ends with the node's ImageIndex in brackets; tests match these as [0], [1],
        // [2], [5], [-1].
        foreach (TreeNode n in nodes) s += pad + n.Text + " [" + n.ImageIndex + "]\n" + Text(n.Nodes, pad + "  ");
        return s;
    }
}
