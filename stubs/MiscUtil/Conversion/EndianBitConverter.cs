/*
 * Stand-in for MiscUtil's EndianBitConverter: converts between integers and bytes in a fixed byte
 * order, whatever the machine's own order. Only the little-endian converter is provided.
 */
namespace MiscUtil.Conversion
{
    public abstract class EndianBitConverter
    {
        public static LittleEndianBitConverter Little { get; } = new LittleEndianBitConverter();

        public abstract int ToInt32(byte[] value, int startIndex);

        public abstract byte[] GetBytes(int value);
    }

    public sealed class LittleEndianBitConverter : EndianBitConverter
    {
        public override int ToInt32(byte[] value, int startIndex)
        {
            return value[startIndex] | value[startIndex + 1] << 8 | value[startIndex + 2] << 16 | value[startIndex + 3] << 24;
        }

        public override byte[] GetBytes(int value)
        {
            return new[] { (byte) value, (byte) (value >> 8), (byte) (value >> 16), (byte) (value >> 24) };
        }
    }
}
