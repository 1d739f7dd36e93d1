namespace SmartClipboardBRIVERIA.Models
{
    /// <summary>
    /// The Status column of a clipboard row. A failed upload leaves the row as it was, so
    /// UPLOAD_FAIL is NON_UPLOADED; the trash writes DELETED and the list reads MARK_DELETE, so they
    /// are one value too.
    /// </summary>
    public enum DBStatus : int
    {
        NON_UPLOADED = 0,
        UPLOAD_FAIL = NON_UPLOADED,
        Uploaded = 1,
        MARK_DELETE = 2,
        DELETED = MARK_DELETE,
        LOCAL_MODIFIED_NOT_UPDATED = 3,
        Synchronized = 4,
        DOWNLOADED = 5,
        DOWNLOAD_FAIL = 6,
    }
}
