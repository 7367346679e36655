/*
 * Exposes two regular-expression tables to the connector framework. PopulateTableSet builds three
 * parameter objects and registers a "SimpleMatch" table and a "Replace" table over them.
 * onRequestTable later reads those same fields, so the parameters must be populated before any
 * request is served. Each request copies the current values into an Inputs object, compiles one
 * case-insensitive pattern with a five-second timeout, and writes a single DataTable back through
 * the request.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Exceptions;
using System;
using System.Data;
using System.Text.RegularExpressions;


namespace TextAnalyser_RegExConnector
{

    public class TextAnalyser_RegExConnector : APIConnectorBase
    {

        ParameterSimple pText;
        ParameterSimple pRegEx;
        ParameterSimple pReplaceText;

        /// <summary>
        /// Limits each regex evaluation; one that runs longer throws RegexMatchTimeoutException
        /// instead of blocking the request.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds( 5 );


        public override string Name { get { return "Garvovex RegEx Connector"; } }


        public override string HelpUrl { get { return ConvertHelpIdToURL( "helpid:RegEx_connector" ); } }


        protected override void PopulateTableSet( TableSet ts )
        {

            pText = new ParameterSimple( "text" )
            {
                Label = "Message",
                Type  = eInputParameterType.@string,
                UiType = eParameterExUIType.Multi,
            };

                pRegEx = new ParameterSimple( "regEx" )
                {
                    Label         = "Regular Expression",
                    Notes         = @"Use brackets (..) to capture a match. e.g. (\d+) should find any integers with one or more digit, 'left (.*) right' should capture any text between the words left and right.",
                    Type          = eInputParameterType.@string,
                    ParameterMode = eInputParameterMode.Input
                };

            pReplaceText = new ParameterSimple( "replaceText" )
            {
                Label         = "Replace Text",
                Notes         = "Text to replace for any/all matches.",
                Type          = eInputParameterType.@string,
                ParameterMode = eInputParameterMode.Input
            };

            // SimpleMatch needs only text and regEx, while Replace below also accepts an optional
            // replaceText.
            ts
            .AddTableDefinition( "SimpleMatch" )
            .AddParameterSets
            (
                ParameterSetCreator.Required( pText, pRegEx )
            ).Notes = @"Use a simple expression like '.*(matchString).*' to find matches in the supplied text. This currently performs a case insensitive find.<br /<br />You can see an example <a href='" + HelpUrl + "' target='_blank'>here</a>.";


            ts
            .AddTableDefinition( "Replace" )
            .AddParameterSets
            (
                ParameterSetCreator.Required( pText, pRegEx ),
                ParameterSetCreator.Optional( pReplaceText )
            ).Notes = @"Use a simple expression like '.*(matchString).*' to find and replace matches in the supplied text. This currently performs a case insensitive find.";
            }


        protected override void onRequestTable( RequestPackage r )
        {
            string tableName = r.TableName;
            Inputs inp = new Inputs();
            // Values are copied out inside the callback, so the rest of the method works on this
            // request's snapshot rather than on the shared parameter fields.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe( r, ()=>
            {
                inp.text = pText.CurrentValue;
                inp.regex = pRegEx.CurrentValue;
                inp.replace = pReplaceText.CurrentValue;
                // A missing replacement becomes empty, so Replace deletes matched text: pattern
                // \d+ on "a12b" gives "ab".
                if( inp.replace == null ) inp.replace = "";
            } );

            // The pattern comes straight from the request; an invalid pattern throws
            // ArgumentException here, before any table is chosen.
            Regex rx = new Regex( inp.regex, RegexOptions.IgnoreCase, MatchTimeout );  //not using globals.  The scope of our application should be extremely limited.

            switch( tableName )
            {
            case "SimpleMatch":
                    MatchCollection mc = rx.Matches( inp.text );
                    using( DataTable dt = DataHelper.CreateEmptyDataTable( "Match", "Index", "Length" ) )
                        {
                            foreach( Match m in mc )
                            {
                                // For a pattern without brackets, Groups[1] is an unmatched group,
                                // so each row holds an empty value with index 0 and length 0. With
                                // (\d+) on "a12 b3", the rows are ("12",1,2) and ("3",5,1).
                                Group g = m.Groups[1];  //the first group is the whole match.  We want the second which is whatever's in brackets.
                                dt.Rows.Add( g.Value, g.Index, g.Length );
                            }
                            r.Write( dt );
                        }
                    break;
            case "Replace":
                    rx.Matches( inp.text );
                    // Every match is replaced, and $1-style references in the replacement are
                    // expanded: (\w+)@ with "[$1]" on "bob@x" gives "[bob]x".
                    string replacedText = rx.Replace( inp.text, inp.replace );
                    using( DataTable dt = DataHelper.CreateEmptyDataTable( "Result" ) )
                    {
                            dt.Rows.Add( replacedText );
                            r.Write( dt );
                    }
                    break;
            default:
                // Any table name other than the two registered above is rejected.
                throw new APIConnectorUnsupportedTableException( this, tableName );
            }
        }


        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Proven;
        }

        /// <summary>
        /// Fields start empty so a request whose values are never set still has non-null strings.
        /// </summary>
        private class Inputs
        {
            internal string text = string.Empty;
            internal string regex = string.Empty;
            internal string replace = string.Empty;
        }
    }
}
