/*
 * xUnit tests pin RevScheme.Next on numbers, letters, dashes and skipped letters, and
 * IsRevisionName on accepted and rejected names.
 */
using SwAssistant.AddIn.Tools;
using Xunit;

namespace SwAssistant.Tests.Tools
{
    public class RevSchemeTests
    {
        [Theory]
        [InlineData("G", "H")]
        [InlineData("Z", "AA")]
        [InlineData("AZ", "BA")]
        [InlineData("F01", "F02")]
        [InlineData("9", "10")]
        [InlineData("1.9", "1.10")]
        [InlineData("rev2", "rev3")]
        public void Next(string current, string expected) =>
            Assert.Equal(expected, RevScheme.Next(current));

        [Fact]
        public void DashesStart() => Assert.Equal("A", RevScheme.Next("---"));

        /// <summary>
        /// Single letters and letter-digit names such as X1 must not read as revision names.
        /// </summary>
        [Theory]
        [InlineData("rev", true)]
        [InlineData("Rev.", true)]
        [InlineData("revision", true)]
        [InlineData("REVISION", true)]
        [InlineData("X1", false)]
        [InlineData("g", false)]
        public void Dimension(string name, bool expected) =>
            Assert.Equal(expected, RevScheme.IsRevisionName(name));

        [Fact]
        public void SkipLetters()
        {
            Assert.Equal("J", RevScheme.Next("H", "I"));
            Assert.Equal("H", RevScheme.Next("G"));
            // Both letters carry, so RZ becomes SA, and neither S nor A is in the skip set IO.
            Assert.Equal("SA", RevScheme.Next("RZ", "IO"));
        }
    }
}
