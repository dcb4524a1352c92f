/*
 * Checks AreaOverlap.IsAllowed on three kinds of first argument. With Any first, Construction
 * passes; with Job first, only Job passes; and Construction passes against Construction.
 */
using Shared;
using Xunit;

public class AreaOverlapTests
{
	[Fact]
	public void AnyAcceptsAllAndJobsAcceptOnlyTheirOwnType()
	{
		Assert.True(AreaOverlap.IsAllowed(EAreaOverlapType.Any, EAreaOverlapType.Construction));
		Assert.True(AreaOverlap.IsAllowed(EAreaOverlapType.Job, EAreaOverlapType.Job));
		Assert.False(AreaOverlap.IsAllowed(EAreaOverlapType.Job, EAreaOverlapType.Construction));
		Assert.True(AreaOverlap.IsAllowed(EAreaOverlapType.Construction, EAreaOverlapType.Construction));
	}
}
