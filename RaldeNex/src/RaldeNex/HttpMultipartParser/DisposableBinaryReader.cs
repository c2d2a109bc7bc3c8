using System;
using System.IO;
using System.Text;

namespace RaldeNex.HttpMultipartParser
{
    class DisposableBinaryReader : BinaryReader, IDisposable
    {
        //
        // Summary:
        //     Initializes a new instance of the System.IO.BinaryReader class based on the
        //     supplied stream and a specific character encoding.
        //
        // Parameters:
        //   input:
        //     The input stream.
        //
        //   encoding:
        //     The character encoding to use.
        //
        // Exceptions:
        //   System.ArgumentException:
        //     The stream does not support reading, is null, or is already closed.
        //
        //   System.ArgumentNullException:
        //     encoding is null.
        public DisposableBinaryReader(Stream input, Encoding encoding) : base(input, encoding) { }

        //
        // Summary:
        //     Initializes a new instance of the System.IO.BinaryReader class based on the
        //     supplied stream and using UTF-8 as the character encoding.
        //
        // Parameters:
        //   input:
        //     The input stream.
        //
        // Exceptions:
        //   System.ArgumentException:
        //     The stream does not support reading, is null, or is already closed.
        public DisposableBinaryReader(Stream input) : base(input) { }

        public void Dispose()
        {
            Dispose(true);
            //阻止自动调用基类(BinaryReader)的finalize,后者导致了异常发生
            GC.SuppressFinalize(this);
        }
    }
}
