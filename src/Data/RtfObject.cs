using System;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>
    /// An instance of this class represents an RTF object.
    /// </summary>
    public class RtfObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RtfObject"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <exception cref="System.ArgumentNullException">text</exception>
        public RtfObject(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            this.Text = text.Trim();
        }

        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text { get; private set; }
    }

    /// <summary>
    /// An instance of this class represents an RTF text object.
    /// </summary>
    public class RtfText : RtfObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RtfText"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        public RtfText(string text)
            : base(text)
        {
        }
    }

    /// <summary>
    /// An instance of this class represents an RTF control word object.
    /// </summary>
    public class RtfControlWord : RtfObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RtfControlWord"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public RtfControlWord(string name)
            : base(name)
        {
        }
    }
}
