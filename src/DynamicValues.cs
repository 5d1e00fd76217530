/*
 * Implements 64-bit integer values for an evaluation stack. LongValue holds a signed long and
 * supplies static binary operators, and ULongValue holds an unsigned long. LoadedValue forwards
 * reads and writes to another value, and WideValue computes full 128-bit products. Divide,
 * Remainder, ShiftRight, CompareTo and Multiply check the 2 bit of the right operand's raw integer
 * to choose between unsigned and signed arithmetic. Multiply reports a product that needs more
 * than 64 bits through raw-int bits on its result.
 */
using System;

public partial class DynamicValues
{
    private abstract class ValueBase : StackValue
    {
        /// <summary>
        /// Values of this kind already serve as their own pointer value. ULongValue, which does not
        /// derive from ValueBase, overrides this to produce a LongValue instead.
        /// </summary>
        public override ValueBase AsPointerValue() => this;
    }

    private sealed partial class LoadedValue : AssignableValue
    {
        public override void SetBoxed(object value)
        {
            target.SetBoxed(value);
        }

        public override Type ReadValueType()
        {
            return target.ReadValueType();
        }

        public override object ReadBoxed()
        {
            return target.ReadBoxed();
        }

        /// <summary>
        /// The copy wraps the same target, so a write through either the copy or the original
        /// reaches the same underlying storage.
        /// </summary>
        public override StackValue Copy()
        {
            return new LoadedValue(target);
        }

        public override void SetField(System.Reflection.FieldInfo field, object value)
        {
            target.SetField(field, value);
        }

        public override object GetField(System.Reflection.FieldInfo field)
        {
            return target.GetField(field);
        }
    }

    private sealed partial class LongValue : ValueBase
    {
        private long value;

        public LongValue(long value)
        {
            this.value = value;
        }

        /// <summary>
        /// The raw integer is copied as well as the number, so flags such as the ones Multiply sets
        /// stay with the copy.
        /// </summary>
        public override StackValue Copy()
        {
            LongValue copy = new LongValue(value);
            copy.SetRawInt(GetRawInt());
            return copy;
        }

        /// <summary>
        /// Converting a long to double is exact only up to 2^53 in magnitude; larger values round
        /// to the nearest representable double.
        /// </summary>
        public override double ReadDouble()
        {
            return value;
        }

        /// <summary>
        /// Narrowing casts keep only the low bits: a stored 300 (0x12C) reads as 44 through
        /// ReadByte, and the same holds for the other narrow reads below.
        /// </summary>
        public override sbyte ReadSByte()
        {
            return (sbyte)value;
        }

        public override int ReadInt32()
        {
            return (int)value;
        }

        /// <summary>
        /// And and Or work on the raw 64-bit patterns, so the signed or unsigned reading of an
        /// operand does not change the result.
        /// </summary>
        public static StackValue And(StackValue left, StackValue right)
        {
            return new LongValue((long)(left.ReadUInt64() & right.ReadUInt64()));
        }

        public override Type ReadValueType()
        {
            return typeof(long);
        }

        public static StackValue ShiftRight(StackValue left, StackValue right)
        {
            // When the right operand is flagged unsigned, the shift is logical and zero-fills: -8
            // shifted by 1 gives 0x7FFFFFFFFFFFFFFC. Otherwise the shift is arithmetic and gives
            // -4. The shift count is masked to 0..63, so a count of 65 shifts by 1.
            if ((right.GetRawInt() & 2) != 0)
            {
                ulong unsignedValue = left.ReadUInt64();
                int shift = right.ReadInt32();
                return new LongValue((long)(unsignedValue >> (shift & 0x3F)));
            }

            long signedValue = left.ReadInt64();
            return new LongValue(signedValue >> (right.ReadInt32() & 0x3F));
        }

        public override long ReadInt64()
        {
            return value;
        }

        public override object ReadBoxed()
        {
            return value;
        }

        public override float ReadSingle()
        {
            return value;
        }

        /// <summary>
        /// A zero divisor makes the integer division throw DivideByZeroException on either path.
        /// The unsigned path reads both operands as unsigned, so -2 divided by 2 gives
        /// 0x7FFFFFFFFFFFFFFF rather than -1.
        /// </summary>
        public static StackValue Divide(StackValue left, StackValue right)
        {
            long quotient;
            if ((right.GetRawInt() & 2) != 0)
            {
                ulong dividend = left.ReadUInt64();
                ulong divisor = right.ReadUInt64();
                quotient = (long)(dividend / divisor);
            }
            else
            {
                long dividend = left.ReadInt64();
                long divisor = right.ReadInt64();
                quotient = dividend / divisor;
            }

            return new LongValue(quotient);
        }

