// Stand-in for Vuplex 3D WebView's event-args, option and enum types (Vuplex.WebView), written
// from this program's calls only.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Vuplex.WebView
{
    /// <summary>
    /// Defines no levels here, unlike the plug-in's ChromiumLogLevel, which names its log levels,
    /// so only a cast number can be passed to SetChromiumLogLevel.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public readonly T Value;
        public EventArgs(T value) { Value = value; }
    }

    public enum ProgressChangeType { Started, Updated, Finished, Failed }

    public class ProgressChangedEventArgs : EventArgs
    {
        public readonly ProgressChangeType Type;
        public readonly float Progress;
        public ProgressChangedEventArgs(ProgressChangeType type, float progress) { Type = type; Progress = progress; }
    }

    public class UrlChangedEventArgs : EventArgs
    {
        public readonly string Url;
        public UrlChangedEventArgs(string url) { Url = url; }
    }

    public enum TerminationType { Crashed, Killed }

    public class TerminatedEventArgs : EventArgs
    {
        public readonly TerminationType Type;
        public TerminatedEventArgs(TerminationType type) { Type = type; }
    }

    public enum FocusedInputFieldType { None, Text }

    public class FocusedInputFieldChangedEventArgs : EventArgs
    {
        public readonly FocusedInputFieldType Type;
        public FocusedInputFieldChangedEventArgs(FocusedInputFieldType type) { Type = type; }
    }

    public class DownloadChangedEventArgs : EventArgs
    {
        public readonly ProgressChangeType Type;
        public readonly float Progress;
        public readonly string Url;
        public readonly string FilePath;
        public readonly string ContentType;
        public DownloadChangedEventArgs(ProgressChangeType type, float progress, string url, string filePath, string contentType)
        {
            Type = type; Progress = progress; Url = url; FilePath = filePath; ContentType = contentType;
        }
    }

    public class FileSelectionEventArgs : EventArgs
    {
        public readonly Action<string[]> Continue;
        public readonly Action Cancel;
        public readonly bool MultipleAllowed;
        public readonly string[] AcceptFilters;
        public FileSelectionEventArgs(string[] acceptFilters, bool multipleAllowed, Action<string[]> onContinue, Action onCancel)
        {
            AcceptFilters = acceptFilters; MultipleAllowed = multipleAllowed; Continue = onContinue; Cancel = onCancel;
        }
    }

    public enum MouseButton { Left, Middle }

    public class PointerOptions
    {
        public MouseButton Button;
        public int ClickCount = 1;
    }

    public class PointerEventArgs : EventArgs
    {
        public Vector2 Point;
        public PointerEventData.InputButton Button;
        public int ClickCount = 1;
    }

    public class ClickedEventArgs : EventArgs
    {
        public readonly Vector2 Point;
        public ClickedEventArgs(Vector2 point) { Point = point; }
    }

    public class ScrolledEventArgs : EventArgs
    {
        public readonly Vector2 ScrollDelta;
        public readonly Vector2 Point;
        public ScrolledEventArgs(Vector2 scrollDelta, Vector2 point) { ScrollDelta = scrollDelta; Point = point; }
    }

    public interface IPointerInputDetector
    {
        event EventHandler<EventArgs<Vector2>> BeganDrag;
        event EventHandler<EventArgs<Vector2>> Dragged;
        event EventHandler<PointerEventArgs> PointerDown;
        event EventHandler PointerEntered;
        event EventHandler<EventArgs<Vector2>> PointerExited;
        event EventHandler<EventArgs<Vector2>> PointerMoved;
        event EventHandler<PointerEventArgs> PointerUp;
        event EventHandler<ScrolledEventArgs> Scrolled;
        bool PointerMovedEnabled { get; set; }
    }

    public enum DragMode { DragToScroll, DragWithinPage, Disabled, OnlyMoveCanvas }

    public enum ChromiumLogLevel { }

    public class WebViewOptions
    {
        public bool disableVideo;
    }
}
