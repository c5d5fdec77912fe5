/*
 * Computes a CRC-32C checksum incrementally as a mutable struct, using one static lookup table.
 * Append can be called repeatedly; Value finalizes without changing the state, so more data can
 * still follow.
 */
namespace ObmeNo.Capture;

public struct Crc32C
{
    private static readonly uint[] Table = BuildTable();
    /// <summary>
    /// Starts at all ones, and Value XORs with all ones again.
    /// </summary>
    private uint _crc = 0xFFFFFFFFu;

    /// <summary>
    /// Needed so the field initializer runs. default(Crc32C) would start from zero and give a
    /// different checksum.
    /// </summary>
    public Crc32C()
    {
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78u : crc >> 1;
            table[i] = crc;
        }
        return table;
    }

    /// <summary>
    /// Because the struct is a value type, appending to a copy leaves the original unchanged.
    /// </summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        var crc = _crc;
        foreach (var value in data)
            crc = Table[(byte)(crc ^ value)] ^ (crc >> 8);
        _crc = crc;
    }

    public readonly uint Value => _crc ^ 0xFFFFFFFFu;

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var result = new Crc32C();
        result.Append(data);
        return result.Value;
    }
}
