using System.Xml;

namespace SurveyMonkeyConnector.Helpers.GetResponses
{
    /// <summary>
    /// One of a question's answers/rows in the survey details: a sub-question.
    /// </summary>
    public class RAnswerRow
    {
        /// <summary>
        /// The sub-question of an answer that names no row.
        /// </summary>
        internal static readonly RAnswerRow None = new RAnswerRow();

        public string Id { get; }
        public string Text { get; }

        public RAnswerRow(XmlNode row)
        {
            Id = row.GetString("id", false);
            Text = row.GetString("text", true);
        }

        private RAnswerRow()
        {
            Text = "";
        }
    }
}
