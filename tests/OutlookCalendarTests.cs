using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void Groups_FirstCategoryByExactName_ElseCalendarDefault_AndNeedADefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        // Without a default group even a category that exists throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);
        // Categories are comma-separated, and the first one that names a group wins.
        Assert.Equal("Travel", groups.GetGroup("Travel, Work").DisplayName);
        // Names match exactly, so "work" falls back to the default.
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));

        var next = new Group { DisplayName = "Next calendar" };
        groups.SetDefaultGroup(next);
        // A new default replaces the previous one in the collection.
        Assert.DoesNotContain(calendar, groups);
        Assert.Same(next, groups.GetGroup("Home"));
    }

    [Fact]
    public void CategoryColours_MapIndexes0To25_OthersThrow()
    {
        Assert.Equal(ColorHelper.RgbValuesToColor(166, 166, 166), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(162, 247, 247), OutlookGroups.MapOutlookColorToColor(25));
        // Only indexes 0 to 25 exist. Anything outside throws, including negatives.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void WithoutCom_DayViewReportsTheTimelinesError_AndFetcherThrows()
    {
        using var host = new TestHost(typeof(OutlookCalendarPlugin).Assembly);
        var timeline = host.Loader.LoadTimeline(
            $"{{\"sourceType\":\"{OutlookCalendarPlugin.SourceTypeName}\",\"properties\":{{\"OutlookCalendars\":[{{\"Name\":\"Calendar\"}}]}}}}");
        var day = new DateOnly(2026, 12, 14);

        var (results, error) = Assert.Single(host.Loader.LoadDayView([timeline], day, day));
        // The failed timeline keeps an entry, but its value is null.
        Assert.Null(results[timeline]);
        // Attaching fails as for a program that isn't running, and creating one finds no COM class.
        Assert.IsType<ArgumentNullException>(error);
        // ToList forces the fetch so that its exception is raised here.
        Assert.ThrowsAny<Exception>(() => host.Loader.FetchActivities(timeline, day, day).ToList());
    }
}
