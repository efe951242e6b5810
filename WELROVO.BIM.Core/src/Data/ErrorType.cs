namespace WELROVO.BIM.Core.Data
{
    /// <summary>
    /// Kinds of error shown to the user; ErrorResult maps each one to its title and default text.
    /// </summary>
    public enum ErrorType
    {
        MemberNotFound,
        ConnectionCreationFailed,
        DuplicateConnections,
        ExplodedConnections,
        InvalidConnections,
        AuthenticationFailed,
        ProjectsFetchFailed,
        NoConnectionData,
        DownloadFailed,
        ImportFailed
    }
}
