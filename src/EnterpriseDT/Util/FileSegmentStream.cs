using System;
using System.IO;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// This Stream subclass represents a FileStream upon which has been
    /// super-imposed a physical offset. This offset is taken into account
    /// in seek/read operations.
    /// </summary>
    public class FileSegmentStream : FileStream
    {
        private long segmentOffset;
        private long segmentLen;
        private long totalReadCount;

        /// <summary>
        /// Constructor
        /// </summary>
        public FileSegmentStream(string path, long segmentOffset, long segmentLength, FileMode mode)
            : base(path, mode)
        {
            // The base stream is positioned at the segment start, so the first Read begins at the
            // segment offset.
            SetSegmentPosition(segmentOffset, segmentLength);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FileSegmentStream(string path, long segmentOffset, long segmentLength, FileMode mode, FileAccess access)
            : base(path, mode, access)
        {
            SetSegmentPosition(segmentOffset, segmentLength);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FileSegmentStream(string path, long segmentOffset, long segmentLength, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
            SetSegmentPosition(segmentOffset, segmentLength);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FileSegmentStream(string path, long segmentOffset, long segmentLength, FileMode mode, FileAccess access, FileShare share, int bufferSize)
            : base(path, mode, access, share, bufferSize)
        {
            SetSegmentPosition(segmentOffset, segmentLength);
        }

        private void SetSegmentPosition(long offset, long length)
        {
            Seek(offset, SeekOrigin.Begin);
            segmentOffset = offset;
            segmentLen = length;
        }

        /// <summary>
        /// As in a standard Stream
        /// </summary>
        public long SegmentOffset
        {
            get { return segmentOffset; }
            set
            {
                // Zero is rejected here, though the constructors accept an offset of 0.
                if (value <= 0)
                {
                    throw new ArgumentException("Invalid segment-offset");
                }

                lock (this)
                {
                    // Once any bytes have been read, the segment can no longer move, since the
                    // read count is measured from the old offset.
                    if (totalReadCount > 0)
                    {
                        throw new System.IO.IOException("Cannot set segment-offset at this time.");
                    }
                    Seek(value, SeekOrigin.Begin);
                    segmentOffset = value;
                }
            }
        }

        /// <summary>
        /// As in a standard Stream
        /// </summary>
        public long SegmentLength
        {
            get { return segmentLen; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Invalid segment-size");
                }

                lock (this)
                {
                    // The length can shrink only down to the number of bytes already read.
                    if (value < totalReadCount)
                    {
                        throw new System.IO.IOException("Cannot set segment-size at this time.");
                    }
                    segmentLen = value;
                }
            }
        }

        #region Stream overrides
        /// <summary>
        /// Reads a block of bytes from the stream.
        /// </summary>
        /// <param name="array">A byte array.</param>
        /// <param name="offset">The byte offset in array at which the read bytes will be placed.</param>
        /// <param name="count">The maximum number of bytes to be read.</param>
        /// <returns>The total number of bytes read into the buffer.  This can be less than the number of bytes requested if that many bytes are not currently available, or it can be zero (0) if the end of the stream has been reached.</returns>
        public override int Read(byte[] array, int offset, int count)
        {
            lock (this)
            {
                // The request is clamped to the bytes left in the segment. For example, with
                // segmentLen 100, 90 already read and count 20, only 10 are read. The base read
                // may still return fewer at end of file.
                count = (int)(Math.Min(segmentLen, totalReadCount + count) - totalReadCount);
                if (count > 0)
                {
                    count = base.Read(array, offset, count);
                    totalReadCount += count;
                    return count;
                }
                else
                {
                    return 0;
                }
            }
        }

        #endregion
    } // class FileSegmentStream
} // namespace
