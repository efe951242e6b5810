/*
 * Turns an ErrorType into a user-facing title and message. The constructor looks both up in two
 * switch tables, and a message supplied by the caller replaces the default one. The optional
 * connection count is stored as given and only shapes the default text for duplicate connections.
 */
using System.Linq;
using System.Xml.Serialization;

namespace WELROVO.BIM.Core.Data
{
    public class ErrorResult
    {
        public ErrorType ErrorType { get; }
        public string ErrorDisplayName { get; }
        public string ErrorMessage { get; }
        /// <summary>
        /// Stored even when a custom message is given, so callers can still read the count.
        /// </summary>
        public int? ConnectionCount { get; }

        /// <summary>
        /// Both text lookups run once here, so the object never changes after construction.
        /// </summary>
        public ErrorResult(
            ErrorType errorType,
            int? connectionCount = null,
            string errorMessage = null)
        {
            this.ErrorType = errorType;
            this.ConnectionCount = connectionCount;
            this.ErrorDisplayName = GetDisplayName(errorType);
            // A non-null error message replaces the default text entirely, even when a connection
            // count is given.
            this.ErrorMessage = errorMessage ?? GetDefaultMessage(errorType, connectionCount);
        }

        /// <summary>
        /// Any ErrorType value without its own arm, including an integer cast to ErrorType that
        /// matches no listed member, gets "Unknown Error".
        /// </summary>
        private static string GetDisplayName(ErrorType errorType) => errorType switch
        {
            ErrorType.MemberNotFound => "Unable to Find Steel Elements",
            ErrorType.ConnectionCreationFailed => "Connection Creation Failed",
            ErrorType.DuplicateConnections => "Duplicate Connections",
            ErrorType.ExplodedConnections => "Missing Steel Connection Types",
            ErrorType.InvalidConnections => "Invalid Connection Data",
            ErrorType.AuthenticationFailed => "Session Expired",
            ErrorType.ProjectsFetchFailed => "Failed to Load Projects",
            ErrorType.NoConnectionData => "No Connection Data",
            ErrorType.DownloadFailed => "Download Failed",
            ErrorType.ImportFailed => "Import Failed",
            _ => "Unknown Error"
        };

        /// <summary>
        /// Only DuplicateConnections uses the count. With 3 it yields "Connections already exist at
        /// 3 locations...", and with null it uses the "multiple locations" wording instead.
        /// Unlisted types get the generic unknown-error text.
        /// </summary>
        private static string GetDefaultMessage(ErrorType errorType, int? connectionCount) => errorType switch
        {
            ErrorType.MemberNotFound => "Make sure that your model is matching the provided IFC.",
            ErrorType.ConnectionCreationFailed => "Connections could not be created. Please check connection parameters and member properties.",
            ErrorType.DuplicateConnections => connectionCount.HasValue
                ? $"Connections already exist at {connectionCount.Value} locations. Remove the existing connections before importing."
                : "Connections already exist at multiple locations. Remove the existing connections before proceeding.",
            ErrorType.ExplodedConnections => "Make sure that you load missing steel connection types before proceeding.",
            ErrorType.InvalidConnections => "Unable to read the connection data. Please verify the data format.",
            ErrorType.AuthenticationFailed => "We can't authenticate you. Try logging in again to ObneTix.",
            ErrorType.ProjectsFetchFailed => "Could not load projects from ObneTix.",
            ErrorType.NoConnectionData => "The downloaded connection data is empty.",
            ErrorType.DownloadFailed => "We are unable to download connection data.",
            ErrorType.ImportFailed => "The import process encountered an error.",
            _ => "An unknown error occurred."
        };
    }
}
