/*
 * Runs three small demonstrations: an unsigned 64-bit multiply whose product wraps and reports
 * flags, a packed-integer read, and an int stored into a byte array element.
 */
using System;

public partial class DynamicValues
{
    public static void Main()
    {
        // The right operand's raw int bit 2 selects unsigned mode.
        LongValue left = new LongValue(1L << 32);
        LongValue right = new LongValue(1L << 32);
        right.SetRawInt(2);
        StackValue product = LongValue.Multiply(left, right);
        // 2^32 * 2^32 = 2^64, so the low word is 0, and the unsigned overflow test expects raw int
        // 1.
        Console.WriteLine($"unsigned 2^32 * 2^32 = 0x{product.ReadUInt64():X}, flags {product.GetRawInt()}");

        ByteReader2 reader = new ByteReader2(new byte[] { 0x81, 0x02 });
        // The reader tests expect these two bytes to read as 258.
        Console.WriteLine($"packed 81 02 = {reader.ReadUInt32()}");

        byte[] bytes = new byte[2];
        new ArrayElement(bytes, 1).SetBoxed(200);
        Console.WriteLine($"byte[] after storing 200 at 1 = [{string.Join(", ", bytes)}]");
    }
}
