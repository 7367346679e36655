using System;
using System.IO;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Exceptions;

namespace QualtricsConnector
{
    public class StreamedCsvReportParser
    {
        const string SEP = ",";

        [Serializable]
        public class JsonHeader
        {
            public string ImportId;
        }

        /* In the 3-line headers version, an extra line is put in that displays the Import Id, QIDs etc.
           This is always the first line after the headers.
           I didn't find a naming convention on this, but it has changed in the past, so be warned.
        */
        const int JSON_IMPORT_ROW = 3;
        const int LAST_HEADER_ROW = 3;

        public void WriteReport(ITableWriter writer, IProgress progress, Stream csvStream, int rowToUseAsHeader, int rowsPerTableSent = 500)
        {
            // The value must be 1, 2 or 3, since exactly three header lines precede the data.
            if (rowToUseAsHeader < 1 || rowToUseAsHeader > 3)
                throw new ArgumentException("Should be 1, 2 or 3", "rowToUseAsHeader");

            /* existing solution has issues with in-memory as 15-minute surveys, with 5000
               answers, 4500 columns lead to memory overflows accessing this.Value or writing
               the CSV file.

               This solution works in a more streamed manner.
        */
            using (StreamReader sr = new StreamReader(csvStream))
            {
                string line;
                string headerRow = null;

                int linesToSend = 0;
                StringBuilder sb = new StringBuilder();

                int headerLinesSent = 0;
                // Ids are taken from JSON only when the third header line is chosen, because that
                // is the line holding the JSON cells.
                bool useJsonForHeaders = (rowToUseAsHeader == LAST_HEADER_ROW);
                bool written = false;

                while ((line = ReadRecord(sr)) != null)
                {
                    // Counts every record read, so lines 1 to 3 are header candidates and only the
                    // chosen one is kept; data starts at line 4.
                    headerLinesSent++;
                    if (headerLinesSent <= LAST_HEADER_ROW)
                    {
                        if (headerLinesSent == rowToUseAsHeader)
                        {
                            headerRow = line;
                            sb.AppendLine(headerRow);
                        }
                    }
                    else
                    {
                        sb.AppendLine(line);
                        linesToSend++;
                        // For example, with 500 rows per table and 1200 data rows, tables of 500,
                        // 500 and 200 rows are sent.
                        if (linesToSend >= rowsPerTableSent)
                        {
                            linesToSend = 0;
                            // Cancellation is checked only at batch boundaries, and a batch
                            // already buffered is dropped rather than sent.
                            if (progress.Cancelled)
                                return;
                            WriteTable(writer, sb, headerRow, useJsonForHeaders);
                            written = true;
                        }
                    }
                }
                // Runs when a final partial batch remains, or when nothing was sent at all, so an
                // export with no data rows still produces one table (header only) or fails the
                // column check.
                if (linesToSend > 0 || !written)
                    WriteTable(writer, sb, headerRow, useJsonForHeaders);
            }
        }
        private void WriteTable(ITableWriter writer, StringBuilder sb, string headerRow, bool convertJsonHeaderImportIds)
		{
            /* the ConvertDelimitedFileToDataTable handles likes the columns dates were added
                in, and strips off the import info in the JSON - leaving just the friendly
                name:
                choice-1	choice-2 start-date end-date
                QID23_TEXT	QID38	StartDate	EndDate
                {"ImportId":"QID23_TEXT"}	{"ImportId":"QID38_DO"}	{"ImportId":"startDate"} {"ImportId":"endDate"}
                so result is:
                choice-1	choice-2	start-date	end-date
               */
            System.Data.DataTable dataTable = null;
            if (convertJsonHeaderImportIds)
                dataTable = DelimitedFileHelpers.ConvertDelimitedFileToDataTable(sb.ToString(), SEP, true, true, GetImportIdFromJson);
            else
                dataTable = DelimitedFileHelpers.ConvertDelimitedFileToDataTable(sb.ToString(), SEP, true, true, null);

            // A table with no columns means the buffered text held no usable header, which is
            // reported as no results.
            if (dataTable.Columns.Count == 0)
                throw new APIConnectorException("No results returned.", this, null);
            writer.WriteTable(dataTable, null);
            
            // Resetting the buffer to the header row keeps every later batch parseable on its own,
            // since each table needs its own header line.
            sb.Clear();
            sb.AppendLine(headerRow);
        }

        private static string GetImportIdFromJson(string json)
        {
            return Json.FromJson<JsonHeader>(json).ImportId;
        }

        // Reads one CSV record, joining physical lines while a quoted cell is still open.
        private static string ReadRecord(StreamReader sr)
        {
            string record = sr.ReadLine();
            if (record == null)
                return null;
            int quotes = 0;
            foreach (char c in record)
                if (c == '"') quotes++;
            string next;
            while (quotes % 2 != 0 && (next = sr.ReadLine()) != null)
            {
                record += Environment.NewLine + next;
                foreach (char c in next)
                    if (c == '"') quotes++;
            }
            return record;
        }
    }
}
