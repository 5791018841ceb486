using AFASProfitServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RUCS2017DatasourceAFAS.Tests
{
    /// <summary>
    /// Runs TDatasourceAFAS as the example does, against the AFAS stand-in started in-process with
    /// its shipped data file.
    /// </summary>
    public class TDatasourceAFASTests : IDisposable
    {
        private const string cPrefix = "http://localhost:8091/profitrestservices/";
        /// <summary>
        /// Expected start of every PopUpUri; it matches the ParticipantNumber "12345" that Import
        /// puts in the settings.
        /// </summary>
        private const string cLink = "https://12345.afasinsite.nl/";
        private const string cIntegrationGuid = "8f1c2d3e-0000-4000-8000-000000000001";

        private readonly TAFASProfitServer mServer = new TAFASProfitServer(TAFASProfitServer.cDefaultDataFile, cPrefix);
        private readonly TDatasourceAFAS mDatasource = new TDatasourceAFAS();
        private readonly List<string> mLog = new List<string>();

        public TDatasourceAFASTests()
        {
            mServer.Start();
            mDatasource.LogEvent += (aLevel, aMessage) => mLog.Add(aLevel + ": " + aMessage);
        }

        public void Dispose()
        {
            // Frees the prefix so the next test's server can listen on it again.
            mServer.Stop();
        }

        private List<string[]> Import(string aTokenXml = null)
        {
            string token = aTokenXml ?? (string)JObject.Parse(File.ReadAllText(TAFASProfitServer.cDefaultDataFile))["TokenXml"];
            string settings = JsonConvert.SerializeObject(new { ParticipantNumber = "12345", TokenXml = token, ProfitServicesUrl = cPrefix });
            return mDatasource.Import(settings, true, 3);
        }

        /// <summary>
        /// "null" parses to no settings object and must raise ArgumentException itself, since
        /// Assert.Throws does not accept the derived ArgumentNullException. A missing key must
        /// raise ArgumentNullException whose ParamName is that key.
        /// </summary>
        [Theory]
        [InlineData("null", null)]
        [InlineData("{\"TokenXml\":\"<token/>\"}", "ParticipantNumber")]
        [InlineData("{\"ParticipantNumber\":\"12345\"}", "TokenXml")]
        public void SettingsAreChecked(string aJson, string aMissing)
        {
            if (aMissing == null)
            {
                Assert.Throws<ArgumentException>(() => mDatasource.Import(aJson, true, 3));
            }
            else
            {
                Assert.Equal(aMissing, Assert.Throws<ArgumentNullException>(() => mDatasource.Import(aJson, true, 3)).ParamName);
            }
        }

        [Fact]
        public void ImportsPhoneRecordsPageByPage()
        {
            mDatasource.IntegrationGuid = cIntegrationGuid;
            List<string[]> rows = Import();

            Assert.False(mDatasource.Failed);
            Assert.Equal(new[] { "Identifier", "DisplayName", "PhoneNumber", "PhoneLabel", "Type", "PopUpUri" }, mDatasource.Fields.Select(f => f.Identifier));
            Assert.Equal(new[]
            {
                new[] { "1001", "Jansen Installatie BV", "020-5551000", "Tel", "ORG", cLink + "organisatie-beknopt-prs?BcId=1001" },
                new[] { "1002", "Pieter de Vries", "06-12345678", "MOB", "PRS", cLink + "contactpersoon-prs?CdId=1002" },
                new[] { "1003", "Anna Bakker", "030-5552000", "telnr.", "AFD", cLink + "contactpersoon-prs?CdId=1003" },
                new[] { "1004", "Kees Smit", "06-87654321", "mobp", "PER", cLink + "contactpersoon-prs?CdId=1004" },
                new[] { "1005", "Eva Mulder", "010-5553000", "telp", "AFL", cLink + "contactpersoon-prs?CdId=1005" },
            }, rows);
            // Only the warnings are compared, and there is just one, even though this import keeps
            // five of the nine rows that the next test gets.
            Assert.Equal(new[] { "Warning: Unable to synchronize some records. Unknown TypeComm: Pager" }, mLog.Where(l => l.StartsWith("Warning")));
        }

        [Fact]
        public void WithoutIntegrationGuidEveryLinkedRowIsMapped()
        {
            List<string[]> rows = Import();

            Assert.Equal(new[] { "Tel", "MOB", "telnr.", "mobp", "telp", "E-mail", "Pager", "pager", "tel" }, rows.Select(r => r[3]));
            // The last linked row comes through with an empty PhoneNumber.
            Assert.Equal("", rows.Last()[2]);
        }

        [Fact]
        public void WrongTokenFailsToConnect()
        {
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Import("<token>wrong</token>"));
            Assert.StartsWith("Failed to detect GetConnector Endpoints", error.Message);
        }

        [Fact]
        public void FailedPageMarksImportFailed()
        {
            // The service goes away after the page holding the first unknown type.
            mDatasource.IntegrationGuid = cIntegrationGuid;
            // Handlers run in the order they were added, so each message reaches mLog before Stop
            // is called. The first message of any level stops the server.
            mDatasource.LogEvent += (aLevel, aMessage) => mServer.Stop();
            List<string[]> rows = Import();

            Assert.True(mDatasource.Failed);
            // The five rows gathered before the refused request stay in the list that Import
            // returns, even though Failed is set.
            Assert.Equal(5, rows.Count);
            Assert.Contains(mLog, l => l.StartsWith("Error: AddDatasourceRows raised exception"));
        }
    }
}
