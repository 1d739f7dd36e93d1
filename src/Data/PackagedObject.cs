using System;
using System.IO;
using System.Text;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>
    /// Represents an OLE package object.
    /// </summary>
    public class PackagedObject
    {
        private PackagedObject()
        {
        }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Gets or sets the icon file path.
        /// </summary>
        /// <value>The icon file path.</value>
        public string IconFilePath { get; private set; }

        /// <summary>
        /// Gets or sets the icon index.
        /// </summary>
        /// <value>The icon index.</value>
        public int IconIndex { get; private set; }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>The file path.</value>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public byte[] Data { get; private set; }

        private static string ReadAnsiString(BinaryReader reader)
        {
            var builder = new StringBuilder();
            while (true)
            {
                var b = reader.ReadByte();
                if (b == 0)
                {
                    return builder.ToString();
                }

                builder.Append((char)b);
            }
        }

        /// <summary>
        /// Extracts a packaged object from the specified stream.
        /// </summary>
        /// <param name="inputStream">The input stream.</param>
        /// <returns>A packaged object instance if succeeds.</returns>
        public static PackagedObject Extract(Stream inputStream)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            var reader = new BinaryReader(inputStream);
            reader.ReadUInt16();
            var result = new PackagedObject();

            result.DisplayName = ReadAnsiString(reader);
            result.IconFilePath = ReadAnsiString(reader);
            result.IconIndex = reader.ReadUInt16();
            int type = reader.ReadUInt16();
            if (type != 3)
            {
                // "https://msdn.microsoft.com/en-us/library/dd942391.aspx"
                // Type: A 16-bit unsigned integer that specifies what is stored in the data payload of the OLE package.
                // 1): A link to an object in the current document.
                // 2): A link to an object in another document.
                // 3): A static object.
                throw new NotSupportedException();
            }

            // Skips Unknown (4 bytes).
            reader.ReadInt32();
            result.FilePath = ReadAnsiString(reader);
            int size = reader.ReadInt32();
            result.Data = reader.ReadBytes(size);
            return result;
        }
    }
}
