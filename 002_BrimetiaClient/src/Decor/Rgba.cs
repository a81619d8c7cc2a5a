namespace Brimetia.Client.Decor;

/// <summary>Des pixels RGBA.</summary>
public sealed class Rgba
{
    public int W { get; }
    public int H { get; }
    public byte[] Px { get; }

    public Rgba(int w, int h, byte[]? px = null)
    {
        W = w; H = h;
        // A supplied buffer is kept as is, not copied. It must hold w × h × 4 bytes, row by row,
        // with alpha at offset 3.
        Px = px ?? new byte[w * h * 4];
    }

    /// <summary>Colle <c>src</c> (découpé à <c>w × h</c> depuis <c>sx, sy</c>)
    /// en alpha-comp normal.</summary>
    public void Blend(Rgba src, int sx, int sy, int w, int h, int dx, int dy)
    {
        for (int y = 0; y < h; y++)
        {
            int gy = dy + y, sy_ = sy + y;
            // Pixels outside either image are skipped, so any offsets and sizes are accepted.
            if (gy < 0 || gy >= H || sy_ < 0 || sy_ >= src.H) continue;
            for (int x = 0; x < w; x++)
            {
                int gx = dx + x, sx_ = sx + x;
                if (gx < 0 || gx >= W || sx_ < 0 || sx_ >= src.W) continue;
                int si = (sy_ * src.W + sx_) * 4, di = (gy * W + gx) * 4;
                int sa = src.Px[si + 3];
                if (sa == 0) continue;
                if (sa == 255)
                {
                    Buffer.BlockCopy(src.Px, si, Px, di, 4);
                    continue;
                }
                // What shows of the pixel below weighs by its own alpha, so a bare pixel takes the
                // colour as it is.
                int keep = Px[di + 3] * (255 - sa) / 255;
                for (int c = 0; c < 3; c++)
                    Px[di + c] = (byte)((Px[di + c] * keep + src.Px[si + c] * sa) / (keep + sa));
                Px[di + 3] = (byte)Math.Max(Px[di + 3], sa);
            }
        }
    }

    public Rgba Crop(int x, int y, int w, int h)
    {
        // Blending onto zeros keeps partly transparent colours as they are.
        var o = new Rgba(w, h);
        o.Blend(this, x, y, w, h, 0, 0);
        return o;
    }

    /// <summary>
    /// There is no bounds check, so the area must lie inside the image.
    /// </summary>
    public bool Empty(int x, int y, int w, int h)
    {
        for (int j = y; j < y + h; j++)
            for (int i = x; i < x + w; i++)
                if (Px[(j * W + i) * 4 + 3] != 0) return false;
        return true;
    }
}
