/*
 * Manages the thermogravimetric calibration set-up: two lists of Curie-point tests (calibration
 * and verification), two ordering and retry flags, and one DTA test, all exposed through
 * ITgaCalibrationService. The set is persisted on the instrument as a binary "last used" sequence
 * file: SaveTestsToLastUsedFile writes it and LoadLastUsedTests reads it back in exactly the same
 * field order. GatherTests and the run, queue and schedule command handlers turn that state into
 * cloned tests for execution. The "TempCal" command argument is handed to the base calibration
 * service; every other argument acts on the DTA test. TgaCalibrationModule.Start registers the
 * services that the constructor resolves and then creates the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using CalroVex.InstrumentMercuryTypes.Actions.Commands;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.CalibrationProcedures;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.MercuryTGATestService;
using CalroVex.PrismUtility;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;
using IService = CalroVex.PrismUtility.IService;

namespace CalroVex.MercuryTGACalibrationService
{
    /// <summary>
    /// Holds the Curie lists, the flags and the DTA test in backing fields, and raises
    /// PropertyChanged by name whenever any of them is replaced.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    internal class TgaCalibrationService : CalibrationService, ITgaCalibrationService
    {
        public TgaCalibrationService(IMercuryInstrument instrumentService, ITestService testService, IExecutionService executionService)
            : base(instrumentService, testService, executionService)
        {
            // Resolve only succeeds if an IUnitsService has already been registered, which
            // TgaCalibrationModule.Start does before it constructs this class. The service is
            // later passed to each ElectroMagnetSegment that gets inserted.
            _unitService = Resolve<IUnitsService>();
        }

        /// <summary>
        /// Only the two Curie lists are validated here; DtaTest is not passed to ValidateTest.
        /// </summary>
        protected override void ValidateAllTests()
        {
            ValidateListTests(CurieCalTests);
            ValidateListTests(CurieVerifyTests);
        }

        private void ValidateListTests(List<ITest> tests)
        {
            // A list that was never set is skipped rather than treated as an error.
            if (tests == null)
            {
                return;
            }
            foreach (var test in tests)
            {
                test.ValidateTest();
            }
        }

        public override void LoadLastUsedTests()
        {
            // When the instrument read fails, the method returns at once, so neither
            // "LastUsedLoaded" nor "ReInitialize" is raised.
            var loadCalSequenceFile = new MercuryFile(MercuryKnownFileType.CalibrationFile);
            if (!Instrument.Cortex.ReadFile(loadCalSequenceFile, null))
            {
                return;
            }

            try
            {
                using (var memoryStream = new MemoryStream(loadCalSequenceFile.Data.ToArray()))
                {
                    // The stream layout is Int32 version, Bool verify-after-cal, Bool
                    // verify-if-fail, Int32 count and that many cal tests, Int32 count and that
                    // many verify tests, then (from version 2 on) the DTA test. For example, 2 cal
                    // tests and 1 verify test read as header, 2, test, test, 1, test, DTA.
                    var reader = new BinaryReader(memoryStream);
                    var version = reader.ReadInt32();
                    CurieCalVerifyAfterCal = reader.ReadBoolean();
                    CurieVerifyCalIfFail = reader.ReadBoolean();
                    var curieTestsCount = reader.ReadInt32();
                    // Existing tests are disposed before the list is replaced. This only works if
                    // every test implements IDisposable; otherwise the cast throws and control
                    // lands in the catch below.
                    if (CurieCalTests != null && CurieCalTests.Count != 0)
                    {
                        foreach (var test in CurieCalTests)
                        {
                            ((IDisposable)test).Dispose();
                        }
                    }
                    CurieCalTests = new List<ITest>();
                    for (var i = 0; i < curieTestsCount; i++)
                    {
                        var test = ReadTestFromStream(reader);
                         // Brings each loaded test's electromagnet segment into line with the
                         // current hardware before it is added to the list.
                         RemoveOrAddElectroSegment(test);
                        test.UpdateTemplate = true;
                        CurieCalTests.Add(test);
                    }
                    // Tests are added after the setter has already fired, so the change is
                    // announced again here once the list is full.
                    RaisePropertyChanged("CurieCalTests");

                    var curieVerifyTestsCount = reader.ReadInt32();
                    if (CurieVerifyTests != null && CurieVerifyTests.Count != 0)
                    {
                        foreach (var test in CurieVerifyTests)
                        {
                            ((IDisposable)test).Dispose();
                        }
                    }
                    CurieVerifyTests = new List<ITest>();
                    for (var i = 0; i < curieVerifyTestsCount; i++)
                    {
                        var test = ReadTestFromStream(reader);
                        RemoveOrAddElectroSegment(test);
                        test.UpdateTemplate = true;
                        CurieVerifyTests.Add(test);
                    }
                    RaisePropertyChanged("CurieVerifyTests");
                    // A file written with a version below LastUsedVersion (2) has no DTA record,
                    // and DtaTest then keeps its current value.
                    if (version >= LastUsedVersion)
                    {
                        DtaTest = ReadTestFromStream(reader);
                        RaisePropertyChanged("DtaTest");
                    }
                }
            }
            catch (Exception ex)
            {
                // A truncated or malformed file, or a failing cast in RemoveOrAddElectroSegment,
                // ends up here. Lists that were already replaced stay as partly loaded, and
                // "ReInitialize" is raised.
                NotificationService.LogDebugMessage("Could not load last used calibration file due to exception, defaulting to new experiments: " + (ex.InnerException ?? ex), false);
                RaisePropertyChanged("ReInitialize");
            }

            // Raised after a successful load and also after a caught exception.
            RaisePropertyChanged("LastUsedLoaded");
        }

        private List<ITest> ApplyGuidIf5500AndSequencing(List<ITest> tests)
        {
            // On this one model, every test has its AutoCalibrationGuid cleared to Guid.Empty and
            // the same list is returned. Other models go through ApplyGuidIfSequencing instead.
            if (Instrument.Cortex.Model == MercuryInstrumentModels.K5500)
            {
                foreach (var test in tests)
                {
                    test.AutoCalibrationGuid = Guid.Empty;
                }
                return tests;
            }

            return ApplyGuidIfSequencing(tests);
        }

        private void RemoveOrAddElectroSegment(ITest test)
        {
           
            // First strips every ElectroMagnetSegment, one per loop pass, so a test never carries
            // more than the single segment that may be added below.
            while (test.Procedure.Segments.Any(x => x is ElectroMagnetSegment))
            {
                test.Procedure.Segments.Remove(test.Procedure.Segments.FirstOrDefault(x => x is ElectroMagnetSegment));
            }

            // Without a Curie magnet on the PCU, the test is left with no electromagnet segment at
            // all.
            if (!Instrument.PCU.HasCurieMagnet)
            {
                return;
            }

            // The cast assumes the standard is a MercuryTemperatureKCellStandard; any other
            // standard type throws InvalidCastException.
            if (((MercuryTemperatureKCellStandard) test.Standard).IsCurie)
            {
                if (test.TestType == MercuryProcedureType.Curie || test.TestType == MercuryProcedureType.TriangleCurie)
                {
                    if (!test.Procedure.Segments.Any(x => x is ElectroMagnetSegment))
                    {
                            // The insert position depends on CheckBox1: index 2 when it is set,
                            // otherwise index 1. The segment therefore goes in after the first one
                            // or two existing segments.
                            test.Procedure.Segments.Insert(test.CheckBox1 ? 2 : 1, new ElectroMagnetSegment(_unitService, Instrument));
                    }
                }
            }
        }

        public override List<ITest> GatherTests()
        {
            var tests = new List<ITest>();
            // When both lists exist, they are combined even if they are empty.
            // CurieCalVerifyAfterCal sets the order: cal then verify when true, verify then cal
            // when false. For example, cal [A, B] and verify [C] give A, B, C or C, A, B.
            if (CurieCalTests != null && CurieVerifyTests != null)
            {
                if (CurieCalVerifyAfterCal)
                {
                    var testsToAdd = TestService.DeepCloneTests(CurieCalTests);
                    testsToAdd.AddRange(TestService.DeepCloneTests(CurieVerifyTests));
                    tests.AddRange(TestService.DeepCloneTests(ApplyGUID(testsToAdd)));
                }
                else
                {
                    var testsToAdd = TestService.DeepCloneTests(CurieVerifyTests);
                    testsToAdd.AddRange(TestService.DeepCloneTests(CurieCalTests));
                    tests.AddRange(TestService.DeepCloneTests(ApplyGUID(testsToAdd)));
                }

            }
            else if (CurieVerifyTests != null)
            {
                if (CurieVerifyTests.Count != 0)
                {
                    tests.AddRange(TestService.DeepCloneTests(ApplyGUID(CurieVerifyTests)));
                }
            }
            else if (CurieCalTests != null)
            {
                if (CurieCalTests.Count != 0)
                {
                    tests.AddRange(TestService.DeepCloneTests(ApplyGUID(CurieCalTests)));
                }
            }

            // Each gathered clone is given the service's FileDirectory and the default tokens.
            // Curie-type clones also have their sample name reset.
            foreach (var test in tests)
            {
                test.FileDirectory = FileDirectory;
                test.Tokens = ApplicationService.DefaultTokens;
                ReNameTempCalKCellSampleName(test);
            }
            return tests;
        }

        private static void ReNameTempCalKCellSampleName(ITest test)
        {
            // For Curie and TriangleCurie tests, the sample name is replaced by the standard's
            // UserName; all other test types keep their name.
            if (test.TestType == MercuryProcedureType.Curie || test.TestType == MercuryProcedureType.TriangleCurie)
            {
                test.SampleName = test.Standard.UserName;
            }
        }

        public override void SaveTestsToLastUsedFile()
        {
            try
            {
                var fileData = new List<byte>();
                using (var memoryStream = new MemoryStream())
                {
                    using (var binaryWriter = new BinaryWriter(memoryStream, System.Text.Encoding.UTF8))
                    {
                        // The write order here must match the read order in LoadLastUsedTests
                        // field for field. A null list is written as a count of 0 with no test
                        // records after it.
                        binaryWriter.Write(LastUsedVersion);
                        binaryWriter.Write(CurieCalVerifyAfterCal);
                        binaryWriter.Write(CurieVerifyCalIfFail);
                        binaryWriter.Write(CurieCalTests == null
                            ? 0
                            : CurieCalTests.Count);
                        if (CurieCalTests != null)
                        {
                            foreach (var test in CurieCalTests)
                            {
                                AddTestToStream(binaryWriter, test);
                            }
                        }
                        binaryWriter.Write(CurieVerifyTests == null
                            ? 0
                            : CurieVerifyTests.Count);
                        if (CurieVerifyTests != null)
                        {
                            foreach (var test in CurieVerifyTests)
                            {
                                AddTestToStream(binaryWriter, test);
                            }
                        }
                        // The DTA test is always written last, which matches the version-gated
                        // read at the end of LoadLastUsedTests.
                        AddTestToStream(binaryWriter, DtaTest);
                        fileData.AddRange(memoryStream.ToArray());
                    }
                }

                // The bytes are sent to the instrument as a write-file command. A non-success
                // result, or any exception, is reported as a critical notification rather than
                // thrown to the caller.
                var cmd = new MercuryWriteFileCommand("LastUsedCalSequence.calseq");
                cmd.Data.AddRange(fileData);
                var res = Instrument.SendCommand(cmd, null);
                if (res.Result != InstrumentCommandResult.Success)
                {
                    MainAppNotify.NotifyNoDialog(CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.Critical, 10000,
                        "Failed uploading to instrument: " + res.Result, null, false);
                }
                else
                    MainAppNotify.NotifyNoDialog(CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.Information, 2020, Resources.LastCalSequenceSaved, null, false);
            }
            catch (Exception ex)
            {
                MainAppNotify.NotifyNoDialog(CalroVex.PublicInterfaces.Utils.Enums.NotificationLevel.Critical, 10000,
                    "Failed to send last used cal to the instrument due to exception: " + (ex.InnerException ?? ex), null, false);
            }
        }

        /// <summary>
        /// Always reports that inputs are present.
        /// </summary>
        protected override bool CheckForInputs()
        {
            return true;
        }

        public List<ITest> CurieCalTests
        {
            get { return _curieCalTests; }
            set
            {
                _curieCalTests = value;
                RaisePropertyChanged("CurieCalTests");
            }
        }

        public List<ITest> CurieVerifyTests
        {
            get { return _curieVerifyTests; }
            set
            {
                _curieVerifyTests = value;
                RaisePropertyChanged("CurieVerifyTests");
            }
        }

        public bool CurieCalVerifyAfterCal
        {
            get { return _curieCalVerifyAfterCal; }
            set
            {
                _curieCalVerifyAfterCal = value;
                RaisePropertyChanged("CurieCalVerifyAfterCal");
            }
        }

        public bool CurieVerifyCalIfFail
        {
            get { return _curieVerifyCalIfFail; }
            set
            {
                _curieVerifyCalIfFail = value;
                RaisePropertyChanged("CurieVerifyCalIfFail");
            }
        }

        public ITest DtaTest
        {
            get { return _dtaTest; }
            set
            {
                _dtaTest = value;
                RaisePropertyChanged("DtaTest");
            }
        }


        protected override void OnRunAllCommand(object arg)
        {
            // A null arg is not equal to "TempCal" and takes the DTA path; a non-string arg makes
            // the cast throw.
            if ((string)arg == "TempCal")
            {
                base.OnRunAllCommand(arg);
                return;
            }

            // SendDtaToQueue runs first, so the DTA clone is already saved and queued before Start
            // is executed with it as the parameter.
            ExecutionService.Start.Execute(SendDtaToQueue());
            TAMessageBox.Show(MainApp.App.MainForm, Resources.CalibrationStartTitle, Resources.CalibrationStartedMessage, MessageBoxButtons.OK, MessageBoxIcon.Information, "");
        }

        protected override void OnQueueAllCommand(object arg)
        {
            if ((string)arg == "TempCal")
            {
                base.OnQueueAllCommand(arg);
                return;
            }

            SendDtaToQueue();
            // Only the first '|'-separated piece of the resource string is used, formatted with a
            // count of 1 because exactly one DTA test is queued.
            var pieces = Resources.CalibrationSentToRunningQueueFormat.Split('|');
            var message = string.Format(pieces[0], 1);
            // Answering Yes switches the host application to its "Experiments" context.
            if (TAMessageBox.Show(MainApp.App.MainForm, Resources.CalibrationGeneratedTitle, message, MessageBoxButtons.YesNo, MessageBoxIcon.Information, "") == DialogResult.Yes)
            {
                (MainApp.App as IDocViewApp).CurrentContext = "Experiments";
            }
        }

        protected override void OnSchedAllCommand(object arg)
        {
            if ((string)arg == "TempCal")
            {
                base.OnSchedAllCommand(arg);
                return;
            }

            // The DTA test is cloned and the last-used file is saved before the schedule dialog
            // opens with that single clone.
            var newTest = (ITgaTest)ApplyGUID(DtaTest).Clone();
            SaveTestsToLastUsedFile();

            SchedulingService.PopUpAddNewSchedule(new List<ITest>(new[] { newTest }));
        }

        private ITest SendDtaToQueue()
        {
            // The queued test is the clone, not DtaTest itself. It receives the same directory,
            // tokens and sample-name handling that GatherTests applies.
            var newTest = (ITgaTest)ApplyGUID(DtaTest).Clone();
            newTest.FileDirectory = FileDirectory;
            newTest.Tokens = ApplicationService.DefaultTokens;
            ReNameTempCalKCellSampleName(newTest);
            SaveTestsToLastUsedFile();
            SendToRunningQueue(new List<ITest> { newTest });
            return newTest;
        }

        /// <summary>
        /// Written at the head of every saved file. Files carrying at least this value are expected
        /// to end with a DTA test record.
        /// </summary>
        private const int LastUsedVersion = 2;
        private bool _curieVerifyCalIfFail;
        private List<ITest> _curieCalTests;
        private bool _curieCalVerifyAfterCal;
        private List<ITest> _curieVerifyTests;
        private ITest _dtaTest;
        private IUnitsService _unitService;

        public override void SelectCalibrationType(CalibrationTypes calibrationType)
        {
            // Every call throws NotSupportedException.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Contract that callers of TgaCalibrationModule.Start work through. PropertyChanged is raised
    /// with each property's own name, plus "ReInitialize" and "LastUsedLoaded" from
    /// LoadLastUsedTests.
    /// </summary>
    public interface ITgaCalibrationService : INotifyPropertyChanged
    {
        List<ITest> CurieCalTests { get; set; }
        List<ITest> CurieVerifyTests { get; set; }
        bool CurieCalVerifyAfterCal { get; set; }
        bool CurieVerifyCalIfFail { get; set; }
        ITest DtaTest { get; set; }
        string FileDirectory { get; set; }
        ICommand RunAllCommand { get; }
        ICommand QueueAllCommand { get; }
        ICommand SchedAllCommand { get; }
        void LoadLastUsedTests();
        void SaveTestsToLastUsedFile();
        List<ITest> GatherTests();
        void SelectCalibrationType(CalibrationTypes calibrationType);
    }

    // The start; the execution service is registered for the host's running queue.
    public static class TgaCalibrationModule
    {
        public static ITgaCalibrationService Start(IMercuryInstrument instrument)
        {
            var executionService = new ExecutionService(instrument);
            // Both registrations come before the service is constructed, because the constructor
            // calls Resolve for IUnitsService. The same ExecutionService instance is registered
            // and also passed to the new service.
            ServiceLocator.Register<IUnitsService>(new UnitsService());
            ServiceLocator.Register<IExecutionService>(executionService);
            return new TgaCalibrationService(instrument, new TestService(), executionService);
        }
    }
}
