/*
 * Stores and reads per-table and per-column metadata in the ExtendedProperties of DataTable and
 * DataColumn, using extension methods keyed by private string constants. Table entries flag raw
 * data, record its MIME type and mark truncation. Column entries hold a DataColumnTag and a
 * renderer. Table getters go through one helper that falls back to a default when the table, its
 * property collection or the entry is missing, so a setter need not have been called first.
 */
using System.Data;
using System.Security.Cryptography.X509Certificates;

namespace APIConnectorInterfaces.Tables_and_Data
    {
        public static class DataExtensions
        {
            private const string KEY = "AppDataProperties";
            private const string RawDataMimeType = "RawDataTableMimeType";
            private  const string IsRaw = "IsRaw";
            private const string RawDataIsTruncated = "RawDataIsTruncated";
            private const string KEY_DATA_COLUMN_RENDERER = "KEY_DATA_COLUMN_RENDERER";

            public static bool EXT_GetIsRaw(this DataTable dt)
            {
                // A table counts as raw if the flag was set or its name is exactly "raw"; an
                // unflagged table named raw still returns true.
                return dt.EXT_getExtendedProperty(IsRaw, false) || dt.TableName == "raw" ;
            }

            public static string EXT_GetRawDataMimeType(this DataTable dt)
            {
                return dt.EXT_getExtendedProperty<string>(RawDataMimeType, null);
            }
            
            
            /// <summary>
            /// The stored value is cast straight to T, so an entry of another type under the same
            /// key throws InvalidCastException.
            /// </summary>
            private static T EXT_getExtendedProperty<T>(this DataTable dt, string key, T defaultVal)
            {
                // The null-conditional access returns the default for a null table instead of
                // throwing.
                if (dt?.ExtendedProperties == null)
                {
                    return defaultVal;
                }

                var v = dt.ExtendedProperties[key];
                if (v == null)
                {
                    return defaultVal;
                }

                return (T) v;
            }

            public static bool EXT_GetRawDataIsTruncated(this DataTable dt)
            {
                return dt.EXT_getExtendedProperty<bool>(RawDataIsTruncated, false);
            }

            
            
            
            public static void EXT_SetRawDataMimeType(this DataTable dt, string mimeType)
            {
                dt.ExtendedProperties[RawDataMimeType] = mimeType;
            }

            /// <summary>
            /// Setters write into the collection directly, so unlike the table getters they need a
            /// non-null table.
            /// </summary>
            public static void EXT_SetIsRaw(this DataTable dt)
            {
                dt.ExtendedProperties[IsRaw] = true;
            }

            public static void EXT_SetRawDataIsTruncated(this DataTable dt)
            {
                dt.ExtendedProperties[RawDataIsTruncated] = true;
            }


            public static DataColumnTag EXT_GetDataColumnTag(this DataColumn d)
            {
                // Yields null when no tag is stored or the entry is not a DataColumnTag.
                return d.ExtendedProperties[KEY] as DataColumnTag;
            }

            public static APIConnectorInterfaces.Tables_and_Data.Rendering.IDataColumnRenderer EXT_GetDataColumnRenderer(this DataColumn d)
            {
                return d.ExtendedProperties[KEY_DATA_COLUMN_RENDERER] as APIConnectorInterfaces.Tables_and_Data.Rendering.IDataColumnRenderer;
            }

            public static void EXT_SetDataColumnRenderer(this DataColumn d, APIConnectorInterfaces.Tables_and_Data.Rendering.IDataColumnRenderer renderer)
            {
                d.ExtendedProperties[KEY_DATA_COLUMN_RENDERER] = renderer;
            }

            /// <summary>
            /// Each call stores a fresh tag that replaces any earlier one; no fields of the
            /// previous tag are merged in.
            /// </summary>
            public static DataColumnTag EXT_SetDataColumnTag(this DataColumn d, eDataType type, string formatString = null)
            {
                var t = EXT_GetDataColumnTag(d);
                t = new DataColumnTag() {DataType = type, DateFormat = formatString};
                d.ExtendedProperties[KEY] = t;
                return t;
            }

            /// <summary>
            /// A call with two arguments resolves to the shorter overload, which needs no default
            /// filled in, so a description is stored only when it is passed as a third argument.
            /// </summary>
            public static DataColumnTag EXT_SetDataColumnTag(this DataColumn d, eDataType type, string formatString, string desc = null)
            {
                var t = EXT_GetDataColumnTag(d);
                t = new DataColumnTag() { DataType = type, DateFormat = formatString, Description = desc};
                d.ExtendedProperties[KEY] = t;
                return t;
            }

            

        }

    }
