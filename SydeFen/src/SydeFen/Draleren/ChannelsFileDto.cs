using System.Collections.Generic;

namespace SydeFen.Draleren
{
    /// <summary>Root of the channel-layout XML (channels.online.xml and its history twin).</summary>
    public class ChannelsFileDto
    {
        /// <summary>
        /// Every list starts empty rather than null, so a newly created file object can be read and
        /// appended to without null checks.
        /// </summary>
        public List<ChannelConfigDto> Channels { get; set; } = new List<ChannelConfigDto>();
        public List<int> Order { get; set; } = new List<int>();
        public List<int> PlotOrder { get; set; } = new List<int>();
        public List<int> VerticalPlotOrder { get; set; } = new List<int>();
        public List<string> GroupOrder { get; set; } = new List<string>();
        public List<string> GroupNames { get; set; } = new List<string>();
        public List<string> CollapsedGroups { get; set; } = new List<string>();
        public string PlotOnlyGroupName { get; set; }
        public int PlotOrientation { get; set; }
        public int VerticalTimeDirection { get; set; }
        public int SplitterDistance { get; set; }
        public bool Panel1Collapsed { get; set; }
        public List<string> ChannelsColumnHeaderNames { get; set; } = new List<string>();
        public List<string> OrderColumnHeaderNames { get; set; } = new List<string>();
        public List<int> ChannelsColumnWidths { get; set; } = new List<int>();
        public List<int> OrderColumnWidths { get; set; } = new List<int>();
    }

    /// <summary>One channel; its position in ChannelsFileDto.Channels + 1 is the channel id.</summary>
    public class ChannelConfigDto
    {
        public string PlcAddress { get; set; }
        public string Description { get; set; }
        public string GroupName { get; set; }
        public string ViewMode { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// A new channel starts with weight 1 and vertical width 320. ChannelMeta uses the same
        /// starting values, so a channel nobody has adjusted looks the same in either form.
        /// </summary>
        public float HeightWeight { get; set; } = 1f;
        public float VerticalWidth { get; set; } = 320f;
    }

    /// <summary>The in-memory state of one of the 90 channels.</summary>
    public class ChannelMeta
    {
        public int Id { get; set; }
        public string PlcAddress { get; set; }
        public string Description { get; set; }
        public string GroupName { get; set; }
        public ViewMode Mode { get; set; }
        /// <summary>
        /// This holds the wanted active state, which the file stores as Active.
        /// </summary>
        public bool DesiredActive { get; set; }
        public float HeightWeight { get; set; } = 1f;
        public float VerticalWidth { get; set; } = 320f;
    }
}
