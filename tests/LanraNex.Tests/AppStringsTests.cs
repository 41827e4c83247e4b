/*
 * Creates an AppStrings through dynamic and hands TranslateAllStrings a SYSPROInstance logged on
 * as operator ADMIN in company L. It then checks that three strings come back with the expected
 * text and their {0} and {1} placeholders intact.
 */
using LanraNex;
using SYSPROInstanceLibrary;
using Xunit;

namespace LanraNex.Tests
{
    public class AppStringsTests
    {
        [Fact]
        public void StringsTranslatedWithTheSysproInstanceAreStillThereForThePane()
        {
            // as SearchViewModel's constructor joins them: through dynamic, with the session's SYSPROInstance
            dynamic appStrings = new AppStrings();
            var sysproInstance = new SYSPROInstance("0", "", "", "", "", "");
            sysproInstance.SetOperatorDetails("ADMIN", "ADMIN", "", "L", "", "SYSPRO Search", "YOUR_APPLICATION_ID");

            // The call is bound at run time, so if TranslateAllStrings' name or parameters stop
            // matching, the test fails when it runs rather than at build.
            appStrings.TranslateAllStrings(sysproInstance);

            Assert.Equal("Settings", (string)appStrings.sSettingsLink);
            Assert.Equal("Found {0} results ({1} seconds)", (string)appStrings.sFoundResultsMany);
            Assert.Equal("Click here to add new item", (string)appStrings.sSearchSetupNewRow);
        }
    }
}
