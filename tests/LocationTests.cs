/*
 * Checks values that refer to a storage location instead of holding one. Array elements convert
 * what they store to the element type, and LoadedValue, PairValue and LoadCommand read and write
 * through to what they wrap, struct fields included.
 */
using System;
using System.Reflection;
using Xunit;

public partial class DynamicValues
{
    public class LocationTests
    {
        private struct Point
        {
            public int X;
        }

        private enum Shade : byte
        {
            Dark = 1
        }

        private static readonly FieldInfo PointX = typeof(Point).GetField(nameof(Point.X));

        [Fact]
        public void ArrayElementsConvertToTheElementType()
        {
            byte[] bytes = new byte[2];
            ArrayElement element = new ArrayElement(bytes, 1);
            element.SetBoxed(200);
            Assert.Equal((byte)200, bytes[1]);
            Assert.Equal(typeof(byte), element.ReadValueType());
            // 300 does not fit a byte, and a copy of the element still converts.
            Assert.Throws<OverflowException>(() => element.Copy().SetBoxed(300));
            char[] chars = new char[1];
            // The int 65 is converted to the char 'A'.
            new ArrayElement(chars, 0).SetBoxed(65);
            Assert.Equal('A', chars[0]);
            string[] strings = new string[1];
            new ArrayElement(strings, 0).SetBoxed("x");
            Assert.Equal("x", strings[0]);
            Shade[] shades = new Shade[1];
            new ArrayElement(shades, 0).SetBoxed(Shade.Dark);
            Assert.Equal(Shade.Dark, shades[0]);
            Assert.Equal(ulong.MaxValue, new ArrayElement(new ulong[] { ulong.MaxValue }, 0).ReadUInt64());
            // Native-width elements keep all their bits: nuint.MaxValue reads as -1.
            Assert.Equal(-1L, new ArrayElement(new nuint[] { nuint.MaxValue }, 0).ReadInt64());
            Assert.Equal(-1L, new ArrayElement(new nint[] { -1 }, 0).ReadInt64());
        }

        [Fact]
        public void LoadedValueReadsAndWritesThroughItsTarget()
        {
            int[] ints = new int[1];
            LoadedValue loaded = new LoadedValue(new ArrayElement(ints, 0));
            loaded.SetBoxed(3);
            Assert.Equal(3, ints[0]);
            // The copy writes to the same array slot, so another copy reads 4.
            loaded.Copy().SetBoxed(4);
            Assert.Equal(4, loaded.Copy().ReadBoxed());
            Assert.Equal(5L, new LoadedValue(new ArrayElement(new long[] { 5 }, 0)).ReadInt64());
            Point[] points = new Point[1];
            LoadedValue point = new LoadedValue(new ArrayElement(points, 0));
            // Setting X changes points[0] itself, not a detached copy.
            point.SetField(PointX, 6);
            Assert.Equal(6, points[0].X);
            Assert.Equal(6, point.GetField(PointX));
        }

        [Fact]
        public void PairValueSetsBothAndReadsTheSecondary()
        {
            byte[] bytes = new byte[1];
            LongValue primary = new LongValue(0);
            PairValue pair = new PairValue(new ArrayElement(bytes, 0), primary);
            // One store writes the byte 200 to the array and 200L to the primary.
            pair.SetBoxed(200);
            Assert.Equal((byte)200, bytes[0]);
            Assert.Equal(200L, primary.ReadInt64());
            // The type reported is the array element's, also on a copy.
            Assert.Equal(typeof(byte), pair.ReadValueType());
            Assert.Equal(typeof(byte), pair.Copy().ReadValueType());
            Assert.Throws<OverflowException>(() => pair.SetBoxed(300));
        }

        [Fact]
        public void LoadCommandReadsAndWritesItsValue()
        {
            LongValue five = new LongValue(5);
            LoadCommand command = new LoadCommand(five);
            Assert.Equal(5, command.ReadInt32());
            Assert.True(command.ToBoolean());
            Assert.True(command.IsNotZero());
            Assert.Equal(typeof(long), command.ReadValueType());
            command.SetBoxed(9L);
            // The write lands in the wrapped LongValue instance.
            Assert.Equal(9L, five.ReadInt64());
            Assert.False(new LoadCommand(new LongValue(0)).ToBoolean());
            // Copying a LoadCommand throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => command.Copy());
        }

        [Fact]
        public void LoadCommandOverAnArrayElement()
        {
            LoadCommand element = new LoadCommand(new ArrayElement(new int[] { -7 }, 0));
            Assert.Equal(-7, element.ReadInt32());
            Assert.Equal(-7L, element.ReadInt64());
            Assert.Equal(-7, element.ReadBoxed());
            Point[] points = { new Point { X = 1 } };
            LoadCommand point = new LoadCommand(new ArrayElement(points, 0));
            point.SetField(PointX, 8);
            Assert.Equal(8, points[0].X);
            Assert.Equal(8, point.GetField(PointX));
        }
    }
}
