using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.Example;
using CalroVex.MercuryCommonCalibrationService.CalibrationProcedures;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.PrismUtility;
using CalroVex.Stubs;
using CalroVex.Utils;
using Xunit;

namespace CalroVex.MercuryTGACalibrationService.Tests
{
    // Each test plays the host, with the example's tests, on the stand-in in a new folder.
    public class TgaCalibrationServiceTests : IDisposable
    {
        public TgaCalibrationServiceTests()
        {
            Directory.CreateDirectory(_folder);
            _instrument = new StandInInstrument(_folder) { HasCurieMagnet = true };
            _service = TgaCalibrationModule.Start(_instrument);
            // MainApp.App is process-wide, so each test installs its own host before any command
            // uses it.
            MainApp.App = _host;
            MainAppNotify.Notified += OnNotified;
            // Schedules is static and would otherwise keep entries from earlier tests.
            SchedulingService.Schedules.Clear();
            _service.FileDirectory = "results";
            Program.AddDefaultTests(_service);
        }

        public void Dispose()
        {
            // Notified is static; without removing the handler, this instance would keep recording
            // the notifications of later tests.
            MainAppNotify.Notified -= OnNotified;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedTestsLoadInTheNextRunWithTheMagnetSegmentReconciled()
        {
            _service.CurieVerifyCalIfFail = true;
            _service.SaveTestsToLastUsedFile();
            Assert.Equal(new[] { "Information: Calibration sequence saved." }, _notifications);

            // A second service on the same instrument stands for the next program run and reads
            // the file the first one wrote.
            var next = TgaCalibrationModule.Start(_instrument);
            var raised = Raised(next);
            next.LoadLastUsedTests();

            // With the magnet fitted, loading adds one magnet segment: at index 1 in Alumel and
            // Perkalloy, and at index 2 in Nickel (CheckBox1 set). The DTA test keeps its three
            // plain segments.
            Assert.Equal(new[] { "Alumel sample 1/4", "Nickel sample 2/4", "Perkalloy sample 1/4", "Indium sample -1/3" }, Describe(next.CurieCalTests.Concat(next.CurieVerifyTests).Concat(new[] { next.DtaTest })));
            Assert.True(next.CurieCalVerifyAfterCal && next.CurieVerifyCalIfFail);
            Assert.Subset(new HashSet<string>(raised), new HashSet<string> { "CurieCalTests", "CurieVerifyTests", "DtaTest", "LastUsedLoaded" });

            var alumel = next.CurieCalTests[0];
            next.SaveTestsToLastUsedFile();
            // With the magnet gone, reloading removes the magnet segments again and leaves the
            // Alumel object loaded before with no segments.
            _instrument.HasCurieMagnet = false;
            next.LoadLastUsedTests();
            Assert.Empty(alumel.Procedure.Segments);
            Assert.Equal(new[] { "Alumel sample -1/3", "Nickel sample -1/3" }, Describe(next.CurieCalTests));
        }

        [Fact]
        public void LoadOfAMissingTruncatedOrVersion1FileAndSaveToAnUnwritableFolder()
        {
            var raised = Raised(_service);
            var calTests = _service.CurieCalTests;
            // With no file yet, the lists keep the same objects and no change is raised.
            _service.LoadLastUsedTests();
            Assert.Same(calTests, _service.CurieCalTests);
            Assert.Empty(raised);

            var dta = _service.DtaTest;
            _service.DtaTest = null;
            _service.SaveTestsToLastUsedFile();
            var saved = File.ReadAllBytes(SavedFile);
            // Only the first half of the file is kept; loading it raises ReInitialize and then
            // LastUsedLoaded as the last two changes.
            File.WriteAllBytes(SavedFile, saved.Take(saved.Length / 2).ToArray());
            _service.LoadLastUsedTests();
            Assert.Equal(new[] { "ReInitialize", "LastUsedLoaded" }, raised.Skip(raised.Count - 2));

            // Writes 1 into the leading 32-bit value and drops the last four bytes. Loaded as a
            // version-1 file, this restores both calibration tests and keeps the DTA test that is
            // already set.
            File.WriteAllBytes(SavedFile, BitConverter.GetBytes(1).Concat(saved.Skip(4).Take(saved.Length - 8)).ToArray());
            _service.DtaTest = dta;
            _service.LoadLastUsedTests();
            Assert.Same(dta, _service.DtaTest);
            Assert.Equal(2, _service.CurieCalTests.Count);

            _notifications.Clear();
            TgaCalibrationModule.Start(new StandInInstrument(_folder + "/missing")).SaveTestsToLastUsedFile();
            Assert.Equal(new[] { "Critical: Failed uploading to instrument: Failed" }, _notifications);
        }

        [Fact]
        public void GatherOrdersTheListsByFlagAndReturnsPreparedClones()
        {
            var gathered = _service.GatherTests();
            // Gathered clones are named "Alumel" rather than "Alumel sample" and have no magnet
            // segment. With CurieCalVerifyAfterCal set, the calibration tests come before the
            // verification test.
            Assert.Equal(new[] { "Alumel -1/3", "Nickel -1/3", "Perkalloy -1/3" }, Describe(gathered));
            Assert.NotEqual(Guid.Empty, Assert.Single(gathered.Select(test => test.AutoCalibrationGuid).Distinct()));
            Assert.All(gathered, test => Assert.Equal("results " + ApplicationService.DefaultTokens, test.FileDirectory + " " + test.Tokens));
            Assert.Equal("Alumel sample " + Guid.Empty, _service.CurieCalTests[0].SampleName + " " + _service.CurieCalTests[0].AutoCalibrationGuid);

            _service.CurieCalVerifyAfterCal = false;
            Assert.Equal("Perkalloy -1/3", Describe(_service.GatherTests())[0]);
            var calTests = _service.CurieCalTests;
            // A null list is skipped, leaving only the verification test.
            _service.CurieCalTests = null;
            Assert.Equal(new[] { "Perkalloy -1/3" }, Describe(_service.GatherTests()));
            _service.CurieCalTests = calTests;
            _service.CurieVerifyTests = null;
            Assert.Equal(2, _service.GatherTests().Count);
            calTests.Clear();
            Assert.Empty(_service.GatherTests());
        }

        [Fact]
        public void RunCalibrationStartsTheFirstQueuedTestAfterValidating()
        {
            // The dialog opens only after queueing and starting, so the instrument already holds
            // the test when OK is clicked.
            Assert.Equal(new[] { "Calibration: Calibration started." }, Answer("OK", () => _service.RunAllCommand.Execute("TempCal")));
            Assert.Equal(new[] { "Alumel -1/3", "Nickel -1/3", "Perkalloy -1/3" }, Describe(RunningQueue));
            Assert.Same(RunningQueue[0], _instrument.RunningTest);
            Assert.True(File.Exists(SavedFile));

            _service.CurieVerifyTests[0].Procedure.Segments.Clear();
            // Validation throws before anything is queued and before any dialog opens, so Answer
            // is not needed here.
            Assert.Throws<InvalidOperationException>(() => _service.RunAllCommand.Execute("TempCal"));
            Assert.Equal(3, RunningQueue.Count);
        }

        [Fact]
        public void QueueCalibrationAsksWithTheCountAndSwitchesContextOnYes()
        {
            // Three tests pick the plural form; No leaves the host's context at its initial null.
            Assert.Equal(new[] { "Calibration queued: 3 tests queued. Go to Experiments?" }, Answer("No", () => _service.QueueAllCommand.Execute("TempCal")));
            Assert.Equal(3, RunningQueue.Count);
            Assert.Null(_host.CurrentContext);

            // Without the calibration list only the verification test is gathered, so the singular
            // form shows.
            _service.CurieCalTests = null;
            Assert.Equal(new[] { "Calibration queued: 1 test queued. Go to Experiments?" }, Answer("Yes", () => _service.QueueAllCommand.Execute("TempCal")));
            Assert.Equal("Experiments", _host.CurrentContext);
        }

        [Fact]
        public void ScheduleCalibrationKeepsTheGatheredTestsOnlyOnOk()
        {
            // Cancel keeps nothing, yet the file is saved, because saving comes before the dialog.
            Answer("Cancel", () => _service.SchedAllCommand.Execute("TempCal"));
            Assert.Empty(SchedulingService.Schedules);
            Assert.True(File.Exists(SavedFile));

            Answer("OK", () => _service.SchedAllCommand.Execute("TempCal"));
            Assert.Equal(3, SchedulingService.Schedules.Single().Item2.Count);
            Assert.Empty(RunningQueue);
        }

        [Fact]
        public void RunDtaStartsTheQueuedCloneOfTheDtaTest()
        {
            Assert.Equal(new[] { "Calibration: Calibration started." }, Answer("OK", () => _service.RunAllCommand.Execute(null)));
            var queued = RunningQueue.Single();
            Assert.Same(queued, _instrument.RunningTest);
            // The queued test is a clone with a fresh guid, not the service's own DtaTest.
            Assert.NotEqual(_service.DtaTest.AutoCalibrationGuid, queued.AutoCalibrationGuid);
            Assert.Equal("results " + ApplicationService.DefaultTokens, queued.FileDirectory + " " + queued.Tokens);
            Assert.True(File.Exists(SavedFile));
        }

        [Fact]
        public void QueueDtaAsksForOneTestAndSwitchesContextOnYes()
        {
            Assert.Equal(new[] { "Calibration queued: 1 test queued. Go to Experiments?" }, Answer("Yes", () => _service.QueueAllCommand.Execute(null)));
            // The DTA clone keeps its sample name and plain segments, and queueing starts nothing
            // on the instrument.
            Assert.Equal(new[] { "Indium sample -1/3" }, Describe(RunningQueue));
            Assert.Null(_instrument.RunningTest);
            Assert.Equal("Experiments", _host.CurrentContext);
        }

        [Fact]
        public void ScheduleDtaSavesAndSchedulesACloneOnOk()
        {
            Answer("OK", () => _service.SchedAllCommand.Execute(null));
            Assert.NotEqual(_service.DtaTest.AutoCalibrationGuid, SchedulingService.Schedules.Single().Item2.Single().AutoCalibrationGuid);
            Assert.True(File.Exists(SavedFile));
        }

        [Fact]
        public void SelectCalibrationTypeIsNotSupported()
        {
            Assert.Throws<NotSupportedException>(() => _service.SelectCalibrationType(CalibrationTypes.Temperature));
        }

        // Sample name, magnet segment index (-1: none) / segment count.
        private static List<string> Describe(IEnumerable<ITest> tests)
        {
            return tests.Select(test => test.SampleName + " " + test.Procedure.Segments.FindIndex(segment => segment is ElectroMagnetSegment) + "/" + test.Procedure.Segments.Count).ToList();
        }

        private static List<string> Raised(ITgaCalibrationService service)
        {
            var raised = new List<string>();
            service.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            return raised;
        }

        // Runs the action, presses the button on the dialog that it opens, and returns the dialog's title and text.
        private static List<string> Answer(string button, Action action)
        {
            var dialogs = new List<string>();
            // Created before the action, because the action blocks in the dialog. WinForms timers
            // tick on the UI thread, and the dialog's message loop keeps them ticking meanwhile.
            using (var timer = new Timer { Interval = 50, Enabled = true })
            {
                timer.Tick += (sender, e) =>
                {
                    // Polls every 50 ms for the newest modal form; stopping at the first one means
                    // only one dialog per action is answered.
                    var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
                    if (dialog != null)
                    {
                        timer.Stop();
                        // The message text is read from a private field by reflection; on a form
                        // without that field, ?. gives null and only the title is recorded.
                        dialogs.Add(dialog.Text + ": " + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog));
                        dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                    }
                };
                action();
            }
            return dialogs;
        }

        private void OnNotified(PublicInterfaces.Utils.Enums.NotificationLevel level, int durationMs, string text)
        {
            _notifications.Add(level + ": " + text);
        }

        /// <summary>
        /// Resolved on each use, so it is the queue of whatever execution service the static
        /// locator holds at that moment.
        /// </summary>
        private List<ITest> RunningQueue => ServiceLocator.Resolve<IExecutionService>().RunningQueue;
        private string SavedFile => Path.Combine(_folder, "LastUsedCalSequence.calseq");

        /// <summary>
        /// xUnit creates an instance per test, so each test gets its own temporary folder, which
        /// Dispose deletes with its contents.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly StandInInstrument _instrument;
        private readonly HostApp _host = new HostApp { MainForm = new Form() };
        private readonly ITgaCalibrationService _service;
        private readonly List<string> _notifications = new List<string>();
    }
}
