/*
 * StackValue wraps a value so that subclasses supply only Copy, ReadBoxed and SetBoxed, while the
 * typed reads and field access have defaults built on those three. Integer reads narrow ReadInt64
 * with casts, and IsNotZero, ToBoolean and ReadBoolean chain down to it. Field access boxes the
 * value and works on the box, and a write stores the box back. IntValue casts its own int field
 * for most reads, and every value carries a separate raw int that Copy must pass on.
 */
using System;
using System.Reflection;

public partial class DynamicValues
{
    /// <summary>
    /// A subclass that overrides only ReadInt64 also changes every narrowed integer read and the
    /// boolean checks built on it.
    /// </summary>
    private abstract class StackValue
    {
        /// <summary>
        /// Held apart from the value, and IntValue.SetBoxed leaves it unchanged. The arithmetic
        /// tests use it as the unsigned-mode selector and as overflow flags.
        /// </summary>
        private int rawInt;

        public abstract StackValue Copy();

        public abstract object ReadBoxed();

        public abstract void SetBoxed(object value);

        public int GetRawInt()
        {
            return rawInt;
        }

        public void SetRawInt(int value)
        {
            rawInt = value;
        }

        public virtual Type ReadValueType()
        {
            // Boxes the value to find its runtime type, so an enum reports the enum type, not its
            // underlying integer.
            return ReadBoxed().GetType();
        }

        public virtual ValueBase AsPointerValue()
        {
            // Widening through ReadInt64 keeps the bits: per the value tests, a ULongValue holding
            // ulong.MaxValue becomes LongValue -1.
            return new LongValue(ReadInt64());
        }

        public virtual object GetField(FieldInfo field)
        {
            return field.GetValue(ReadBoxed());
        }

        /// <summary>
        /// The field is set on a boxed copy, which is then stored back, so a struct held in an
        /// array element changes in the array.
        /// </summary>
        public virtual void SetField(FieldInfo field, object value)
        {
            object boxed = ReadBoxed();
            // For a reference type the box is the object itself, so the field changes at once and
            // the store-back writes the same reference.
            field.SetValue(boxed, value);
            SetBoxed(boxed);
        }

        /// <summary>
        /// The integer reads below all come from ReadInt64, which converts the boxed value, and
        /// keep only the bits that fit, as LongValue's reads do.
        /// </summary>
        public virtual long ReadInt64()
        {
            // Convert throws on a ulong above long.MaxValue and on native ints, so those keep
            // their bits as they are.
            object boxed = ReadBoxed();
            switch (boxed)
            {
            case ulong unsignedValue:
                return (long)unsignedValue;
            case nuint nativeUnsigned:
                return (long)nativeUnsigned;
            case nint nativeSigned:
                return nativeSigned;
            }
            // Convert rounds a double to the nearest even integer (2.5 gives 2), turns null into
            // 0, and throws OverflowException outside long's range.
            return Convert.ToInt64(boxed);
        }

        public virtual bool ReadBoolean()
        {
            // Tests all 64 bits, so 0x100000000 is true even though its ReadInt32 is 0.
            return ReadInt64() != 0;
        }

        public virtual char ReadChar()
        {
            return (char)ReadInt64();
        }

        public virtual sbyte ReadSByte()
        {
            return (sbyte)ReadInt64();
        }

        public virtual byte ReadByte()
        {
            return (byte)ReadInt64();
        }

        public virtual short ReadInt16()
        {
            return (short)ReadInt64();
        }

        public virtual ushort ReadUInt16()
        {
            return (ushort)ReadInt64();
        }

        public virtual int ReadInt32()
        {
            return (int)ReadInt64();
        }

        public virtual uint ReadUInt32()
        {
            return (uint)ReadInt64();
        }

        public virtual ulong ReadUInt64()
        {
            // Sign-extends, so a stored -1 reads as ulong.MaxValue here, while IntValue's override
            // zero-extends.
            return (ulong)ReadInt64();
        }

        public virtual float ReadSingle()
        {
            // The floating reads skip ReadInt64 and convert the boxed value, so a fraction
            // survives.
            return Convert.ToSingle(ReadBoxed());
        }

        public virtual double ReadDouble()
        {
            return Convert.ToDouble(ReadBoxed());
        }

        public virtual nuint ReadUIntPtr()
        {
            // Follows ReadUInt64, so in a 64-bit process IntValue -1 gives 0xFFFFFFFF here.
            return (nuint)ReadUInt64();
        }

        public virtual nint ToIntPtr()
        {
            return (nint)ReadInt64();
        }

        public virtual bool ToBoolean()
        {
            return ReadBoolean();
        }

        public virtual bool IsNotZero()
        {
            return ToBoolean();
        }
    }

    private abstract class AssignableValue : StackValue
    {
    }

    private sealed class IntValue : ValueBase
    {
        private int value;

        public IntValue(int value)
        {
            this.value = value;
        }

        public override StackValue Copy()
        {
            IntValue copy = new IntValue(value);
            // Carrying the raw int across keeps flags set on the original.
            copy.SetRawInt(GetRawInt());
            return copy;
        }

        public override object ReadBoxed()
        {
            return value;
        }

        public override void SetBoxed(object boxed)
        {
            // Convert throws OverflowException outside int's range, and a short such as -9 widens
            // to -9.
            value = Convert.ToInt32(boxed);
        }

        public override Type ReadValueType()
        {
            return typeof(int);
        }

        public override byte ReadByte()
        {
            return (byte)value;
        }

        public override sbyte ReadSByte()
        {
            return (sbyte)value;
        }

        public override short ReadInt16()
        {
            return (short)value;
        }

        public override ushort ReadUInt16()
        {
            return (ushort)value;
        }

        public override int ReadInt32()
        {
            return value;
        }

        public override uint ReadUInt32()
        {
            return (uint)value;
        }

        public override long ReadInt64()
        {
            return value;
        }

        /// <summary>
        /// Zero-extends, as conv.u8 does for an int32, so -1 reads as 0xFFFFFFFF.
        /// </summary>
        public override ulong ReadUInt64()
        {
            return (uint)value;
        }

        public override float ReadSingle()
        {
            // Above 2^24 an int can lose precision: 16777217 reads as 16777216f.
            return value;
        }

        public override double ReadDouble()
        {
            return value;
        }

        public override nint ToIntPtr()
        {
            return new IntPtr(value);
        }
    }

    private static class ConversionOperations
    {
        /// <summary>
        /// Keeps the low 32 bits, so 0x100000005 becomes IntValue 5.
        /// </summary>
        public static IntValue ToIntValue(StackValue value)
        {
            return new IntValue(value.ReadInt32());
        }
    }

    private sealed class ExceptionClauseTable
    {
        private byte kind;

        private int start;

        private int length;

        public ExceptionClauseTable(byte kind, int start, int length)
        {
            this.kind = kind;
            this.start = start;
            this.length = length;
        }
    }
}
