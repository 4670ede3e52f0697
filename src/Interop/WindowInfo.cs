/*
 * One top-level window as the enumerator, the picker and the aim pad saw it at one moment.
 */
namespace TaskPreview.Interop;

internal sealed class WindowInfo
{
    public nint Hwnd { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public uint Pid { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public Rectangle Bounds { get; set; }
    public bool Minimized { get; set; }
    public bool Cloaked { get; set; }
    public bool OwnProcess { get; set; }

    /// <summary>The title, or for an untitled window its app and class, so every row reads as something.</summary>
    public string DisplayTitle =>
        !string.IsNullOrWhiteSpace(Title) ? Title
        : ClassName.Length > 0 ? $"({ProcessName}, {ClassName})"
        : $"({ProcessName})";

    /// <summary>The picker's Status column.</summary>
    public string Status => Minimized ? "minimised" : Cloaked ? "cloaked" : "normal";
}
