namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Managed mirror of the Win32 SIZE struct passed by ref to UpdateLayeredWindow; field order
    /// and int width must match.
    /// </summary>
    public struct SIZE
    {
        // ReSharper disable FieldCanBeMadeReadOnly.Global, InconsistentNaming
        public int cx;
        public int cy;
        // ReSharper restore FieldCanBeMadeReadOnly.Global, InconsistentNaming

        public SIZE(int cx, int cy)
        {
            this.cx = cx;
            this.cy = cy;
        }
    }
}
