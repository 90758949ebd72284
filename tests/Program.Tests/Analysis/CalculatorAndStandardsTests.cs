using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Analysis;
using Calculator;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.AnalysisTests
{
    public class CalculatorAndStandardsTests
    {
        /// <summary>
        /// RouteToolCall is private and found by name, so renaming it makes GetMethod return null
        /// here. Anything it throws reaches the caller wrapped in TargetInvocationException, hence
        /// the InnerException checks.
        /// </summary>
        private static object Route(string kind, Dictionary<string, object> args) =>
            typeof(CommandDispatch).GetMethod("RouteToolCall", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { kind, args });

        [Fact]
        public void The_calculators_ask_for_what_is_missing_before_calculating()
        {
            foreach (string kind in new[] { "costGr", "boxesGr" })
            {
                // With no arguments at all the reply is a list of what is missing, not an
                // exception.
                var reply = (Dictionary<string, object>)Host.BehindLicence(() => Route(kind, new Dictionary<string, object>()));
                Assert.Equal("faltam_dados", reply["status"]);
                Assert.NotEmpty((string[])reply["faltam"]);
            }
            // A direct pump flow and a sequential supply together, or an unknown kind, are refused outright.
            var both = new Dictionary<string, object> { { S.CUn(), 100 }, { S.CUp(), new Dictionary<string, object>() } };
            Assert.IsType<AssistantException>(Assert.Throws<TargetInvocationException>(() => Route("boxesGr", both)).InnerException);
            Assert.IsType<AssistantException>(Assert.Throws<TargetInvocationException>(() => Route("x", both)).InnerException);
        }

        [Fact]
        public void A_complete_tank_design_is_refused_without_a_licence()
        {
            var design = new Dictionary<string, object> { { S.CtV(), Standards.CatalogItems[0].Code }, { S.aEa(), 5 }, { S.CtY(), 100 } };
            // With every value given, the missing-data reply no longer applies, so the call goes
            // on until it fails with a LicenseException.
            Assert.IsType<LicenseException>(Assert.Throws<TargetInvocationException>(() => Host.BehindLicence(() => Route("costGr", design))).InnerException);
        }

        [Fact]
        public void Standards_are_ranked_by_the_words_of_the_query()
        {
            // Fields are separated by '|'. The third line has too few fields and is dropped, which
            // leaves 2 entries.
            var entries = StandardsCatalog.ParseEntries("NBR 5626:1998||Velocidade,agua.|velocidade,tubo|0|ABNT\nNBR 8160:1999||Declividade,esgoto.|declividade,ramal|0|ABNT\nlinha|incompleta");
            Assert.Equal(2, entries.Count);
            // Both query words appear in the NBR 8160 entry, so it ranks first.
            Assert.Equal("NBR 8160:1999", StandardsCatalog.Search("esgoto,declividade", entries).First().Code);
            // An empty query returns no entries rather than all of them.
            Assert.Empty(StandardsCatalog.Search("", entries));
            // The catalogue is looked up under its hidden resource name.
            Assert.Throws<AssistantException>(() => CommandDispatch.DispatchCommand(S.Cys(), new Dictionary<string, object> { { S.CZv(), "pressao" } }));
            // An argument other than S.CZv() is refused as well.
            Assert.Throws<AssistantException>(() => CommandDispatch.DispatchCommand(S.Cys(), new Dictionary<string, object> { { "outro", 1 } }));
        }
    }
}
