/*
 * Shared constants for the channel plot UI. They cover the channel-count limit, vertical-width
 * default and bounds, default group and naming values, column, tab, menu, dialog and prompt text,
 * message format strings, drag-and-drop format names, and group-header colors packed as ARGB
 * integers. Being const and internal, each value is compiled into its uses within this assembly.
 */
namespace SydeFen.Draleren
{
  internal static class ChannelConstants
  {
    public const int MaxChannels = 90;
    /// <summary>
    /// The default of 320 lies inside the 150 to 4096 range set by the next two constants.
    /// </summary>
    public const float DefaultVerticalWidth = 320f;
    public const float MinVerticalWidth = 150f;
    public const float MaxVerticalWidth = 4096f;
    public const int AddrCacheIdsCountZero = 0;
    public const string DefaultGroupName = "DefaultGroup";
    public const string DefaultGroupDisplayName = "default";
    public const string ColumnIdHeader = "ID";
    public const string ColumnGroupHeader = "GroupName";
    public const string ColumnAddressHeader = "Address";
    public const string ColumnDescriptionHeader = "Description";
    public const string TabChannelsTitle = "Channels";
    public const string TabOrderTitle = "Group";
    public const string PlotPanelName = "plotPanel";
    public const string InstanceNameHistory = "history";
    public const string InstanceNameOnline = "online";
    public const string DefaultAddressPrefixLower = "M";
    public const string DefaultDescriptionPrefix = "Channel ";
    /// <summary>
    /// Equals DefaultAddressPrefixLower followed by 1.
    /// </summary>
    public const string DefaultAddressFallback = "M1";
    public const string UiFontFamily = "Segoe UI";
    // 컨텍스트 메뉴/UI 문자열
    public const string CtxAddGroup = "Add Group";
    public const string CtxRenameGroup = "Rename Group";
    public const string CtxDeleteGroup = "Delete Group";
    public const string CtxAssignToGroup = "Assign Selected To Group";
    public const string CtxNewGroup = "New Group";
    // 다이얼로그/프롬프트 타이틀
    public const string DialogAddGroupTitle = "Add Group";
    public const string DialogRenameGroupTitle = "Rename Group";
    public const string DialogNewGroupTitle = "New Group";
    public const string DialogDeleteGroupTitle = "Delete Group";
    // 프롬프트 기본 문구
    public const string PromptInputTitleDefault = "Input";
    public const string PromptNameLabel = "Name:";
    public const string PromptOk = "OK";
    public const string PromptCancel = "Cancel";
    public const string DialogGroupNamePlaceholder = "Group"; // 빈 입력 시 fallback
    // 메시지 형식
    public const string MsgCannotDeleteDefaultGroup = "{0} cannot be deleted.";
    /// <summary>
    /// Takes two arguments. string.Format(MsgDeleteGroupConfirmFormat, "Pumps", "default") gives
    /// "Delete group 'Pumps' and move its items to 'default'?"
    /// </summary>
    public const string MsgDeleteGroupConfirmFormat = "Delete group '{0}' and move its items to '{1}'?";
    public const string MsgCannotRenameDefaultGroup = "{0} cannot be renamed.";
    // Sentinel/header
    public const string GroupHeader = "__ORDER_GROUP_HEADER__";
    // Drag & drop
    public const string DragChannelIdFormat = "SydeFen.ChannelId";
    public const string DragChannelIdsFormat = "SydeFen.ChannelIds";
    // Colors (AARRGGBB)
    public const int ColorGroupHeaderBackArgb = unchecked((int)0xFFFFA500); // orange
    public const int ColorGroupHeaderForeArgb = unchecked((int)0xFF000000); // black
    public const int ColorGroupHeaderSelectedBackArgb = unchecked((int)0xFF4169E1); // royal blue
    public const int ColorGroupHeaderSelectedForeArgb = unchecked((int)0xFFFFFFFF); // white
    public const int ColorGroupHeaderPlotOnlyBackArgb = unchecked((int)0xFFB8860B); // dark goldenrod
    public const int ColorGroupHeaderPlotOnlyForeArgb = unchecked((int)0xFFFFFFFF); // white text
    public const int ColorWhiteArgb = unchecked((int)0xFFFFFFFF);
    public const int ColorBlackArgb = unchecked((int)0xFF000000);
  }
}
