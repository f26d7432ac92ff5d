namespace Jellyfin.Plugin.Herald.Notices
{
    /// <summary>
    /// Persistence for notices and their acknowledgements.
    /// </summary>
    public interface INoticeStore
    {
        IReadOnlyList<Notice> GetNotices();

        /// <summary>
        /// A null result means no notice has this id.
        /// </summary>
        Notice? GetNotice(Guid id);

        void SaveNotice(Notice notice);

        /// <summary>
        /// A false result means nothing was removed.
        /// </summary>
        bool DeleteNotice(Guid id);

        /// <summary>All of a viewer's acknowledgements, across every notice and revision.</summary>
        IReadOnlyList<NoticeAck> GetAcksByUser(Guid userId);

        /// <summary>All acknowledgements for one notice at one revision, across every viewer. For the report.</summary>
        IReadOnlyList<NoticeAck> GetAcks(Guid noticeId, int revision);

        /// <summary>Record one acknowledgement.</summary>
        void AddAck(NoticeAck ack);
    }
}
