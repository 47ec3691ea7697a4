/*
 * Builds an AdWords API Predicate from a predicate XML element. The field and operator come from
 * attributes, and the text of every value child becomes one entry of the value list, in document
 * order.
 */
using Google.Api.Ads.AdWords.v201605;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal class AdWordsPredicate
    {
        public readonly Predicate Predicate;

        public AdWordsPredicate(XElement predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate), "Predicate node is empty.");
            }

            predicate.TryGetAttribute("field", out string field, string.Empty);
            predicate.TryGetAttribute("operator", out string @operator, string.Empty);

            var values = (from xvalue in predicate.Elements("value")
                          select xvalue.Value).ToArray();

            Predicate = new Predicate()
            {
                field = field,
                values = values,
                @operator = GetPredicateOperator(@operator)
            };
        }

        /// <summary>
        /// The parse ignores case, so "equals" gives EQUALS, and an empty or unrecognised name
        /// gives UNKNOWN. Enum.TryParse also accepts a numeric string as that enum value.
        /// </summary>
        PredicateOperator GetPredicateOperator(string op)
        {
            if (!Enum.TryParse(op, true, out PredicateOperator outval))
            {
                return PredicateOperator.UNKNOWN;
            }
            return outval;
        }
    }
}
