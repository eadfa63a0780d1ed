/*
 * Base of the calibration services. The run, queue and schedule commands share one preparation
 * step that checks the inputs, validates, gathers and saves the tests as the last-used file. After
 * it, run queues the tests and starts the first one, queue queues them and offers to switch to the
 * Experiments context, and schedule lets the user pick a start time. Subclasses supply the checks,
 * gathering, loading and saving, and can use the helpers for guid-tagged deep clones and for the
 * length-prefixed binary record of one test. Schedules are static and shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Windows.Input;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.PrismUtility;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;

namespace CalroVex.MercuryCommonCalibrationService
{
    public enum CalibrationTypes
    {
        Temperature
    }

    public abstract class CalibrationService : IService, INotifyPropertyChanged
    {
        protected CalibrationService(IMercuryInstrument instrument, ITestService testService, IExecutionService executionService)
        {
            Instrument = instrument;
            TestService = testService;
            ExecutionService = executionService;
            RunAllCommand = new DelegateCommand(OnRunAllCommand);
            QueueAllCommand = new DelegateCommand(OnQueueAllCommand);
            SchedAllCommand = new DelegateCommand(OnSchedAllCommand);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand RunAllCommand { get; }

        public ICommand QueueAllCommand { get; }

        public ICommand SchedAllCommand { get; }

        public string FileDirectory
        {
            get { return _fileDirectory; }
            set
            {
                _fileDirectory = value;
                RaisePropertyChanged("FileDirectory");
            }
        }

        protected IMercuryInstrument Instrument { get; }

        protected ITestService TestService { get; }

        protected IExecutionService ExecutionService { get; }

        public abstract void LoadLastUsedTests();

        public abstract List<ITest> GatherTests();

        public abstract void SaveTestsToLastUsedFile();

        public abstract void SelectCalibrationType(CalibrationTypes calibrationType);

        protected abstract void ValidateAllTests();

        protected abstract bool CheckForInputs();

        protected T Resolve<T>()
        {
            return ServiceLocator.Resolve<T>();
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnRunAllCommand(object arg)
        {
            var tests = PrepareTests();
            if (tests == null)
            {
                return;
            }
            SendToRunningQueue(tests);
            // Only the first test is started; the others wait in the running queue behind it.
            ExecutionService.Start.Execute(tests[0]);
            TAMessageBox.Show(MainApp.App.MainForm, Resources.CalibrationStartTitle, Resources.CalibrationStartedMessage, MessageBoxButtons.OK, MessageBoxIcon.Information, "");
        }

        protected virtual void OnQueueAllCommand(object arg)
        {
            var tests = PrepareTests();
            if (tests == null)
            {
                return;
            }
            SendToRunningQueue(tests);
            var pieces = Resources.CalibrationSentToRunningQueueFormat.Split('|');
            // The resource holds a singular and a plural form split by '|'. One test picks piece
            // 0, "1 test queued. Go to Experiments?", and three tests pick piece 1, "3 tests
            // queued. Go to Experiments?".
            var message = string.Format(pieces[tests.Count == 1 ? 0 : 1], tests.Count);
            // Yes switches the host's context, which needs MainApp.App to implement IDocViewApp;
            // No leaves the context as it was.
            if (TAMessageBox.Show(MainApp.App.MainForm, Resources.CalibrationGeneratedTitle, message, MessageBoxButtons.YesNo, MessageBoxIcon.Information, "") == DialogResult.Yes)
            {
                (MainApp.App as IDocViewApp).CurrentContext = "Experiments";
            }
        }

        protected virtual void OnSchedAllCommand(object arg)
        {
            var tests = PrepareTests();
            if (tests != null)
            {
                // Nothing is queued here. The scheduler keeps the list only if the user confirms,
                // and the save in PrepareTests has already happened either way.
                SchedulingService.PopUpAddNewSchedule(tests);
            }
        }

        /// <summary>
        /// Order matters. A failed input check returns null before anything else, and an exception
        /// from ValidateAllTests stops gathering, saving and queueing. The save comes before the
        /// caller queues, starts or schedules.
        /// </summary>
        private List<ITest> PrepareTests()
        {
            if (!CheckForInputs())
            {
                return null;
            }
            ValidateAllTests();
            var tests = GatherTests();
            SaveTestsToLastUsedFile();
            return tests;
        }

        // Deep clones that share one new guid: what is given stays as it is.
        protected List<ITest> ApplyGUID(List<ITest> tests)
        {
            var guid = Guid.NewGuid();
            var clones = TestService.DeepCloneTests(tests);
            // For example, three inputs give three clones sharing one new guid, while the inputs
            // keep theirs.
            foreach (var test in clones)
            {
                test.AutoCalibrationGuid = guid;
            }
            return clones;
        }

        protected ITest ApplyGUID(ITest test)
        {
            return ApplyGUID(new List<ITest> { test })[0];
        }

        protected List<ITest> ApplyGuidIfSequencing(List<ITest> tests)
        {
            // Only two or more tests are cloned and tagged; zero or one test comes back as the
            // same list object with its guids unchanged.
            return tests.Count > 1 ? ApplyGUID(tests) : tests;
        }

        protected void SendToRunningQueue(List<ITest> tests)
        {
            // Appends in order, so repeated commands add up in the queue.
            ExecutionService.RunningQueue.AddRange(tests);
        }

        /// <summary>
        /// A record is a 32-bit length followed by the BinaryFormatter bytes of the test. Null is
        /// written as length 0 with no bytes, which ReadTestFromStream turns back into null.
        /// Everything reachable from the test must be serializable.
        /// </summary>
        protected static void AddTestToStream(BinaryWriter writer, ITest test)
        {
            if (test == null)
            {
                writer.Write(0);
                return;
            }
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, test);
                writer.Write((int)stream.Length);
                writer.Write(stream.ToArray());
            }
        }

        protected static ITest ReadTestFromStream(BinaryReader reader)
        {
            // ReadInt32 throws EndOfStreamException when fewer than four bytes remain. ReadBytes
            // returns only what is left, so a cut record fails in Deserialize instead.
            var length = reader.ReadInt32();
            if (length == 0)
            {
                return null;
            }
            using (var stream = new MemoryStream(reader.ReadBytes(length)))
            {
                return (ITest)new BinaryFormatter().Deserialize(stream);
            }
        }

        private string _fileDirectory;
    }

    public static class NotificationService
    {
        public static void LogDebugMessage(string message, bool showToUser)
        {
            Trace.WriteLine(message);
        }
    }

    public static class ApplicationService
    {
        public static string DefaultTokens { get; set; } = "{SampleName}_{Date}";
    }

    public static class SchedulingService
    {
        /// <summary>
        /// Process-wide list of start times and tests; each entry keeps the very list it was given,
        /// not a copy.
        /// </summary>
        public static List<Tuple<DateTime, List<ITest>>> Schedules { get; } = new List<Tuple<DateTime, List<ITest>>>();

        public static void PopUpAddNewSchedule(List<ITest> tests)
        {
            using (var form = new Form { Text = "Add new schedule", ClientSize = new System.Drawing.Size(240, 48) })
            {
                var startTime = new DateTimePicker { Dock = DockStyle.Top, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm" };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Left };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                // Docking runs from the last added control, so the picker takes the top edge first
                // and the buttons dock left and right below it.
                form.Controls.AddRange(new Control[] { ok, cancel, startTime });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Cancel, Escape and closing the window all give a result other than OK, so
                // nothing is added.
                if (form.ShowDialog(MainApp.App.MainForm) == DialogResult.OK)
                {
                    Schedules.Add(Tuple.Create(startTime.Value, tests));
                }
            }
        }
    }
}
