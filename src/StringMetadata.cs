/*
 * String metadata kept both as text and as UTF-16 little-endian bytes produced by UnicodeEncoding.
 * The byte form is cached and is encoded lazily from the string when it is missing.
 */
using System;
using System.Text;

namespace Till.Browser.Connector {
    public class StringMetadata : Metadata {
        private string _metadata;
        private byte[] _metadataBuffer;

        /// <summary>
        /// The given array is kept as the cached byte form rather than copied.
        /// </summary>
        public StringMetadata(byte[] metadataBytes) {
            this._metadataBuffer = metadataBytes;
            this._metadata = new UnicodeEncoding().GetString(metadataBytes);
        }

        public StringMetadata(string metadataString) {
            this._metadata = metadataString;
            this._metadataBuffer = null;
            if (this._metadata == null)
                throw new NullReferenceException("Metadata string must be not null!");
        }

        public virtual byte[] getAsByteArray() {
            // Encoded once, then reused until setMetadataString clears the cache.
            if (this._metadataBuffer == null)
                this._metadataBuffer = new UnicodeEncoding().GetBytes(this._metadata);
            return this._metadataBuffer;
        }

        public virtual string getAsString() {
            return this._metadata;
        }

        protected void setMetadataString(string metadataString) {
            if (this._metadata == null)
                throw new NullReferenceException("Metadata string must be not null!");
            this._metadata = metadataString;
            this._metadataBuffer = null;
        }
    }
}
