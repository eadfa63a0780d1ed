using System;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonUnitsService;

namespace CalroVex.MercuryCommonCalibrationService.CalibrationProcedures
{
    [Serializable]
    public class MercuryTemperatureKCellStandard : InstrumentItemBase
    {
        public bool IsCurie { get; set; }
    }

    // Keeps nothing of the services it is made with, so a saved test never holds the instrument.
    [Serializable]
    public class ElectroMagnetSegment : Segment
    {
        public ElectroMagnetSegment(IUnitsService unitsService, IMercuryInstrument instrument)
        {
        }
    }
}
