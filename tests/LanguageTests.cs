/*
 * Checks the server's default language. With no ContextLangId in the call context it must be the
 * registry's CustomerLanguage value lv-LV; a logically set ContextLangId of de-DE must take
 * precedence.
 */
namespace Torretra.MWS.Tests
{
    using System.Runtime.Remoting.Messaging;
    using Microsoft.Win32;
    using Torretra.Core.Information;
    using Torretra.MWS.Server.Core.Information;
    using Xunit;

    public class LanguageTests
    {
        [Fact]
        public void DefaultLanguageIsTheCallersContextLanguageElseTheRegistrysCustomerLanguage()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torretra\MWS"))
            {
                key.SetValue("CustomerLanguage", "lv-LV");
            }
            // The registry value is written first so that SetupServerInfo can see it, and the slot
            // is freed so no earlier context language hides it.
            ServerSystemInfo.SetupServerInfo();
            CallContext.FreeNamedDataSlot("ContextLangId");
            Assert.Equal(EnvironmentState.Server, SystemInfo.CurrentInfo.EnvironmentState);
            Assert.Equal("lv-LV", SystemInfo.CurrentInfo.DefaultLanguage);

            CallContext.LogicalSetData("ContextLangId", "de-DE");
            try
            {
                Assert.Equal("de-DE", SystemInfo.CurrentInfo.DefaultLanguage);
            }
            finally
            {
                // Freeing the slot in finally keeps de-DE from reaching later tests that run on
                // this thread.
                CallContext.FreeNamedDataSlot("ContextLangId");
            }
        }
    }
}
