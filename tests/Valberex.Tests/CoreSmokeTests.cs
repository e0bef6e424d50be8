using Valberex.Core;
using Xunit;

namespace Valberex.Tests
{
    public class LevelTests
    {
        [Fact]
        public void ExpPastTheThresholdRaisesTheLevel()
        {
            var (level, exp, gained) = LevelRules.AddExp(1, 0, LevelRules.ExpToNext(1) + 5);
            Assert.Equal(2, level);
            Assert.Equal(5, exp);
            Assert.Equal(1, gained);
        }
    }
}
