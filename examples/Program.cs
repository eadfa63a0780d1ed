// The main application's part: Example.exe JOB [TempCal] runs one job on the stand-in in ./instrument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.CalibrationProcedures;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryTGACalibrationService;
using CalroVex.MercuryTGATestService;
using CalroVex.PrismUtility;
using CalroVex.Stubs;
using CalroVex.Utils;

namespace CalroVex.Example
{
    /// <summary>
    /// Host reached through MainApp.App. Its MainForm owns the service's dialogs, and
    /// CurrentContext becomes "Experiments" when the user answers Yes to the queue prompt.
    /// </summary>
    public class HostApp : MainApp, IDocViewApp
    {
        public string CurrentContext { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// args[0] must be a key of the jobs table. args[1], if given, goes to the run, queue and
        /// sched commands; the tests pass "TempCal" there for the Curie lists and null for the DTA
        /// test.
        /// </summary>
        private static void Main(string[] args)
        {
            var host = new HostApp { MainForm = new Form(), CurrentContext = "Calibration" };
            // Set before any command runs, because the commands use MainApp.App as dialog owner
            // and cast it to IDocViewApp.
            MainApp.App = host;
            MainAppNotify.Notified += (level, durationMs, text) => Console.WriteLine(level + ": " + text);
            Directory.CreateDirectory("instrument");
            var instrument = new StandInInstrument("instrument") { HasCurieMagnet = true };
            var service = TgaCalibrationModule.Start(instrument);
            service.FileDirectory = Path.GetFullPath("results");
            // The service raises ReInitialize when the last-used file is cut short, as the tests
            // show; the handler then puts the default tests back.
            service.PropertyChanged += (sender, e) => { if (e.PropertyName == "ReInitialize") { AddDefaultTests(service); } };
            service.LoadLastUsedTests();
            // Still null after the load means nothing was loaded, so the defaults are used.
            if (service.CurieCalTests == null)
            {
                AddDefaultTests(service);
            }

            var arg = args.Length > 1 ? args[1] : null;
            // "load" is empty because the load above has already run. Every job is followed by the
            // same prints, so the output shows the state that job left.
            var jobs = new Dictionary<string, Action>
            {
                { "load", () => { } },
                { "save", service.SaveTestsToLastUsedFile },
                { "gather", () => Print("gathered", service.GatherTests()) },
                { "run", () => service.RunAllCommand.Execute(arg) },
                { "queue", () => service.QueueAllCommand.Execute(arg) },
                { "sched", () => service.SchedAllCommand.Execute(arg) },
                { "select", () => service.SelectCalibrationType(CalibrationTypes.Temperature) }
            };
            try
            {
                // Only NotSupportedException, which "select" throws, is caught, so its message is
                // printed and the state is still shown.
                jobs[args[0]]();
            }
            catch (NotSupportedException ex)
            {
                Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
            }
            Print("calibration", service.CurieCalTests);
            Print("verification", service.CurieVerifyTests);
            Print("DTA", new[] { service.DtaTest });
            Console.WriteLine("flags: " + service.CurieCalVerifyAfterCal + ", " + service.CurieVerifyCalIfFail);
            // The execution service comes from the static ServiceLocator, not from the calibration
            // service.
            Print("running queue", ServiceLocator.Resolve<IExecutionService>().RunningQueue);
            Print("instrument run", new[] { instrument.RunningTest }.Where(test => test != null));
            SchedulingService.Schedules.ForEach(schedule => Print("schedule at " + schedule.Item1, schedule.Item2));
            Console.WriteLine("context: " + host.CurrentContext);
        }

        public static void AddDefaultTests(ITgaCalibrationService service)
        {
            // Alumel and Nickel differ only in CheckBox1. After a load with the magnet fitted, the
            // tests expect the magnet segment at index 1 in Alumel and at index 2 in Nickel.
            service.CurieCalTests = new List<ITest> { NewTest("Alumel", MercuryProcedureType.Curie, false), NewTest("Nickel", MercuryProcedureType.Curie, true) };
            service.CurieVerifyTests = new List<ITest> { NewTest("Perkalloy", MercuryProcedureType.TriangleCurie, false) };
            service.CurieCalVerifyAfterCal = true;
            service.DtaTest = NewTest("Indium", MercuryProcedureType.Dta, false);
        }

        private static ITest NewTest(string standard, MercuryProcedureType type, bool checkBox1)
        {
            var test = new TgaTest { TestType = type, SampleName = standard + " sample", CheckBox1 = checkBox1 };
            test.Standard = new MercuryTemperatureKCellStandard { UserName = standard, IsCurie = type != MercuryProcedureType.Dta };
            // Three plain segments let ValidateTest pass; with no segments, run, queue and sched
            // throw.
            test.Procedure.Segments.AddRange(new[] { new Segment(), new Segment(), new Segment() });
            return test;
        }

        private static void Print(string title, IEnumerable<ITest> tests)
        {
            Console.WriteLine(title + ":");
            foreach (var test in tests)
            {
                Console.WriteLine("  " + test.SampleName + " " + test.AutoCalibrationGuid + " " + test.FileDirectory + ": " + string.Join(", ", test.Procedure.Segments.Select(segment => segment.GetType().Name)));
            }
        }
    }
}
