/*
 * Encodes two firmware files into one set with FwHelper, decodes it back, and checks names,
 * contents, order, and the properties and CRC read from each file. A file name outside the
 * expected pattern makes GetFileProperties throw and leaves an FwFile's CRC null.
 */
using System.Collections.Generic;
using System.Linq;
using ATCFirmwareFile;
using Xunit;

namespace IxsaRia.Tests
{
    public class FirmwareSetTests
    {
        [Fact]
        public void EncodedSetDecodesToItsFilesWithTheirProperties()
        {
            var hex = System.Text.Encoding.ASCII.GetBytes(":0400000001020304F2\n:00000001FF\n");
            var fc = new byte[] { 9, 8, 7, 6, 5 };
            // The names carry the properties checked below: 1234-Coach_3v17.hex gives number 1234,
            // name Coach, configuration 3 and version 17.
            var input = new List<FwFile> { new FwFile(hex, "1234-Coach_3v17.hex"), new FwFile(fc, "FC7-Features_2ver4.fc") };
            var set = FwHelper.Encode(input);

            // The encoded set's length is a whole multiple of 128 bytes.
            Assert.Equal(0, set.Length % 128);
            var files = FwHelper.Decode(set);

            // The caller's list and the decoded one keep the order, so a decoded set encodes back the same.
            Assert.Equal(new[] { "1234-Coach_3v17.hex", "FC7-Features_2ver4.fc" }, input.Select(f => f.Filename));
            Assert.Equal(new[] { "1234-Coach_3v17.hex", "FC7-Features_2ver4.fc" }, files.Select(f => f.Filename));
            // Re-encoding the decoded files gives the same bytes.
            Assert.Equal(set, FwHelper.Encode(files));
            Assert.Equal(hex, files[0].FileData);
            Assert.Equal(fc, files[1].FileData);

            var flash = files[0].Properties;
            Assert.Equal(FileProperties.FileTypes.FLASH, flash.FileType);
            Assert.Equal(("1234", "Coach", 3, 17), (flash.Number, flash.Name, flash.Configuration, flash.Version));
            // A hex file's CRC is taken over its decoded image, not the text.
            Assert.Equal(CrcHelper.Crc2(new byte[] { 1, 2, 3, 4 }), files[0].CRC);

            var features = files[1].Properties;
            Assert.Equal(FileProperties.FileTypes.FC, features.FileType);
            Assert.Equal((2, 4), (features.Configuration, features.Version));
            Assert.Equal(CrcHelper.Crc2(fc), files[1].CRC);
        }

        [Fact]
        public void NameOutsideThePatternIsRefused()
        {
            // xUnit's Assert.Throws needs exactly System.Exception here, not a subclass.
            Assert.Throws<System.Exception>(() => FileUtility.GetFileProperties("readme.txt"));
            Assert.Null(new FwFile(new byte[] { 1 }, "readme.txt").CRC);
        }
    }
}
