/*
 * Checks ByteReader2's packed unsigned integers and a plain byte read after them. Also checks
 * ChannelCommand groups, which collect entries and sort by key, putting the larger count first
 * among equal keys.
 */
using System.Collections.Generic;
using Xunit;

public partial class DynamicValues
{
    public class ReaderTests
    {
        [Fact]
        public void PackedIntegersInTheirThreeForms()
        {
            // The forms are one byte (05), two bytes (81 02), and four bytes (C0 01 00 00 and FF
            // FF FF FF), followed by a plain AB.
            ByteReader2 reader = new ByteReader2(new byte[] { 0x05, 0x81, 0x02, 0xC0, 0x01, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xAB });
            Assert.Equal(5U, reader.ReadUInt32());
            Assert.Equal(258U, reader.ReadUInt32());
            Assert.Equal(65536U, reader.ReadUInt32());
            // The form's marker bits are dropped, so FF FF FF FF reads as 0x1FFFFFFF.
            Assert.Equal(0x1FFFFFFFU, reader.ReadUInt32());
            Assert.Equal((byte)0xAB, reader.ReadByte());
        }

        [Fact]
        public void ClauseGroupsCollectEntries()
        {
            ChannelCommand group = new ChannelCommand(1, 1);
            Assert.Empty(group.GetEntries());
            group.AddEntry(0, 0, 4);
            group.AddEntry(2, 4, 8);
            Assert.Equal(2, group.GetEntries().Count);
        }

        [Fact]
        public void ClauseGroupsSortByKeyThenLargerCountFirst()
        {
            List<ChannelCommand> groups = new List<ChannelCommand>
            {
                new ChannelCommand(4, 2), new ChannelCommand(1, 1), new ChannelCommand(4, 5)
            };
            groups.Sort((left, right) => left.CompareEntries(right));
            // Sorted keys ascend; the two key-4 groups order their counts 5 before 2.
            Assert.Equal(new[] { 1, 4, 4 }, groups.ConvertAll(group => group.GetSortKey()));
            Assert.Equal(new[] { 1, 5, 2 }, groups.ConvertAll(group => group.GetCount()));
            // Any group compares as greater than null.
            Assert.Equal(1, groups[0].CompareEntries(null));
        }
    }
}
