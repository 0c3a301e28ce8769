/*
 * Carries one chosen test and the providers to run it against; the Boolean properties are all
 * derived from Test, so at most one is true.
 */
using System;
using System.Collections.Generic;
using static PeatTestApp.PeatTestApplication;

namespace PeatTestApp
{
  class TestArgs
  {
    public enum TestsToRun
    {
      /// <summary>
      /// NoTest and TestWithPKI set none of the three Boolean flags below.
      /// </summary>
      NoTest = 0,
      TestWithPKI = 1,
      TestWithPTD = 2,
      TestWithEkae = 3,
      TestWithMFA = 4,
      
    }

    public TestsToRun Test;
    public List<ProviderItem> ProvidersToTest;
    public Boolean UseWys { get { return (Test == TestsToRun.TestWithPTD); } }
    public Boolean CreateEkae { get { return (Test == TestsToRun.TestWithEkae); } }
    public Boolean UseIntelAuthenticate { get { return (Test == TestsToRun.TestWithMFA); } }

    public TestArgs(TestsToRun test, List<ProviderItem> providersToTest)
    {
        this.Test = test;
        this.ProvidersToTest = providersToTest;
    }
        
  }
}
