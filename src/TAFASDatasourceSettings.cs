namespace RUCS2017DatasourceAFAS
{
    /// <summary>
    /// Settings deserialized from the datasource JSON; both values are required and checked when
    /// the datasource is initialized.
    /// </summary>
    public class TAFASDatasourceSettings
    {
        public string ParticipantNumber { get; set; }
        /// <summary>
        /// Sent ASCII-encoded and Base64-wrapped as the AfasToken authorization header.
        /// </summary>
        public string TokenXml { get; set; }
        /// <summary>
        /// Optional REST base URL, ending with a slash; when set it is used instead of the one built
        /// from ParticipantNumber.
        /// </summary>
        public string ProfitServicesUrl { get; set; }
    }
}
