/*
 * Reads contact phone data from a remote REST connector in pages and turns each row into a
 * six-column record for the datasource base class. InitializeDatasource must run first: it parses
 * the JSON settings, builds the REST base URL and the screen-pop base URL, and asks the metainfo
 * endpoint for a connector id. AddDatasourceRows then fetches pages with skip/take and passes each
 * row to CreatePhoneRecord. CreatePhoneRecord's column order matches the fields declared in
 * CreateDatasourceFields. Unrecognised TypeComm values are remembered in mUnknownTypeComms, so
 * each one is warned about only once per instance.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;

namespace RUCS2017DatasourceAFAS
{
    public class TDatasourceAFAS : TDatasourceBase
    {
        /// <summary>
        /// Communication types that are known but are not phone types; when filtering is active,
        /// rows with these types are dropped without a warning.
        /// </summary>
        private readonly string[] cKnownTypeComms = { "www","e-mail","fax", "emailp", "facebook", "linkedin", "twitter"};
        /// <summary>
        /// Phone types that are kept when filtering is active; they are compared with the
        /// lowercased TypeComm, so entries must stay lowercase.
        /// </summary>
        private readonly string[] cKnownTypeCommsPhone = { "tel","mob","telp","mobp","telnr."};
	    /// <summary>
	    /// Lowercased TypeComm values already warned about; it grows by one entry per distinct
	    /// unknown value and is never cleared.
	    /// </summary>
	    private List<string> mUnknownTypeComms = new List<string>();

        private TAFASDatasourceSettings mSettings;
        /// <summary>
        /// Paths are appended straight to this value, so it must end with a slash.
        /// </summary>
        private string mProfitServicesUrl;
        private string mScreenpopUrl;
        /// <summary>
        /// Taken from the first connector listed by metainfo and used in every page request.
        /// </summary>
        private string mConnectorId;

        /// <summary>
        /// Returns true when another page should be fetched. With aIndex 0 and aRequestSize 100, a
        /// reply of 100 rows moves aIndex to 100 and returns true; a reply of 37 rows returns false
        /// and leaves aIndex unchanged. Rows that CreatePhoneRecord rejects still count toward this
        /// decision.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                HttpWebRequest request = CreateAFASWebRequest(string.Concat(mProfitServicesUrl, "connectors/", mConnectorId, "?skip=", aIndex,"&take=", aRequestSize));
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string respText = reader.ReadToEnd();
                    JToken json = JToken.Parse(respText);
                    var rows = json["rows"];
                    if ((rows != null) && (rows.Type == JTokenType.Array) )
                    {
                        int rowCount = 0;
                        foreach (JToken row in rows )
                        {
                            rowCount++;
                            // Errors on a single row are swallowed so that one bad row does not
                            // abort the rest of the page.
                            try
                            {
                                String[] phoneRecord = CreatePhoneRecord(row);
                                if (phoneRecord != null)
                                {
                                    aList.Add(phoneRecord);
                                }
                            }
                            catch
                            {
                            }
                        }
                        // A page shorter than requested is taken as the last one.
                        if (rowCount >= aRequestSize)
                        {
                            // Prepare for getting next set of rows
                            aIndex = aIndex + aRequestSize;
                            return true;
                        }
                        else
                        {
                            // All done
                            return false;
                        }
                    }
                    else
                    {
                        // Error
                        return false;
                    }
                }
            }
            catch (Exception E)
            {
                // Any request, read or parse failure ends the paging and marks the datasource as
                // failed instead of propagating.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "AddDatasourceRows raised exception. E=" + E.Message);
                Failed = true;
                return false;
            }
        }

        /// <summary>
        /// Fills positions 0 to 5 as contact id, name, number, TypeComm, contact type and
        /// screen-pop URL, matching the field order. Returns null for rows it does not keep.
        /// </summary>
        protected string[] CreatePhoneRecord( JToken aDataRow )
        {
            try
            {
                // Every slot starts as an empty string, so fields missing from the row end up
                // empty rather than null.
                String[] rec = new String[6];
                for( int i = 0; i < 6; i++)
                {
                    rec[i] = "";
                }
                if (aDataRow["Number"] != null)
                {
                    if (aDataRow["TypeComm"] != null)
                    {
                        string phoneNumber = aDataRow["Number"].ToString();
                        string typeComm = aDataRow["TypeComm"].ToString();
                        string typeCommLc = typeComm.ToLower();
                        // When IntegrationGuid is empty, both this number check and the phone-type
                        // check below are bypassed, and every row with Number and TypeComm goes on
                        // to URL building.
                        if ((IntegrationGuid == "") || (phoneNumber != ""))
                        {
                            // The lookup uses the lowercased type, so "Mob" and "MOB" both match
                            // "mob".
                            if ((IntegrationGuid == "") || (Array.IndexOf(cKnownTypeCommsPhone, typeCommLc) > -1))
                            {
                                if (aDataRow["ContactId"] != null)
                                {
                                    rec[0] = aDataRow["ContactId"].ToString();
                                }
                                if (aDataRow["Name"] != null)
                                {
                                    rec[1] = aDataRow["Name"].ToString();
                                }
                                rec[2] = phoneNumber;
                                rec[3] = typeComm;
                                if (aDataRow["TypeContaxct"] != null)
                                {
                                    rec[4] = aDataRow["TypeContaxct"].ToString();
                                    // ORG rows link to the organisation page keyed by BcId; the
                                    // other listed codes link to the contact page keyed by CdId.
                                    // Any other code leaves rec[5] empty, so the row is skipped
                                    // below.
                                    switch (rec[4])
                                    {
                                        case "AFD":
                                            rec[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + rec[0];
                                            break;
                                        case "ORG":
                                            rec[5] = mScreenpopUrl + "organisatie-beknopt-prs?BcId=" + rec[0];
                                            break;
                                        case "PER":
                                            rec[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + rec[0];
                                            break;
                                        case "PRS":
                                            rec[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + rec[0];
                                            break;
                                        case "AFL":
                                            rec[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + rec[0];
                                            break;
                                    }
                                }
                                // This also drops rows that have no TypeContaxct value at all.
                                if (rec[5] == "")
                                {
                                    FireLogEvent(TDatasourceLogLevelEnum.Debug, "Empty Url for row " + string.Join(", ", rec) + ". Skipping row.");
                                    return null;
                                }
                                return rec;
                            }
                            else if ((Array.IndexOf(cKnownTypeComms, typeCommLc) < 0) && (mUnknownTypeComms.IndexOf(typeCommLc) < 0))
                            {
                                // Log unknown type comm only once!
                                mUnknownTypeComms.Add(typeCommLc);
                                // This is reached only under filtering, for a type in neither
                                // list. For example, "Fax" matches "fax" in cKnownTypeComms and is
                                // dropped silently, while a new value is warned about the first
                                // time only.
                                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Unable to synchronize some records. Unknown TypeComm: " + typeComm);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached for a missing Number or TypeComm, an empty number, a non-phone type, or an
            // exception while reading the row.
            return null;
        }

        /// <summary>
        /// The order of these fields must match the positions CreatePhoneRecord fills.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.Integer });     // Must be an unique contact ID
            AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.String });    // Name that will be used for showing
            AddDatasourceField(new TDatasourceField { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.TelePhone });
            AddDatasourceField(new TDatasourceField { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.String });
            AddDatasourceField(new TDatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.String });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.String });
        }

        private HttpWebRequest CreateAFASWebRequest(string aUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);
            // The token text is ASCII-encoded and then Base64-encoded for the header, so any
            // non-ASCII character becomes '?' before encoding.
            var toBeEncoded = Encoding.ASCII.GetBytes(string.Format("{0}", mSettings.TokenXml));
            var tokenVal = Convert.ToBase64String(toBeEncoded);
            request.Headers["Authorization"] = "AfasToken " + tokenVal;
            request.ContentType = "application/json ";
            request.Method = "GET";

            return request;
        }

        /// <summary>
        /// Sets mConnectorId to the id of the first entry in getConnectors. If that key is missing
        /// or is not an array, mConnectorId is left unchanged. Any exception, including indexing an
        /// empty array, is rethrown as InvalidOperationException.
        /// </summary>
        protected void GetConnectorId()
        {
            try
            {
                HttpWebRequest request = CreateAFASWebRequest(mProfitServicesUrl + "metainfo");
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string respText = reader.ReadToEnd();
                    JToken json = JToken.Parse(respText);
                    var connectors = json["getConnectors"];
                    if ((connectors != null) && (connectors.Type == JTokenType.Array))
                    {
                        mConnectorId = connectors[0]["id"].ToString();
                    }
                }
            }
            catch (Exception E)
            {
                throw new InvalidOperationException("Failed to detect GetConnector Endpoints: " + E.Message);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: base setup, settings validation, URL building, then the
        /// connector lookup, which needs the URLs. Any failure throws, so paging never starts.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Parse Credentials and check
            mSettings = JsonConvert.DeserializeObject<TAFASDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                // Invalid settings
                throw new ArgumentException("Invalid AFAS settings.");
            }
            // ParticipantNumber is required even when ProfitServicesUrl is set, because the
            // screen-pop URL is always built from it.
            if (string.IsNullOrEmpty(mSettings.ParticipantNumber))
            {
                throw new ArgumentNullException("ParticipantNumber");
            }
            if (string.IsNullOrEmpty(mSettings.TokenXml))
            {
                throw new ArgumentNullException("TokenXml");
            }

            mProfitServicesUrl = string.Format("https://{0}.rest.afas.online/profitrestservices/", mSettings.ParticipantNumber);
            mScreenpopUrl = string.Format("https://{0}.afasinsite.nl/", mSettings.ParticipantNumber);
            if (!string.IsNullOrEmpty(mSettings.ProfitServicesUrl))
            {
                // A configured REST base URL replaces the built one.
                mProfitServicesUrl = mSettings.ProfitServicesUrl;
            }

            // Needs mProfitServicesUrl and mSettings in place, because the request uses the base
            // URL and the token.
            GetConnectorId();

            // Catches a metainfo reply that had no getConnectors array, where the lookup itself
            // returns without error.
            if( string.IsNullOrEmpty(mConnectorId) )
            {
                throw new Exception("Unable to find a connector");
            }
        }
    }
}
