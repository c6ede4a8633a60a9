#pragma warning disable 1591

namespace ZenbeRa.Windows.ZenbeRa_Windows_XamlTypeInfo
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal partial class XamlTypeInfoProvider
    {
        private string[] _typeNameTable;
        private global::System.Type[] _typeTable;

        private List<IXamlMetadataProvider> _otherProviders;

        private Dictionary<string, IXamlType> _xamlTypeCacheByName;
        private Dictionary<global::System.Type, IXamlType> _xamlTypeCacheByType;
        private Dictionary<string, IXamlMember> _xamlMembers;

        public IXamlType GetXamlTypeByType(global::System.Type type)
        {
            IXamlType xamlType;

            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType == null || ((xamlType as XamlUserType)?.IsReturnTypeStub == true && (xamlType as XamlUserType)?.IsLocalType == false))
                {
                    IXamlType foundXamlType = CheckOtherMetadataProvidersForType(type);
                    if (foundXamlType != null && (foundXamlType.IsConstructible || xamlType == null))
                        xamlType = foundXamlType;
                }

                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            IXamlType xamlType;

            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType == null || ((xamlType as XamlUserType)?.IsReturnTypeStub == true && (xamlType as XamlUserType)?.IsLocalType == false))
                {
                    IXamlType foundXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (foundXamlType != null && (foundXamlType.IsConstructible || xamlType == null))
                        xamlType = foundXamlType;
                }

                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }

            IXamlMember xamlMember;

            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }

                xamlMember = CreateXamlMember(longMemberName);

                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }

        private void InitTypeTables()
        {
            _typeNameTable = new string[90];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "ZenbeRa.Windows.Controls.MarkdownTextBlock";
            _typeNameTable[5] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[6] = "String";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Controls.NavigationView";
            _typeNameTable[8] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[9] = "Double";
            _typeNameTable[10] = "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";
            _typeNameTable[11] = "System.Enum";
            _typeNameTable[12] = "System.ValueType";
            _typeNameTable[13] = "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";
            _typeNameTable[14] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[15] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[16] = "Microsoft.UI.Xaml.Controls.AutoSuggestBox";
            _typeNameTable[17] = "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";
            _typeNameTable[18] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[19] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[20] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[21] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[22] = "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";
            _typeNameTable[23] = "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";
            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";
            _typeNameTable[26] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Controls.NavigationViewItemHeader";
            _typeNameTable[28] = "Microsoft.UI.Xaml.Controls.NavigationViewItemBase";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Controls.NavigationViewItem";
            _typeNameTable[30] = "Microsoft.UI.Xaml.Controls.IconElement";
            _typeNameTable[31] = "Microsoft.UI.Xaml.Controls.InfoBadge";
            _typeNameTable[32] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[33] = "ZenbeRa.Windows.MainWindow";
            _typeNameTable[34] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[35] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[36] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[38] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[40] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[41] = "System.Windows.Input.ICommand";
            _typeNameTable[42] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[43] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[44] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[45] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[46] = "ZenbeRa.Windows.Pages.BlocksPage";
            _typeNameTable[47] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[48] = "ZenbeRa.Windows.Pages.ChannelsPage";
            _typeNameTable[49] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[50] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[51] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[52] = "ZenbeRa.Windows.Pages.ChatPage";
            _typeNameTable[53] = "System.Collections.ObjectModel.ObservableCollection`1<ZenbeRa.Windows.Models.ChatMessageViewModel>";
            _typeNameTable[54] = "System.Collections.ObjectModel.Collection`1<ZenbeRa.Windows.Models.ChatMessageViewModel>";
            _typeNameTable[55] = "ZenbeRa.Windows.Models.ChatMessageViewModel";
            _typeNameTable[56] = "Int32";
            _typeNameTable[57] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[58] = "Microsoft.UI.Xaml.HorizontalAlignment";
            _typeNameTable[59] = "System.Collections.ObjectModel.ObservableCollection`1<ZenbeRa.Windows.Models.ToolCallViewModel>";
            _typeNameTable[60] = "System.Collections.ObjectModel.Collection`1<ZenbeRa.Windows.Models.ToolCallViewModel>";
            _typeNameTable[61] = "ZenbeRa.Windows.Models.ToolCallViewModel";
            _typeNameTable[62] = "Microsoft.UI.Xaml.Visibility";
            _typeNameTable[63] = "System.Collections.ObjectModel.ObservableCollection`1<ZenbeRa.Windows.Models.ChatSummaryViewModel>";
            _typeNameTable[64] = "System.Collections.ObjectModel.Collection`1<ZenbeRa.Windows.Models.ChatSummaryViewModel>";
            _typeNameTable[65] = "ZenbeRa.Windows.Models.ChatSummaryViewModel";
            _typeNameTable[66] = "ZenbeRa.Windows.Pages.ComingSoonPage";
            _typeNameTable[67] = "Microsoft.UI.Xaml.Controls.RadioButtons";
            _typeNameTable[68] = "ZenbeRa.Windows.Pages.CommunityPage";
            _typeNameTable[69] = "ZenbeRa.Windows.Pages.CronJobsPage";
            _typeNameTable[70] = "ZenbeRa.Windows.Pages.FlowsPage";
            _typeNameTable[71] = "ZenbeRa.Windows.Pages.LogsPage";
            _typeNameTable[72] = "ZenbeRa.Windows.Pages.MemoriesPage";
            _typeNameTable[73] = "ZenbeRa.Windows.Pages.PlaysPage";
            _typeNameTable[74] = "ZenbeRa.Windows.Pages.PromptLibraryPage";
            _typeNameTable[75] = "Microsoft.UI.Xaml.Controls.NumberBox";
            _typeNameTable[76] = "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";
            _typeNameTable[77] = "Windows.Globalization.NumberFormatting.INumberFormatter2";
            _typeNameTable[78] = "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";
            _typeNameTable[79] = "Microsoft.UI.Xaml.Media.SolidColorBrush";
            _typeNameTable[80] = "Microsoft.UI.Xaml.TextReadingOrder";
            _typeNameTable[81] = "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";
            _typeNameTable[82] = "ZenbeRa.Windows.Pages.ScriptsPage";
            _typeNameTable[83] = "ZenbeRa.Windows.Pages.SearchPage";
            _typeNameTable[84] = "ZenbeRa.Windows.Pages.SettingsPage";
            _typeNameTable[85] = "ZenbeRa.Windows.Pages.SetupPage";
            _typeNameTable[86] = "ZenbeRa.Windows.Pages.StatusPage";
            _typeNameTable[87] = "ZenbeRa.Windows.Pages.UsageDashboardPage";
            _typeNameTable[88] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[89] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            _typeTable = new global::System.Type[90];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::ZenbeRa.Windows.Controls.MarkdownTextBlock);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[6] = typeof(global::System.String);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[9] = typeof(global::System.Double);
            _typeTable[10] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[11] = typeof(global::System.Enum);
            _typeTable[12] = typeof(global::System.ValueType);
            _typeTable[13] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[14] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[16] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[23] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemHeader);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[33] = typeof(global::ZenbeRa.Windows.MainWindow);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[35] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[41] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[45] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[46] = typeof(global::ZenbeRa.Windows.Pages.BlocksPage);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[48] = typeof(global::ZenbeRa.Windows.Pages.ChannelsPage);
            _typeTable[49] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[51] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[52] = typeof(global::ZenbeRa.Windows.Pages.ChatPage);
            _typeTable[53] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::ZenbeRa.Windows.Models.ChatMessageViewModel>);
            _typeTable[54] = typeof(global::System.Collections.ObjectModel.Collection<global::ZenbeRa.Windows.Models.ChatMessageViewModel>);
            _typeTable[55] = typeof(global::ZenbeRa.Windows.Models.ChatMessageViewModel);
            _typeTable[56] = typeof(global::System.Int32);
            _typeTable[57] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[58] = typeof(global::Microsoft.UI.Xaml.HorizontalAlignment);
            _typeTable[59] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::ZenbeRa.Windows.Models.ToolCallViewModel>);
            _typeTable[60] = typeof(global::System.Collections.ObjectModel.Collection<global::ZenbeRa.Windows.Models.ToolCallViewModel>);
            _typeTable[61] = typeof(global::ZenbeRa.Windows.Models.ToolCallViewModel);
            _typeTable[62] = typeof(global::Microsoft.UI.Xaml.Visibility);
            _typeTable[63] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::ZenbeRa.Windows.Models.ChatSummaryViewModel>);
            _typeTable[64] = typeof(global::System.Collections.ObjectModel.Collection<global::ZenbeRa.Windows.Models.ChatSummaryViewModel>);
            _typeTable[65] = typeof(global::ZenbeRa.Windows.Models.ChatSummaryViewModel);
            _typeTable[66] = typeof(global::ZenbeRa.Windows.Pages.ComingSoonPage);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons);
            _typeTable[68] = typeof(global::ZenbeRa.Windows.Pages.CommunityPage);
            _typeTable[69] = typeof(global::ZenbeRa.Windows.Pages.CronJobsPage);
            _typeTable[70] = typeof(global::ZenbeRa.Windows.Pages.FlowsPage);
            _typeTable[71] = typeof(global::ZenbeRa.Windows.Pages.LogsPage);
            _typeTable[72] = typeof(global::ZenbeRa.Windows.Pages.MemoriesPage);
            _typeTable[73] = typeof(global::ZenbeRa.Windows.Pages.PlaysPage);
            _typeTable[74] = typeof(global::ZenbeRa.Windows.Pages.PromptLibraryPage);
            _typeTable[75] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[76] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[77] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[78] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[81] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[82] = typeof(global::ZenbeRa.Windows.Pages.ScriptsPage);
            _typeTable[83] = typeof(global::ZenbeRa.Windows.Pages.SearchPage);
            _typeTable[84] = typeof(global::ZenbeRa.Windows.Pages.SettingsPage);
            _typeTable[85] = typeof(global::ZenbeRa.Windows.Pages.SetupPage);
            _typeTable[86] = typeof(global::ZenbeRa.Windows.Pages.StatusPage);
            _typeTable[87] = typeof(global::ZenbeRa.Windows.Pages.UsageDashboardPage);
            _typeTable[88] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[89] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i = 0; i < _typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i = 0; i < _typeTable.Length; i++)
            {
                if (type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_4_MarkdownTextBlock() { return new global::ZenbeRa.Windows.Controls.MarkdownTextBlock(); }
        private object Activate_7_NavigationView() { return new global::Microsoft.UI.Xaml.Controls.NavigationView(); }
        private object Activate_25_NavigationViewTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings(); }
        private object Activate_27_NavigationViewItemHeader() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItemHeader(); }
        private object Activate_29_NavigationViewItem() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem(); }
        private object Activate_31_InfoBadge() { return new global::Microsoft.UI.Xaml.Controls.InfoBadge(); }
        private object Activate_33_MainWindow() { return new global::ZenbeRa.Windows.MainWindow(); }
        private object Activate_35_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
        private object Activate_38_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        private object Activate_43_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        private object Activate_44_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        private object Activate_46_BlocksPage() { return new global::ZenbeRa.Windows.Pages.BlocksPage(); }
        private object Activate_48_ChannelsPage() { return new global::ZenbeRa.Windows.Pages.ChannelsPage(); }
        private object Activate_49_Expander() { return new global::Microsoft.UI.Xaml.Controls.Expander(); }
        private object Activate_52_ChatPage() { return new global::ZenbeRa.Windows.Pages.ChatPage(); }
        private object Activate_53_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::ZenbeRa.Windows.Models.ChatMessageViewModel>(); }
        private object Activate_54_Collection() { return new global::System.Collections.ObjectModel.Collection<global::ZenbeRa.Windows.Models.ChatMessageViewModel>(); }
        private object Activate_59_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::ZenbeRa.Windows.Models.ToolCallViewModel>(); }
        private object Activate_60_Collection() { return new global::System.Collections.ObjectModel.Collection<global::ZenbeRa.Windows.Models.ToolCallViewModel>(); }
        private object Activate_63_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::ZenbeRa.Windows.Models.ChatSummaryViewModel>(); }
        private object Activate_64_Collection() { return new global::System.Collections.ObjectModel.Collection<global::ZenbeRa.Windows.Models.ChatSummaryViewModel>(); }
        private object Activate_65_ChatSummaryViewModel() { return new global::ZenbeRa.Windows.Models.ChatSummaryViewModel(); }
        private object Activate_66_ComingSoonPage() { return new global::ZenbeRa.Windows.Pages.ComingSoonPage(); }
        private object Activate_67_RadioButtons() { return new global::Microsoft.UI.Xaml.Controls.RadioButtons(); }
        private object Activate_68_CommunityPage() { return new global::ZenbeRa.Windows.Pages.CommunityPage(); }
        private object Activate_69_CronJobsPage() { return new global::ZenbeRa.Windows.Pages.CronJobsPage(); }
        private object Activate_70_FlowsPage() { return new global::ZenbeRa.Windows.Pages.FlowsPage(); }
        private object Activate_71_LogsPage() { return new global::ZenbeRa.Windows.Pages.LogsPage(); }
        private object Activate_72_MemoriesPage() { return new global::ZenbeRa.Windows.Pages.MemoriesPage(); }
        private object Activate_73_PlaysPage() { return new global::ZenbeRa.Windows.Pages.PlaysPage(); }
        private object Activate_74_PromptLibraryPage() { return new global::ZenbeRa.Windows.Pages.PromptLibraryPage(); }
        private object Activate_75_NumberBox() { return new global::Microsoft.UI.Xaml.Controls.NumberBox(); }
        private object Activate_82_ScriptsPage() { return new global::ZenbeRa.Windows.Pages.ScriptsPage(); }
        private object Activate_83_SearchPage() { return new global::ZenbeRa.Windows.Pages.SearchPage(); }
        private object Activate_84_SettingsPage() { return new global::ZenbeRa.Windows.Pages.SettingsPage(); }
        private object Activate_85_SetupPage() { return new global::ZenbeRa.Windows.Pages.SetupPage(); }
        private object Activate_86_StatusPage() { return new global::ZenbeRa.Windows.Pages.StatusPage(); }
        private object Activate_87_UsageDashboardPage() { return new global::ZenbeRa.Windows.Pages.UsageDashboardPage(); }
        private object Activate_88_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }
        private void StaticInitializer_0_XamlControlsResources() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle); }
        private void StaticInitializer_4_MarkdownTextBlock() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::ZenbeRa.Windows.Controls.MarkdownTextBlock).TypeHandle); }
        private void StaticInitializer_7_NavigationView() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationView).TypeHandle); }
        private void StaticInitializer_10_NavigationViewBackButtonVisible() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible).TypeHandle); }
        private void StaticInitializer_11_Enum() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle); }
        private void StaticInitializer_12_ValueType() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle); }
        private void StaticInitializer_13_NavigationViewPaneDisplayMode() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode).TypeHandle); }
        private void StaticInitializer_14_IList() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::System.Object>).TypeHandle); }
        private void StaticInitializer_17_NavigationViewDisplayMode() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode).TypeHandle); }
        private void StaticInitializer_22_NavigationViewOverflowLabelMode() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode).TypeHandle); }
        private void StaticInitializer_23_NavigationViewSelectionFollowsFocus() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus).TypeHandle); }
        private void StaticInitializer_24_NavigationViewShoulderNavigationEnabled() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled).TypeHandle); }
        private void StaticInitializer_25_NavigationViewTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings).TypeHandle); }
        private void StaticInitializer_27_NavigationViewItemHeader() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemHeader).TypeHandle); }
        private void StaticInitializer_28_NavigationViewItemBase() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase).TypeHandle); }
        private void StaticInitializer_29_NavigationViewItem() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem).TypeHandle); }
        private void StaticInitializer_31_InfoBadge() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge).TypeHandle); }
        private void StaticInitializer_33_MainWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::ZenbeRa.Windows.MainWindow).TypeHandle); }
        private void StaticInitializer_35_ProgressBar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle); }
        private void StaticInitializer_37_ProgressBarTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle); }
        private void StaticInitializer_38_InfoBar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle); }
        private void StaticInitializer_39_InfoBarSeverity() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle); }
        private void StaticInitializer_41_ICommand() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle); }
    }
}
