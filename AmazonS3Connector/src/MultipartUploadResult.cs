/*
 * Turns the HTTP status and XML body of a multipart upload response into a success flag and an
 * error summary. An Error element in the body decides the result first, and only without one does
 * a status other than OK mean failure. Any exception while parsing, including an empty or
 * malformed body, is caught and reported as a failure with the status, not thrown.
 */
using System;
using System.Net;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;

namespace AmazonS3Connector
{
    public class MultipartUploadResult
    {
        public Boolean Successful { get; }
        public String ErrorSummary { get; }

        public MultipartUploadResult(HttpStatusCode statusCode, String responseString)
        {
            try
            {
                var xmlDoc = Xml.CreateSafeXmlDocument();

                xmlDoc.LoadXml(responseString);

                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("x", xmlDoc.DocumentElement.NamespaceURI);

                var errorNodes = xmlDoc.SafeSelectNodes("//x:Error", nsmgr);
                if (errorNodes != null && errorNodes.Count > 0)
                {
                    XmlNode errorNode = errorNodes[0];

                    // Both XPaths begin with "//", so they search the whole document rather than
                    // just errorNode and take the first match; a missing node throws here and ends
                    // in the catch below.
                    String code = errorNode.SafeSelectNodes("//x:Code", nsmgr)[0].InnerText;
                    String message = errorNode.SafeSelectNodes("//x:Message", nsmgr)[0].InnerText;

                    Successful = false;
                    ErrorSummary = $"HttpStatusCode={statusCode}, Code={code}, Message={message}";
                }
                else if (statusCode != HttpStatusCode.OK)
                {
                    Successful = false;
                    ErrorSummary = $"HttpStatusCode={statusCode}";
                }
                else
                {
                    Successful = true;
                    ErrorSummary = "";
                }
            }
            catch (Exception ex)
            {
                Successful = false;
                ErrorSummary = $"Something went wrong parsing the response. HttpStatusCode={statusCode}, Exception={ex.Message}.";
            }
        }
    }
}
