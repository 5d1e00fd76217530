/*
 * Checks how the numeric value classes widen, narrow, box and unbox. Signed sources sign-extend
 * and unsigned ones zero-extend. Stored values are converted to each class's type, and Copy keeps
 * both the value and the raw int. Native unsigned values and enums read through their underlying
 * bits.
 */
using System;
using Xunit;

public partial class DynamicValues
{
    public class ValueTests
    {
        /// <summary>
        /// The underlying types are uint, sbyte and long, so both zero and sign extension are
        /// exercised.
        /// </summary>
        private enum UIntEnum : uint
        {
            Max = 0xFFFFFFFF
        }

        private enum SByteEnum : sbyte
        {
            MinusOne = -1
        }

        private enum LongEnum : long
        {
            Big = 1L << 40
        }

        [Fact]
        public void NumericConversionsAndNormalization()
        {
            Assert.Equal(200L, LongValue.FromNumeric(new ByteValue(200)).ReadInt64());
            // IntValue -1 sign-extends to LongValue -1, but ULongValue.FromNumeric and
            // Boxing.Compact give 0xFFFFFFFF.
            Assert.Equal(-1L, LongValue.FromNumeric(new IntValue(-1)).ReadInt64());
            Assert.Equal(0xFFFFFFFFUL, ULongValue.FromNumeric(new IntValue(-1)).ReadUInt64());
            Assert.Equal(0xFFFFFFFFUL, Boxing.Compact(new IntValue(-1)).ReadUInt64());
            Assert.Equal(5, ConversionOperations.ToIntValue(new LongValue(0x100000005L)).ReadInt32());
            ValueBase normalized = new ULongValue(ulong.MaxValue).AsPointerValue();
            Assert.IsType<LongValue>(normalized);
            Assert.Equal(-1L, normalized.ReadInt64());
            // A byte widens to IntValue, not LongValue.
            ValueBase widened = new ByteValue(255).AsPointerValue();
            Assert.IsType<IntValue>(widened);
            Assert.Equal(255, widened.ReadInt32());
        }

        [Fact]
        public void TypedReadsKeepTheBitsThatFit()
        {
            LongValue minusOne = new LongValue(-1);
            Assert.Equal((byte)255, minusOne.ReadByte());
            Assert.Equal((sbyte)-1, minusOne.ReadSByte());
            Assert.Equal((ushort)65535, minusOne.ReadUInt16());
            Assert.Equal('\uFFFF', minusOne.ReadChar());
            Assert.Equal(0xFFFFFFFFU, minusOne.ReadUInt32());
            Assert.Equal(-1.0, minusOne.ReadDouble());
            Assert.True(minusOne.ReadBoolean());
            ByteValue byteValue = new ByteValue(200);
            // 200 as sbyte is 200 - 256 = -56.
            Assert.Equal((sbyte)-56, byteValue.ReadSByte());
            Assert.Equal(200L, byteValue.ReadInt64());
        }

        [Fact]
        public void BoxingAndUnboxing()
        {
            LongValue longValue = new LongValue(0);
            // Fractions round to even: 2.5 stores 2 and 3.5 stores 4.
            longValue.SetBoxed(2.5);
            Assert.Equal(2L, longValue.ReadBoxed());
            longValue.SetBoxed(3.5);
            Assert.Equal(4L, longValue.Copy().ReadBoxed());
            // null stores 0.
            longValue.SetBoxed(null);
            Assert.Equal(0L, longValue.ReadInt64());
            Assert.Equal(typeof(long), longValue.ReadValueType());
            ULongValue ulongValue = new ULongValue(0);
            ulongValue.SetBoxed(5);
            Assert.Equal(5UL, ulongValue.Copy().ReadBoxed());
            ByteValue byteValue = new ByteValue(0);
            byteValue.SetBoxed(7L);
            Assert.Equal((byte)7, byteValue.Copy().ReadBoxed());
            Assert.Equal(typeof(byte), byteValue.ReadValueType());
            // 256 does not fit a byte.
            Assert.Throws<OverflowException>(() => byteValue.SetBoxed(256));
            IntValue intValue = new IntValue(0);
            intValue.SetBoxed((short)-9);
            intValue.SetRawInt(2);
            Assert.Equal(-9, intValue.Copy().ReadBoxed());
            Assert.Equal(2, intValue.Copy().GetRawInt());
        }

        [Fact]
        public void NativeUnsignedValues()
        {
            Boxing max = new Boxing(nuint.MaxValue);
            Assert.Equal(-1L, max.ReadInt64());
            Assert.Equal(UIntPtr.MaxValue, max.ReadUIntPtr());
            Assert.Equal((nint)(-1), max.ToIntPtr());
            Assert.Equal(UIntPtr.MaxValue, max.ReadBoxed());
            Assert.Equal(typeof(nuint), max.ReadValueType());
            Assert.True(max.ToBoolean());
            Assert.False(new Boxing(0).ToBoolean());
            max.SetBoxed((nuint)7);
            Assert.Equal(7L, max.ReadInt64());
            Assert.Equal(7L, max.Copy().ReadInt64());
            // SetBoxed accepts only a boxed nuint, so the int 7 throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => max.SetBoxed(7));
        }

        [Fact]
        public void EnumValuesReadThroughTheirUnderlyingType()
        {
            EnumValue unsigned = new EnumValue(UIntEnum.Max);
            Assert.Equal(0xFFFFFFFFU, unsigned.ReadUInt32());
            // uint.MaxValue reads as -1 through int and stays 0xFFFFFFFF through ulong.
            Assert.Equal(-1, unsigned.ReadInt32());
            Assert.Equal(0xFFFFFFFFUL, unsigned.ReadUInt64());
            Assert.Equal(UIntEnum.Max, unsigned.Copy().ReadBoxed());
            Assert.Equal(typeof(UIntEnum), unsigned.ReadValueType());
            EnumValue signed = new EnumValue(SByteEnum.MinusOne);
            // The sbyte -1 sign-extends to every wider signed read and becomes all ones in the
            // unsigned ones.
            Assert.Equal(-1L, signed.ReadInt64());
            Assert.Equal((nint)(-1), signed.ToIntPtr());
            Assert.Equal((byte)255, signed.ReadByte());
            Assert.Equal((sbyte)-1, signed.ReadSByte());
            Assert.Equal((short)-1, signed.ReadInt16());
            Assert.Equal((ushort)65535, signed.ReadUInt16());
            Assert.Equal(-1f, signed.ReadSingle());
            Assert.Equal(-1.0, signed.ReadDouble());
            Assert.Equal(1L << 40, new EnumValue(LongEnum.Big).ReadInt64());
        }

        [Fact]
        public void EnumValueRefusesNullAndNonEnums()
        {
            EnumValue value = new EnumValue(LongEnum.Big);
            // null throws ArgumentException, and a plain int throws InvalidCastException.
            Assert.Throws<ArgumentException>(() => value.SetBoxed(null));
            Assert.Throws<InvalidCastException>(() => value.SetBoxed(5));
        }
    }
}
