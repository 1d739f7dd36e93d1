namespace SmartClipboardBRIVERIA.Data
{
    public enum OperationState
    {
        NOT_STARTED,
        WAIT,
        PROCESSING,
        COMPLETED,
        FAILURE,
    }

    public enum ClipboardFilterType
    {
        All,
        Text,
        Image,
        Favorite,
        WebLink,
    }

    public enum ClipboardMeatDataType
    {
        /// <summary>The status of a cloud row whose content is not downloaded yet; no DBStatus has this value.</summary>
        ClipboardDataOther = 7,
    }

    public class ClipboardDeleteItem
    {
        public string DeviceUniqueID { get; set; }
        public string MacAddress { get; set; }
        public string FileID { get; set; }
    }
}
