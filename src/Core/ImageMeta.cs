/*
 * Stamps a print resolution into already encoded JPEG and PNG bytes, returning a new array and
 * leaving bytes unchanged when they do not look like either format. For JPEG, it rewrites the JFIF
 * density fields or inserts a JFIF APP0 segment after SOI. For PNG, it inserts a pHYs chunk after
 * IHDR, whose CRC comes from Crc using the table BuildCrc fills once.
 */
namespace CyneNia.Core;

/// <summary>Insere o DPI no cabeçalho do JPEG/PNG (APP0 JFIF / pHYs).</summary>
public static class ImageMeta
{
    /// <summary>
    /// Built at type initialization, so every SetPngDpi call reuses the same table.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrc();

    public static byte[] SetJpegDpi(byte[] jpg, int dpi)
    {
        // Without the SOI marker the input array is returned as it came, with no clamping or
        // copying.
        if (jpg.Length < 4 || jpg[0] != 0xFF || jpg[1] != 0xD8) return jpg; // não é JPEG
        dpi = Math.Clamp(dpi, 1, 65535);

        // JFIF APP0 já existe logo após o SOI? substitui os bytes de densidade.
        if (jpg.Length > 18 && jpg[2] == 0xFF && jpg[3] == 0xE0 && jpg[6] == 'J' && jpg[7] == 'F' && jpg[8] == 'I' && jpg[9] == 'F' && jpg[10] == 0)
        {
            // Offsets follow the JFIF APP0 layout: units at 13, X density at 14-15 and Y density
            // at 16-17, big-endian. For example, 300 dpi writes 0x01 0x2C to both density fields.
            var copy = (byte[])jpg.Clone();
            copy[13] = 0x01; // unidade: dots per inch
            copy[14] = (byte)(dpi >> 8); copy[15] = (byte)dpi;
            copy[16] = (byte)(dpi >> 8); copy[17] = (byte)dpi;
            return copy;
        }

        // Declares a length of 16, JFIF version 1.1, dpi units, equal X and Y densities and no
        // thumbnail, and is inserted right after the two SOI bytes.
        var app0 = new byte[] { 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00,
                                0x01, 0x01, 0x01, (byte)(dpi >> 8), (byte)dpi, (byte)(dpi >> 8), (byte)dpi, 0x00, 0x00 };
        var outp = new byte[jpg.Length + app0.Length];
        Buffer.BlockCopy(jpg, 0, outp, 0, 2);
        Buffer.BlockCopy(app0, 0, outp, 2, app0.Length);
        Buffer.BlockCopy(jpg, 2, outp, 2 + app0.Length, jpg.Length - 2);
        return outp;
    }

    private static uint[] BuildCrc()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc(byte[] b, int off, int len)
    {
        // Starts from all ones and inverts at the end, as the PNG chunk CRC is defined.
        uint crc = 0xFFFFFFFFu;
        for (int i = off; i < off + len; i++)
            crc = CrcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    public static byte[] SetPngDpi(byte[] png, int dpi)
    {
        // Inserimos um chunk pHYs logo após o IHDR.
        if (png.Length < 33 || png[12] != 0x49 || png[13] != 0x48 || png[14] != 0x44 || png[15] != 0x52) return png; // não é PNG
        // For example, 300 dpi gives 300 / 0.0254 = 11811 pixels per metre, written big-endian for
        // both axes.
        uint ppm = (uint)Math.Round(Math.Clamp(dpi, 1, 100000) / 0.0254); // pixels por metro
        var chunk = new byte[21];
        chunk[3] = 9; // comprimento = 9
        chunk[4] = 0x70; chunk[5] = 0x48; chunk[6] = 0x59; chunk[7] = 0x73; // "pHYs"
        for (int i = 0; i < 2; i++)
        {
            int off = 8 + i * 4;
            chunk[off] = (byte)(ppm >> 24); chunk[off + 1] = (byte)(ppm >> 16); chunk[off + 2] = (byte)(ppm >> 8); chunk[off + 3] = (byte)ppm;
        }
        chunk[16] = 1; // unidade: metro
        // The CRC covers the chunk type and the 9 data bytes but not the length field, as PNG
        // requires.
        uint crc = Crc(chunk, 4, 13);
        chunk[17] = (byte)(crc >> 24); chunk[18] = (byte)(crc >> 16); chunk[19] = (byte)(crc >> 8); chunk[20] = (byte)crc;

        var outp = new byte[png.Length + chunk.Length];
        Buffer.BlockCopy(png, 0, outp, 0, 33); // assinatura + IHDR (8 + 25)
        Buffer.BlockCopy(chunk, 0, outp, 33, chunk.Length);
        Buffer.BlockCopy(png, 33, outp, 33 + chunk.Length, png.Length - 33);
        return outp;
    }
}
