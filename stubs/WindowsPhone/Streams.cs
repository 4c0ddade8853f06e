// Stands in for the phone's WinRT streams and buffers, over System.IO streams and byte arrays.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        internal byte[] Data;

        public Buffer(uint capacity)
        {
            Data = new byte[capacity];
        }

        internal Buffer(byte[] data)
        {
            Data = data;
            Length = (uint)data.Length;
        }

        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }

    public enum InputStreamOptions { None, Partial, ReadAhead }

    public interface IInputStream : global::System.IDisposable
    {
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IRandomAccessStream : IInputStream
    {
        ulong Size { get; }
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
        string ContentType { get; }
    }

    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class RandomAccessStreamReference : IRandomAccessStreamReference
    {
        readonly IStorageFile file;

        RandomAccessStreamReference(IStorageFile file)
        {
            this.file = file;
        }

        public static RandomAccessStreamReference CreateFromFile(IStorageFile file) => new RandomAccessStreamReference(file);

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() => file.OpenReadAsync();
    }

    /// <summary>A WinRT stream over a System.IO stream.</summary>
    sealed class RandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;

        internal RandomAccessStream(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        public string ContentType { get; }
        public ulong Size => (ulong)Stream.Length;

        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = (Buffer)buffer;
            int read = await Stream.ReadAsync(target.Data, 0, (int)global::System.Math.Min(count, target.Capacity));
            target.Length = (uint)read;
            return target;
        }

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);

        /// <summary>
        /// Only this stub's Buffer is accepted, whereas the library's ToArray reads any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => ((global::Windows.Storage.Streams.Buffer)source).Data[..(int)source.Length];
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile file) =>
            Task.FromResult<Stream>(File.OpenRead(((StorageFile)file).FullPath));

        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile file) =>
            Task.FromResult<Stream>(new FileStream(((StorageFile)file).FullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite));
    }

    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream stream) => ((RandomAccessStream)stream).Stream;
    }
}
