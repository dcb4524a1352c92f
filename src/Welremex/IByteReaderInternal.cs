/*
 * Internal reader over a byte source with a length and a moving position. It reads single bytes,
 * byte ranges into arrays, all bytes into a ByteBuilder, or UTF-8 text of a given length.
 */
using System.IO;

#nullable disable
namespace Welremex
{
  internal interface IByteReaderInternal
  {
    int Length { get; }

    int Position { get; }

    void IncrementPosition(int count);

    bool AtEnd { get; }

    int ReadAllBytesTo(ByteBuilder b);

    int ReadBytes<TAlloc>(
      Welremex.Collections.Native.UnsafeNativeArray<byte, TAlloc> array,
      int startIndex,
      int count)
      where TAlloc : struct, Welremex.Collections.Native.IUnsafeAllocator;

    int ReadBytes(byte[] output, int outputIndex, int count);

    int ReadByte();

    string ReadUTF8(int length);

    StreamReader ReadUTF8Reader(int length);
  }
}
