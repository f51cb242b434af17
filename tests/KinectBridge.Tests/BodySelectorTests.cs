using Xunit;

public class BodySelectorTests
{
    static readonly ulong[] None = new ulong[0], Five = { 5 }, Six = { 6 }, FiveAndSix = { 5, 6 };

    /// <summary>
    /// Returns a selector that has picked 5 after a lone 5 was seen at 0 and 1000 ms.
    /// </summary>
    static BodySelector SelectedFive()
    {
        var selector = new BodySelector(); selector.Update(Five, 0); selector.Update(Five, 1000);
        Assert.Equal(5UL, selector.Selected);
        return selector;
    }

    [Fact]
    public void SelectsALoneBodyAfter1000MsOfTheSameIdAndAChangeOfIdRestartsTheWait()
    {
        var selector = new BodySelector();
        // The 1000 ms count from the first sighting at 500, so 1499 is one short.
        Assert.Equal(0UL, selector.Update(Five, 500));
        Assert.Equal(0UL, selector.Update(Five, 1499));
        Assert.Equal(5UL, selector.Update(Five, 1500));
        selector = new BodySelector(); selector.Update(Five, 0);
        // Switching to 6 at 900 restarts the count, so 6 is picked at 1900.
        Assert.Equal(0UL, selector.Update(Six, 900));
        Assert.Equal(0UL, selector.Update(Six, 1800));
        Assert.Equal(6UL, selector.Update(Six, 1900));
    }

    [Fact]
    public void PicksNobodyWhileZeroOrSeveralBodiesAreVisible()
    {
        var selector = new BodySelector(); selector.Update(Five, 0);
        Assert.Equal(0UL, selector.Update(None, 1000));
        Assert.Equal(0UL, selector.Update(FiveAndSix, 2000));
        // The count restarts when 5 is alone again at 2500, so 3000 is only 500 ms in.
        Assert.Equal(0UL, selector.Update(Five, 2500));
        Assert.Equal(0UL, selector.Update(Five, 3000));
        Assert.Equal(0UL, selector.Selected);
    }

    [Fact]
    public void KeepsTheSelectedPersonWhileTrackedAndWaitsForThemWithoutAutoReacquire()
    {
        var selector = SelectedFive();
        Assert.Equal(5UL, selector.Update(FiveAndSix, 2000));
        // Without the selected person nothing is returned, but Selected still holds 5, and 5 is
        // returned as soon as it is back.
        Assert.Equal(0UL, selector.Update(Six, 2100));
        Assert.Equal(0UL, selector.Update(Six, 60000));
        Assert.Equal(5UL, selector.Selected);
        Assert.Equal(5UL, selector.Update(Five, 60001));
    }

    [Fact]
    public void ReacquiresWithAutoReacquireOnlyAfter2000MsAway()
    {
        var selector = SelectedFive(); selector.AutoReacquire = true;
        Assert.Equal(0UL, selector.Update(Six, 2500));
        Assert.Equal(0UL, selector.Update(Six, 3000));
        // 2000 ms since 5 was last seen (3000) and 1000 ms of a lone 6 (3500) have both passed,
        // yet 6 is only picked at 4000.
        Assert.Equal(0UL, selector.Update(Six, 3999));
        Assert.Equal(6UL, selector.Update(Six, 4000));
    }

    [Fact]
    public void ResetClearsTheSelection()
    {
        var selector = SelectedFive(); selector.Update(Six, 1500); selector.Reset();
        Assert.Equal(0UL, selector.Selected);
        // Reset also drops the sighting of 6 at 1500, so the wait counts from 2000.
        Assert.Equal(0UL, selector.Update(Six, 2000));
        Assert.Equal(6UL, selector.Update(Six, 3000));
    }
}
