/*
 * Turns delimited text into rows, either as raw string arrays, as a DataTable or as one
 * NameValueCollection per record keyed by header name. The CsvHelper-based readers all pass
 * through Configure, so they share the same delimiter, whitespace trimming and bad-data handling.
 * Local paths and http(s) URLs are first buffered in full into a MemoryStream, then handed to the
 * lazy NameValueCollection reader, which owns and disposes that stream once enumeration ends.
 */
using APIConnectorInterfaces.Exceptions;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
namespace APIConnectorInterfaces
{
    public class DelimitedFileHelpers
    {
        /// <summary>
        /// Lazy iterator that reads one line per step; nothing is read until the caller enumerates
        /// it, and disposing the StreamReader at the end also closes the passed stream.
        /// </summary>
        public static IEnumerable<string[]> ConvertStreamToEnumerableArrays(Stream str, string sep = ",")
        {
            string[] SEP = new string[] { sep };

            using (StreamReader sr = new StreamReader(str))
            {
                string line = string.Empty;
                while ((line = sr.ReadLine()) != null)
                {
                    // A plain split with no quote handling, so a delimiter inside quotes still
                    // splits the field; StringSplitOptions.None keeps empty fields, so "a,,b"
                    // gives three elements.
                    string[] lineData = line.Split(SEP, StringSplitOptions.None);
                    yield return lineData;
                }
            }
        }

        /// <summary>
        /// Same as ConvertDelimitedFileToDataTable but without header renaming or duplicate-name
        /// suffixes; header names are added exactly as read.
        /// </summary>
        public static DataTable ConvertDelimitedFileToDataTableV1(string contents, string fieldDelimiter, bool includesHeaderRow)
        {
            using (var csvReader = new CsvReader(new StringReader(contents), CultureInfo.CurrentCulture))
            {
                Configure(csvReader, fieldDelimiter);

                DataTable returnTable = new DataTable();
                // The first Read plus ReadHeader consumes the header line, so the loop below
                // starts at the second line; without a header the first line is read as data.
                if (includesHeaderRow == true)
                {
                    csvReader.Read();
                    csvReader.ReadHeader();
                    int colCounter = 0;
                    foreach (string header in csvReader.Context.HeaderRecord)
                    {
                        if (string.IsNullOrEmpty(header))
                        {
                            // Blank headers get 1-based names from their position, so a blank
                            // third header becomes "Column3".
                            returnTable.Columns.Add("Column" + (colCounter + 1));
                        }
                        else
                        {
                            returnTable.Columns.Add(header);
                        }
                        colCounter++;
                    }
                }

                while (csvReader.Read())
                {
                    int colCounter = 0;
                    DataRow row = returnTable.NewRow();
                    foreach (string value in csvReader.Context.Record)
                    {
                        // A record wider than every earlier one adds generic columns on the fly,
                        // while a shorter record leaves its trailing cells as DBNull.
                        if(returnTable.Columns.Count < colCounter + 1)
                        {
                            returnTable.Columns.Add("Column" + (colCounter + 1));
                        }
                        row[colCounter++] = value;
                    }

                    returnTable.Rows.Add(row);
                }
                return returnTable;
            }
        }

