using System;
using System.Collections;
using System.Collections.Generic;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    /// <summary>
    /// What an API call was made for: a table or a named operation, with optional page, attempt and
    /// extra details. Enumerates as the fields written to the API usage log.
    /// </summary>
    public class TrackingInfo : IEnumerable<string>
    {
        public string Kind { get; }
        public string Name { get; }
        public int? Page { get; private set; }
        public string Attempt { get; private set; }
        public ExtraInfo ExtraInfo { get; }

        private TrackingInfo(string kind, string name, int? page, string attempt, ExtraInfo extraInfo)
        {
            Kind = kind;
            Name = name;
            Page = page;
            Attempt = attempt;
            ExtraInfo = extraInfo;
        }

        public static TrackingInfo Table(string tableName, ExtraInfo extraInfo = null) => new TrackingInfo("Table", tableName, null, null, extraInfo);

        public static TrackingInfo Operation(string operationName, ExtraInfo extraInfo = null) => new TrackingInfo("Operation", operationName, null, null, extraInfo);

        public static TrackingInfo TableAndPage(string tableName, int page, ExtraInfo extraInfo = null) => new TrackingInfo("Table", tableName, page, null, extraInfo);

        public static TrackingInfo OperationAndPage(string operationName, int page, ExtraInfo extraInfo = null) => new TrackingInfo("Operation", operationName, page, null, extraInfo);

        public static TrackingInfo TablePageAndAttempt(string tableName, int page, string attempt) => new TrackingInfo("Table", tableName, page, attempt, null);

        public TrackingInfo AddAttempt(string attempt)
        {
            Attempt = attempt;
            return this;
        }

        public TrackingInfo AddPage(int page)
        {
            Page = page;
            return this;
        }

        public IEnumerator<string> GetEnumerator()
        {
            yield return Kind;
            yield return Name;
            yield return Page.HasValue ? "page " + Page.Value : "";
            yield return Attempt ?? "";
            if (ExtraInfo != null)
                foreach (var s in ExtraInfo.Values)
                    yield return s;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.Join("\t", this);
    }

    /// <summary>
    /// Free-text details added to a TrackingInfo.
    /// </summary>
    public class ExtraInfo
    {
        public IReadOnlyList<string> Values { get; }

        private ExtraInfo(string[] values)
        {
            Values = values ?? new string[0];
        }

        public static ExtraInfo Create(params string[] values) => new ExtraInfo(values);
    }

    /// <summary>
    /// A stored log as a log reader lists it.
    /// </summary>
    public class LogFile
    {
        public string ID { get; set; }
        public DateTime LastWritten { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// The answer of ISerialisationService.GetObject: whether the key was found, and its value.
    /// </summary>
    public class SerialisationServiceResult<T>
    {
        public bool WasFound { get; private set; }
        public T Value { get; private set; }

        public SerialisationServiceResult(bool wasFound, T value)
        {
            WasFound = wasFound;
            Value = value;
        }

        public static SerialisationServiceResult<T> NotFound() => new SerialisationServiceResult<T>(false, default(T));

        /// <summary>
        /// Gives the value to use when nothing was stored; a found value is kept.
        /// </summary>
        public SerialisationServiceResult<T> SetIfNotFound(T value)
        {
            if (!WasFound)
                Value = value;
            return this;
        }
    }

    public static class SerialisationServiceExtensions
    {
        /// <summary>
        /// Saves the value that the factory makes at the moment of saving.
        /// </summary>
        public static void SaveObject<T>(this ISerialisationService service, string key, Func<T> valueFactory)
        {
            service.SaveObject<T>(key, valueFactory());
        }
    }
}
