/**
 * Log - 紀錄程式執行時發生的錯誤或需要了解的資訊.
 */

using System;
using System.IO;

namespace App.Security
{
    /// <summary>
    /// Writes timestamped lines to a file whose name is built from the program's location and the
    /// current time. Each write is serialized through one static lock object.
    /// </summary>
    internal sealed class SecureFileWriter
    {
        public SecureFileWriter()
        {
        }
        /// <summary>
        /// Passed to Nozzle before each write and to SharedHolder142 after it, so every call goes
        /// through this same object.
        /// </summary>
        private static readonly object SyncRoot = Jasper.Invoke();

        //返回log檔檔名
        private static string GetLogFileName()
        {
            // The directory is derived from the type obtained through ProgramTypeHandle, as a
            // slice of the string Quasar returns for it.
            System.Type type = InstanceHolder043.Invoke(ProgramTypeHandle.GetTypeHandle());
            string directory = InstanceHolder0132.Call(Quasar.Call(InstanceHolder0892.Call(type)), BlobReader.ReadInt32(3440), PathIndexHolder.Call(Quasar.Call(InstanceHolder0892.Call(type)), Oasis.Call(InstanceHolder0892.Call(type))));
            string prefix = BlobStringReader.ReadInternedString(5439);
            string fileName;
            System.DateTime now = InstanceHolder115.Invoke();
            // The file name is a fixed prefix, the current time formatted with a BlobStringReader
            // pattern, and a fixed suffix. So lines written at different times can land in
            // different files.
            fileName = CookieDefaults.Invoke(prefix, InstanceHolder096.Invoke(ref now, BlobStringReader.ReadInternedString(5452)), BlobStringReader.ReadInternedString(5469));
            return SharedHolder087.Invoke(directory, fileName);
        }

        /**
         * 將log資訊寫到log檔內
         */

        public static void WriteProtectedFile(string message)
        {
            string format = BlobStringReader.ReadInternedString(5478);
            string line;
            byte[] bytes;
            System.DateTime now;
            System.IO.FileStream stream;
            now = InstanceHolder115.Invoke();
            // Each line combines the current time, the message and the value from SharedHolder021,
            // using the format read above.
            line = Sorrel.Invoke(format, now.ToString(), message, SharedHolder021.Invoke());
            // Encoding happens before the lock is taken, so only opening and writing the file
            // happen inside it.
            bytes = Dispatcher.Call(Mirror.Invoke(), line);
            object syncObject;
            // The lock object is kept in syncObject so that the finally block releases the same
            // object it entered with.
            Nozzle.Invoke(syncObject = SyncRoot);
            try
            {
                // The file name is computed inside the lock on every call, using the time at that
                // moment.
                stream = Piston.Invoke(GetLogFileName(), (System.IO.FileMode)BlobReader.ReadInt32(3444), (System.IO.FileAccess)BlobReader.ReadInt32(3448));
                try
                {
                    InstanceHolder1352.Call(stream, bytes, BlobReader.ReadInt32(3452), (int)ByteArrayHelper.GetLength(bytes));
                }
                finally
                {
                    // The stream is closed even when the write throws, so a failed write does not
                    // leave the file open.
                    if (stream != null)
                    {
                        InstanceHolder0272.Call(stream);
                    }
                }
            }
            finally
            {
                SharedHolder142.Invoke(syncObject);
            }
        }
    }
}
