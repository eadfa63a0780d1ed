// STAND-IN for the instrument, a device: it keeps its files in a folder and holds the test that it
// is told to start.
using System.IO;
using CalroVex.InstrumentMercuryTypes.Actions.Commands;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.Stubs
{
    public class StandInInstrument : IMercuryInstrument, ICortex, IPcu
    {
        public StandInInstrument(string folder)
        {
            _folder = folder;
        }

        public ICortex Cortex => this;
        public IPcu PCU => this;
        public MercuryInstrumentModels Model { get; set; }
        public bool HasCurieMagnet { get; set; }
        public ITest RunningTest { get; private set; }

        public bool ReadFile(MercuryFile file, object options)
        {
            var path = Path.Combine(_folder, file.Name);
            if (!File.Exists(path))
            {
                return false;
            }
            file.Data.AddRange(File.ReadAllBytes(path));
            return true;
        }

        public InstrumentCommandResponse SendCommand(object command, object options)
        {
            var response = new InstrumentCommandResponse();
            var writeFile = command as MercuryWriteFileCommand;
            try
            {
                if (writeFile != null)
                {
                    File.WriteAllBytes(Path.Combine(_folder, writeFile.Name), writeFile.Data.ToArray());
                }
            }
            catch (IOException)
            {
                response.Result = InstrumentCommandResult.Failed;
            }
            RunningTest = (command as MercuryStartRunCommand)?.Test ?? RunningTest;
            return response;
        }

        private readonly string _folder;
    }
}
