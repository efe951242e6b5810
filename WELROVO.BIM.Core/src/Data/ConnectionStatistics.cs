/*
 * Immutable set of four connection counts, all read-only and defaulting to zero, with no check
 * that the parts add up to the total.
 */
using System.Xml.Serialization;

namespace WELROVO.BIM.Core.Data
{
    public class ConnectionStatistics
    {
        /// <summary>
        /// Shared all-zero instance; since no property can change after construction, reusing it is
        /// harmless.
        /// </summary>
        public static ConnectionStatistics Empty { get; } = new ConnectionStatistics();

        public int TotalConnections { get; }
        public int KeptConnections { get; }
        public int UnverifiedConnections { get; }
        public int FramingConditionOnlyConnections { get; }

        public ConnectionStatistics(
            int totalConnections = 0,
            int keptConnections = 0,
            int unverifiedConnections = 0,
            int framingConditionOnlyConnections = 0)
        {
            TotalConnections = totalConnections;
            KeptConnections = keptConnections;
            UnverifiedConnections = unverifiedConnections;
            FramingConditionOnlyConnections = framingConditionOnlyConnections;
        }
    }
}
