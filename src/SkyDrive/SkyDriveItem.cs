using System;
using System.Collections.Generic;
using System.Globalization;

namespace SmartClipboardBRIVERIA.SkyDrive
{
    /// <summary>A file or folder as the Live service describes it.</summary>
    public class SkyDriveItem
    {
        public SkyDriveItem(IDictionary<string, object> properties)
        {
            Id = get_string(properties, "id");
            Name = get_string(properties, "name");
            Description = get_string(properties, "description");
            string type = get_string(properties, "type");
            IsFolder = type == "folder";
            IsAlbum = type == "album";
            int size;
            int.TryParse(get_string(properties, "size"), out size);
            Size = size;
            CreatedTicks = get_ticks(properties, "created_time");
            UpdatedTicks = get_ticks(properties, "updated_time");
            DisplayName = Name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool IsFolder { get; private set; }
        public bool IsAlbum { get; private set; }
        public int Size { get; private set; }
        /// <summary>UTC ticks of created_time, 0 when it is missing.</summary>
        public long CreatedTicks { get; private set; }
        /// <summary>UTC ticks of updated_time, 0 when it is missing.</summary>
        public long UpdatedTicks { get; private set; }
        public string DisplayName { get; set; }

        private static string get_string(IDictionary<string, object> properties, string key)
        {
            object value;
            return properties.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static long get_ticks(IDictionary<string, object> properties, string key)
        {
            DateTimeOffset time;
            return DateTimeOffset.TryParse(get_string(properties, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time) ? time.UtcTicks : 0;
        }
    }

    public class FolderSpec
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
    }

    public class UploadResult
    {
        public SkyDriveItem SkyDriveItem { get; set; }
        public string ErrCode { get; set; }
    }
}
