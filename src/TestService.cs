/*
 * Deep clones tests one by one through ITest.Clone, keeping their order in a new list; a null list
 * throws.
 */
using System.Collections.Generic;
using System.Linq;
using CalroVex.MercuryCommonTestService.Model;

namespace CalroVex.MercuryCommonTestService
{
    public interface ITestService
    {
        List<ITest> DeepCloneTests(List<ITest> tests);
    }

    public class TestService : ITestService
    {
        public List<ITest> DeepCloneTests(List<ITest> tests)
        {
            return tests.Select(test => (ITest)test.Clone()).ToList();
        }
    }
}
