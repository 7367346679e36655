/*
 * Groups parameters into sets, each carrying a rule about how many of its members a request may
 * supply. ParameterSetCreator builds each kind of set. ValidateAndUpdateCurrentValues clears and
 * updates each member, collects invalid-parameter exceptions into the caller's list, and then runs
 * the set's own Validate, which counts the members holding a value from the current context.
 * CanContain and MustContain impose no count, AtLeastOneOf needs one or more, AtMostOneOf allows
 * zero or one, and ExactlyOneOf needs exactly one.
 */
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    public class ParameterSetCreator {
        public static MustContain Required(params ParameterBase[] ps) {
            return new MustContain(ps);
        }
        public static CanContain Optional(params ParameterBase[] ps) {
            return new CanContain(ps);
        }
        public static AtLeastOneOf AtLeastOneOf(params ParameterBase[] ps) {
            return new AtLeastOneOf(ps);
        }
        public static AtMostOneOf AtMostOneOf(params ParameterBase[] ps) {
            return new AtMostOneOf(ps);
        }
        public static ExactlyOneOf ExactlyOneOf(params ParameterBase[] ps) {
            return new ExactlyOneOf(ps);
        }
    }

    public abstract class ParameterSet {
        /// <summary>
        /// This is never null after construction: a null array becomes an empty sequence. A
        /// non-null array is stored by reference, not copied.
        /// </summary>
        readonly IEnumerable<ParameterBase> _parameters;
        public IEnumerable<ParameterBase> Parameters {
            get {
                if (_parameters == null) {
                    return Enumerable.Empty<ParameterBase>();
                }
                return _parameters;
            }
        }
        protected ParameterSet(params ParameterBase[] parameters) {
            if (parameters == null) {
                _parameters = Enumerable.Empty<ParameterBase>();
            } else {
                _parameters = parameters;
            }
        }
        /// <summary>
        /// Counts the members whose HasValueFromContext is true. The OAuth token parameters above
        /// always return false there, so they never count.
        /// </summary>
        protected int GetNotNullOrEmptyCount(RequestPackage requestPackage) {
            int nonMissing = 0;
            foreach (ParameterBase p in Parameters) {
                if (p.HasValueFromContext(requestPackage)) {
                    nonMissing++;
                }
            }
            return nonMissing;
        }

        public void ValidateAndUpdateCurrentValues(RequestPackage requestPackage, IEncryptor encryptor, FileSystemAccess fileSystemAccess, bool updateCurrentValues, List<APIConnectorInvalidParameterException> invalidParameterExceptions) {
            // Only a MustContain set marks its members as mandatory.
            bool required = this is MustContain;
            foreach (ParameterBase p in Parameters) {
                // Clearing first stops a value left over from an earlier request from counting in
                // this request's Validate check.
                p.ClearValueFromContext();
                try {
                    p.ValidateAndUpdateCurrentValue(requestPackage, required, encryptor, fileSystemAccess, updateCurrentValues);
                } catch (APIConnectorInvalidParameterException ipex) {
                    invalidParameterExceptions.Add(ipex);
                }
            }
            // This runs after every member has been updated, because the count depends on the
            // values just set.
            Validate(requestPackage, invalidParameterExceptions);
        }

        protected abstract void Validate(RequestPackage requestPackage, List<APIConnectorInvalidParameterException> invalidParameterExceptions);
    }

    public class CanContain : ParameterSet {
        public CanContain(params ParameterBase[] parameters) : base(parameters) { }

        protected override void Validate(RequestPackage requestPackage, List<APIConnectorInvalidParameterException> invalidParameterExceptions) { } //these are present in the params to the TableDefinition as a hint for the front end that they are available, but doesn't require them for validation.
    }

    public class MustContain : ParameterSet {
        public MustContain(params ParameterBase[] parameters) : base(parameters) { }
        protected override void Validate(RequestPackage requestPackage, List<APIConnectorInvalidParameterException> invalidParameterExceptions) { } //for validation purposes, these are the same as CanContain, but allow indicating in the TableDefinition that they are required.
    }

    public class AtLeastOneOf : ParameterSet {
        public AtLeastOneOf(params ParameterBase[] parameters) : base(parameters) { }

        protected override void Validate(RequestPackage requestPackage, List<APIConnectorInvalidParameterException> invalidParameterExceptions) {
            // Only ParameterSimple members receive an exception, each under its own key with the
            // same message. For example, with labels A and B and neither supplied, the message
            // "...following: A,B." is added twice.
            if (GetNotNullOrEmptyCount(requestPackage) == 0) {
                string label = string.Join(",", Parameters.Select(a => a.Label));
                foreach (var p in Parameters.OfType<ParameterSimple>()) {
                    invalidParameterExceptions.Add(new APIConnectorInvalidParameterException(@"You should enter a value for at least one of the following: " + label + ".", null, p.Key, this));
                }
            }
        }
    }

    public class AtMostOneOf : ParameterSet {
        public AtMostOneOf(params ParameterBase[] parameters) : base(parameters) { }

        protected override void Validate(RequestPackage requestPackage, List<APIConnectorInvalidParameterException> invalidParameterExceptions) {
            // For example, with three members of which two are supplied, the count is 2. Each
            // ParameterSimple member then receives an exception naming all three labels.
            if (GetNotNullOrEmptyCount(requestPackage) > 1) {
                string label = string.Join(",", Parameters.Select(a => a.Label));
                foreach (var p in Parameters.OfType<ParameterSimple>()) {
                    invalidParameterExceptions.Add(new APIConnectorInvalidParameterException(@"You can enter a value for at most one of the following: " + label + ".", null, p.Key, this));
                }
            }
        }
    }

    public class ExactlyOneOf : ParameterSet {
        public ExactlyOneOf(params ParameterBase[] parameters) : base(parameters) { }

        protected override void Validate(RequestPackage requestPackage, List<APIConnectorInvalidParameterException> invalidParameterExceptions) {
            // Both zero and two or more supplied values fail. Unlike the other groups, this adds a
            // single exception, keyed on the first member.
            if (GetNotNullOrEmptyCount(requestPackage) != 1) {
                string label = string.Join(",", Parameters.Select(a => a.Label));
                invalidParameterExceptions.Add(new APIConnectorInvalidParameterException(@"You should enter a value for exactly one of the following: " + label + ".", null, Parameters.First().Key, this));
            }
        }
    }
}
