/*
 * Extracts Gmail values from a raw IMAP FETCH response by finding the tag right after an opening
 * parenthesis and keeping the text after it. ParseSingleValue returns that text as it is.
 * ParseValues splits it into labels joined by commas. Each returns an empty string for null or
 * empty input or a missing tag.
 */
using APIConnectorInterfaces;
using System.Collections.Generic;

namespace MailboxIMAPConnector
{
  public class GmailImapExtensions
  {
    public string ParseSingleValue(string tag, string input)
    {
      return Parse(" (" + tag + " ", input);
    }

    public string ParseValues(string tag, string input)
    {
      // For `* 1 FETCH (X-GM-LABELS ("\\Inbox" Work))` the remainder is `"\\Inbox" Work`, which
      // the loop turns into `\Inbox,Work`.
      string exressionResult = Parse(" (" + tag + " (", input);
      if (exressionResult.Length == 0)
      {
        return string.Empty;
      }

      string[] values = exressionResult.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
      List<string> labels = new List<string>();

      foreach (string val in values)
      {
        // Removes the surrounding quotes and turns each escaped double backslash into a single
        // one.
        string label = val.Trim('\"').Replace("\\\\", @"\");
        labels.Add(label);
      }

      return string.Join(",", labels);
    }

    private static string Parse(string searchExpression, string input)
    {
      if (string.IsNullOrEmpty(input))
      {
        return string.Empty;
      }

      int index = input.IndexOf(searchExpression);
      if (index < 0)
      {
        return string.Empty;
      }

      int backUpIndex = index + searchExpression.Length;
      // Trims every trailing parenthesis, which closes both the value list and the whole FETCH
      // response.
      return input.Substring(backUpIndex).TrimEnd(')');
    }
  }
}
