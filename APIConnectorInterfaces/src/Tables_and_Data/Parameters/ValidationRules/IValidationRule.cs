/*
 * A rule with a description that runs on a key, a value and a label, and says whether another rule
 * can override it.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    public interface IValidationRule
    {
        string Description { get; }

        void Run(string key, string value, string label);

        bool OverridableBy(IValidationRule validationRule);
    }
}
