/*
 * Hosts every test body on one shared STA thread that runs queued actions in order, creating a new
 * Form1 there and disposing it afterwards. Run first points the process-wide WINAPI_STANDIN_DIR
 * variable at a fresh or given directory, so the form works against that directory's files, which
 * State reads back. A WinForms timer ticking every 20 ms answers open message boxes with Yes,
 * records their text, and fires at most one pending When action. Get and Call reach Form1's
 * members by reflection, and Click, Select, Page and Node drive and read the wizard through them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ILP4200_DriverInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ILP4200_DriverInstaller.Tests
{
    /*
     * A real Form1 on its own UI thread under Xvfb, with a fresh state of the Windows stand-in.
     * Form1's members are private: they are reached by reflection. Message boxes are answered
     * by a WinForms timer, and their texts are kept in Messages.
     */
    public sealed class Installer
    {
        /// <summary>
        /// Public is included so one flag set finds a member whatever its visibility; only instance
        /// members match.
        /// </summary>
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public Form1 Form;
        public string StandIn;
        /// <summary>
        /// Filled by Tick in the order boxes are found, so a test's first box is Messages[0].
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Only one pending pair exists: When overwrites an earlier one, and Tick clears ready
        /// before calling then, so the action runs once.
        /// </summary>
        Func<bool> ready;
        Action then;

        public static string AppDir = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
        public static string Cab = Path.Combine(AppDir, "ILP4200_Driver.cab");

        /* One UI thread for all tests: WinForms keeps its synchronization context on the first one. */
        static readonly BlockingCollection<Action> Work = StartUIThread();
        /// <summary>
        /// First exception WinForms reports through ThreadException; the ?? keeps the earliest, Run
        /// clears it before the body and rethrows it after.
        /// </summary>
        static Exception handlerFailure;

        /// <summary>
        /// The loop over GetConsumingEnumerable blocks until an action is added, so actions run one
        /// at a time in queue order; STA must be set before Start, and IsBackground keeps the
        /// thread from holding the test process open.
        /// </summary>
        static BlockingCollection<Action> StartUIThread()
        {
            var work = new BlockingCollection<Action>();
            var ui = new Thread(() =>
            {
                Application.ThreadException += (s, e) => handlerFailure = handlerFailure ?? e.Exception;
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        /// <summary>
        /// Blocks the caller until the body ends on the UI thread. Passing an earlier directory
        /// lets a second run see the first run's files; because the variable is process-wide, test
        /// parallelization is disabled.
        /// </summary>
        public static void Run(Action<Installer> body, string standIn = null)
        {
            Installer host = new Installer();
            Exception failure = null;
            host.StandIn = standIn ?? Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(host.StandIn);
            // Set before Form1 is constructed, so the form sees this directory from its first
            // call.
            Environment.SetEnvironmentVariable("WINAPI_STANDIN_DIR", host.StandIn);

            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                // Created on the UI thread so its ticks run there whenever the body pumps messages
                // or the form waits in a modal loop.
                var timer = new System.Windows.Forms.Timer { Interval = 20 };
                try
                {
                    host.Form = new Form1();
                    timer.Tick += (s, e) => host.Tick();
                    timer.Start();
                    host.Form.Show();
                    Application.DoEvents();
                    // Cleared after Show and DoEvents, so a handler exception during form startup
                    // is discarded; only ones raised while the body runs are rethrown.
                    handlerFailure = null;
                    body(host);
                    if (handlerFailure != null) throw handlerFailure;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    timer.Dispose();
                    if (!host.Form.IsDisposed) host.Form.Dispose();
                    done.Set();
                }
            });
            // A hung body keeps the single UI thread busy, so later Runs queued behind it would
            // wait as well.
            if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("the form did not finish");
            // Keeps the message and attaches the original exception, with its stack, as the inner
            // one.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        void Tick()
        {
            // ToArray snapshots OpenForms first, because setting DialogResult closes the box and
            // changes the collection during the loop.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                Messages.Add((string)box.GetType().GetField("msgbox_text", Members).GetValue(box));
                box.DialogResult = DialogResult.Yes;
            }
            // Checked on each tick after boxes are answered, so a condition met behind a modal box
            // still fires once the box closes.
            if (ready != null && ready())
            {
                ready = null;
                then();
            }
        }

        /* Runs the action on the first timer tick when ready, e.g. while the form waits in a loop of its own. */
        public void When(Func<bool> ready, Action then) { this.then = then; this.ready = ready; }

        /// <summary>
        /// A name with no matching field makes GetValue throw on null; a wrong T fails the cast.
        /// </summary>
        public T Get<T>(string name) { return (T)typeof(Form1).GetField(name, Members).GetValue(Form); }

        public object Call(string name, params object[] args)
        {
            // GetMethod by name alone throws if Form1 overloads it; the form's own exception is
            // rethrown instead of the reflection wrapper.
            try { return typeof(Form1).GetMethod(name, Members).Invoke(Form, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public string Res(string key, int language = 0)
        {
            // Index 0 is the language the form starts in; 1 is the second entry in the form's
            // array.
            return Get<System.Resources.ResourceManager[]>("UI_ResourceManager")[language].GetString(key);
        }

        public void Click(string button)
        {
            Control control = Get<Control>(button);
            // A hidden or disabled control fails the test rather than being clicked silently.
            Assert.True(control.Visible && control.Enabled, button + " can't be clicked");
            ((IButtonControl)control).PerformClick();
            Application.DoEvents();
        }

        public TabPage Page { get { return Get<TabControl>("MenuTabControl").SelectedTab; } }

        public string Node(string name)
        {
            // Find with true searches the whole tree by node Name; [0] throws if no node has that
            // key.
            return Get<TreeView>("InstallationTreeView").Nodes.Find(name, true)[0].Text;
        }

        public string[] State(string file)
        {
            string path = Path.Combine(StandIn, file);
            // A file the program never wrote reads as no lines, so tests can assert Empty on it.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /* Welcome > Next > options on the Selection page > Next. */
        public void Select(bool driver, bool printer = false, string ip = null, string port = null, bool usb = false, bool next = true)
        {
            // Only the Welcome page needs its Next; already being on Selection skips the click.
            if (Page != Get<TabPage>("SelectionTabPage")) Click("Welcome_NextButton");
            Get<CheckBox>("Select_DriverUpdateCheckBox").Checked = driver;
            Get<CheckBox>("Select_AddPrinterCheckBox").Checked = printer;
            if (usb) Get<RadioButton>("Select_PnPRadioButton").Checked = true;
            // An empty ip still picks the network option, leaving the address field empty.
            if (ip != null)
            {
                Get<RadioButton>("Select_NWRadioButton").Checked = true;
                Get<TextBox>("IPAddrTextBox").Text = ip;
                if (port != null) Get<TextBox>("PortNameTextBox").Text = port;
            }
            // Lets the CheckedChanged and TextChanged handlers run before Next is pressed.
            Application.DoEvents();
            if (next) Click("Select_NextButton");
        }

        /* The sample package, repacked without the files that match the pattern, for one body. */
        public static void WithPackageWithout(string pattern, Action body)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"));
            string saved = Cab + ".saved";
            // The copy lets finally put the original package back even when extraction, repacking
            // or the body fails.
            File.Copy(Cab, saved, true);
            try
            {
                Tool("gcab", "-x -C \"" + dir + "\" \"" + Cab + "\"");
                foreach (string file in Directory.GetFiles(dir, pattern)) File.Delete(file);
                File.Delete(Cab);
                // -n stores bare file names, not the temporary directory path, in the rebuilt
                // cabinet.
                Tool("gcab", "-c -n \"" + Cab + "\" " + string.Join(" ", Directory.GetFiles(dir).Select(f => "\"" + f + "\"")));
                body();
            }
            finally
            {
                File.Copy(saved, Cab, true);
                File.Delete(saved);
                Directory.Delete(dir, true);
            }
        }

        static void Tool(string file, string args)
        {
            var start = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false
            };
            // Only completion within a minute is checked; the exit code is not.
            using (Process process = Process.Start(start)) Assert.True(process.WaitForExit(60000), file + " did not end");
        }
    }
}
