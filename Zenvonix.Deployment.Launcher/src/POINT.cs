namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Managed mirror of the Win32 POINT struct passed by ref to UpdateLayeredWindow; field order
    /// and int width must match.
    /// </summary>
    public struct POINT
    {
        // ReSharper disable FieldCanBeMadeReadOnly.Global, InconsistentNaming
        public int x;
        public int y;
        // ReSharper restore FieldCanBeMadeReadOnly.Global, InconsistentNaming

        public POINT(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
