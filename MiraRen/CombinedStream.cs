/*
 * A read-only, forward-only stream over an array of streams that are consumed in order. All seek,
 * length, position and write members throw NotSupportedException, and Flush does nothing.
 */
using System;
using System.IO;

namespace MiraRen
{
	public class CombinedStream : Stream
	{
		//Strings together the reads of multiple streams, treating them like they were one single, big stream.
		public Stream[] Streams;
		int StreamNumber;
		public CombinedStream(params Stream[] streams)
		{
			StreamNumber = 0;
			Streams = streams;
		}

		public override bool CanRead => true;

		public override bool CanSeek => false;

		public override bool CanWrite => false;

		public override void Flush()
		{
		}

		public override long Length => throw new NotSupportedException();

		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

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

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Once StreamNumber has moved past the last stream, Read returns 0, which marks the
			// end of the stream.
			if (Streams.Length <= StreamNumber)
				return 0;
			int bytesRead = Streams[StreamNumber].Read(buffer, offset, count);
			// A read shorter than count moves on to the next stream and recurses for the rest at
			// the shifted offset: asking for 10 when the current stream gives 4 requests 6 from
			// the next one.
			if (bytesRead < count)
			{
				StreamNumber++;
				return bytesRead + Read(buffer, offset + bytesRead, count - bytesRead);
			}
			return bytesRead;
		}
	}
}
