// Stand-in for the Godot engine API (resources: images, textures, fonts, styles, materials, audio), written from the client's calls; not Godot's code.
// There is no renderer: textures know their size only, and images start blank.
#nullable disable
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Godot;

public class Image : Resource
{
    public enum Format
    {
        La8 = 1,
        Rgba8 = 5,
    }

    public enum Interpolation
    {
        Nearest = 0,
        Bilinear = 1,
    }

    int _width, _height;
    Format _format;
    byte[] _data = [];

    int Bpp => _format == Format.La8 ? 2 : 4;

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, data);
        return image;
    }

    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        (_width, _height, _format, _data) = (width, height, format, (byte[])data.Clone());
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public byte[] GetData() => (byte[])_data.Clone();
    public bool IsCompressed() => false;
    public Error Decompress() => Error.Ok;

    /// <summary>La8 and Rgba8 either way; luminance is the mean of red, green and blue.</summary>
    public void Convert(Format format)
    {
        if (format == _format) return;
        var to = new byte[_width * _height * (format == Format.La8 ? 2 : 4)];
        for (var i = 0; i < _width * _height; i++)
            if (format == Format.Rgba8)
                (to[4 * i], to[4 * i + 1], to[4 * i + 2], to[4 * i + 3]) = (_data[2 * i], _data[2 * i], _data[2 * i], _data[2 * i + 1]);
            else
                (to[2 * i], to[2 * i + 1]) = ((byte)((_data[4 * i] + _data[4 * i + 1] + _data[4 * i + 2]) / 3), _data[4 * i + 3]);
        (_format, _data) = (format, to);
    }

    /// <summary>Nearest pixel, whatever the interpolation asked.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        var to = new byte[width * height * Bpp];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                Array.Copy(_data, ((y * _height / height) * _width + x * _width / width) * Bpp, to, (y * width + x) * Bpp, Bpp);
        (_width, _height, _data) = (width, height, to);
    }

    /// <summary>An 8-bit PNG, grey with alpha or RGBA, rows unfiltered.</summary>
    public Error SavePng(string path)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (var y = 0; y < _height; y++)
            {
                z.WriteByte(0);
                z.Write(_data, y * _width * Bpp, _width * Bpp);
            }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, _width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
        (header[8], header[9]) = (8, (byte)(_format == Format.La8 ? 4 : 6));
        // A path that cannot be created throws here; a missing folder, for example, gives
        // DirectoryNotFoundException. Godot returns such a failure as an Error instead.
        using var file = File.Create(StandIn.Globalize(path));
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(file, "IHDR", header);
        Chunk(file, "IDAT", raw.ToArray());
        Chunk(file, "IEND", []);
        return Error.Ok;
    }

    static void Chunk(Stream to, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var word = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        to.Write(word);
        to.Write(body);
        var crc = 0xFFFFFFFFu;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        to.Write(word);
    }
}

public class Texture : Resource { }

/// <summary>Knows its size; its image is blank.</summary>
public class Texture2D : Texture
{
    internal int PixelWidth, PixelHeight;

    public int GetWidth() => PixelWidth;
    public int GetHeight() => PixelHeight;
    public Vector2 GetSize() => new(PixelWidth, PixelHeight);

    public Image GetImage() =>
        Image.CreateFromData(PixelWidth, PixelHeight, false, Image.Format.Rgba8, new byte[PixelWidth * PixelHeight * 4]);

    /// <summary>The width and height in a PNG's header; null when the file is no PNG.</summary>
    internal static Texture2D FromPng(string file)
    {
        var head = new byte[24];
        using (var stream = File.OpenRead(file))
            if (stream.Read(head) < 24 || head[1] != 'P' || head[2] != 'N' || head[3] != 'G') return null;
        return new Texture2D
        {
            PixelWidth = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)),
            PixelHeight = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)),
        };
    }
}

public class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image)
    {
        var texture = new ImageTexture();
        texture.Update(image);
        return texture;
    }

    public void Update(Image image) => (PixelWidth, PixelHeight) = (image.GetWidth(), image.GetHeight());
}

public class ViewportTexture : Texture2D
{
    /// <summary>
    /// The viewport's size is copied once here, so a later resize is not seen. Godot's
    /// ViewportTexture reports the viewport's current size.
    /// </summary>
    internal ViewportTexture(Viewport viewport)
    {
        (PixelWidth, PixelHeight) = ((int)viewport.Size.X, (int)viewport.Size.Y);
    }
}

public class Gradient : Resource
{
    /// <summary>
    /// All three ignore their arguments, so the gradient holds no points. Godot's Gradient stores
    /// each offset and color and samples between them.
    /// </summary>
    public void AddPoint(float offset, Color color) { }
    public void SetColor(int point, Color color) { }
    public void SetOffset(int point, float offset) { }
}

public class GradientTexture2D : Texture2D
{
    public enum FillEnum
    {
        Radial = 1,
    }

    public Gradient Gradient { get; set; }
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public int Width { get => PixelWidth; set => PixelWidth = value; }
    public int Height { get => PixelHeight; set => PixelHeight = value; }

    public GradientTexture2D() { (PixelWidth, PixelHeight) = (64, 64); }
}

public class AudioStream : Resource { }

/// <summary>Fixed metrics: each character 0.6 em wide, lines 1.2 em high, ascent 0.8 em.</summary>
public class Font : Resource
{
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16) => new(text.Length * fontSize * 0.6f, fontSize * 1.2f);

    public float GetAscent(int fontSize = 16) => fontSize * 0.8f;

    /// <summary>Lines broken at '\n' and, when a width is given, wrapped to it.</summary>
    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, int maxLines = -1)
    {
        var widths = text.Split('\n').Select(line => line.Length * fontSize * 0.6f).ToList();
        // Each line counts as ceil(line width / width) rows, at least 1. For example, 30
        // characters at size 16 are 288 wide, so width 100 gives 3 rows. Godot wraps at word
        // boundaries, which can take more rows.
        var lines = widths.Sum(w => width > 0 ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1);
        if (maxLines > 0) lines = Math.Min(lines, maxLines);
        var widest = widths.Max();
        return new Vector2(width > 0 ? Math.Min(width, widest) : widest, lines * fontSize * 1.2f);
    }
}

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}

public class Theme : Resource
{
    public int DefaultFontSize { get; set; } = -1;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public class StyleBoxEmpty : StyleBox { }

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
}

public class Material : Resource { }

public class CanvasItemMaterial : Material
{
    public enum BlendModeEnum
    {
        Add = 1,
    }

    public BlendModeEnum BlendMode { get; set; }
}

public class Shader : Resource
{
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    public Shader Shader { get; set; }

    /// <summary>
    /// The value is dropped here. Godot keeps it as the material's uniform and returns it from
    /// GetShaderParameter.
    /// </summary>
    public void SetShaderParameter(StringName param, Variant value) { }
}
