/*
 * Checks that deadline keys built by ProgramCore parse back to the same day count, and that
 * malformed keys fail with days left at zero.
 */
using PatentRuntime;
using Xunit;

namespace PatentFeeMonitor.Tests
{
    // The window's quick-filter rules that name no WPF type: a deadline filter is "N天内".
    public class ShellTests
    {
        [Fact]
        public void DeadlineKeyRoundTripsThroughTheFilterParser()
        {
            // For example, 45 makes "45天内", which parses back to 45.
            Assert.True(ProgramCore.TryDeadlineFilter(ProgramCore.DeadlineKey(45), out var days));
            Assert.Equal(45, days);
            Assert.Equal("30天内", ProgramCore.DeadlineKey(30));
            Assert.Contains("30天内", ProgramCore.DefaultQuickFilters);
        }

        [Theory]
        [InlineData("0天内")]
        [InlineData("3651天内")]
        [InlineData("1 5天内")]
        [InlineData("天内")]
        [InlineData("30天")]
        [InlineData(null)]
        public void NonDeadlineKeysAreRejected(string key)
        {
            // Each case must fail: zero, 3651, an inner space, no number, no suffix, or null.
            Assert.False(ProgramCore.TryDeadlineFilter(key, out var days));
            Assert.Equal(0, days);
        }
    }
}
