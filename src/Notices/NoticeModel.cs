namespace Jellyfin.Plugin.Herald.Notices
{
    /// <summary>How a viewer responded to a notice.</summary>
    public enum AckAction
    {
        Dismissed = 0,
        Accepted = 1
    }

    /// <summary>Outcome of recording a viewer's response.</summary>
    public enum AckResult
    {
        Ok = 0,
        NotFound = 1,
        RevisionMismatch = 2,
        /// <summary>
        /// Produced when a notice that requires acceptance is dismissed. The controller answers
        /// 400.
        /// </summary>
        AcceptRequired = 3
    }
}
