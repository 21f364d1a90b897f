/*
 * Holds a device filter: a list of 16-bit tokens, whether they match device class or device ID,
 * and whether matches are included or excluded. A new filter includes by device ID with no tokens.
 */
using System.Collections.Generic;

namespace Fenlerio.IO
{
    public class EnumFilter
    {
        public FilterTargetEnum FilterTarget;
        public FilterActionEnum FilterAction;
        public List<ushort> Tokens;

        public EnumFilter()
        {
            Tokens = new List<ushort>();
            FilterTarget = FilterTargetEnum.FilterByDeviceId;
            FilterAction = FilterActionEnum.IncludeDevs;
        }

        public enum FilterActionEnum
        {
            IncludeDevs = 0,
            ExcludeDevs
        }

        public enum FilterTargetEnum
        {
            FilterByDeviceClass = 0,
            FilterByDeviceId
        }
    }
}
