/*
 * Validates a MailChimp API key, takes the text after its one hyphen as the data centre, and
 * builds the API root URL from it.
 */
using APIConnectorInterfaces.Exceptions;
using System;
using System.Linq;

namespace MailChimpConnectorV2
{
    class MailChimpAPIKey
    {
        internal readonly string DataCentre;
        internal readonly string APIKey;
        internal MailChimpAPIKey(string apiKey)
        {
            // Exactly one hyphen is required, so "abc-us6" passes while "abc" or "a-b-c" throws.
            if (apiKey.Split('-').Count() != 2)
            {
                var obfuscatedAPIKey = "*****";
                if (apiKey.Length > 4)
                {
                    // Masks all but the last four characters for the error message.
                    obfuscatedAPIKey = "".PadLeft(apiKey.Length - 4, '*') + apiKey.Substring(apiKey.Length - 4);
                }
                throw new APIConnectorException("MailChimp API Key " + obfuscatedAPIKey + " does not contain -XX at the end to represent data centre.", this, null);
            }
            this.APIKey = apiKey;
            this.DataCentre = apiKey.Split('-')[1];
        }
        internal string APIRoot
        {
            get
            {
                // The data centre becomes the first label of the host name.
                return "https://" + DataCentre + ".api.mailchimp.com/3.0/";
            }
        }
    }
}
