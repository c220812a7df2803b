/*
 * Tests the text helpers in SyncJobEditorParsing: schedule times, pattern lists, durations and
 * byte amounts, including round trips where a value is shown in its largest unit and then read
 * back.
 */
namespace QuabeLio.Tests;

public sealed class SyncJobEditorParsingTests
{
	[Fact]
	public void ParseScheduleLines_KeepsOnlyValidTimes()
	{
		// Only 07:30, the trimmed 18:05 and the single-digit-hour 9:15 survive; the blank line,
		// the word, hour 24, minute 60 and the negative hour are dropped.
		var text = "07:30\r\n\r\n  18:05  \nlunch\n24:00\n12:60\n-1:00\n9:15";

		Assert.Equal(new[] { (7, 30), (18, 5), (9, 15) }, SyncJobEditorParsing.ParseScheduleLines(text));
	}

	[Fact]
	public void SplitPatternLines_DropsBlankLinesAndTrims()
	{
		Assert.Equal(new[] { "node_modules", "*.tmp" }, SyncJobEditorParsing.SplitPatternLines(" node_modules \r\n\r\n   \n*.tmp"));
		Assert.Empty(SyncJobEditorParsing.SplitPatternLines(null));
	}

	[Theory]
	[InlineData(59, 59, "s")]
	[InlineData(60, 1, "m")]
	[InlineData(5400, 1.5, "h")]
	public void ToDurationDisplay_TakesTheLargestUnitReached(int seconds, double value, string unit)
	{
		SyncJobEditorParsing.ToDurationDisplay(seconds, out var shownValue, out var shownUnit);

		Assert.Equal((value, unit), (shownValue, shownUnit));
	}

	[Fact]
	public void ParseDurationToSeconds_ReadsTheUnitAndGivesZeroForGarbage()
	{
		// 1.5 h is 1.5 × 3600 = 5400 seconds, and 1.5 m is 90; surrounding spaces are ignored.
		Assert.Equal(5400, SyncJobEditorParsing.ParseDurationToSeconds(" 1.5 ", "h"));
		Assert.Equal(90, SyncJobEditorParsing.ParseDurationToSeconds("1.5", "m"));
		// An unknown unit reads the number as seconds, and 1.6 becomes 2, so the result is rounded
		// rather than truncated.
		Assert.Equal(2, SyncJobEditorParsing.ParseDurationToSeconds("1.6", "weeks"));
		Assert.Equal(0, SyncJobEditorParsing.ParseDurationToSeconds("soon", "m"));
		Assert.Equal(0, SyncJobEditorParsing.ParseDurationToSeconds("", "s"));
	}

	/// <summary>
	/// 1,048,575 is one byte short of 1,048,576 (1 MiB), so it stays in unit 0; 1.5 MiB gives unit
	/// 1; 3 GiB gives unit 2, and 5 TiB still gives unit 2.
	/// </summary>
	[Theory]
	[InlineData(1_048_575L, 0)]
	[InlineData(1_572_864L, 1)]
	[InlineData(3_221_225_472L, 2)]
	[InlineData(5_497_558_138_880L, 2)]
	public void ToAmountAndUnit_TakesTheLargestUnitReached(long bytes, int unitIndex)
	{
		SyncJobEditorParsing.ToAmountAndUnit(bytes, out _, out var shownUnit);

		Assert.Equal(unitIndex, shownUnit);
	}

	[Fact]
	public void FromAmountAndUnit_GivesZeroForEmptyOrGarbage()
	{
		Assert.Equal(0, SyncJobEditorParsing.FromAmountAndUnit("", 1));
		Assert.Equal(0, SyncJobEditorParsing.FromAmountAndUnit("lots", 2));
	}

	[Theory]
	[InlineData(45)]
	[InlineData(150)]
	[InlineData(86399)]
	public void Duration_ShownThenReadBack_GivesTheSameSeconds(int seconds)
	{
		SyncJobEditorParsing.ToDurationDisplay(seconds, out var value, out var unit);
		var shown = value.ToString("0.###", SyncJobEditorParsing.NumberCulture);

		// 86399 s is 23.99972 h, which shows as "24" and reads back as 86400; the 3.6 s tolerance
		// covers the 0.001 h that three-decimal rounding can cost.
		Assert.Equal(seconds, SyncJobEditorParsing.ParseDurationToSeconds(shown, unit), tolerance: 3.6);
	}

	[Theory]
	[InlineData(512L * 1024)]
	[InlineData(1_572_864L)]
	[InlineData(3_221_225_472L)]
	public void Amount_ShownThenReadBack_GivesTheSameBytes(long bytes)
	{
		SyncJobEditorParsing.ToAmountAndUnit(bytes, out var value, out var unitIndex);
		var shown = value.ToString("0.###", SyncJobEditorParsing.NumberCulture);

		// Each of these sizes shows in its unit with at most three decimals, so the byte count
		// must come back exactly.
		Assert.Equal(bytes, SyncJobEditorParsing.FromAmountAndUnit(shown, unitIndex));
	}
}
