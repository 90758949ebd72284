using System.Collections.Generic;
using Catalog;
using Hydraulics;
using Xunit;
using Strings = Resources.Strings;

namespace Program.Tests.CatalogTests
{
    public class QuoteReplyTests
    {
        [Fact]
        public void The_assistant_reply_gives_its_summary_and_the_commands_that_can_be_routed()
        {
            string json = new JsonSerializer().Serialize(new Dictionary<string, object>
            {
                [Strings.BFJ()] = "raio ajustado",
                [Strings.BND()] = new object[]
                {
                    new Dictionary<string, object> { [Strings.BNd()] = "raio", [Strings.BNE()] = 1.5, [Strings.BNF()] = "2" },
                    new Dictionary<string, object> { [Strings.BNE()] = 3 },
                    "texto"
                }
            });

            // The JSON sits between other text, so the parser has to find the object inside the
            // reply. Only the named entry survives. The entry without a name and the bare string
            // are dropped, which is why Single holds.
            List<ValueRecord> records = QuoteMatcher.ParseResponse("Segue:\n" + json + "\nfim", out string summary, out string error);

            Assert.Null(error);
            Assert.Equal("raio ajustado", summary);
            ValueRecord record = Assert.Single(records);
            Assert.Equal("raio", record.Name);
            Assert.Equal(1.5, record.MinValue);
            // The default is sent as the string "2" and still comes back as the number 2.
            Assert.Equal(2, record.DefaultValue);
            // Text with no JSON object gives null and sets the error instead of throwing.
            Assert.Null(QuoteMatcher.ParseResponse("sem objeto", out _, out error));
            Assert.Equal(Strings.BNC(), error);
        }
    }
}
