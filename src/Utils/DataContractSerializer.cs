/*
 * Stores objects as data-contract XML and reads them back, each call running under the invariant
 * culture with the caller's culture restored in a finally block. Serialize uses the object's
 * runtime type as the root contract, while Deserialize expects T. Deserialize checks the root
 * element first, then rewinds and reads, and returns default(T) for empty or non-matching content.
 * DeserializeWithBinaryFallback retries a failed XML read with BinarySerializer, so streams
 * written by either class can be loaded.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using System.Xml;
using System.Threading;
using System.Globalization;
using Rendario.Logging;

namespace RENDARIO.Applications.Common.Utils
{
    public static class DataContractSerializer
    {
        public static void Serialize(Stream s, object data)
        {
            if(data == null)
            {
                throw new ArgumentNullException("Cannot store null data.");
            }
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                if (data != null)
                {
                    // The framework type is named in full because the simple name means this class
                    // inside this namespace. preserveObjectReferences is true, so shared
                    // references and cycles are written once with id and ref attributes, and the
                    // item limit is Int32.MaxValue.
                    System.Runtime.Serialization.DataContractSerializer serializer =
                        new System.Runtime.Serialization.DataContractSerializer(data.GetType(), (XmlDictionaryString)null, (XmlDictionaryString)null, null, Int32.MaxValue, false, true, null);
                    serializer.WriteObject(s, data);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }


        public static T Deserialize<T>(Stream s)
        {
            return Deserialize<T>(s, null);
        }

        public static T Deserialize<T>(Stream s, DataContractResolver dataContractResolver)
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                T data = default(T);
                System.Runtime.Serialization.DataContractSerializer serializer = 
                    new System.Runtime.Serialization.DataContractSerializer( typeof(T), (XmlDictionaryString)null, (XmlDictionaryString)null, null, Int32.MaxValue, false, true, null, dataContractResolver);

                if (s.Length != 0)
                {
                    XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(s, new XmlDictionaryReaderQuotas());
                    // IsStartObject reads part of the stream while it compares the root element's
                    // name and namespace with T's contract, so the stream is rewound before
                    // ReadObject.
                    bool isCorrectType = serializer.IsStartObject(reader);
                    if (isCorrectType)
                    {
                        s.Seek(0, SeekOrigin.Begin);
                        object o = serializer.ReadObject(s);
                        if (o is T)
                            data = (T)o;
                    }
                }
                return data;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        public static T DeserializeWithBinaryFallback<T>(Stream s)
        {
            return DeserializeWithBinaryFallback<T>(s, null);
        }

        public static T DeserializeWithBinaryFallback<T>(Stream s, DataContractResolver dataContractResolver)
        {
            T data = default(T);
            try
            {
                data = Deserialize<T>(s, dataContractResolver);
            }
            catch (SerializationException e)
            {
                //fall back to old binary serialization, just in case
                try
                {
                    // Only a SerializationException from the XML read leads here, and the stream
                    // is rewound because the failed read moved it. If the binary read also fails,
                    // the XML exception is logged and default(T) is returned.
                    s.Seek(0, SeekOrigin.Begin);
                    data = BinarySerializer.Deserialize<T>(s);
                }
                catch (Exception)
                {
                    Log.WriteException(string.Format("Exception deserializing data of type {0}.", typeof(T)), "InternalError", "DataContractSerializer", e);
                }
            }
            return data;
        }
    }
}
