/*
 * Plain property bags for licence data: one carries a submitted name, org, serial, control number
 * and LEF; the other reports the licensed flag, LEF, expiry date, expiry message and licence state
 * as text.
 */
using APIConnectorWeb.Nancy;

namespace APIConnectorWeb.ApiTypes
{
    public class API_LefNew
    {
        public string Name { get; set; }
        public string Org { get; set; }
        public string SerialNumber { get; set; }
        public string ControlNumber { get; set; }
        public string Lef { get; set; }
    }

    public class API_LefCurrent
    {
        public bool IsLicensed { get; set; }
        public string Lef { get; set; }
        public string ExpiryDate { get; set; }
        public string ExpiryMessage { get; set; }

        public string LicenceState { get; set; }
    }
}
