/*
 * Picks one of two fixed code sets in the constructor and checks the trimmed value for membership.
 * The sets are built once, shared by every instance and only read. Lookups ignore letter case, so
 * "EN", "en" and "En" match the same entry. An unsupported standard fails at construction, not
 * when a value is checked.
 */
using System;
using System.Collections.Generic;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// A code from the named standard: "ISO 639-1" (two-letter language codes, plus the withdrawn
    /// in, iw and ji some APIs still use) or "ISO 3166-1 alpha-2" (two-letter country codes).
    /// Letter case is ignored.
    /// </summary>
    public class IsoValidationRule : IValidationRule
    {
        private const string ISO_639_1 = "ISO 639-1";
        private const string ISO_3166_1_ALPHA_2 = "ISO 3166-1 alpha-2";

        /// <summary>
        /// Case in this list does not matter, because Codes builds the set with OrdinalIgnoreCase.
        /// </summary>
        private static readonly HashSet<string> LanguageCodes = Codes(
            "aa ab ae af ak am an ar as av ay az ba be bg bh bi bm bn bo br bs ca ce ch co cr cs cu cv cy da de dv dz ee el en eo es et eu " +
            "fa ff fi fj fo fr fy ga gd gl gn gu gv ha he hi ho hr ht hu hy hz ia id ie ig ii ik io is it iu ja jv ka kg ki kj kk kl km kn " +
            "ko kr ks ku kv kw ky la lb lg li ln lo lt lu lv mg mh mi mk ml mn mr ms mt my na nb nd ne ng nl nn no nr nv ny oc oj om or os " +
            "pa pi pl ps pt qu rm rn ro ru rw sa sc sd se sg si sk sl sm sn so sq sr ss st su sv sw ta te tg th ti tk tl tn to tr ts tt tw " +
            "ty ug uk ur uz ve vi vo wa wo xh yi yo za zh zu " +
            "in iw ji");

        private static readonly HashSet<string> CountryCodes = Codes(
            "AD AE AF AG AI AL AM AO AQ AR AS AT AU AW AX AZ BA BB BD BE BF BG BH BI BJ BL BM BN BO BQ BR BS BT BV BW BY BZ " +
            "CA CC CD CF CG CH CI CK CL CM CN CO CR CU CV CW CX CY CZ DE DJ DK DM DO DZ EC EE EG EH ER ES ET FI FJ FK FM FO FR " +
            "GA GB GD GE GF GG GH GI GL GM GN GP GQ GR GS GT GU GW GY HK HM HN HR HT HU ID IE IL IM IN IO IQ IR IS IT JE JM JO JP " +
            "KE KG KH KI KM KN KP KR KW KY KZ LA LB LC LI LK LR LS LT LU LV LY MA MC MD ME MF MG MH MK ML MM MN MO MP MQ MR MS MT " +
            "MU MV MW MX MY MZ NA NC NE NF NG NI NL NO NP NR NU NZ OM PA PE PF PG PH PK PL PM PN PR PS PT PW PY QA RE RO RS RU RW " +
            "SA SB SC SD SE SG SH SI SJ SK SL SM SN SO SR SS ST SV SX SY SZ TC TD TF TG TH TJ TK TL TM TN TO TR TT TV TW TZ " +
            "UA UG UM US UY UZ VA VC VE VG VI VN VU WF WS YE YT ZA ZM ZW");

        /// <summary>
        /// Keeps the caller's spelling of the standard, so new IsoValidationRule("iso 639-1")
        /// describes itself as "Is an iso 639-1 code."
        /// </summary>
        private readonly string _standard;
        private readonly HashSet<string> _codes;

        public IsoValidationRule(string standard)
        {
            // Matching ignores case, so "iso 3166-1 ALPHA-2" selects the country set.
            if (string.Equals(standard, ISO_639_1, StringComparison.OrdinalIgnoreCase))
                _codes = LanguageCodes;
            else if (string.Equals(standard, ISO_3166_1_ALPHA_2, StringComparison.OrdinalIgnoreCase))
                _codes = CountryCodes;
            else
                throw new ArgumentOutOfRangeException(nameof(standard), standard, "Supported standards: " + ISO_639_1 + ", " + ISO_3166_1_ALPHA_2 + ".");
            _standard = standard;
        }

        public string Description => "Is an " + _standard + " code.";

        public void Run(string key, string value, string label)
        {
            // Null fails outright. Otherwise surrounding spaces are dropped, so " de " passes the
            // country check as DE, while an empty or blank value, which is in neither set, fails.
            if (value == null || !_codes.Contains(value.Trim()))
                ValidationRuleHelper.ThrowInvalid(key, label, "must be an " + _standard + " code.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is IsoValidationRule;
        }

        private static HashSet<string> Codes(string list)
        {
            // Splitting on spaces with RemoveEmptyEntries makes repeated or trailing spaces in the
            // lists harmless, and any duplicate would collapse into one set entry.
            return new HashSet<string>(list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        }
    }
}
