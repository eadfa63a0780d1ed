/*
 * A units service with no members; segments take one when they are constructed.
 */
namespace CalroVex.MercuryCommonUnitsService
{
    public interface IUnitsService
    {
    }

    public class UnitsService : IUnitsService
    {
    }
}