        /// <summary>
        /// renameColumnHeader maps each non-blank header before the duplicate check, so two headers
        /// that differ only before mapping can still collide and receive a suffix.
        /// </summary>
        public static DataTable ConvertDelimitedFileToDataTable(string contents, string fieldDelimiter, bool includesHeaderRow, bool renameDuplicateColumnHeaders = false, Func<string,string> renameColumnHeader = null)
        {
            using (var csvReader = new CsvReader(new StringReader(contents), CultureInfo.CurrentCulture))
            {
                Configure(csvReader, fieldDelimiter);

                DataTable returnTable = new DataTable();
                if (includesHeaderRow == true)
                {
                    csvReader.Read();
                    csvReader.ReadHeader();
                    int colCounter = 0;
                    foreach (string header in csvReader.Context.HeaderRecord)
                    {
                        // Incremented before use, so blank header names are 1-based.
                        colCounter++;
                        if (string.IsNullOrEmpty(header))
                        {
                            returnTable.Columns.Add(String.Format("Column{0}", colCounter));
                        }
                        else
                        {
                            string columnName = header;
                            if (renameColumnHeader != null)
                            {
                                columnName = renameColumnHeader(header);
                            }

                            // Repeated names take the first free suffix from 2 to 5: "Amount"
                            // three times gives Amount, Amount_2, Amount_3, and a sixth "Amount"
                            // throws because all four suffixed names are already taken.
                            if (returnTable.Columns.Contains(columnName))
                            {
                                bool found = false;
                                List<int> suffixList = new List<int> { 2, 3, 4, 5 };
                                foreach (int suffixCount in suffixList)
                                {
                                    string suffix = string.Format("{0}_{1}", columnName, suffixCount);
                                    if (!returnTable.Columns.Contains(suffix))
                                    {
                                        columnName = suffix;
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    throw new ApplicationException("Too many duplicate columns found for '" + columnName + "'");
                                }
                            }

                            returnTable.Columns.Add(columnName);
                        }
                    }
                }
                

                while (csvReader.Read())
                {
                    int colCounter = 0;
                    DataRow row = returnTable.NewRow();
                    foreach (string value in csvReader.Context.Record)
                    {
                        if (returnTable.Columns.Count < colCounter + 1)
                        {
                            returnTable.Columns.Add("Column" + (colCounter + 1));
                        }
                        row[colCounter++] = value;
                    }

                    returnTable.Rows.Add(row);
                }
                return returnTable;
            }
        }

        /// <summary>
        /// Iterator, so nothing runs until enumeration, including the header checks and exceptions;
        /// the caller's stream is disposed when enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<NameValueCollection> ConvertStreamToEnumerableNVCs(Stream stream, string sep = ",")
        {
            using (stream)
            {
                using (var textReader = new StreamReader(stream))
                {
                    using (var csv = new CsvReader(textReader, CultureInfo.CurrentCulture))
                    {
                        Configure(csv, sep);

                        // The first record is always treated as the header, and a blank header
                        // name throws rather than being given a generic name.
                        csv.Read();
                        csv.ReadHeader();
                        Dictionary<int, string> colNames = new Dictionary<int, string>();
                        int indx = 0;
                        foreach (string col in csv.Context.HeaderRecord)
                        {
                            if (string.IsNullOrEmpty(col))
                            {
                                throw new APIConnectorException("Column " + (indx + 1) + " has no field header.", typeof(DelimitedFileHelpers), null);
                            }
                            colNames.Add(indx++, col);
                        }
                        int rowCount = 0;
                        while (csv.Read())
                        {
                            indx = 0;
                            NameValueCollection record = new NameValueCollection();
                            foreach (string value in csv.Context.Record)
                            {
                                // Values are matched to headers by position: a shorter record
                                // leaves later keys absent, and a repeated header name makes
                                // NameValueCollection hold both values under one key, joined by a
                                // comma on Get.
                                record.Add(colNames[indx++], value);
                            }
                            rowCount++;
                            yield return record;
                        }

                        // Checked only after the last record, so a caller that stops enumerating
                        // early never sees this exception.
                        if (rowCount == 0)
                        {
                            throw new APIConnectorException("No rows of data found in stream.", typeof(Helpers.Helpers), null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Trim removes whitespace around each field, and a null BadDataFound means malformed
        /// quoting raises no callback and the row is read anyway.
        /// </summary>
        private static void Configure(CsvReader csv, string delimiter)
        {
            csv.Configuration.Delimiter = delimiter;
            csv.Configuration.TrimOptions = TrimOptions.Trim;
            csv.Configuration.BadDataFound = null;
        }

        /// <summary>
        /// Not an iterator itself, so the download or file read and its missing-path exceptions
        /// happen at call time, while parsing errors wait until the result is enumerated.
        /// </summary>
        public static IEnumerable<NameValueCollection> ConvertCSVLocalOrWebFileToEnumerableNVCs(string fileNameOrUrl, string sep = ",")
        {
            Stream csvStream = GetStreamFromFileOrUrl(fileNameOrUrl);
            return ConvertStreamToEnumerableNVCs(csvStream, sep);
        }

        /// <summary>
        /// Buffers the whole source in memory so the response or file handle is closed before any
        /// parsing starts.
        /// </summary>
        private static Stream GetStreamFromFileOrUrl(string fileNameOrUrl)
        {
            MemoryStream returnStream = new MemoryStream();

            string lowerFileNameOrUrl = fileNameOrUrl.ToLower();
            // The scheme test is case-insensitive because it runs on a lower-cased copy; anything
            // else is treated as a file path.
            if (lowerFileNameOrUrl.StartsWith("http://") || lowerFileNameOrUrl.StartsWith("https://"))
            {
                HttpWebRequest requestForCSV = Helpers.Web.CreateWebRequestWithProxyAndOtherDefaults(fileNameOrUrl, 180000);
                CookieContainer cookieContainer = new CookieContainer();
                requestForCSV.CookieContainer = cookieContainer;
                using (var response = requestForCSV.GetResponse())
                {
                    using (Stream receivestream = response.GetResponseStream())
                    {
                        receivestream.CopyTo(returnStream);
                    }
                }
            }
            else
            {
                FileInfo fileInfo = new FileInfo(fileNameOrUrl);
                // The directory is checked before the file so a missing folder gets its own
                // message.
                if(!Directory.Exists(fileInfo.DirectoryName))
                {
                    throw new APIConnectorException("Directory " + fileInfo.DirectoryName + " does not exist (conversion of file " + fileNameOrUrl + " requested)", typeof(Helpers.Helpers), null);
                }
                if (!fileInfo.Exists)
                {
                    throw new APIConnectorException("File " + fileNameOrUrl + " does not exist (conversion of file " + fileNameOrUrl + " requested)", typeof(Helpers.Helpers), null);
                }
                // FileShare.ReadWrite allows reading a file that another process still holds open
                // for writing.
                using (FileStream infile = new FileStream(fileNameOrUrl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    infile.CopyTo(returnStream);
                }
            }
            // Rewinds after copying, otherwise the reader would start at the end and find no
            // header.
            returnStream.Position = 0;
            return returnStream;
        }
    }
}
