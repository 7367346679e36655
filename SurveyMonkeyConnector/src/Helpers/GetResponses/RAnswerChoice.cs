using System.Xml;

namespace SurveyMonkeyConnector.Helpers.GetResponses
{
    /// <summary>
    /// One of a question's answers/choices in the survey details.
    /// </summary>
    public class RAnswerChoice
    {
        public string Id { get; }
        private readonly string _text;
        private readonly string _weight;

        public RAnswerChoice(XmlNode choice)
        {
            Id = choice.GetString("id", false);
            _text = choice.GetString("text", true);
            _weight = choice.GetString("weight", true);
        }

        private RAnswerChoice(string text)
        {
            _text = text;
        }

        internal static RAnswerChoice FromText(string text) => new RAnswerChoice(text);

        /// <summary>
        /// The choice's text, or its weight where the choice has no text (e.g. a bare rating).
        /// </summary>
        public string TextOrWeight => string.IsNullOrEmpty(_text) ? _weight : _text;
    }
}
