/*
 * Recognises a site-welded tube-to-tube connection from either of two values on a connection
 * definition, and lists the four numbered weld-size and weld-toggle parameter names that go with
 * it.
 */
using System;

namespace WELROVO.BIM.Core.Schema
{
    public static class BctConnectionDetector
    {
        public const string CxNameValue = "Site welded Tube to Tube";

        public const string FramingConditionCode = "BCT_MM";

        // Reads cx_name / cx_framing_condition off a ConnectionDefinition; a
        // case-insensitive match on either marks a site-welded tube-to-tube
        // connection.
        public static bool IsSiteWeldedTubeToTube(ConnectionDefinition? definition)
        {
            // A null at any step (definition, wrapper or value) gives a null string, and
            // string.Equals with one null side returns false, so a null definition never matches.
            var name = definition?.Name?.Value?.ToString();
            var framingCondition = definition?.FramingCondition?.Value?.ToString();

            return string.Equals(name, CxNameValue, StringComparison.OrdinalIgnoreCase) || string.Equals(framingCondition, FramingConditionCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entry i here pairs with entry i of WeldToggleParameterNames, so Weld1Size belongs to
        /// Weld1.
        /// </summary>
        public static readonly string[] WeldSizeParameterNames =
        {
            "Weld1Size", "Weld2Size", "Weld3Size", "Weld4Size"
        };

        public static readonly string[] WeldToggleParameterNames =
        {
            "Weld1", "Weld2", "Weld3", "Weld4"
        };
    }
}
