/*
 * Checks Time's arithmetic in milliseconds, its text form of minutes padded to three digits,
 * seconds and tenths, and its comparison operators, including their null handling.
 */
using System;
using AldeVik.Handshake;
using Xunit;

namespace AldeVik.Handshake.Tests
{
	public class TimeTests
	{
		[Fact]
		public void TimeValuesBuildResetAddSubtractCompareCopyDivideAndMultiply()
		{
			Time clsTime = new Time(12, 34);
			Assert.Equal("012:34.0", clsTime.ToString());
			clsTime.Reset(2, 5, 3);
			Assert.Equal("002:05.3", clsTime.ToString());
			// Reset's third argument is tenths: 2:05.3 plus 700 ms is 2:06.0, and taking away
			// 60000 ms leaves 1:06.0.
			clsTime.Increase(700);
			Assert.Equal("002:06.0", clsTime.ToString());
			clsTime.Decrease(60000);
			Assert.Equal("001:06.0", clsTime.ToString());
			Time clsCopy = clsTime.Copy();
			Assert.True(clsCopy == clsTime);
			Assert.False(object.ReferenceEquals(clsCopy, clsTime));
			// Divide and Multiply return new values: 66 s / 2 = 33 s and 66 s × 3 = 198 s = 3:18,
			// while the original keeps 1 minute and 6 seconds.
			Assert.Equal("000:33.0", clsTime.Divide(2).ToString());
			Assert.Equal("003:18.0", clsTime.Multiply(3).ToString());
			Assert.Equal(1, clsTime.Minute);
			Assert.Equal(6, clsTime.Second);
		}

		[Fact]
		public void DecreaseStopsAtZero()
		{
			Time clsTime = new Time(0, 5);
			// Taking 9 s from 5 s stops at zero, equal to Time.Empty.
			clsTime.Decrease(9000);
			Assert.Equal("000:00.0", clsTime.ToString());
			Assert.Equal(Time.Empty, clsTime);
		}

		[Fact]
		public void DivideAndMultiplyRefuseBadArguments()
		{
			Time clsTime = new Time(1, 0);
			Assert.Throws<ArgumentException>(() => clsTime.Divide(0));
			Assert.Throws<ArgumentException>(() => clsTime.Multiply(-1));
			Assert.Equal("000:00.0", clsTime.Multiply(0).ToString());
			// A factor of 0 is allowed, while a divisor of 0 or a negative factor throws; 1000 ms
			// / 3 shows as .3.
			Assert.Equal("000:00.3", new Time(0, 1).Divide(3).ToString());
		}

		[Fact]
		public void ToStringPadsMinutesToThreeDigitsAndWidensAbove999()
		{
			Time clsTime = new Time();
			Assert.Equal("000:00.0", clsTime.ToString());
			clsTime.Reset(1000, 59, 9);
			Assert.Equal("1000:59.9", clsTime.ToString());
			clsTime.Reset(0, 0, 0);
			clsTime.Increase(99);
			// 99 ms is less than a tenth, so the text stays at zero.
			Assert.Equal("000:00.0", clsTime.ToString());
		}

		[Fact]
		public void ComparisonOperatorsFollowTheValue()
		{
			Time clsShort = new Time(1, 0);
			Time clsLong = new Time(1, 1);
			// 0:60 and 1:00 compare by total value, so they are equal.
			Time clsSame = new Time(0, 60);
			Assert.True(clsLong > clsShort);
			Assert.True(clsShort < clsLong);
			Assert.False(clsShort > clsSame);
			Assert.True(clsShort >= clsSame && clsShort <= clsSame && clsShort == clsSame);
			Assert.True(clsShort != clsLong);
			Assert.False(clsShort == null);
			Assert.True((Time)null == null);
			// Ordering against null throws ArgumentNullException, while == and != with null give a
			// bool.
			Assert.Throws<ArgumentNullException>(() => clsShort > null);
			Assert.Throws<ArgumentNullException>(() => null <= clsShort);
		}
	}
}
