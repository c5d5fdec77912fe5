/*
 * Holds Twilio SIPREC extension values under a fixed namespace URI. It has the same optional
 * settable fields as the NGA record but no calling-party helper.
 */
namespace ObmeNo.Connectors.SIPREC
{
    public class TwilioExtensionData : IExtensionData
    {
        public string Namespace => "http://twilio.com/siprec";
        public string? UserAgent { get; set; }
        public bool? CallingParty { get; set; }
        public string? CallId { get; set; }
        public string? NenaCallId { get; set; }
        public string? NenaIncidentId { get; set; }
        public string? To { get; set; }
        public string? From { get; set; }
        public string? PAssertedIdentity { get; set; }
    }
}
