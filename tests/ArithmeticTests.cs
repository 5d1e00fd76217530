/*
 * Checks LongValue's static arithmetic, logic, shift and comparison operations. It also checks how
 * the right operand's raw int switches them to unsigned, and how Multiply reports a product that
 * does not fit in 64 bits through the product's raw int: 64 when signed, 1 when unsigned.
 */
using System;
using Xunit;

public partial class DynamicValues
{
    public class ArithmeticTests
    {
        /// <summary>
        /// Changes the argument in place and returns the same instance.
        /// </summary>
        private static StackValue Unsigned(StackValue value)
        {
            value.SetRawInt(2);
            return value;
        }

        [Fact]
        public void SignedArithmeticLogicAndComparison()
        {
            Assert.Equal(9L, LongValue.Add(new LongValue(6), new LongValue(3)).ReadInt64());
            // Addition wraps without throwing: MaxValue + 1 gives MinValue.
            Assert.Equal(long.MinValue, LongValue.Add(new LongValue(long.MaxValue), new LongValue(1)).ReadInt64());
            // Signed division truncates toward zero, and the remainder takes the dividend's sign:
            // -7 / 2 = -3 and -7 % 2 = -1.
            Assert.Equal(-3L, LongValue.Divide(new LongValue(-7), new LongValue(2)).ReadInt64());
            Assert.Equal(-1L, LongValue.Remainder(new LongValue(-7), new LongValue(2)).ReadInt64());
            // The shift count is masked to six bits, so 65 acts as 1 and 1 << 65 gives 2.
            Assert.Equal(2L, LongValue.ShiftLeft(new LongValue(1), new LongValue(65)).ReadInt64());
            Assert.Equal(-4L, LongValue.ShiftRight(new LongValue(-8), new IntValue(1)).ReadInt64());
            Assert.Equal(2L, LongValue.And(new LongValue(6), new LongValue(3)).ReadInt64());
            Assert.Equal(7L, LongValue.Or(new LongValue(6), new LongValue(3)).ReadInt64());
            // A comparison yields an IntValue: 32 when the left is less, 8 when the two are equal.
            StackValue less = LongValue.CompareTo(new LongValue(-1), new LongValue(1));
            Assert.IsType<IntValue>(less);
            Assert.Equal(32, less.ReadInt32());
            Assert.Equal(8, LongValue.CompareTo(new LongValue(5), new LongValue(5)).ReadInt32());
        }

        [Fact]
        public void UnsignedModeComesFromTheRightOperand()
        {
            // Unsigned, -1 is 0xFFFFFFFFFFFFFFFF, and halving it gives 0x7FFFFFFFFFFFFFFF.
            Assert.Equal(0x7FFFFFFFFFFFFFFFL, LongValue.Divide(new LongValue(-1), Unsigned(new LongValue(2))).ReadInt64());
            // 18446744073709551615 % 10 = 5.
            Assert.Equal(5L, LongValue.Remainder(new LongValue(-1), Unsigned(new LongValue(10))).ReadInt64());
            // An unsigned shift fills with zeros: 0xFFFFFFFFFFFFFFF8 >> 1 = 0x7FFFFFFFFFFFFFFC.
            Assert.Equal(0x7FFFFFFFFFFFFFFCL, LongValue.ShiftRight(new LongValue(-8), Unsigned(new IntValue(1))).ReadInt64());
            // Unsigned, all ones is greater than 1, so the result is 0 rather than the signed 32.
            Assert.Equal(0, LongValue.CompareTo(new LongValue(-1), Unsigned(new LongValue(1))).ReadInt32());
            // The flag on the left operand is ignored, so this stays signed.
            Assert.Equal(-3L, LongValue.Divide(Unsigned(new LongValue(-7)), new LongValue(2)).ReadInt64());
        }

        [Fact]
        public void DivisionByZeroThrowsInBothModes()
        {
            Assert.Throws<DivideByZeroException>(() => LongValue.Divide(new LongValue(1), new LongValue(0)));
            Assert.Throws<DivideByZeroException>(() => LongValue.Divide(new LongValue(1), Unsigned(new LongValue(0))));
        }

        [Fact]
        public void MultiplyKeepsTheLowWordAndFlagsOverflow()
        {
            StackValue product = LongValue.Multiply(new LongValue(-3), new LongValue(4));
            Assert.Equal(-12L, product.ReadInt64());
            Assert.Equal(0, product.GetRawInt());
            // MaxValue * 2 = 2^64 - 2, whose low word is 0xFFFFFFFFFFFFFFFE, read as -2.
            StackValue overflow = LongValue.Multiply(new LongValue(long.MaxValue), new LongValue(2));
            Assert.Equal(-2L, overflow.ReadInt64());
            Assert.Equal(64, overflow.GetRawInt());
            Assert.Equal(64, overflow.Copy().GetRawInt());
        }

        [Fact]
        public void SignedOverflowIsAnUpperWordOtherThanTheSignExtension()
        {
            // -(2^32) * 2^31 = -2^63, which is exactly MinValue, so the upper word is all ones and
            // matches the sign extension.
            StackValue fits = LongValue.Multiply(new LongValue(-(1L << 32)), new LongValue(1L << 31));
            Assert.Equal(long.MinValue, fits.ReadInt64());
            Assert.Equal(0, fits.GetRawInt());
            // MinValue * -1 = 2^63, one past MaxValue.
            Assert.Equal(64, LongValue.Multiply(new LongValue(long.MinValue), new LongValue(-1)).GetRawInt());
            // Negating a zero product carries through the upper word, so no overflow is seen.
            StackValue zero = LongValue.Multiply(new LongValue(-5), new LongValue(0));
            Assert.Equal(0L, zero.ReadInt64());
            Assert.Equal(0, zero.GetRawInt());
        }

        [Fact]
        public void UnsignedOverflowIsAnyNonzeroUpperWord()
        {
            // 2^64 leaves a low word of 0 and an upper word of 1.
            StackValue overflow = LongValue.Multiply(new LongValue(1L << 32), Unsigned(new LongValue(1L << 32)));
            Assert.Equal(0L, overflow.ReadInt64());
            Assert.Equal(1, overflow.GetRawInt());
            // (2^32 - 1)^2 = 2^64 - 2^33 + 1, which still fits.
            StackValue fits = LongValue.Multiply(new LongValue(0xFFFFFFFFL), Unsigned(new LongValue(0xFFFFFFFFL)));
            Assert.Equal(0xFFFFFFFE00000001UL, fits.ReadUInt64());
            Assert.Equal(0, fits.GetRawInt());
            // The upper word's only bit here comes from a carry out of digit 1.
            StackValue carried = LongValue.Multiply(new LongValue(0x1FFFFFFFFL), Unsigned(new LongValue(0xFFFFFFFFL)));
            // (2^33 - 1)(2^32 - 1) = 2^65 - 3 * 2^32 + 1, giving a low word of 0xFFFFFFFD00000001
            // and an upper word of 1.
            Assert.Equal(0xFFFFFFFD00000001UL, carried.ReadUInt64());
            Assert.Equal(1, carried.GetRawInt());
        }
    }
}
