/*
 * Writes and reads object graphs with BinaryFormatter while the current thread runs under the
 * invariant culture. The caller's culture is put back in a finally block, so it is restored even
 * when formatting throws. DataContractSerializer.DeserializeWithBinaryFallback calls Deserialize
 * for streams its XML read rejects.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using System.Globalization;

namespace RENDARIO.Applications.Common.Utils
{
    [Obsolete("Use DataContractSerializer instead.")]
    public static class BinarySerializer
    {
        public static void Serialize(Stream s, object data)
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(s, data);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        public static T Deserialize<T>(Stream s)
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                T data = default(T);
                IFormatter formatter = new BinaryFormatter();
                // Length needs a seekable stream. An empty stream yields default(T) without
                // touching the formatter, and so does a payload whose object is not a T.
                if (s.Length != 0)
                {
                    object o = formatter.Deserialize(s);
                    if (o is T)
                        data = (T)o;
                }
                return data;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }

        }
    }
}
