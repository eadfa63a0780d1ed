/*
 * Serializable base for instrument items such as standards, and the command response, whose Result
 * stays Success unless set to Failed.
 */
using System;

namespace CalroVex.InstrumentSupport
{
    [Serializable]
    public class InstrumentItemBase
    {
        public string UserName { get; set; }
    }

    public enum InstrumentCommandResult
    {
        Success,
        Failed
    }

    public class InstrumentCommandResponse
    {
        public InstrumentCommandResult Result { get; set; }
    }
}
