namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// A marker, listed in the parameter XML, telling the UI it may fill the drop-down from the
    /// connector (PopulatePossibleValues). It accepts every value.
    /// </summary>
    public class PopulateDropdownValidationRule : IValidationRule
    {
        public string Description => "The drop-down list can be populated by the connector.";

        public void Run(string key, string value, string label)
        {
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is PopulateDropdownValidationRule;
        }
    }
}
