/*
 * Members that the code calls and .NET Framework 4.8 lacks, where Polyfill does not supply them:
 * nint's Zero and ToInt64 (without the runtime's numeric IntPtr, nint does not expose IntPtr's
 * members), a length-bounded UTF-8 read, a comparison-aware Replace, and TextBox's placeholder.
 */
using System.Runtime.InteropServices;
using System.Text;
using TaskPreview.Interop;

namespace TaskPreview;

internal static class Shims
{
    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(nint value)
    {
        public long ToInt64() => value;
    }

    extension(Marshal)
    {
        public static string? PtrToStringUTF8(nint ptr, int byteLength)
        {
            if (ptr == 0) return null;
            var bytes = new byte[byteLength];
            Marshal.Copy(ptr, bytes, 0, byteLength);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var sb = new StringBuilder();
            int from = 0, at;
            while ((at = text.IndexOf(oldValue, from, comparison)) >= 0)
            {
                sb.Append(text, from, at - from).Append(newValue);
                from = at + oldValue.Length;
            }
            return sb.Append(text, from, text.Length - from).ToString();
        }
    }

    extension(TextBox box)
    {
        /// <summary>The grey cue text an empty box shows (EM_SETCUEBANNER), set once its handle exists.</summary>
        public string PlaceholderText
        {
            set => box.HandleCreated += (_, _) => NativeMethods.SendMessage(box.Handle, 0x1501, 1, value);
        }
    }
}
