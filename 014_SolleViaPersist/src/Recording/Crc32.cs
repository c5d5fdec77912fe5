namespace SolleVia.Persist.Recording;

internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];

        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;

            for (int bit = 0; bit < 8; bit++)
            {
                // Reflected CRC-32 polynomial 0xEDB88320, as used by zlib and Ethernet.
                value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
            }

            table[i] = value;
        }

        return table;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // All bits are inverted before and after, so empty input yields 0.
        uint crc = 0xFFFFFFFFu;

        foreach (var b in data)
        {
            crc = Table[(byte)(crc ^ b)] ^ (crc >> 8);
        }

        return crc ^ 0xFFFFFFFFu;
    }
}
