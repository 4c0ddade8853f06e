// Stands in for the rest of the phone's platform that the app calls: task conversion,
// cryptographic buffers and the display request.
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using WindowsPhone;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>The stand-in's async members already return tasks.</summary>
        public static Task<TResult> AsTask<TResult>(this Task<TResult> source) => source;
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8, Utf16LE, Utf16BE }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            Encoding text = encoding == BinaryStringEncoding.Utf8 ? Encoding.UTF8
                : encoding == BinaryStringEncoding.Utf16LE ? Encoding.Unicode : Encoding.BigEndianUnicode;
            return new Windows.Storage.Streams.Buffer(text.GetBytes(value));
        }

        public static string EncodeToBase64String(IBuffer buffer) =>
            global::System.Convert.ToBase64String(global::System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ToArray(buffer));
    }
}

namespace Windows.System.Display
{
    /// <summary>The phone's one display request; the shell prints when it changes.</summary>
    public sealed class DisplayRequest
    {
        static bool active;

        public void RequestActive()
        {
            if (!active)
                Device.Say("display: kept on");
            active = true;
        }

        public void RequestRelease()
        {
            if (active)
                Device.Say("display: released");
            active = false;
        }
    }
}
