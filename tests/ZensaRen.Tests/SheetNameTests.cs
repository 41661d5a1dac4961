/*
 * Natural sorting of sheet numbers ignores case, and naming helpers step the last number while
 * keeping its zero padding.
 */
using Helpers;
using Xunit;

namespace ZensaRen.Tests;

public class SheetNameTests
{
    [Fact]
    public void SheetNumbersSortNaturallyAndStepByTheirLastNumber()
    {
        var numbers = new List<string> { "A-10", "A-9", "a-1", "B-2" };
        numbers.Sort(NaturalSheetComparer.Instance);
        Assert.Equal(new[] { "a-1", "A-9", "A-10", "B-2" }, numbers);

        // "009" becomes "010" with its width kept, and a name with no digits steps its last letter
        // instead.
        Assert.Equal("A-010b", SheetHelpers.IncrementName("A-009b", 1));
        Assert.Equal("Plan C", SheetHelpers.IncrementName("Plan B", 1));
        Assert.Equal("Cover-3", SheetHelpers.MakeUniqueName("Cover", new HashSet<string> { "Cover", "Cover-2" }));
    }
}
