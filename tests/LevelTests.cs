/*
 * Pins down QQLevelSystem's arithmetic. Level L needs L*(L+4) active days; levels top out at 64.
 * Each level splits in base 4 into stars, moons, suns and crowns, and out-of-range input throws
 * ArgumentOutOfRangeException.
 */
using System;
using Xunit;

namespace QQ2008RevivalClient.Tests {
  public class LevelTests {
    [Theory]
    [InlineData(0, 0)] [InlineData(4, 0)] [InlineData(5, 1)] [InlineData(11, 1)] [InlineData(12, 2)]
    [InlineData(4351, 63)] [InlineData(4352, 64)] [InlineData(1000000, 64)]
    public void DaysToLevelFollowsTheThresholds(int days, int level) {
      Assert.Equal(level, QQLevelSystem.DaysToLevel(days));
    }

    [Fact]
    public void LevelsSplitIntoStarsMoonsSunsAndCrowns() {
      QQLevelDescription level = QQLevelSystem.DescribeLevel(23);
      // 23 days per level step is 23 * 27 = 621; 23 = 16 + 4 + 3 gives one sun, one moon and three
      // stars.
      Assert.Equal(new[] { 23 * 27, 3, 1, 1, 0 }, new[] { level.DaysNeeded, level.Stars, level.Moons, level.Suns, level.Crowns });
      Assert.Equal(1, QQLevelSystem.DescribeLevel(64).Crowns);
      Assert.Equal(0, QQLevelSystem.DescribeLevel(64).Suns);
    }

    [Fact]
    public void ProgressCountsTheDaysToTheNextLevelAndStopsAtTheTop() {
      QQLevelProgress none = QQLevelSystem.DescribeDays(1);
      // Below 5 days there is no current level.
      Assert.Null(none.Current);
      Assert.Equal(4, none.DaysUntilNextLevel);
      // 5 days is level 1, and level 2 needs 12, so 7 remain.
      Assert.Equal(7, QQLevelSystem.DescribeDays(5).DaysUntilNextLevel);
      QQLevelProgress top = QQLevelSystem.DescribeDays(5000);
      Assert.True(top.IsMaxLevel);
      // At the top level no days remain.
      Assert.Equal(0, top.DaysUntilNextLevel);
    }

    [Fact]
    public void OutOfRangeLevelsAndNegativeDaysAreRefused() {
      Assert.Throws<ArgumentOutOfRangeException>(() => QQLevelSystem.LevelToDays(0));
      Assert.Throws<ArgumentOutOfRangeException>(() => QQLevelSystem.DescribeLevel(65));
      Assert.Throws<ArgumentOutOfRangeException>(() => QQLevelSystem.DaysToLevel(-1));
    }
  }
}
