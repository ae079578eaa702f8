/*
 * Reads appointments from Outlook calendar folders through late-bound COM calls and turns them
 * into activities, and lists the calendar folders available for selection. GetEvents attaches to a
 * running Outlook or starts one, builds one group per Outlook category into an OutlookGroups list,
 * then for each requested calendar restricts its items to the time range, re-checks and clips each
 * item, and assigns a group either by category or by subject. GetAllCalendarFolders starts Outlook
 * and walks the folder tree through the recursive InsertFolder, collecting appointment folders
 * under backslash-joined paths. COM objects are released with ReleaseComObject once read, and the
 * application object is released in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns the activities that overlap from..to across the given calendars. Each calendar's
        /// group is made the default before its items are read, so with useCategories an item whose
        /// category matches no group falls into its own calendar's group.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApplication = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaching to a running instance is tried first, so an Outlook the user
                        // already has open is reused.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException exception)
                    {
                        // Only this specific OLE error gets a logged second attempt; any other
                        // FileNotFoundException propagates out of GetEvents.
                        if (!exception.Message.Contains("OLE error code 0x800401E4"))
                            throw;

                        ApplicationLog.WriteError(exception);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException exception)
                {
                    // A COMException from either attach attempt ends up here, and a new Outlook
                    // instance is created from the ProgID instead.
                    ApplicationLog.WriteError(exception);
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }
                // The Session namespace is the root for both the category list and the folder
                // lookups below.
                var namespaceMapi = outlookApplication.GetType().InvokeMember("Session", BindingFlags.GetProperty, null,
                    outlookApplication, new object[] {});

                var result = new List<Activity>();
                var outlookGroups = new OutlookGroups();

                try
                {
                    // Category groups are built once and shared by all calendars. If reading
                    // categories throws a COMException, the list holds only default groups and
                    // GetGroup falls back to them.
                    var categories = (IEnumerable) InvokeComMember(namespaceMapi, "Categories", BindingFlags.GetProperty);
                    foreach (var outlookGroup in categories)
                    {
                        var group = getNewGroup();
                        // MapOutlookColorToColor throws ArgumentOutOfRangeException for an index
                        // outside 0..25; that is not caught by the COMException handler and ends
                        // GetEvents.
                        group.Color = OutlookGroups.MapOutlookColorToColor(
                            (int) InvokeComMember(outlookGroup, "Color", BindingFlags.GetProperty));
                        group.DisplayName = InvokeComMember(outlookGroup, "Name", BindingFlags.GetProperty).ToString();
                        // The category name doubles as key and source id, and GetGroup matches
                        // categories on this DisplayName.
                        group.DisplayKey = group.DisplayName;
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                    // No categories
                }

                // Restrict prefilters with the dates in the current culture's "g" format, which
                // carries minutes only; for a range 09:00–17:00 it keeps items starting at or
                // before 17:00 and ending at or after 09:00. Exact times are checked again further
                // down.
                var filter = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null calendar id selects the default calendar folder.
                    var folder = outlookCalendar.OutlookCalendarId == null
                        ? InvokeComMember(namespaceMapi, "GetDefaultFolder", BindingFlags.InvokeMethod, 9) // OlDefaultFolders.olFolderCalendar
                        : InvokeComMember(namespaceMapi, "GetFolderFromID", BindingFlags.InvokeMethod,
                            outlookCalendar.OutlookCalendarId);
                    var outlookCalendarItems = InvokeComMember(folder, "Items", BindingFlags.GetProperty);
                    // Items are sorted by start and set to include recurrences before Restrict is
                    // applied, so recurring appointments come back as individual occurrences.
                    InvokeComMember(outlookCalendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeComMember(outlookCalendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);

                    var group = getNewGroup();
                    group.DisplayName = outlookCalendar.Name;
                    
                    // The new calendar group replaces the previous calendar's default in
                    // outlookGroups, so uncategorized items go to the calendar being read.
                    outlookGroups.SetDefaultGroup(group);

                    group.Color = outlookCalendar.Color;
                    group.DisplayKey = group.DisplayName;
                    // SourceId is null for the default calendar, because its id is null.
                    group.SourceId = outlookCalendar.OutlookCalendarId;

                    var restrictedItems = InvokeComMember(outlookCalendarItems, "Restrict", BindingFlags.InvokeMethod, filter);
                    // The subject groups are created fresh for each calendar, so the same subject
                    // in two calendars yields two separate groups.
                    var dictionaryGroups = new Dictionary<string, Group>();
                    var calendarItem = InvokeComMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    string groupForDictionary;
                    while (calendarItem != null)
                    {
                        var start = (DateTime) InvokeComMember(calendarItem, "Start", BindingFlags.GetProperty);
                        var end = (DateTime) InvokeComMember(calendarItem, "End", BindingFlags.GetProperty);
                        var isAllDay = (bool) InvokeComMember(calendarItem, "AllDayEvent", BindingFlags.GetProperty);
                        // Timed items must truly overlap the range and have start < end, which
                        // drops zero-length items. All-day items are kept only when their
                        // unshifted start is on or before the range's start date under the
                        // day-start shift.
                        if ((!isAllDay && start <= to && end >= from && start < end) ||
                            (isAllDay && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            var subject = InvokeComMember(calendarItem, "Subject", BindingFlags.GetProperty).ToString();

                            var activity = getNewActivity();

                            var location = InvokeComMember(calendarItem, "Location", BindingFlags.GetProperty).ToString();
                            var sourceId = InvokeComMember(calendarItem, "EntryID", BindingFlags.GetProperty).ToString();
                            activity.SourceId = sourceId;
                            var body = InvokeComMember(calendarItem, "Body", BindingFlags.GetProperty).ToString();
                            var categories = InvokeComMember(calendarItem, "Categories", BindingFlags.GetProperty).ToString();

                            activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : "; " + location);
                            if (useCategories)
                            {
                                // Only the first listed category decides the group (see GetGroup).
                                activity.Group = outlookGroups.GetGroup(categories);
                            }
                            else
                            {
                                groupForDictionary = subject;
                                // The dictionary keys are lowercased, so "Standup" and "standup"
                                // share one group, which is named after the first spelling seen.
                                if (!dictionaryGroups.ContainsKey(groupForDictionary.ToLower()))
                                {
                                    var groupCategory = getNewGroup();
                                    groupCategory.DisplayName = groupForDictionary;
                                    groupCategory.DisplayKey = groupForDictionary;
                                    groupCategory.Color = RandomColorGenerator.GetRandomColor(groupForDictionary);
                                    groupCategory.SourceId = groupForDictionary;
                                    dictionaryGroups.Add(groupForDictionary.ToLower(),groupCategory);
                                }
                                activity.Group = dictionaryGroups[groupForDictionary.ToLower()];
                            }

                            // With body "Agenda" and location "Room 1", the tooltip becomes
                            // "Agenda" + newline + "Room 1". With a body and no location, it is
                            // the body alone.
                            var tooltip = string.IsNullOrEmpty(body) && string.IsNullOrEmpty(location)
                                ? ""
                                : body + (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(location)
                                    ? ""
                                    : Environment.NewLine + location);

                            // The plain tooltip text is the input to both description helpers; the
                            // final TooltipDescription is the helper's result.
                            activity.TooltipDescription = tooltip;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltip);
                            activity.TooltipDescription =
                                activity.DisplayName.GetPluginTooltipDescription(tooltip);

                            // All-day items span the whole requested range and are marked
                            // inactive.
                            if (isAllDay)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range: an event from 08:00 to
                                // 10:00 in a range from 09:00 to 17:00 becomes 09:00–10:00.
                                activity.StartTime = from > start ? from : start;
                                activity.EndTime = to < end ? to : end;
                            }

                            result.Add(activity);
                        }
                        // The current item is released before GetNext fetches the following one,
                        // so only one item is held at a time.
                        Marshal.ReleaseComObject(calendarItem);
                        calendarItem = InvokeComMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }

                    // The per-calendar COM objects are released in reverse order of acquisition.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(outlookCalendarItems);
                    Marshal.ReleaseComObject(folder);
                }

                Marshal.ReleaseComObject(namespaceMapi);
                return result.ToArray();
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Unlike GetEvents, this always creates an instance through the ProgID and does not try to
        /// attach first. It throws InvalidOperationException when the ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                {
                    throw new InvalidOperationException("Can't get type from Outlook.Application");
                }

                outlookApplication = Activator.CreateInstance(outlookType);
                var namespaceMapi = outlookApplication.GetType().InvokeMember("Session", BindingFlags.GetProperty, null,
                    outlookApplication, new object[] {});

                var folders = namespaceMapi.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null,
                    namespaceMapi, new object[] { });

                var result = new List<OutlookCalendarFolder>();
                // The scan starts at level 0 with an empty parent path; the top-level folders are
                // the stores.
                InsertFolder(result, "", folders, 0);
                Marshal.ReleaseComObject(namespaceMapi);
                Marshal.ReleaseComObject(folders);

                return result;
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Depth-first walk of one folder collection. Calendar folders are appended to result in
        /// the order met, each named by its path from the top level.
        /// </summary>
        private static void InsertFolder(List<OutlookCalendarFolder> result, string parentFolderName, object folders,
            int level)
        {
            var folder = folders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null,
                folders, new object[] { });

            while (folder != null)
            {
                try
                {
                    var folderType = folder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null,
                        folder, new object[] { });
                    var folderName = folder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null,
                        folder, new object[] { });
                    if ((int)folderType == 1)
                    {
                        // OlItemType.olAppointmentItem

                        var folderEntryID = folder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null,
                            folder, new object[] { });
                            result.Add(new OutlookCalendarFolder
                            {
                                Name = string.IsNullOrEmpty(parentFolderName) ? folderName.ToString() : parentFolderName + "\\" + (folderName==null ? null : folderName.ToString()),
                                Id = folderEntryID.ToString()
                            });
                    }

                    var subFolders = folder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null,
                        folder, new object[] { });

                    // The walk descends into every folder at levels 0 and 1, and deeper only into
                    // calendar folders. A calendar nested below a non-calendar folder at level 2
                    // or deeper is therefore not listed.
                    if ((int)folderType == 1 || level <= 1)
                    {
                        InsertFolder(result, string.IsNullOrEmpty(parentFolderName) ? folderName.ToString() : parentFolderName + "\\" + (folderName == null ? null: folderName.ToString()), subFolders, level + 1);
                    }
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception exception)
                {
                    // A failure on one folder is logged and that folder is skipped; the finally
                    // block still releases it and advances, so the scan goes on.
                    ApplicationLog.WriteError(exception);
                }
                finally
                {
                    Marshal.ReleaseComObject(folder);
                    folder = folders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null,
                        folders, new object[] { });
                }
            }
        }

        /// <summary>
        /// Late-bound call through reflection on the COM object; args are passed as-is, empty when
        /// none are given.
        /// </summary>
        private static object InvokeComMember(object target, string memberName, BindingFlags bindingFlags,
            params object[] args)
        {
            return target.GetType().InvokeMember(memberName, bindingFlags, null, target, args);
        }
    }
}
