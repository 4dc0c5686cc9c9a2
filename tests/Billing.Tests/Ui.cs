/*
 * Drives the real billing form from tests. Run starts an STA thread, builds and shows
 * BillingManagerForm, and starts a 100 ms WinForms timer whose ticks call AnswerDialogs. It then
 * runs the job and pumps messages a little longer so queued work can finish. AnswerDialogs posts
 * each answer through BeginInvoke so the modal loop that opened the dialog runs it, and answered_
 * keeps a window from being answered twice before that happens. The job finds controls by walking
 * the control tree or by reading private form fields through reflection, and static helpers insert
 * kdcbilling rows that a test needs. Enter and Leave switch the working directory and must be
 * paired around a test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Billing;
using CMN;
using DBMapper;

// Runs a job on the window as Program builds it, on an STA thread where a timer answers the dialogs:
// message boxes get the button Answer, file dialogs the next of Files, other modal windows OnDialog or Close.
public class Ui
{
    /// <summary>
    /// Set on the worker thread inside Run before the job starts, so the job always sees a shown
    /// form.
    /// </summary>
    public BillingManagerForm Form;
    /// <summary>
    /// Text of the message-box button to click; when no button carries this text, the first button
    /// is clicked instead.
    /// </summary>
    public string Answer = "No";
    /// <summary>
    /// Text of every message box answered, in order; it is also put into the timeout exception to
    /// show where a job stopped.
    /// </summary>
    public List<string> Messages = new List<string>();
    /// <summary>
    /// One file name is used per file dialog; once empty, file dialogs fall through to the modal
    /// branch and get OnDialog or Close.
    /// </summary>
    public Queue<string> Files = new Queue<string>();
    /// <summary>
    /// Returning true leaves the dialog to close itself; when this is null or returns false, the
    /// dialog is closed.
    /// </summary>
    public Func<Form, bool> OnDialog;
    /// <summary>
    /// Forms whose answer is posted but has not run yet; later ticks skip them.
    /// </summary>
    readonly List<Form> answered_ = new List<Form>();
    /// <summary>
    /// Exceptions routed to Application.ThreadException while messages are pumped; only the first
    /// is rethrown by Run.
    /// </summary>
    readonly List<Exception> errors_ = new List<Exception>();

    // The program's own settings are used; its Windows folders become names in a folder of its own,
    // the working directory while a test runs.
    static readonly string dir_ = Path.Combine(Path.GetTempPath(), "billing-tests");
    /// <summary>
    /// A single static slot, so a second Enter before Leave overwrites the saved directory.
    /// </summary>
    static string home_;

    /// <summary>
    /// Runs once per process, before Ui is first used: it removes whatever an earlier run left in
    /// dir_ and recreates the three program folders through Path.Combine.
    /// </summary>
    static Ui()
    {
        if (Directory.Exists(dir_))
            Directory.Delete(dir_, true);
        foreach (var d in new[] { @"c:\kdcdata\x12", @"c:\kdcdata\rapdf", @"c:\kdcdata\billingcenter\ra" })
            Directory.CreateDirectory(Path.Combine(dir_, d));
    }

    /// <summary>
    /// Saves the current directory and moves into dir_, so relative paths used by the program
    /// resolve there until Leave.
    /// </summary>
    public static void Enter()
    {
        home_ = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir_);
    }

    /// <summary>
    /// Without a prior Enter, home_ is null and SetCurrentDirectory throws.
    /// </summary>
    public static void Leave() => Directory.SetCurrentDirectory(home_);

    /// <summary>
    /// Blocks the caller for up to 90 seconds and rethrows the first failure from the job or from
    /// the form's event handlers.
    /// </summary>
    public static void Run(Action<Ui> job)
    {
        // Written on the worker thread and read only after Join has returned.
        Exception error = null;
        var ui = new Ui();
        var t = new Thread(() =>
        {
            // A WinForms timer ticks only while the thread's messages are pumped: in Pump, Until
            // or a modal dialog's own loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => ui.AnswerDialogs();
            ThreadExceptionEventHandler onError = (s, e) => ui.errors_.Add(e.Exception);
            Application.ThreadException += onError;
            try
            {
                ui.Form = new BillingManagerForm();
                ui.Form.Show();
                timer.Start();
                // The job runs on the form's own STA thread, so it can read and set controls
                // directly.
                job(ui);
                // Lets posted answers and pending ticks run after the job returns.
                ui.Pump(200);
                // An exception thrown by the job goes to the catch instead; handler errors are
                // only reported when the job itself returns normally.
                error = ui.errors_.FirstOrDefault();
            }
            catch (Exception e)
            {
                error = e;
            }
            // Reached on both paths; every still-open form, dialogs included, is disposed.
            timer.Dispose();
            Application.ThreadException -= onError;
            Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Dispose());
        });
        // WinForms and the common file dialogs need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // On timeout the thread is left running; Messages shows which dialogs had appeared.
        if (!t.Join(TimeSpan.FromSeconds(90)))
            throw new TimeoutException("Job hangs; messages: " + string.Join(" | ", ui.Messages));
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    // Answers run after the tick, so a later tick answers the dialogs they open.
    void AnswerDialogs()
    {
        // Snapshot, because answering opens and closes forms during the loop.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            // A form disabled by its own modal child is skipped, so only the topmost dialog is
            // answered.
            if (f == Form || answered_.Contains(f) || !f.Visible || !f.Enabled)
                continue;
            var type = f.GetType().Name;
            Action answer = null;
            if (type == "MessageBoxForm")
            {
                // The text comes from a private field by reflection; if the field is missing,
                // GetField returns null and the call throws.
                Messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                var buttons = All<Button>(f).ToList();
                // With Answer "No", a Yes/No box gets No, while an OK-only box gets OK.
                answer = (buttons.FirstOrDefault(b => b.Text == Answer) ?? buttons.First()).PerformClick;
            }
            else if (type == "DialogForm" && Files.Any())
            {
                // The file is dequeued when the answer is posted, not when it runs.
                var file = Files.Dequeue();
                answer = () =>
                {
                    All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    All<Button>(f).First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                };
            }
            else if (f.Modal)
            {
                // Captures f, so each posted answer acts on its own window.
                answer = () => { if (OnDialog == null || !OnDialog(f)) f.Close(); };
            }
            if (answer != null)
            {
                // Added before posting, because another tick can arrive before the posted delegate
                // runs.
                answered_.Add(f);
                // A file dialog's window comes back on the next use of the dialog.
                f.BeginInvoke((Action)(() => { answer(); answered_.Remove(f); }));
            }
        }
    }

    /// <summary>
    /// Depth-first, with each control before its children; it is lazy, so it sees the controls
    /// present while it is enumerated.
    /// </summary>
    public static IEnumerable<T> All<T>(Control c) where T : Control
    {
        foreach (Control x in c.Controls)
        {
            if (x is T t)
                yield return t;
            foreach (var y in All<T>(x))
                yield return y;
        }
    }

    /// <summary>
    /// Shaped for OnDialog: it sets the first text boxes in tree order, clicks OK and returns true
    /// so the dialog is not also closed. More texts than boxes throws ArgumentOutOfRangeException.
    /// </summary>
    public static bool Fill(Form f, params string[] texts)
    {
        var boxes = All<TextBox>(f).ToList();
        for (var i = 0; i < texts.Length; i++)
            boxes[i].Text = texts[i];
        All<Button>(f).First(b => b.Text == "OK").PerformClick();
        return true;
    }

    /// <summary>
    /// A private field of BillingManagerForm wins; otherwise the first control with that Name is
    /// returned. No match throws, and a control of another type yields null.
    /// </summary>
    public T Get<T>(string name) where T : class
    {
        var field = typeof(BillingManagerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        return field != null ? (T)field.GetValue(Form) : (object)All<Control>(Form).First(c => c.Name == name) as T;
    }

    public DataGridView Grid => Get<DataGridView>("gvServices");

    /// <summary>
    /// A new list on each call, so it reflects the grid at the moment it is read.
    /// </summary>
    public List<DataGridViewRow> Rows => Grid.Rows.Cast<DataGridViewRow>().ToList();

    /// <summary>
    /// Indexes by column name, then row; returns null for an empty cell.
    /// </summary>
    public string Cell(int row, string column) => Grid[column, row].Value?.ToString();

    /// <summary>
    /// Buttons on the form are searched first; otherwise the whole main-menu tree is searched, and
    /// no match throws.
    /// </summary>
    public void Click(string name)
    {
        var button = All<Button>(Form).FirstOrDefault(b => b.Name == name);
        if (button != null)
            button.PerformClick();
        else
            Items(Form.MainMenuStrip.Items).First(m => m.Name == name).PerformClick();
    }

    /// <summary>
    /// Flattens the menu, parent before children; items that are not menu items, and anything below
    /// them, are skipped.
    /// </summary>
    static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(m => new[] { m }.Concat(Items(m.DropDownItems)));

    /// <summary>
    /// Pumps messages for ms milliseconds, since the condition is never met.
    /// </summary>
    public void Pump(int ms) => Until(() => false, ms);

    /// <summary>
    /// Checks done before each DoEvents and sleeps 20 ms between rounds; at the deadline it returns
    /// silently, so callers must check the outcome themselves.
    /// </summary>
    public void Until(Func<bool> done, int ms = 5000)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); !done() && DateTime.Now < end; Thread.Sleep(20))
            Application.DoEvents();
    }

    // Refresh is back once the new period's cache age is read.
    public void Period(DateTime from, DateTime to)
    {
        // Setting the pickers raises their change handlers; Pump lets them start before the wait
        // on btnRefresh.
        Get<DateTimePicker>("dtpTo").Value = to;
        Get<DateTimePicker>("dtpFrom").Value = from;
        Pump(100);
        Until(() => Get<Button>("btnRefresh").Enabled);
    }

    public void Refresh(DateTime from, DateTime to)
    {
        Period(from, to);
        Click("btnRefresh");
    }

    /// <summary>
    /// Rows are grid indexes; each is set directly in the cCheck cell without clicking.
    /// </summary>
    public void Check(params int[] rows)
    {
        foreach (var r in rows)
            Grid["cCheck", r].Value = true;
    }

    /// <summary>
    /// The first row whose cMedicaid matches; throws when none does.
    /// </summary>
    public int RowOf(string medicaid) => Rows.First(r => (string)r.Cells["cMedicaid"].Value == medicaid).Index;

    /// <summary>
    /// Each call opens its own connection through Adapt.Open and uses no transaction.
    /// </summary>
    public static int Sql(string sql, object args = null) => Mapper.Execute(Adapt.Open, null, sql, args);

    public static object Scalar(string sql, object args = null) => Mapper.Scalar(Adapt.Open, null, sql, args);

    /// <summary>
    /// ItemId counter shared by all threads through Interlocked, so the first Line in a process
    /// gets 101.
    /// </summary>
    static int item_ = 100;

    /// <summary>A cached service line with rate, PA and ICD: billable.</summary>
    public static int Line(string medicaid, DateTime date, string provider = "P1", decimal paid = 0, string icd = "F840", string db = "HDM")
    {
        // Inserts a line, a pay rate of 5 per unit and a PA with 100 units over the 30 days on
        // each side of date. It returns the largest service_line Id, taken as this line's Id.
        Sql("insert into kdcbilling.service_line (ItemId, DB, Medicaid, Provider, FullName, ServiceDate, ServiceType, CPT, Units, Place, ProgramType, ICD, IsActive, Paid) " +
            "values (@item, @db, @medicaid, @provider, @name, @date, 'HHA', 'T1019', 4, '12', 1, @icd, 1, @paid)",
            new { item = Interlocked.Increment(ref item_), db, medicaid, provider, name = "DOE " + medicaid, date, icd, paid });
        // insert ignore skips a row that clashes with a unique key, so repeated calls don't fail
        // here.
        Sql("insert ignore into kdcbilling.pay_rate (CPT, ProgramType, Modifier, AmountPerUnit, StartDate) values ('T1019', 1, 'U1', 5, '2000-01-01')");
        var args = new { pa = "PA" + medicaid, medicaid, from = date.AddDays(-30), to = date.AddDays(30) };
        Sql("insert into kdcbilling.pa_provider (PANumber, Medicaid, StartDate, EndDate, ProviderName) values (@pa, @medicaid, @from, @to, 'HOME CARE')", args);
        Sql("insert into kdcbilling.pa_line (PA, CPT, Modifier, StartDate, EndDate, Units) values (@pa, 'T1019', 'U1', @from, @to, 100)", args);
        return Convert.ToInt32(Scalar("select max(Id) from kdcbilling.service_line"));
    }

    public static void Credential(string login, string provider) =>
        Sql("insert into kdcbilling.mmis_credential (Login, Password, SecretCode, ProviderId) values (@login, 'pw', 'secret', @provider)", new { login, provider });
}
