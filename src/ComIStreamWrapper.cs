/*
 * Makes a .NET Stream a COM IStream, so that the filtering server can read a message from it
 * (Read, Seek, Stat for the size) and write a rewritten one to it (Write). Members that a plain
 * stream cannot serve throw NotSupportedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace Rensator.ORF.TransportAgents
{
    internal sealed class ComIStreamWrapper
        : IStream
    {
        const int STGTY_STREAM = 2;

        // Constructors
        // ------------

        public ComIStreamWrapper(Stream stream)
        {
            this.stream = stream;
        }

        // Methods
        // -------

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int bytesRead = this.stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, bytesRead);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            this.stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        // STREAM_SEEK_SET, STREAM_SEEK_CUR and STREAM_SEEK_END have the values of SeekOrigin.
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = this.stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG();
            pstatstg.type = STGTY_STREAM;
            pstatstg.cbSize = this.stream.Length;
        }

        public void SetSize(long libNewSize)
        {
            this.stream.SetLength(libNewSize);
        }

        public void Commit(int grfCommitFlags)
        {
            this.stream.Flush();
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }

        // Fields
        // ------

        private Stream stream = null;
    }
}
