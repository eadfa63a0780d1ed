/*
 * Holds the running queue and the start command. Start casts its parameter to ITest, sends a
 * MercuryStartRunCommand for it to the instrument and ignores the response. Adding to RunningQueue
 * starts nothing by itself.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CalroVex.InstrumentMercuryTypes.Actions.Commands;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.PrismUtility;

namespace CalroVex.MercuryCommonExecutionService
{
    public interface IExecutionService
    {
        List<ITest> RunningQueue { get; }
        ICommand Start { get; }
    }

    public class ExecutionService : IExecutionService
    {
        public ExecutionService(IMercuryInstrument instrument)
        {
            Start = new DelegateCommand(test => instrument.SendCommand(new MercuryStartRunCommand((ITest)test), null));
        }

        public List<ITest> RunningQueue { get; } = new List<ITest>();

        public ICommand Start { get; }
    }
}
