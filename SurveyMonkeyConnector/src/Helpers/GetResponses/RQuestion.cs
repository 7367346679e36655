using System.Collections.Generic;
using System.Linq;

namespace SurveyMonkeyConnector.Helpers.GetResponses
{
    /// <summary>
    /// A question of the survey details, with its answer choices and rows, that GetResponses looks
    /// an answer's choice_id and row_id up in.
    /// </summary>
    public class RQuestion
    {
        private readonly List<RAnswerChoice> _choices = new List<RAnswerChoice>();
        private readonly List<RAnswerRow> _rows = new List<RAnswerRow>();

        public string Id { get; }
        public string Text { get; }

        public RQuestion(string id, string family, string headingText)
        {
            Id = id;
            Text = headingText;
        }

        public void AddAnswerChoice(RAnswerChoice choice)
        {
            _choices.Add(choice);
        }

        public void AddAnswerRow(RAnswerRow row)
        {
            _rows.Add(row);
        }

        /// <summary>
        /// The row the answer's row_id names (a matrix row or one of several text boxes); an
        /// answer without a known row has an empty sub-question.
        /// </summary>
        public RAnswerRow FindSubQuestion(string choiceId, string rowId)
        {
            return _rows.FirstOrDefault(r => !string.IsNullOrEmpty(rowId) && r.Id == rowId) ?? RAnswerRow.None;
        }

        /// <summary>
        /// The choice the answer's choice_id names; an answer without a known choice is its own
        /// text (an open-ended or "other" answer).
        /// </summary>
        public RAnswerChoice FindAnswer(string choiceId, string rowId, string text)
        {
            return _choices.FirstOrDefault(c => !string.IsNullOrEmpty(choiceId) && c.Id == choiceId) ?? RAnswerChoice.FromText(text);
        }
    }
}
