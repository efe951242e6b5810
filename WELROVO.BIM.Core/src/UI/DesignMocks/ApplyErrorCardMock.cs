using WELROVO.BIM.Core.Schema;

namespace WELROVO.BIM.Core.UI.DesignMocks
{
    // Sample data for previewing the Apply Error Card. It is read-only preview
    // data with no dependency on settings or user configuration.
    public class ApplyErrorCardMock
    {
        public string ErrorTypeMessage { get; set; } = "Member Not Found";
        public string ErrorMessage { get; set; } = "We couldn't locate one of the steel members referenced in the connection data.";
        /// <summary>
        /// With these values the card reads as 5 failures out of 100 connections.
        /// </summary>
        public int NoOfConnections { get; set; } = 100;
        public int NoOfInvalidConnections { get; set; } = 5;
        public bool IsInvalidConnectionsVisible { get; set; } = true;
        public string InvalidText { get; set; } = "Failed Connections:";
        /// <summary>
        /// All three fixed-copy flags default to false, so IsFixedCopyError is false unless a
        /// preview sets one.
        /// </summary>
        public bool IsInvalidConnectionData { get; set; }
        public bool IsMemberNotFound { get; set; }
        public bool IsDuplicateConnections { get; set; }

        // True when any of the fixed-copy error flags is set.
        public bool IsFixedCopyError =>
            IsInvalidConnectionData || IsMemberNotFound || IsDuplicateConnections;
    }
}
