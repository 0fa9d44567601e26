/*
 * Checks that CheatCatalog's lookups agree for every cheat: index to value to index, and value to
 * label. It also checks that unknown values and out-of-range indexes fall back to the off value,
 * and that the display order follows All. Support is limited to one title id and version.
 */
using AstroHybrid.App.Models;

namespace AstroHybrid.Tests;

public class CheatTests
{
    [Fact]
    public void Every_value_index_and_label_agree_and_unknowns_fall_back_to_off()
    {
        foreach (var cheat in CheatCatalog.All)
        {
            var labels = CheatCatalog.Labels(cheat.Id);
            Assert.Equal(labels.Length, cheat.Values.Length);
            for (int index = 0; index < labels.Length; index++)
            {
                int value = CheatCatalog.ValueAt(cheat.Id, index);
                Assert.Equal(index, CheatCatalog.IndexOf(cheat.Id, value));
                Assert.Equal(labels[index], CheatCatalog.Label(cheat.Id, value));
            }
            int off = CheatCatalog.OffValue(cheat.Id);
            // 999 serves as an unknown value, and it must map to the same index as the off value.
            Assert.Equal(CheatCatalog.IndexOf(cheat.Id, off), CheatCatalog.IndexOf(cheat.Id, 999));
            // labels.Length is one past the last index, so ValueAt must return the off value
            // there.
            Assert.Equal(off, CheatCatalog.ValueAt(cheat.Id, labels.Length));
        }
        Assert.Equal(CheatCatalog.All.Select(cheat => cheat.Id), CheatCatalog.DisplayOrder);
    }

    [Fact]
    public void A_cheat_is_supported_only_on_the_verified_build()
    {
        Assert.True(CheatCatalog.IsSupported(CheatId.InfiniteHealth, "PPSA21567", "01.019.000"));
        Assert.False(CheatCatalog.IsSupported(CheatId.InfiniteHealth, "PPSA21567", "01.007.000"));
        Assert.False(CheatCatalog.IsSupported(CheatId.InfiniteHealth, "PPSA21564", "01.019.000"));
    }
}
