/*
 * TgaTest repeats [Serializable] because that attribute is not inherited from Test.
 */
using System;
using CalroVex.MercuryCommonTestService.Model;

namespace CalroVex.MercuryTGATestService
{
    public interface ITgaTest : ITest
    {
    }

    [Serializable]
    public class TgaTest : Test, ITgaTest
    {
    }
}
