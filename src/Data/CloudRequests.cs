/*
 * Three request types extend CloudRequest, each carrying the inputs for one cloud operation and a
 * Result slot typed for its answer: a download by FileID gets a Stream, while an upload of a local
 * file and an update of named fields each get a SkyDriveItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SmartClipboardBRIVERIA.SkyDrive;

namespace SmartClipboardBRIVERIA.Data
{
    public class DownloadToLocalRequest : CloudRequest
    {
        public string FileID { get; set; }
        public string DataType { get; set; }
        public Stream Result { get; set; }
    }

    public class Upload2CloudRequest : CloudRequest
    {
        public string LocalFilePath { get; set; }
        public DateTime ClientCreatTime { get; set; }
        public SkyDriveItem Result { get; set; }
    }

    public class Update2CloudRequest : CloudRequest
    {
        public string DeviceUniqueID { get; set; }
        public string MacAddress { get; set; }
        public string FileID { get; set; }
        /// <summary>
        /// Maps the name of each cloud field to change to its new value.
        /// </summary>
        public IDictionary<string, object> UpdateCloudField { get; set; }
        public SkyDriveItem Result { get; set; }
    }
}
