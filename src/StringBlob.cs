/*
 * Pairs a string value with storage-client BlobProperties for that blob's name. The named
 * constructor marks the content as UTF-8 plain text. ToString shows the value plus any metadata.
 */
namespace LifeTracks_WebRole
{
    using System;
    using System.Linq;
    using System.Text;
    using Microsoft.Samples.ServiceHosting.StorageClient;
    using System.Net.Mime;
    using System.Collections.Specialized;

    // Represents a blob inline
    internal class StringBlob
    {
        // Mime type for text blob contents
        internal static readonly ContentType TextBlobMIMEType = new ContentType("text/plain; charset=UTF-8");

        private String m_value;
        private BlobProperties m_properties;

        /// <summary>
        /// Leaves Value and Blob null, so Blob must be set before ToString is used.
        /// </summary>
        internal StringBlob()
        {
        }

        internal StringBlob(string name, string value)
        {
            this.Blob = new BlobProperties(name);
            this.Blob.ContentType = TextBlobMIMEType.ToString();
            this.Value = value;
        }

        internal String Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        internal BlobProperties Blob
        {
            get { return m_properties; }
            set { m_properties = value; }
        }


        public override String ToString()
        {
            // The metadata part is added only when the collection exists and has at least one key,
            // for example "hello Metadata = a = 1".
            return this.Value + ((Blob.Metadata != null && Blob.Metadata.HasKeys()) ? " Metadata = " + MetadataToString(Blob.Metadata) : "");
        }


        /// <summary>
        /// Formats a collection as "key = value" pairs joined by "; ", so keys a=1 and b=2 give "a
        /// = 1; b = 2". A null collection gives an empty string.
        /// </summary>
        internal static String MetadataToString(NameValueCollection nv)
        {
            if (nv == null) return ("");

            StringBuilder sb = new StringBuilder();
            bool first = true;

            foreach (string keyname in nv.Keys)
            {
                // The first flag keeps a separator from coming before the first pair.
                if (!first) sb.Append("; ");

                // For a key with several values, the NameValueCollection indexer returns them
                // joined by commas.
                string value = nv[keyname];

                sb.Append(keyname);
                sb.Append(" = ");
                sb.Append(value);

                first = false;
            }

            return sb.ToString();
        }
    }
}
