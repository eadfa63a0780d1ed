/*
 * The instrument as the services see it. Cortex gives the model and reads files, PCU tells whether
 * a Curie magnet is fitted, and SendCommand takes command objects such as a file write or a run
 * start.
 */
using CalroVex.InstrumentSupport;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.MercuryCommonPublicInterfaces
{
    public enum MercuryInstrumentModels
    {
        K5500
    }

    public interface IMercuryInstrument
    {
        ICortex Cortex { get; }
        IPcu PCU { get; }
        InstrumentCommandResponse SendCommand(object command, object options);
    }

    public interface ICortex
    {
        MercuryInstrumentModels Model { get; }
        // Fills the file's Data; false when the instrument has no such file.
        bool ReadFile(MercuryFile file, object options);
    }

    public interface IPcu
    {
        bool HasCurieMagnet { get; }
    }
}
