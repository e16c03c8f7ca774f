/*
 * Drives the setup wizard end to end by running Program.Main on one shared GUI thread and steering
 * its forms from the test thread. Each Run queues one Main call and signals when it returns. The
 * helpers poll Application.OpenForms and the control tree, read control state through Invoke and
 * click through BeginInvoke. Tests run one at a time because they share that thread and the
 * open-form list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The wizard as Program.Main opens it, driven from the test thread under Xvfb.</summary>
public class WizardTests
{
    sealed class Run
    {
        // Mono's Windows Forms keeps one GUI thread per process, so every run uses the same one.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        static Run()
        {
            // Queued work runs strictly in order, so a later Run's Main starts only after the
            // earlier one returns; a test that leaves its wizard open stalls every later test.
            var gui = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            // Windows Forms expects its message loop and dialogs on an STA thread.
            gui.SetApartmentState(ApartmentState.STA);
            gui.Start();
        }

        readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        /// <summary>
        /// Written on the GUI thread; read it only after Ended returns true. If Main throws, the
        /// finally still sets ended but ExitCode stays null.
        /// </summary>
        public int? ExitCode;

        public Run(params string[] args)
        {
            queue.Add(() => { try { ExitCode = Program.Main(args); } finally { ended.Set(); } });
        }

        public T Window<T>() where T : Form
        {
            T form = null;
            // Returns only a visible form of type T, so a created but still hidden form keeps the
            // poll going for up to 20 seconds.
            Wait(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, 20000);
            return form;
        }

        public bool Ended(int milliseconds) { return ended.Wait(milliseconds); }
    }

    /// <summary>
    /// CallerLineNumber puts the test's own line into the timeout message.
    /// </summary>
    static void Wait(Func<bool> condition, int milliseconds, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // The condition is checked before the deadline, so a condition already true passes even
        // with zero milliseconds.
        while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out waiting at line " + line); Thread.Sleep(50); }
    }

    static IEnumerable<Control> All(Control root)
    {
        // Depth-first, each child before its descendants, so Find returns the outermost match.
        foreach (Control child in root.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; }
    }

    static T Find<T>(Form form, string text) where T : Control
    {
        // The whole search runs on the form's thread and returns null when no visible control has
        // exactly this text.
        return (T)form.Invoke(new Func<T>(() => All(form).OfType<T>().FirstOrDefault(c => c.Visible && c.Text == text)));
    }

    static bool Shows(Form form, string text) { return Find<Control>(form, text) != null; }

    static void Click(Form form, string text)
    {
        // Waits for enabled too, since the wizard keeps "Weiter" disabled until a choice is made.
        Wait(() => { var b = Find<Button>(form, text); return b != null && (bool)form.Invoke(new Func<bool>(() => b.Enabled)); }, 20000);
        var button = Find<Button>(form, text);
        // BeginInvoke, not Invoke: a click that opens a modal notice or ends Main would otherwise
        // block the test thread until it closed.
        form.BeginInvoke(new Action(button.PerformClick));
    }

    static void Choose(Form form, string text)
    {
        Wait(() => Find<RadioButton>(form, text) != null, 5000);
        var radio = Find<RadioButton>(form, text);
        form.Invoke(new Action(() => radio.Checked = true));
    }

    [Fact]
    public void PreviewWalksThroughAllFivePages()
    {
        var run = new Run(Program.PreviewSwitch);
        var wizard = run.Window<StudioWindow>();
        Assert.Equal("Installationsvorschau", wizard.Text);
        Click(wizard, "Weiter");
        Wait(() => Shows(wizard, "Nutzungsbedingungen"), 5000);
        // Before the terms are accepted, "Weiter" must be either absent or disabled.
        Assert.False(Find<Button>(wizard, "Weiter") is Button b && (bool)wizard.Invoke(new Func<bool>(() => b.Enabled)));
        Choose(wizard, "Ich akzeptiere die Nutzungsbedingungen.");
        Click(wizard, "Weiter");
        Wait(() => Shows(wizard, "Installationsoptionen"), 5000);
        Click(wizard, "Vorschau");
        Wait(() => Shows(wizard, "Installation läuft"), 5000);
        // Longer wait because the progress page stays up while the install step runs.
        Wait(() => Shows(wizard, "Einrichtung abgeschlossen"), 20000);
        Click(wizard, "Fertigstellen");
        Assert.True(run.Ended(10000));
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void InstallStepShowsTheRefusalOfTheFolder()
    {
        var run = new Run();
        var wizard = run.Window<StudioWindow>();
        Assert.Equal("Installation", wizard.Text);
        Click(wizard, "Weiter");
        Choose(wizard, "Ich akzeptiere die Nutzungsbedingungen.");
        Click(wizard, "Weiter");
        Wait(() => Shows(wizard, "Installationsoptionen"), 5000);
        Click(wizard, "Installieren");
        var notice = run.Window<StudioNotice>();
        Assert.Equal("Programmordner prüfen", notice.Text);
        Assert.Equal("Wählen Sie einen vollständigen Pfad auf einem lokalen Laufwerk.", (string)notice.Invoke(new Func<string>(() => notice.Message.Text)));
        notice.Invoke(new Action(notice.Close));
        // The wizard stays on the options page, so the folder can be corrected.
        Wait(() => !Application.OpenForms.OfType<StudioNotice>().Any(), 5000);
        Assert.True(Shows(wizard, "Installationsoptionen"));
        wizard.Invoke(new Action(wizard.Close));
        Assert.True(run.Ended(10000));
    }

    [Fact]
    public void RejectingTheTermsClosesTheWizard()
    {
        var run = new Run();
        var wizard = run.Window<StudioWindow>();
        Click(wizard, "Weiter");
        Choose(wizard, "Ich lehne die Nutzungsbedingungen ab.");
        Click(wizard, "Beenden");
        Assert.True(run.Ended(10000));
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void CleanupRefusesToRunOutsideAWorkerCopy()
    {
        // The worker runs hidden and reports only through its exit code.
        Assert.Equal(1, Program.Main(new[] { "--cleanup", "1", "0", "/nowhere/YMPDF-Uninstall.exe" }));
        // Called directly on the test thread, Main must return without opening any form.
        Assert.Empty(Application.OpenForms.OfType<Form>());
    }
}
