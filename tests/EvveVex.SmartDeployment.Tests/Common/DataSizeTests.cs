/*
 * Checks that DataSize reads a number plus a unit in binary multiples, with spaces trimmed and any
 * letter case, and refuses anything else with FormatException.
 */
using System;
using EvveVex.SmartDeployment.Common.Entity;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Common
{
    public class DataSizeTests
    {
        /// <summary>
        /// 1.5 TB is 1.5 × 1024 GiB, that is 1536 GiB.
        /// </summary>
        [Theory]
        [InlineData("10GB", 10L * 1024 * 1024 * 1024)]
        [InlineData(" 1.5 tb ", 1536L * 1024 * 1024 * 1024)]
        [InlineData("512B", 512L)]
        public void SizesAreReadInBinaryUnits(string text, long bytes)
        {
            Assert.Equal(bytes, new DataSize(text).Bytes);
        }

        /// <summary>
        /// A bare number with no unit, a unit with no number, an unknown unit, a negative size and
        /// null are all refused.
        /// </summary>
        [Theory]
        [InlineData("10")]
        [InlineData("GB")]
        [InlineData("10 XB")]
        [InlineData("-1GB")]
        [InlineData(null)]
        public void TextThatIsNoSizeIsRefused(string text)
        {
            Assert.Throws<FormatException>(() => new DataSize(text));
        }
    }
}
