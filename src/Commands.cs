/*
 * Command objects passed to IMercuryInstrument.SendCommand: one carries a file name and the bytes
 * to write, the other the test to start. Data starts empty and is filled by the caller.
 */
using System.Collections.Generic;
using CalroVex.MercuryCommonTestService.Model;

namespace CalroVex.InstrumentMercuryTypes.Actions.Commands
{
    public class MercuryWriteFileCommand
    {
        public MercuryWriteFileCommand(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public List<byte> Data { get; } = new List<byte>();
    }

    public class MercuryStartRunCommand
    {
        public MercuryStartRunCommand(ITest test)
        {
            Test = test;
        }

        public ITest Test { get; }
    }
}
