/*
 * Converts objects to and from XML with XmlSerializer, optionally passing the XML text through
 * XmlCryptography when a SymmetricAlgorithm is supplied. Serializers are cached per type in one
 * static dictionary shared by every call and guarded by a lock. The Stream overloads do the real
 * work, and the file-path overloads open a file and delegate to them. The XmlWriter and XmlReader
 * overloads never encrypt. With a key, output is buffered in memory, turned into a string,
 * encrypted, and written as UTF-8, while input is read whole as text, decrypted, and parsed from
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace XMLSerialization
{
    public class XMLSerializerEx
    {
        #region Variables
        #region Private
        private const int POOL_BUFFER_SIZE = 25;
        private const int DEFAULT_BUFFER_SIZE = 4096;

        /// <summary>
        /// The capacity of 25 is only an initial sizing hint, and the dictionary grows past it as
        /// more types are cached.
        /// </summary>
        private static Dictionary<Type, XmlSerializer> _pool = new Dictionary<Type, XmlSerializer>(POOL_BUFFER_SIZE);
        #endregion
        #endregion

        #region Properties
        #region Private
        private static Dictionary<Type, XmlSerializer> Pool
        {
            get
            {
                // The field is already set at declaration, so this only rebuilds the cache if it
                // was ever set to null.
                if (_pool == null)
                {
                    _pool = new Dictionary<Type, XmlSerializer>(POOL_BUFFER_SIZE);
                }
                return _pool;
            }
        }
        #endregion
        #endregion

        #region Constructors
        /// <summary>
        /// Private so that no instances are made, since every member is static.
        /// </summary>
        private XMLSerializerEx() { }
        #endregion

        #region Methods
        public static XmlSerializer GetXmlSerializer<T>()
        {
            Type objType = typeof(T);
            // Without the lock, two threads asking for an uncached type at once could both reach
            // Add, and the second Add would throw on the duplicate key.
            lock (Pool)
            {
                if (!(Pool.ContainsKey(objType)))
                {
                    Pool.Add(objType, new XmlSerializer(objType));
                }
                return Pool[objType];
            }
        }

        public static void Serialize<T>(T obj, Stream outputStream, SymmetricAlgorithm key)
        {
            if (outputStream == null) throw new ArgumentNullException("outputStream");
            if (obj == null) throw new ArgumentNullException("obj");
            if (!outputStream.CanWrite) throw new ArgumentException("Stream can't be written", "outputStream");

            XmlSerializer ser = GetXmlSerializer<T>();

            if (key != null)
            {
                using (MemoryStream memStream = new MemoryStream(DEFAULT_BUFFER_SIZE))
                {
                    ser.Serialize(memStream, obj);

                    // Serialize leaves the position at the end, so without rewinding, the Read
                    // below would copy nothing.
                    memStream.Seek(0, SeekOrigin.Begin);

                    // Convert.ToInt32 throws OverflowException if the buffered XML is longer than
                    // int.MaxValue bytes.
                    byte[] data = new byte[Convert.ToInt32(memStream.Length)];

                    memStream.Read(data, 0, data.Length);

                    // The bytes are decoded as UTF-8 because EncryptXML works on a string, not on
                    // bytes.
                    string sData = Encoding.UTF8.GetString(data);
                    string enData = XmlCryptography.EncryptXML(sData, key);

                    byte[] outData = Encoding.UTF8.GetBytes(enData);
                    outputStream.Write(outData, 0, outData.Length);
                }
            }
            else
            {
                // Without a key, the XML goes straight to the caller's stream, which is left open.
                ser.Serialize(outputStream, obj);
            }
        }

        public static void Serialize<T>(T obj, string filePath, SymmetricAlgorithm key)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
            if (obj == null) throw new ArgumentNullException("obj");

            // File.Create truncates an existing file, and the using block closes it once
            // serialization finishes or throws.
            using (FileStream fstream = File.Create(filePath))
            {
                Serialize(obj, fstream, key);
            }
        }

        public static void Serialize<T>(XmlWriter writer, T obj, XmlSerializerNamespaces ns)
        {
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // default xsi and xsd declarations to the root element.
            if (ns == null)
            {
                ns = new XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);
            }
            XmlSerializer x = GetXmlSerializer<T>();
            x.Serialize(writer, obj, ns);
        }

        public static T DeSerialize<T>(Stream inputStream, SymmetricAlgorithm key)
        {
            if (inputStream == null) throw new ArgumentNullException("inputStream");
            if (!inputStream.CanRead) throw new ArgumentException("Stream can't read", "inputStream");

            XmlSerializer ser = GetXmlSerializer<T>();

            if (key != null)
            {
                using (MemoryStream memStream = new MemoryStream(DEFAULT_BUFFER_SIZE))
                {
                    string data = null;
                    // Disposing the StreamReader also closes inputStream, so with a key, the
                    // caller's stream is closed on return.
                    using (StreamReader st = new StreamReader(inputStream))
                    {
                        data = st.ReadToEnd();
                    }

                    string deData = XmlCryptography.DecryptXML(data, key);
                    // The decrypted text is re-encoded as UTF-8 and rewound below, so Deserialize
                    // reads from the start of the plain XML.
                    byte[] outData = Encoding.UTF8.GetBytes(deData);
                    memStream.Write(outData, 0, outData.Length);

                    memStream.Seek(0, SeekOrigin.Begin);

                    return (T)ser.Deserialize(memStream);
                }
            }
            else
            {
                return (T)ser.Deserialize(inputStream);
            }
        }

        public static T DeSerialize<T>(string filePath, SymmetricAlgorithm key)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
            // This checks for the file before opening it, so a missing path fails with a message
            // naming the file.
            if (!File.Exists(filePath)) throw new FileNotFoundException(string.Format("File \"{0}\" not found", filePath), "filePath");

            using (FileStream fstream = File.OpenRead(filePath))
            {
                return DeSerialize<T>(fstream, key);
            }
        }

        /// <summary>
        /// No key is taken here, and the reader is used at its current position.
        /// </summary>
        public static T DeSerialize<T>(XmlReader reader)
        {
            XmlSerializer x = GetXmlSerializer<T>();
            return (T)x.Deserialize(reader);
        }
        #endregion
    }
}
