/*
 * Holds the wrappers that let one evaluation-stack value be read as many numeric types and written
 * from a boxed object. Most wrappers keep a source value and rebuild a narrower int or long view
 * of it whenever it is set. Reads of that view are then passed on, while boxed reads return the
 * source unchanged. Other wrappers point writes at an array slot or at a second value, or put
 * memory fences around reads and writes. Two small helpers read compressed integers from a byte
 * array and order groups of entries by key and count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

public partial class DynamicValues
{
	private sealed partial class Boxing : ValueBase
	{
		/// <summary>
		/// Rebuilt from nativeValue on every write, so the two fields always describe the same
		/// bits; all narrowed reads go through it.
		/// </summary>
		private StackValue inner;

		private nuint nativeValue;

		public Boxing(nuint value)
		{
			nativeValue = value;
			inner = FromNativeValue(value);
		}

		public override bool ToBoolean()
		{
			// Tests the stored native value itself rather than asking the inner view.
			return nativeValue != UIntPtr.Zero;
		}

		public override ushort ReadUInt16()
		{
			return inner.ReadUInt16();
		}

		public override long ReadInt64()
		{
			return inner.ReadInt64();
		}

		public override byte ReadByte()
		{
			return inner.ReadByte();
		}

		public override Type ReadValueType()
		{
			// Always reports nuint, whether the inner view is an IntValue or a LongValue.
			return typeof(nuint);
		}

		/// <summary>
		/// Builds a fresh instance from the raw value, so the copy gets its own inner view instead
		/// of sharing this one.
		/// </summary>
		public override StackValue Copy()
		{
			return new Boxing(nativeValue);
		}

		public override ulong ReadUInt64()
		{
			return inner.ReadUInt64();
		}

		public override object ReadBoxed()
		{
			return nativeValue;
		}

		public override double ReadDouble()
		{
			return inner.ReadDouble();
		}

		public override float ReadSingle()
		{
			return inner.ReadSingle();
		}

		public override void SetBoxed(object value)
		{
			// This is an unboxing cast, so the object must hold a boxed nuint; any other boxed
			// type throws InvalidCastException before either field changes.
			nativeValue = (nuint)value;
			inner = FromNativeValue(nativeValue);
		}

		public override uint ReadUInt32()
		{
			return inner.ReadUInt32();
		}

		public override sbyte ReadSByte()
		{
			return inner.ReadSByte();
		}

		public override short ReadInt16()
		{
			return inner.ReadInt16();
		}

		public override int ReadInt32()
		{
			return inner.ReadInt32();
		}

		/// <summary>
		/// Picks the view by process pointer size and reinterprets the bits as signed: on 32-bit,
		/// 0xFFFFFFFF becomes IntValue(-1); on 64-bit, the full 64 bits go into a LongValue.
		/// </summary>
		private static StackValue FromNativeValue(UIntPtr value)
		{
			if (IntPtr.Size == 4)
			{
				return new IntValue((int)value.ToUInt32());
			}
			return new LongValue((long)value.ToUInt64());
		}

		public override nint ToIntPtr()
		{
			return inner.ToIntPtr();
		}

		/// <summary>
		/// Narrows an arbitrary stack value to the native width: a ULongValue in a 64-bit process,
		/// an IntValue in a 32-bit one.
		/// </summary>
		public static StackValue Compact(StackValue value)
		{
			if (IntPtr.Size != 4)
			{
				return ULongValue.FromNumeric(value);
			}
			return ConversionOperations.ToIntValue(value);
		}

		public override nuint ReadUIntPtr()
		{
			return nativeValue;
		}
	}

	/// <summary>
	/// Keeps a sort key, a count and an ordered list of entries built through AddEntry.
	/// </summary>
	private sealed class ChannelCommand
	{
		private int count;

		private List<ExceptionClauseTable> entries;

		private int sortKey;

		public ChannelCommand(int sortKey, int count)
		{
			this.sortKey = sortKey;
			this.count = count;
			entries = new List<ExceptionClauseTable>();
		}

		public int GetCount()
		{
			return count;
		}

		/// <summary>
		/// Entries are appended in call order, and duplicates are kept.
		/// </summary>
		public void AddEntry(byte kind, int start, int length)
		{
			entries.Add(new ExceptionClauseTable(kind, start, length));
		}

		/// <summary>
		/// A null other makes this one compare greater. Otherwise it sorts by ascending key, then
		/// by descending count, because the count comparison is reversed. With equal keys and
		/// counts 3 and 5, 5.CompareTo(3) is 1, so the count-3 command sorts after the count-5 one.
		/// </summary>
		public int CompareEntries(ChannelCommand other)
		{
			if (other == null)
			{
				return 1;
			}
			int byKey = sortKey.CompareTo(other.GetSortKey());
			if (byKey != 0)
			{
				return byKey;
			}
			return other.GetCount().CompareTo(count);
		}

		public List<ExceptionClauseTable> GetEntries()
		{
			// Returns the live list, so changes made by callers show up in this command.
			return entries;
		}

		public int GetSortKey()
		{
			return sortKey;
		}
	}

	private sealed partial class PairValue : AssignableValue
	{
		private StackValue primary;

		private StackValue secondary;

		/// <summary>
		/// Note the argument order: secondary comes first, though primary is the second field
		/// declared.
		/// </summary>
		public PairValue(StackValue secondary, StackValue primary)
		{
			this.secondary = secondary;
			this.primary = primary;
		}

		/// <summary>
		/// Secondary is written first, and primary receives what secondary reads back. Primary
		/// therefore gets the value as secondary converted and stored it, not the raw input.
		/// </summary>
		public override void SetBoxed(object value)
		{
			secondary.SetBoxed(value);
			primary.SetBoxed(secondary.ReadBoxed());
		}

		public override Type ReadValueType()
		{
			// Type and boxed reads come only from secondary; primary is only ever written.
			return secondary.ReadValueType();
		}

		public override object ReadBoxed()
		{
			return secondary.ReadBoxed();
		}

		public override StackValue Copy()
		{
			// The copy shares the same two inner objects, so a write through either pair reaches
			// both.
			return new PairValue(secondary, primary);
		}
	}

	private sealed partial class ArrayElement : AssignableValue
	{
		private int index;

		private Array array;

		public ArrayElement(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}

		/// <summary>
		/// The incoming value is first converted to the element's numeric type. Convert throws
		/// OverflowException when it is out of range, for example 300 into a byte[]. Type codes not
		/// listed, such as Boolean, Double or Object, pass through unchanged and are left to
		/// Array.SetValue.
		/// </summary>
		public override void SetBoxed(object value)
		{
			TypeCode typeCode = Type.GetTypeCode(ReadValueType());
			switch (typeCode)
			{
			case TypeCode.Char:
				value = Convert.ToChar(value);
				break;
			case TypeCode.SByte:
				value = Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = Convert.ToByte(value);
				break;
			case TypeCode.Int16:
				value = Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = Convert.ToUInt64(value);
				break;
			}
			// An enum's type code is its underlying type's, so the converted number is turned back
			// into the enum.
			if (ReadValueType().IsEnum)
			{
				value = Enum.ToObject(ReadValueType(), value);
			}
			// For value-type elements this stores a copy into the slot; the array keeps no link to
			// the boxed object.
			array.SetValue(value, index);
		}

		public override StackValue Copy()
		{
			// The copy aliases the same array slot rather than snapshotting its value.
			return new ArrayElement(array, index);
		}

		public override object ReadBoxed()
		{
			return array.GetValue(index);
		}

		public override Type ReadValueType()
		{
			// Taken from the array's runtime type, which can differ from the static type a caller
			// holds.
			return array.GetType().GetElementType();
		}
	}

	/// <summary>
	/// Puts a full memory fence after every read and before every write of the wrapped value. Later
	/// memory operations cannot move ahead of a read, and earlier ones cannot move after a write.
	/// </summary>
	private sealed class LoadCommand : ValueBase
	{
		private StackValue inner;

		public LoadCommand(StackValue inner)
		{
			this.inner = inner;
		}

		public override Type ReadValueType()
		{
			return inner.ReadValueType();
		}

		public override ulong ReadUInt64()
		{
			ulong result = inner.ReadUInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override object GetField(FieldInfo field)
		{
			object result = inner.GetField(field);
			Thread.MemoryBarrier();
			return result;
		}

		public override float ReadSingle()
		{
			float result = inner.ReadSingle();
			Thread.MemoryBarrier();
			return result;
		}

		public override ushort ReadUInt16()
		{
			ushort result = inner.ReadUInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public override sbyte ReadSByte()
		{
			sbyte result = inner.ReadSByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override double ReadDouble()
		{
			double result = inner.ReadDouble();
			Thread.MemoryBarrier();
			return result;
		}

		public override long ReadInt64()
		{
			long result = inner.ReadInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override void SetField(FieldInfo field, object value)
		{
			Thread.MemoryBarrier();
			inner.SetField(field, value);
		}

		public override int ReadInt32()
		{
			int result = inner.ReadInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override void SetBoxed(object value)
		{
			Thread.MemoryBarrier();
			inner.SetBoxed(value);
		}

		public override StackValue Copy()
		{
			// This wrapper cannot be copied; any caller that copies stack values must not reach
			// it.
			throw new InvalidOperationException();
		}

		public override bool ToBoolean()
		{
			bool result = inner.ToBoolean();
			Thread.MemoryBarrier();
			return result;
		}

		public override byte ReadByte()
		{
			byte result = inner.ReadByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override short ReadInt16()
		{
			short result = inner.ReadInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public override uint ReadUInt32()
		{
			uint result = inner.ReadUInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override object ReadBoxed()
		{
			object result = inner.ReadBoxed();
			Thread.MemoryBarrier();
			return result;
		}

		public override bool IsNotZero()
		{
			// Unlike ToBoolean, this passes straight through with no fence.
			return inner.IsNotZero();
		}
	}

	/// <summary>
	/// Reads forward through the array with a single cursor. Running past the end throws
	/// IndexOutOfRangeException from the array indexer.
	/// </summary>
	private sealed class ByteReader2
	{
		private enum Opcode
		{
			Op6 = 6,
			Op11 = 0xB,
			Op25 = 0x19,
			Op5 = 5,
			Op65 = 0x41,
			Op28 = 0x1C,
			Op29 = 0x1D,
			Op16 = 0x10,
			Op22 = 0x16,
			Op30 = 0x1E,
			Op27 = 0x1B,
			Op12 = 0xC,
			Op10 = 0xA,
			Op0 = 0,
			Op13 = 0xD,
			Op31 = 0x1F,
			Op15 = 0xF,
			Op3 = 3,
			Op19 = 0x13,
			Op23 = 0x17,
			Op24 = 0x18,
			Op14 = 0xE,
			Op18 = 0x12,
			Op7 = 7,
			Op17 = 0x11,
			Op20 = 0x14,
			Op32 = 0x20,
			Op2 = 2,
			Op1 = 1,
			Op21 = 0x15,
			Op26 = 0x1A,
			Op8 = 8,
			Op4 = 4,
			Op69 = 0x45,
			Op9 = 9
		}

		private int position;

		private byte[] data;

		public ByteReader2(byte[] data)
		{
			this.data = data;
		}

		public byte ReadByte()
		{
			return data[position++];
		}

		public uint ReadUInt32()
		{
			// The leading bits of the first byte choose the length. A clear top bit means 1 byte
			// holding 0..127. The bits 10 mean 2 bytes holding 14 bits: 0x81 0x02 gives (1<<8)+2 =
			// 258. The bits 11 mean 4 bytes, keeping only the low 5 bits of the first byte.
			byte first = data[position];
			uint result;
			if ((first & 0x80) == 0)
			{
				result = (uint)(first & 0x7F);
				position += 1;
			}
			else if ((first & 0x40) == 0)
			{
				result = ((uint)(first & 0x3F) << 8) + data[position + 1];
				position += 2;
			}
			else
			{
				result = ((uint)(first & 0x1F) << 24) + ((uint)data[position + 1] << 16) + ((uint)data[position + 2] << 8) + data[position + 3];
				position += 4;
			}
			return result;
		}
	}

	private sealed partial class EnumValue : ValueBase
	{
		/// <summary>
		/// The int or long view rebuilt from enumValue, sized by the enum's underlying type.
		/// </summary>
		private StackValue inner;

		private Enum enumValue;

		public EnumValue(Enum value)
		{
			enumValue = value;
			inner = CreateFromEnum(value);
		}

		public override ulong ReadUInt64()
		{
			return inner.ReadUInt64();
		}

		public override object ReadBoxed()
		{
			return enumValue;
		}

		public override nuint ReadUIntPtr()
		{
			// Widens through the 32-bit read in a 32-bit process, so the UIntPtr constructor gets
			// a value that fits there.
			ulong value;
			if (IntPtr.Size == 4)
			{
				value = ReadUInt32();
			}
			else
			{
				value = ReadUInt64();
			}
			return new UIntPtr(value);
		}

		public override ushort ReadUInt16()
		{
			return inner.ReadUInt16();
		}

		public override uint ReadUInt32()
		{
			return inner.ReadUInt32();
		}

		public override short ReadInt16()
		{
			return inner.ReadInt16();
		}

		public override nint ToIntPtr()
		{
			// Same split as ReadUIntPtr, but through the signed reads, so a negative 32-bit value
			// stays negative.
			long value;
			if (IntPtr.Size == 4)
			{
				value = ReadInt32();
			}
			else
			{
				value = ReadInt64();
			}
			return new IntPtr(value);
		}

		public override double ReadDouble()
		{
			return inner.ReadDouble();
		}

		public override sbyte ReadSByte()
		{
			return inner.ReadSByte();
		}

		public override float ReadSingle()
		{
			return inner.ReadSingle();
		}

		public override Type ReadValueType()
		{
			return enumValue.GetType();
		}

		public override void SetBoxed(object value)
		{
			// Null is rejected here; a non-null value that is not an Enum throws
			// InvalidCastException at the cast below.
			if (value == null)
			{
				throw new ArgumentException();
			}
			enumValue = (Enum)value;
			inner = CreateFromEnum(enumValue);
		}

		public override int ReadInt32()
		{
			return inner.ReadInt32();
		}

		public override long ReadInt64()
		{
			return inner.ReadInt64();
		}

		public override StackValue Copy()
		{
			return new EnumValue(enumValue);
		}

		public override byte ReadByte()
		{
			return inner.ReadByte();
		}

		/// <summary>
		/// Underlying types up to 32 bits become an IntValue, and 64-bit ones a LongValue. Unsigned
		/// values are reinterpreted as signed, so a uint-based 0xFFFFFFFF becomes -1. Any other
		/// type code throws InvalidOperationException.
		/// </summary>
		private static StackValue CreateFromEnum(Enum value)
		{
			switch (value.GetTypeCode())
			{
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new IntValue(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new IntValue((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new LongValue(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new LongValue((long)Convert.ToUInt64(value));
			}
			throw new InvalidOperationException();
		}
	}

	private sealed partial class LoadedValue : AssignableValue
	{
		private StackValue target;

		public LoadedValue(StackValue target)
		{
			this.target = target;
		}
	}

	private sealed partial class ByteValue : StackValue
	{
		/// <summary>
		/// Reads of wider integer types zero-extend the byte; ReadSByte reinterprets it, so 200
		/// reads back as -56.
		/// </summary>
		private byte byteValue;

		public ByteValue(byte value)
		{
			byteValue = value;
		}

		public override StackValue Copy()
		{
			return new ByteValue(byteValue);
		}

		public override object ReadBoxed()
		{
			return byteValue;
		}

		public override int ReadInt32()
		{
			return byteValue;
		}

		public override byte ReadByte()
		{
			return byteValue;
		}

		public override ValueBase AsPointerValue()
		{
			// Produces a 32-bit value holding the zero-extended byte, so 255 stays 255.
			return new IntValue(ReadInt32());
		}

		public override void SetBoxed(object value)
		{
			// Convert.ToByte throws OverflowException outside 0..255 and rounds floating-point
			// input to the nearest whole number.
			byteValue = Convert.ToByte(value);
		}

		public override short ReadInt16()
		{
			return byteValue;
		}

		public override uint ReadUInt32()
		{
			return byteValue;
		}

		public override sbyte ReadSByte()
		{
			return (sbyte)byteValue;
		}
	}
}
