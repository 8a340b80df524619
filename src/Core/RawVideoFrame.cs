using System;

namespace Sellelix.Core
{
    /// <summary>Не сжатый кадр — снимок экрана или окна в формате BGRA (32 бита на пиксель).</summary>
    public sealed record RawVideoFrame(byte[] BgraPixels, int Width, int Height, TimeSpan Timestamp);
}