        /// <summary>
        /// The result is 8 when the operands are equal, 32 when left is less, and 0 when left is
        /// greater. Signedness changes the outcome: -1 against 1 gives 32 on the signed path, but 0
        /// on the unsigned path, because -1 then reads as 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        public static StackValue CompareTo(StackValue left, StackValue right)
        {
            int flags = 0;
            if ((right.GetRawInt() & 2) != 0)
            {
                ulong leftValue = left.ReadUInt64();
                ulong rightValue = right.ReadUInt64();
                if (leftValue == rightValue)
                {
                    flags |= 8;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 32;
                }
            }
            else
            {
                long leftValue = left.ReadInt64();
                long rightValue = right.ReadInt64();
                if (leftValue == rightValue)
                {
                    flags |= 8;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 32;
                }
            }

            return new IntValue(flags);
        }

        public static StackValue Or(StackValue left, StackValue right)
        {
            return new LongValue((long)(left.ReadUInt64() | right.ReadUInt64()));
        }

        public override void SetBoxed(object boxed)
        {
            // Convert.ToInt64 throws for objects it cannot convert or for values outside the long
            // range, such as a ulong above long.MaxValue. It rounds floating-point inputs to the
            // nearest integer.
            value = Convert.ToInt64(boxed);
        }

        public override ulong ReadUInt64()
        {
            return (ulong)value;
        }

        public override ushort ReadUInt16()
        {
            return (ushort)value;
        }

        public static StackValue FromNumeric(StackValue source)
        {
            long number = source.ReadInt64();
            return new LongValue(number);
        }

        /// <summary>
        /// On 32-bit platforms only the low 32 bits are kept, and ToIntPtr below does the same.
        /// </summary>
        public override nuint ReadUIntPtr()
        {
            if (UIntPtr.Size == 4)
            {
                return new UIntPtr((uint)value);
            }

            return new UIntPtr((ulong)value);
        }

        public static StackValue Add(StackValue left, StackValue right)
        {
            // Reading both operands as unsigned gives the same 64-bit pattern as a
            // two's-complement signed sum, so one path serves both signednesses.
            ulong leftValue = left.ReadUInt64();
            ulong rightValue = right.ReadUInt64();
            return new LongValue((long)(leftValue + rightValue));
        }

        public override bool ReadBoolean()
        {
            return value != 0;
        }

        public static StackValue ShiftLeft(StackValue left, StackValue right)
        {
            long signedValue = left.ReadInt64();
            int shift = right.ReadInt32();
            return new LongValue(signedValue << (shift & 0x3F));
        }

        public static StackValue Remainder(StackValue left, StackValue right)
        {
            if ((right.GetRawInt() & 2) != 0)
            {
                ulong dividend = left.ReadUInt64();
                ulong divisor = right.ReadUInt64();
                return new LongValue((long)(dividend % divisor));
            }

            long signedDividend = left.ReadInt64();
            long signedDivisor = right.ReadInt64();
            return new LongValue(signedDividend % signedDivisor);
        }

        public override nint ToIntPtr()
        {
            if (IntPtr.Size != 4)
            {
                return new IntPtr(value);
            }

            return new IntPtr((int)value);
        }

        /// <summary>
        /// WideValue stores the low 64 bits of the product in High and the upper 64 bits in Low, so
        /// the result keeps High. For unsigned operands, a nonzero upper half sets raw int 1. For
        /// example, 2^32 times 2^32 gives High 0 and Low 1. For signed operands, raw int 64 is set
        /// when the upper half is not simply the sign extension of the lower half.
        /// </summary>
        public static StackValue Multiply(StackValue left, StackValue right)
        {
            if ((right.GetRawInt() & 2) != 0)
            {
                WideValue unsignedProduct = new WideValue();
                unsignedProduct.MultiplyUnsigned(left.ReadUInt64(), right.ReadUInt64());
                LongValue unsignedResult = new LongValue((long)unsignedProduct.High);
                if (unsignedProduct.Low != 0L)
                {
                    unsignedResult.SetRawInt(1);
                }

                return unsignedResult;
            }

            WideValue signedProduct = new WideValue();
            signedProduct.MultiplySigned(left.ReadInt64(), right.ReadInt64());
            LongValue signedResult = new LongValue((long)signedProduct.High);
            long expectedUpper = (long)signedProduct.High >= 0 ? 0L : -1L;
            if ((long)signedProduct.Low != expectedUpper)
            {
                signedResult.SetRawInt(64);
            }

            return signedResult;
        }

        public override byte ReadByte()
        {
            return (byte)value;
        }

