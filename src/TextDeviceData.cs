/*
 * Device data carried as text: the payload is the text encoded as UTF-16 little-endian, and the
 * type-specific header is the encoded byte count as a 4-byte unsigned integer. The encoded bytes
 * are computed lazily and cached until the text is replaced from received bytes.
 */
using System.IO;
using System.Text;

namespace Till.Browser.Connector
{
    public abstract class TextDeviceData : DeviceData
    {
        private readonly DeviceDataType _deviceDataType;
        private string _text;
        private byte[] _textBuffer;
        private readonly uint _textLength;

        protected TextDeviceData(DeviceDataType type, string text)
        {
            _deviceDataType = type;
            _text = text;
            _textBuffer = null;
            // Text must not be null. _textLength counts characters here, while the header written
            // for the same text counts bytes, twice as many in UTF-16.
            _textLength = (uint)text.Length;
        }

        protected TextDeviceData(DeviceDataType type, uint textLength)
        {
            _deviceDataType = type;
            _text = null;
            _textBuffer = null;
            _textLength = textLength;
        }

        public virtual byte[] createDataByteBuffer()
        {
            return new byte[_textLength];
        }

        /// <summary>
        /// Returns the cached array itself, so changes a caller makes to it alter what later calls
        /// return. Example: "ab" encodes to 61 00 62 00, and getHeaderAsByteBuffer then yields 04
        /// 00 00 00.
        /// </summary>
        public virtual byte[] getDataAsByteBuffer()
        {
            if (_textBuffer == null)
            {
                _textBuffer = new UnicodeEncoding().GetBytes(_text);
            }

            return _textBuffer;
        }

        public virtual byte[] getHeaderAsByteBuffer()
        {
            if (_textBuffer == null)
            {
                _textBuffer = new UnicodeEncoding().GetBytes(_text);
            }
            var length = (uint)_textBuffer.Length;

            var bufferByte = new byte[4];
            using (var binWriter = new BinaryWriter(new MemoryStream(bufferByte)))
            {
                binWriter.Write(length);
            }

            return bufferByte;
        }

        protected string getText()
        {
            return _text;
        }

        protected byte[] getTextAsByteArray()
        {
            if (_textBuffer == null)
            {
                _textBuffer = new UnicodeEncoding().GetBytes(_text);
            }
            return _textBuffer;
        }

        public virtual DeviceDataType getType()
        {
            return _deviceDataType;
        }

        public virtual void setDataFromByteBuffer(byte[] byteBuffer)
        {
            setTextFromByteArray(byteBuffer);
        }

        /// <summary>
        /// Clearing the cache makes the next encode reflect the new text; _textLength is readonly
        /// and keeps its constructor value.
        /// </summary>
        protected void setTextFromByteArray(byte[] bytes)
        {
            _text = new UnicodeEncoding().GetString(bytes, 0, bytes.Length);
            _textBuffer = null;
        }
    }

}
