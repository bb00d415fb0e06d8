using NorraLio.Core;

namespace NorraLio.Office.Excel;

public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    /// <summary>
    /// Window position and size, kept so they can be restored afterwards.
    /// </summary>
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
