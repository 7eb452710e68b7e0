// Stand-in for the cloud SDK's sample storage client library
// (Microsoft.Samples.ServiceHosting.StorageClient) and the blob service behind it, which can't be
// had here. Containers are folders and blobs are files under the folder that the site's setting
// BlobStorageFolder names: each blob is a .blob file with its content and a .props file with its
// content type, ETag and metadata.
namespace Microsoft.Samples.ServiceHosting.StorageClient
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;

    public class StorageAccountInfo
    {
        public Uri BaseUri { get; private set; }

        internal string Folder { get; private set; }

        /// <summary>
        /// The folder is taken relative to the application's root unless the setting is absolute.
        /// </summary>
        public static StorageAccountInfo GetDefaultBlobStorageAccountFromConfiguration()
        {
            // In this stub the account is a local folder. Only the BlobStorageFolder setting is
            // read, and BaseUri is that folder's file URI, whereas the library's account holds a
            // service endpoint, an account name and a shared key.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                GetConfigurationSetting("BlobStorageFolder", null, false));
            return new StorageAccountInfo { Folder = folder, BaseUri = new Uri(folder + Path.DirectorySeparatorChar) };
        }

        public static string GetConfigurationSetting(string configurationSetting, string defaultValue, bool optional)
        {
            string value = ConfigurationManager.AppSettings[configurationSetting];
            if (value == null && !optional)
                throw new ConfigurationErrorsException("The setting " + configurationSetting + " is missing from appSettings.");
            return value ?? defaultValue;
        }
    }

    public delegate void RetryPolicy(Action action);

    public static class RetryPolicies
    {
        /// <summary>
        /// Runs an operation again, up to numberOfRetries more times, while it fails on the disk.
        /// </summary>
        public static RetryPolicy RetryN(int numberOfRetries, TimeSpan intervalBetweenRetries)
        {
            return action =>
            {
                // The library's RetryN retries failed calls to the storage service. This one
                // retries only an IOException from the disk, so RetryN(2, interval) runs an action
                // at most three times and lets the third failure through. Any other exception goes
                // through at once.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        action();
                        return;
                    }
                    catch (IOException) when (attempt < numberOfRetries)
                    {
                        Thread.Sleep(intervalBetweenRetries);
                    }
                }
            };
        }
    }

    public class BlobStorage
    {
        private readonly StorageAccountInfo account;

        private BlobStorage(StorageAccountInfo account)
        {
            this.account = account;
            RetryPolicy = action => action();
        }

        public RetryPolicy RetryPolicy { get; set; }

        public static BlobStorage Create(StorageAccountInfo account)
        {
            return new BlobStorage(account);
        }

        public BlobContainer GetBlobContainer(string containerName)
        {
            return new BlobContainer(this, account, containerName);
        }

        public IEnumerable<BlobContainer> ListBlobContainers()
        {
            return Run(() => Directory.Exists(account.Folder) ? Directory.GetDirectories(account.Folder) : new string[0])
                .Select(Path.GetFileName).Where(BlobContainer.IsValidName)
                .OrderBy(name => name, StringComparer.Ordinal).Select(GetBlobContainer).ToList();
        }

        internal T Run<T>(Func<T> operation)
        {
            T result = default(T);
            RetryPolicy(() => result = operation());
            return result;
        }
    }

    public class BlobContainer
    {
        private const string ContainerFileName = "$container.xml";
        private readonly BlobStorage storage;
        private readonly string name;
        private readonly string folder;

        internal BlobContainer(BlobStorage storage, StorageAccountInfo account, string containerName)
        {
            if (!IsValidName(containerName))
                throw new StorageClientException(StorageErrorCode.BadRequest, "InvalidResourceName",
                    "The container name " + containerName + " is not valid.");
            this.storage = storage;
            name = containerName;
            folder = Path.Combine(account.Folder, containerName);
            ContainerUri = new Uri(account.BaseUri, containerName + "/");
        }

        public Uri ContainerUri { get; private set; }

        /// <summary>
        /// Lower-case letters, digits and single hyphens between them, 3 to 63 characters.
        /// </summary>
        internal static bool IsValidName(string containerName)
        {
            return containerName != null && Regex.IsMatch(containerName, @"\A(?=.{3,63}\z)[a-z0-9]+(-[a-z0-9]+)*\z");
        }

        public bool CreateContainer()
        {
            return CreateContainer(null, ContainerAccessControl.Private);
        }

        /// <summary>
        /// Returns false, and changes nothing, when the container exists already.
        /// </summary>
        public bool CreateContainer(NameValueCollection metadata, ContainerAccessControl accessControl)
        {
            return storage.Run(() =>
            {
                if (File.Exists(Path.Combine(folder, ContainerFileName))) return false;
                Directory.CreateDirectory(folder);
                // Access is only written down here, and nothing in this stub reads it. On the
                // service, anyone can read the blobs of a Public container without the account's
                // key.
                new XElement("Container", new XAttribute("Access", accessControl), new XAttribute("ETag", Guid.NewGuid()),
                    MetadataElement(metadata)).Save(Path.Combine(folder, ContainerFileName));
                return true;
            });
        }

        public bool DeleteContainer()
        {
            return storage.Run(() =>
            {
                if (!Directory.Exists(folder)) return false;
                Directory.Delete(folder, true);
                return true;
            });
        }

        public ContainerProperties GetContainerProperties()
        {
            XElement document = ReadContainer();
            return new ContainerProperties
            {
                Name = name,
                ETag = (string)document.Attribute("ETag"),
                LastModifiedTime = File.GetLastWriteTimeUtc(Path.Combine(folder, ContainerFileName)),
                Metadata = ReadMetadata(document)
            };
        }

        public ContainerAccessControl GetContainerAccessControl()
        {
            return (ContainerAccessControl)Enum.Parse(typeof(ContainerAccessControl), (string)ReadContainer().Attribute("Access"));
        }

        private XElement ReadContainer()
        {
            return storage.Run(() =>
            {
                if (!File.Exists(Path.Combine(folder, ContainerFileName))) throw NotFound("ContainerNotFound", name);
                return XElement.Load(Path.Combine(folder, ContainerFileName));
            });
        }

        public bool CreateBlob(BlobProperties blobProperties, BlobContents blobContents, bool overwrite)
        {
            byte[] data = blobContents.AsBytes();
            return storage.Run(() =>
            {
                if (!overwrite && File.Exists(PropertiesFile(blobProperties.Name)))
                    throw new StorageClientException(StorageErrorCode.ResourceAlreadyExists, "BlobAlreadyExists",
                        "The blob " + blobProperties.Name + " already exists.");
                return WriteBlob(blobProperties, data);
            });
        }

        /// <summary>
        /// Writes the blob's bytes into the stream of blobContents.
        /// </summary>
        public BlobProperties GetBlob(string name, BlobContents blobContents, bool transferAsChunks)
        {
            BlobProperties properties = new BlobProperties(name);
            // transferAsChunks is ignored in this stub, and the whole file is read and written to
            // the stream in one go. The library can fetch a large blob in blocks.
            storage.Run(() => ReadBlob(properties, blobContents));
            return properties;
        }

        public BlobProperties GetBlobProperties(string name)
        {
            BlobProperties properties = new BlobProperties(name);
            storage.Run(() => ReadBlob(properties, null));
            return properties;
        }

        /// <summary>
        /// Returns false, and reads nothing, while the stored ETag is still that of blobProperties.
        /// </summary>
        public bool GetBlobIfModified(BlobProperties blobProperties, BlobContents blobContents, bool transferAsChunks)
        {
            return storage.Run(() => StoredETag(blobProperties.Name) != blobProperties.ETag && ReadBlob(blobProperties, blobContents));
        }

        /// <summary>
        /// Writes only while the stored ETag is still that of blobProperties.
        /// </summary>
        public bool UpdateBlobIfNotModified(BlobProperties blobProperties, BlobContents contents)
        {
            byte[] data = contents.AsBytes();
            return storage.Run(() => StoredETag(blobProperties.Name) == blobProperties.ETag && WriteBlob(blobProperties, data));
        }

        public void UpdateBlobMetadata(BlobProperties blobProperties)
        {
            storage.Run(() => WriteProperties(blobProperties));
        }

        public bool UpdateBlobMetadataIfNotModified(BlobProperties blobProperties)
        {
            return storage.Run(() => StoredETag(blobProperties.Name) == blobProperties.ETag && WriteProperties(blobProperties));
        }

        /// <summary>
        /// Yields the blobs whose names start with prefix, by name. When combineCommonPrefixes is
        /// set, the blobs whose names go on past a "/" after the prefix are yielded once as that
        /// part of their name, up to and with the "/".
        /// </summary>
        public IEnumerable<object> ListBlobs(string prefix, bool combineCommonPrefixes)
        {
            List<object> result = new List<object>();
            string[] files = storage.Run(() => Directory.GetFiles(folder, "*.props"));
            foreach (string blobName in files.Select(file => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file)))
                .Where(blobName => blobName.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(blobName => blobName, StringComparer.Ordinal))
            {
                int slash = combineCommonPrefixes ? blobName.IndexOf('/', prefix.Length) : -1;
                if (slash < 0)
                    result.Add(GetBlobProperties(blobName));
                else if (!result.Contains(blobName.Substring(0, slash + 1)))
                    result.Add(blobName.Substring(0, slash + 1));
            }
            return result;
        }

        public bool DeleteBlob(string name)
        {
            return storage.Run(() =>
            {
                if (!File.Exists(PropertiesFile(name))) return false;
                File.Delete(PropertiesFile(name));
                File.Delete(ContentFile(name));
                return true;
            });
        }

        private string ContentFile(string blobName)
        {
            return Path.Combine(folder, Uri.EscapeDataString(blobName) + ".blob");
        }

        private string PropertiesFile(string blobName)
        {
            return Path.Combine(folder, Uri.EscapeDataString(blobName) + ".props");
        }

        private string StoredETag(string blobName)
        {
            return File.Exists(PropertiesFile(blobName)) ? (string)XElement.Load(PropertiesFile(blobName)).Attribute("ETag") : null;
        }

        private bool WriteBlob(BlobProperties properties, byte[] data)
        {
            if (!Directory.Exists(folder)) throw NotFound("ContainerNotFound", name);
            File.WriteAllBytes(ContentFile(properties.Name), data);
            return WriteProperties(properties);
        }

        /// <summary>
        /// Stores the content type and metadata of a blob under a new ETag, then refreshes
        /// properties from what is stored.
        /// </summary>
        private bool WriteProperties(BlobProperties properties)
        {
            if (!File.Exists(ContentFile(properties.Name))) throw NotFound("BlobNotFound", properties.Name);
            new XElement("Blob", new XAttribute("ETag", Guid.NewGuid()),
                properties.ContentType == null ? null : new XAttribute("ContentType", properties.ContentType),
                MetadataElement(properties.Metadata)).Save(PropertiesFile(properties.Name));
            return ReadBlob(properties, null);
        }

        /// <summary>
        /// Fills properties from what is stored and, where contents is given, writes the blob's
        /// bytes into its stream.
        /// </summary>
        private bool ReadBlob(BlobProperties properties, BlobContents contents)
        {
            string file = PropertiesFile(properties.Name);
            if (!File.Exists(file)) throw NotFound("BlobNotFound", properties.Name);
            XElement document = XElement.Load(file);
            properties.ContentType = (string)document.Attribute("ContentType");
            properties.ETag = (string)document.Attribute("ETag");
            properties.Metadata = ReadMetadata(document);
            properties.LastModifiedTime = File.GetLastWriteTimeUtc(file);
            properties.ContentLength = new FileInfo(ContentFile(properties.Name)).Length;
            properties.Uri = new Uri(ContainerUri, properties.Name);
            if (contents != null) contents.Write(File.ReadAllBytes(ContentFile(properties.Name)));
            return true;
        }

        private static XElement MetadataElement(NameValueCollection metadata)
        {
            return new XElement("Metadata", metadata == null ? null :
                metadata.AllKeys.Select(key => new XElement("Item", new XAttribute("Name", key), metadata[key])));
        }

        private static NameValueCollection ReadMetadata(XElement document)
        {
            NameValueCollection metadata = new NameValueCollection();
            foreach (XElement item in document.Element("Metadata").Elements("Item"))
                metadata[(string)item.Attribute("Name")] = item.Value;
            return metadata;
        }

        private static StorageClientException NotFound(string errorCode, string resourceName)
        {
            return new StorageClientException(StorageErrorCode.ResourceNotFound, errorCode, resourceName + " does not exist.");
        }
    }

    public class BlobProperties
    {
        public BlobProperties(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public string ContentType { get; set; }
        public NameValueCollection Metadata { get; set; }
        public long ContentLength { get; internal set; }
        public DateTime LastModifiedTime { get; internal set; }
        public string ETag { get; internal set; }
        public Uri Uri { get; internal set; }
    }

    public class BlobContents
    {
        private readonly Stream stream;
        private readonly byte[] bytes;

        public BlobContents(Stream stream)
        {
            this.stream = stream;
        }

        public BlobContents(byte[] value)
        {
            bytes = value;
        }

        /// <summary>
        /// The bytes given, or all that the stream holds or yields.
        /// </summary>
        public byte[] AsBytes()
        {
            if (bytes != null) return bytes;
            MemoryStream memory = stream as MemoryStream;
            if (memory == null)
            {
                memory = new MemoryStream();
                stream.CopyTo(memory);
            }
            return memory.ToArray();
        }

        internal void Write(byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }
    }

    public enum ContainerAccessControl
    {
        Private,
        Public
    }

    public class ContainerProperties
    {
        public string Name { get; internal set; }
        public DateTime LastModifiedTime { get; internal set; }
        public string ETag { get; internal set; }
        public NameValueCollection Metadata { get; internal set; }
    }

    public enum StorageErrorCode
    {
        BadRequest,
        ResourceNotFound,
        ResourceAlreadyExists
    }

    public class StorageExtendedErrorInformation
    {
        public string ErrorCode { get; internal set; }
    }

    public class StorageException : Exception
    {
        public StorageException(string message) : base(message)
        {
        }
    }

    public class StorageClientException : StorageException
    {
        public StorageClientException(StorageErrorCode errorCode, string extendedErrorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
            ExtendedErrorInformation = new StorageExtendedErrorInformation { ErrorCode = extendedErrorCode };
        }

        public StorageErrorCode ErrorCode { get; private set; }
        public StorageExtendedErrorInformation ExtendedErrorInformation { get; private set; }
    }

    /// <summary>
    /// A read-only stream that yields its source's bytes repeatCount times over.
    /// </summary>
    public class RepeatedStream : Stream
    {
        private readonly Stream source;
        private int remaining;

        public RepeatedStream(Stream source, int repeatCount)
        {
            this.source = source;
            remaining = repeatCount;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (count > 0 && remaining > 0)
            {
                int read = source.Read(buffer, offset, count);
                if (read > 0) return read;
                if (--remaining > 0) source.Position = 0;
            }
            return 0;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
