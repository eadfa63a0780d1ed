/*
 * Defines the test model. A test holds its type, its standard and a procedure of segments, plus
 * the sample name, output folder, tokens and guid that gathering sets. Clone makes a deep copy
 * through a BinaryFormatter round trip, so every object reachable from a test must be
 * serializable. ValidateTest rejects a procedure with no segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using CalroVex.InstrumentSupport;

namespace CalroVex.MercuryCommonTestService.Model
{
    public enum MercuryProcedureType
    {
        Curie,
        TriangleCurie,
        Dta
    }

    public interface ITest : ICloneable
    {
        MercuryProcedureType TestType { get; }
        InstrumentItemBase Standard { get; }
        Procedure Procedure { get; }
        bool CheckBox1 { get; }
        bool UpdateTemplate { get; set; }
        Guid AutoCalibrationGuid { get; set; }
        string FileDirectory { get; set; }
        string Tokens { get; set; }
        string SampleName { get; set; }
        void ValidateTest();
    }

    [Serializable]
    public class Segment
    {
    }

    [Serializable]
    public class Procedure
    {
        public List<Segment> Segments { get; } = new List<Segment>();
    }

    [Serializable]
    public class Test : ITest, IDisposable
    {
        public MercuryProcedureType TestType { get; set; }

        public InstrumentItemBase Standard { get; set; }

        /// <summary>
        /// The property is get-only, but the list inside is mutable: segments are added and removed
        /// in place.
        /// </summary>
        public Procedure Procedure { get; } = new Procedure();

        public bool CheckBox1 { get; set; }

        public bool UpdateTemplate { get; set; }

        public Guid AutoCalibrationGuid { get; set; }

        public string FileDirectory { get; set; }

        public string Tokens { get; set; }

        public string SampleName { get; set; }

        public void ValidateTest()
        {
            if (Procedure.Segments.Count == 0)
            {
                throw new InvalidOperationException("The procedure of " + SampleName + " has no segments.");
            }
        }

        public object Clone()
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                stream.Position = 0;
                // Position is reset so Deserialize reads from the start; the result shares no
                // objects with this test.
                return formatter.Deserialize(stream);
            }
        }

        public void Dispose()
        {
            // Empties only this instance's segments; clones made earlier keep theirs.
            Procedure.Segments.Clear();
        }
    }
}
