namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    /// <summary>
    /// Represents a possible value for an input parameter.
    /// </summary>
    public class PossibleParameterValue {
        /// <summary>
        /// Userfriendly name of the value
        /// </summary>
        public readonly string FriendlyName;
        /// <summary>
        /// The backend identifier for the value
        /// </summary>
        public readonly string Value;

        /// <summary>
        /// Parameterless constructor for deserialisation. Both fields stay null here.
        /// </summary>
        public PossibleParameterValue() {

        }
        /// <summary>
        /// Constructor for PossibleParameterValue
        /// </summary>
        /// <param name="value"></param>
        /// <param name="friendlyName"></param>
        public PossibleParameterValue(string value, string friendlyName) {
            this.FriendlyName = friendlyName;
            this.Value = value;
        }
        /// <summary>
        /// Constructor for PossibleParameterValue
        /// </summary>
        /// <param name="value"></param>
        public PossibleParameterValue(string value) : this(value, value) { }

        /// <summary>
        /// Something wierd happens in Sense's Program.cs if this isn't here to deserialise from string to PossibleParameterValue.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // Returns null when built with the parameterless constructor.
            return FriendlyName;
        }
    }
}
