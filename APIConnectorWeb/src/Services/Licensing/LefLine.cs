/*
 * Holds one four-part LEF line as tag, value and an optional from and to date. A date stays null
 * when its part does not parse with the LEF date format, so callers test ToDate for null before
 * they use it.
 */
using System;
using APIConnectorWeb.Services.Licensing;
using Qlik.Sense.Lef;

namespace APIConnectorWeb.Services.Licensing
{
	public class LefLine
	{
	    public string Tag { get; }
	    public string Value { get; }
        private readonly DateTime? _fromDate;
	    private readonly DateTime? _toDate;

	    /// <summary>
	    /// The "no line found" result, with empty strings so a Value comparison simply fails.
	    /// </summary>
	    public LefLine()
	    {
	        Tag = string.Empty;
	        Value = string.Empty;
	        _fromDate = null;
	        _toDate = null;
	    }

		public LefLine(string[] lineParts)
		{
		    // Only a four-part array sets any property; any other array leaves all four members at
		    // their defaults.
		    if (lineParts != null && lineParts.Length == 4)
		    {

			    Tag = lineParts[0] ?? String.Empty;
			    Value = lineParts[1] ?? String.Empty;

			    DateTime parsedFromDate;
			    if (DateTime.TryParse(lineParts[2], LefConstants.DateTimeFormat, System.Globalization.DateTimeStyles.None,
			        out parsedFromDate))
			    {
			        _fromDate = parsedFromDate;
			    }

			    DateTime parsedToDate;
			    if (DateTime.TryParse(lineParts[3], LefConstants.DateTimeFormat, System.Globalization.DateTimeStyles.None,
			        out parsedToDate))
			    {
			        _toDate = parsedToDate;
			    }
		    }
		}

        public DateTime? FromDate {  get { return _fromDate; }}
        public DateTime? ToDate { get { return _toDate; } }
	}
}
