/*
 * Holds the groups of one import: category groups plus a single replaceable default group for the
 * calendar being read. It resolves an item's comma-separated category string to a group by the
 * first category name, and maps a category color index to a color value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// The default group is kept both in this field and inside the list itself, so lookups can
        /// also match it by name.
        /// </summary>
        private Group _defaultGroup;

        public Group DefaultGroup
        {
            get { return _defaultGroup; }
        }

        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call _defaultGroup is null and nothing is removed. Afterwards the
            // previous default leaves the list, so the list holds at most one default at a time,
            // added last.
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);

            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Indexes 0 through 25 each return a fixed RGB color; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(166, 166, 166);
                case 1:
                    return ColorHelper.RgbValuesToColor(231, 231, 231);
                case 2:
                    return ColorHelper.RgbValuesToColor(237, 134, 134);
                case 3:
                    return ColorHelper.RgbValuesToColor(216, 83, 83);
                case 4:
                    return ColorHelper.RgbValuesToColor(232, 123, 67);
                case 5:
                    return ColorHelper.RgbValuesToColor(255, 136, 0);
                case 6:
                    return ColorHelper.RgbValuesToColor(186, 123, 44);
                case 7:
                    return ColorHelper.RgbValuesToColor(255, 249, 95);
                case 8:
                    return ColorHelper.RgbValuesToColor(231, 231, 231);
                case 9:
                    return ColorHelper.RgbValuesToColor(203, 247, 176);
                case 10:
                    return ColorHelper.RgbValuesToColor(93, 210, 93);
                case 11:
                    return ColorHelper.RgbValuesToColor(93, 175, 123);
                case 12:
                    return ColorHelper.RgbValuesToColor(70, 106, 238);
                case 13:
                    return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 14:
                    return ColorHelper.RgbValuesToColor(105, 105, 105);
                case 15:
                    return ColorHelper.RgbValuesToColor(106, 106, 106);
                case 16:
                    return ColorHelper.RgbValuesToColor(178, 178, 254);
                case 17:
                    return ColorHelper.RgbValuesToColor(204, 247, 247);
                case 18:
                    return ColorHelper.RgbValuesToColor(125, 236, 236);
                case 19:
                    return ColorHelper.RgbValuesToColor(92, 255, 255);
                case 20:
                    return ColorHelper.RgbValuesToColor(214, 163, 255);
                case 21:
                    return ColorHelper.RgbValuesToColor(141, 184, 216);
                case 22:
                    return ColorHelper.RgbValuesToColor(148, 148, 200);
                case 23:
                    return ColorHelper.RgbValuesToColor(156, 156, 156);
                case 24:
                    return ColorHelper.RgbValuesToColor(160, 160, 255);
                case 25:
                    return ColorHelper.RgbValuesToColor(162, 247, 247);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Throws until SetDefaultGroup has been called. For "Work, Travel" the lookup uses "Work"
        /// and compares it case-sensitively and exactly with DisplayName. Category groups come
        /// before the default in the list, so they win a name tie. If nothing matches, the default
        /// group is returned.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("DefaultGroup is not set!");

            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;
            var categoryName = categories.Split(',').First().Trim();
            return this.FirstOrDefault(group => group.DisplayName == categoryName) ?? DefaultGroup;
        }
    }
}
