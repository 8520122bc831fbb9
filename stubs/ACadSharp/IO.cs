// Stands in for the ACadSharp package (ACadSharp.IO): the file readers and their notifications.
using System;
using System.IO;

namespace ACadSharp.IO
{
    public enum NotificationType
    {
        None,
        NotImplemented,
        Warning,
        Error
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message, NotificationType notificationType = NotificationType.None, Exception exception = null)
        {
            Message = message;
            NotificationType = notificationType;
            Exception = exception;
        }

        public string Message { get; }

        public NotificationType NotificationType { get; }

        public Exception Exception { get; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    /// <summary>DWG is a binary format of its own; this stand-in does not read it.</summary>
    public static class DwgReader
    {
        /// <summary>Always refuses: the reader is told why, then NotSupportedException is thrown.</summary>
        public static CadDocument Read(Stream stream, NotificationEventHandler notification = null)
        {
            var refusal = new NotSupportedException("DWG files cannot be read here: only ASCII DXF is supported. Save the drawing as DXF and use that file.");
            notification?.Invoke(null, new NotificationEventArgs(refusal.Message, NotificationType.Error, refusal));
            throw refusal;
        }
    }

    /// <summary>Reads an ASCII DXF file.</summary>
    public static class DxfReader
    {
        /// <summary>
        /// Reads the header units, layers, block definitions and model-space entities. A binary DXF
        /// or a malformed file is refused with an exception.
        /// </summary>
        public static CadDocument Read(Stream stream, NotificationEventHandler notification = null)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            return new DxfParser(stream, notification).Parse();
        }
    }
}
