/*
 * Plain name and id pair describing one calendar folder.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    public string Name { get; set; }
    public string Id { get; set; }
}
