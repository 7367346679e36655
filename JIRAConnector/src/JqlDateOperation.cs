/*
 * Renders a JQL date clause: the constructor stores an optional date, IsValid reports whether one
 * was given, and Value formats it through ToDate as a double-quoted yyyy/MM/dd string that the
 * base ToString appends after field and operator.
 */
using System;

namespace JIRAConnector
{
    public class JqlDateOperation : JqlOperation
    {
        private readonly DateTime? _dateTime;

        public JqlDateOperation(string field, string theOperator, DateTime? dateTime)
            : base(field, theOperator)
        {
            _dateTime = dateTime;
        }

        public override bool IsValid
        {
            get { return _dateTime.HasValue; }
        }

        protected override string Value
        {
            get
            {
                if (_dateTime != null)
                {
                    return ToDate(_dateTime);
                }

                // With no date the value is empty, so ToString then yields just field and
                // operator.
                return "";
            }
        }

        public static string ToDate(DateTime? dateTime)
        {
            if (dateTime != null)
            {
                return "\"" + APIConnectorInterfaces.MyExtensions.EXT_ToStringInvariant(dateTime.Value, "yyyy/MM/dd") + "\"";
            }

            // Returns null for a missing date, unlike Value, which returns an empty string.
            return null;
        }
    }
}