        public override char ReadChar()
        {
            return (char)value;
        }

        public override uint ReadUInt32()
        {
            return (uint)value;
        }

        public override short ReadInt16()
        {
            return (short)value;
        }
    }

    private sealed partial class ULongValue : StackValue
    {
        private ulong value;

        public ULongValue(ulong value)
        {
            this.value = value;
        }

        public override ulong ReadUInt64()
        {
            return value;
        }

        public override long ReadInt64()
        {
            return (long)value;
        }

        public override void SetBoxed(object boxed)
        {
            value = Convert.ToUInt64(boxed);
        }

        public override Type ReadValueType()
        {
            return typeof(ulong);
        }

        public override int ReadInt32()
        {
            return (int)value;
        }

        /// <summary>
        /// A LongValue holding the same 64 bits is returned, not a ULongValue.
        /// </summary>
        public static StackValue FromNumeric(StackValue source)
        {
            return new LongValue((long)source.ReadUInt64());
        }

        public override short ReadInt16()
        {
            return (short)value;
        }

        public override uint ReadUInt32()
        {
            return (uint)value;
        }

        public override sbyte ReadSByte()
        {
            return (sbyte)value;
        }

        public override byte ReadByte()
        {
            return (byte)value;
        }

        public override ushort ReadUInt16()
        {
            return (ushort)value;
        }

        public override object ReadBoxed()
        {
            return value;
        }

        public override ValueBase AsPointerValue()
        {
            return new LongValue(ReadInt64());
        }

        public override StackValue Copy()
        {
            return new ULongValue(value);
        }
    }

    private sealed partial class WideValue
    {
        /// <summary>
        /// Low receives digits 2 and 3 of the product, which are its upper 64 bits. High receives
        /// digits 0 and 1, its lower 64 bits.
        /// </summary>
        public ulong Low;

        public ulong High;

        /// <summary>
        /// Adds value into digit and returns the carry out of it, 0 or 1.
        /// </summary>
        private static uint AddWithCarry(ref uint digit, uint value)
        {
            ulong sum = (ulong)digit + value;
            digit = (uint)sum;
            return (uint)(sum >> 32);
        }

        /// <summary>
        /// Two's-complement negation of the 128-bit pair, with High as the low word. The low word
        /// becomes -High. A borrow into the upper word occurs only when the old High was 0, which
        /// the wrapped test previous - 1 &gt; previous detects; the upper word then becomes ~(Low -
        /// 1), otherwise ~Low.
        /// </summary>
        public void Negate()
        {
            ulong previous = High;
            High = unchecked((ulong)(-(long)High));
            if (previous - 1 > previous)
            {
                Low -= 1;
            }

            Low = ~Low;
        }

        /// <summary>
        /// Schoolbook multiplication on 32-bit digits, least significant first. Each partial
        /// product is added at position i + j, and its carry ripples upward no further than digit
        /// 3. The high half of a 32x32 product is at most 0xFFFFFFFE, so adding a carry of 1 to it
        /// cannot wrap.
        /// </summary>
        public void MultiplyUnsigned(ulong left, ulong right)
        {
            uint[] leftDigits = new uint[2];
            uint[] rightDigits = new uint[2];
            uint[] digits = new uint[5];
            leftDigits[0] = (uint)left;
            leftDigits[1] = (uint)(left >> 32);
            rightDigits[0] = (uint)right;
            rightDigits[1] = (uint)(right >> 32);

            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    ulong product = (ulong)leftDigits[i] * rightDigits[j];
                    int index = i + j;
                    uint carry = AddWithCarry(ref digits[index++], (uint)product);
                    carry = AddWithCarry(ref digits[index++], (uint)(product >> 32) + carry);
                    while (index < 4 && carry != 0)
                    {
                        carry = AddWithCarry(ref digits[index++], carry);
                    }
                }
            }

            High = digits[0] + ((ulong)digits[1] << 32);
            Low = digits[2] + ((ulong)digits[3] << 32);
        }

        /// <summary>
        /// The magnitudes are multiplied unsigned, and the product is negated when exactly one
        /// operand was negative. For example, -3 times 4 multiplies 3 by 4, then negates 12 to -12
        /// across both words.
        /// </summary>
        public void MultiplySigned(long left, long right)
        {
            bool leftNegative = left < 0;
            if (leftNegative)
            {
                left = -left;
            }

            bool rightNegative = right < 0;
            if (rightNegative)
            {
                right = -right;
            }

            MultiplyUnsigned((ulong)left, (ulong)right);
            if (leftNegative ^ rightNegative)
            {
                Negate();
            }
        }
    }
}
