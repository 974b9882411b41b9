/*
 * Holds the four blend settings that LayeredForm passes to the Win32 UpdateLayeredWindow call, in
 * the field order that the native BLENDFUNCTION structure uses.
 */
namespace Zenvonix.Deployment.Launcher
{
    public struct BLENDFUNCTION
    {
        // ReSharper disable FieldCanBeMadeReadOnly.Global, InconsistentNaming
        public byte BlendOp;
        public byte BlendFlags;
        /// <summary>
        /// LayeredForm sets this to 255, so the bitmap's own per-pixel alpha alone decides
        /// transparency.
        /// </summary>
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
        // ReSharper restore FieldCanBeMadeReadOnly.Global, InconsistentNaming

        public BLENDFUNCTION(byte op, byte flags, byte alpha, byte format)
        {
            BlendOp = op;
            BlendFlags = flags;
            SourceConstantAlpha = alpha;
            AlphaFormat = format;
        }
    }
}
