/*
 * Three single-request trend tables, each fetched with one GET. The JSON is wrapped under a DATA
 * root, and AutoConvertToDataTable builds columns from whatever fields the chosen nodes contain,
 * so there is no selector list. Each writer sends only its own query parameters and writes exactly
 * one table with WriteSingle. None of them handles rate limits, so any API error propagates.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        private void writeTrendsNearLocation(RequestPackage r, Inputs i)
        {
            var URL = @"https://api.twitter.com/1.1/trends/closest.json";

            var parameters = new Dictionary<string, string>();
            // Using .Value throws when lat or lon has no value, which is why onRequestTable checks
            // both before calling.
            parameters.Add("lat", Parsing.FormatToPointDecimal(i.lat.Value));
            parameters.Add("long", Parsing.FormatToPointDecimal(i.lon.Value));

            var jsonStr = this._httpAPI.EXT_GET(URL, parameters, i, TrackingInfo.Table(r.TableName));

            var xml = this.DataHelper.ConvertJsonToXml("{DATA:" + jsonStr + "}",
                null, "DATA");

            // Each top-level array element under DATA/DATA becomes one row.
            using (var tble = this.DataHelper.AutoConvertToDataTable(xml.SafeSelectNodes("DATA/DATA")))
            {
                r.WriteSingle(tble);
            }
        }

        private void writeTrendsForPlace(RequestPackage r, Inputs i)
        {
            var URL = @"https://api.twitter.com/1.1/trends/place.json";

            var parameters = new Dictionary<string, string>();
            // The woeid text is sent as given; a null woeid goes in as a null parameter value.
            parameters.Add("id", i.woeid);

            var jsonStr = this._httpAPI.EXT_GET(URL, parameters, i, TrackingInfo.Table(r.TableName));

            var xml = this.DataHelper.ConvertJsonToXml("{DATA:" + jsonStr + "}",
                null, "DATA");

            // Rows come from the trends array inside the response, not from its top level.
            using (var tble = this.DataHelper.AutoConvertToDataTable(
                xml.SafeSelectNodes("DATA/DATA/trends")))
            {
                // The query column is dropped from the output.
                this.DataHelper.RemoveColumns(tble, "query");
                r.WriteSingle(tble);
            }
        }

        private void writeLocationsWithTrends(RequestPackage r, Inputs i)
        {
            var URL = @"https://api.twitter.com/1.1/trends/available.json";

            // A null parameter dictionary, because this endpoint lists every location and needs no
            // arguments.
            var jsonStr = this._httpAPI.EXT_GET(URL, null, i, TrackingInfo.Table(r.TableName));

            var xml = this.DataHelper.ConvertJsonToXml("{DATA:" + jsonStr + "}",
                null, "DATA");


            using (var tble =
                this.DataHelper.AutoConvertToDataTable(xml.SafeSelectNodes("DATA/DATA")))
            {
                r.WriteSingle(tble);
            }
        }

    }
}
