/*
 * Names an instrument file by its known type: the constructor looks the name up in the static
 * table, giving "LastUsedCalSequence.calseq" for the calibration file. ICortex.ReadFile then
 * appends the file's bytes to Data.
 */
using System.Collections.Generic;

namespace CalroVex.MercuryDeviceSupport
{
    public enum MercuryKnownFileType
    {
        CalibrationFile
    }

    public class MercuryFile
    {
        public MercuryFile(MercuryKnownFileType fileType)
        {
            Name = FileNames[fileType];
        }

        public string Name { get; }

        public List<byte> Data { get; } = new List<byte>();

        private static readonly Dictionary<MercuryKnownFileType, string> FileNames = new Dictionary<MercuryKnownFileType, string>
        {
            { MercuryKnownFileType.CalibrationFile, "LastUsedCalSequence.calseq" }
        };
    }
}
