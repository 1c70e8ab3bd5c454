#pragma warning disable 1591

namespace DaltaNex.App.DaltaNex_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders is null)
                {
                    _otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p;
                    p = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    _otherProviders.Add(p);
                    p = new global::CommunityToolkit.WinUI.Controls.SegmentedRns.CommunityToolkit_WinUI_Controls_Segmented_XamlTypeInfo.XamlMetaDataProvider();
                    _otherProviders.Add(p);
                    p = new global::CommunityToolkit.WinUI.Controls.SettingsControlsRns.CommunityToolkit_WinUI_Controls_SettingsControls_XamlTypeInfo.XamlMetaDataProvider();
                    _otherProviders.Add(p);
                }
                return _otherProviders;
            }
        }


        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType notConstructibleButInTypeInfo1 = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p in OtherProviders)
            {
                xamlType = p.GetXamlType(typeName);
                if (xamlType is not null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    notConstructibleButInTypeInfo1 = xamlType;
                }
            }
            return notConstructibleButInTypeInfo1;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType notConstructibleButInTypeInfo1 = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p in OtherProviders)
            {
                xamlType = p.GetXamlType(type);
                if (xamlType is not null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    notConstructibleButInTypeInfo1 = xamlType;
                }
            }
            return notConstructibleButInTypeInfo1;
        }


        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            return that.UseCompactResources;
        }

        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            that.UseCompactResources = (bool)Value;
        }

        private object get_1_Color_A(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.A;
        }

        private void set_1_Color_A(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.A = (byte)Value;
        }

        private object get_2_Color_R(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.R;
        }

        private void set_2_Color_R(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.R = (byte)Value;
        }

        private object get_3_Color_G(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.G;
        }

        private void set_3_Color_G(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.G = (byte)Value;
        }

        private object get_4_Color_B(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.B;
        }

        private void set_4_Color_B(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.B = (byte)Value;
        }

        private object get_5_CornerRadius_TopLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopLeft;
        }

        private void set_5_CornerRadius_TopLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopLeft = (double)Value;
        }

        private object get_6_CornerRadius_TopRight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopRight;
        }

        private void set_6_CornerRadius_TopRight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopRight = (double)Value;
        }

        private object get_7_CornerRadius_BottomRight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomRight;
        }

        private void set_7_CornerRadius_BottomRight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomRight = (double)Value;
        }

        private object get_8_CornerRadius_BottomLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomLeft;
        }

        private void set_8_CornerRadius_BottomLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomLeft = (double)Value;
        }

        private object get_9_Thickness_Left(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Left;
        }

        private void set_9_Thickness_Left(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Left = (double)Value;
        }

        private object get_10_Thickness_Top(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Top;
        }

        private void set_10_Thickness_Top(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Top = (double)Value;
        }

        private object get_11_Thickness_Right(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Right;
        }

        private void set_11_Thickness_Right(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Right = (double)Value;
        }

        private object get_12_Thickness_Bottom(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Bottom;
        }

        private void set_12_Thickness_Bottom(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Bottom = (double)Value;
        }

        private object get_13_AccountText_LineHeight(object instance)
        {
            return global::DaltaNex.App.Controls.Account.AccountText.GetLineHeight((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }

        private void set_13_AccountText_LineHeight(object instance, object Value)
        { 
            global::DaltaNex.App.Controls.Account.AccountText.SetLineHeight((global::Microsoft.UI.Xaml.DependencyObject)instance, (double)Value);
        }

        private object get_14_AccountInlineMessageView_Announces(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountInlineMessageView)instance;
            return that.Announces;
        }

        private void set_14_AccountInlineMessageView_Announces(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountInlineMessageView)instance;
            that.Announces = (bool)Value;
        }

        private object get_15_AccountInlineMessageView_AnnouncesProblems(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountInlineMessageView)instance;
            return that.AnnouncesProblems;
        }

        private void set_15_AccountInlineMessageView_AnnouncesProblems(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountInlineMessageView)instance;
            that.AnnouncesProblems = (bool)Value;
        }

        private object get_16_AccountMeterSegment_IsUsed(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountMeterSegment)instance;
            return that.IsUsed;
        }

        private void set_16_AccountMeterSegment_IsUsed(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountMeterSegment)instance;
            that.IsUsed = (bool)Value;
        }

        private void set_17_AccountMeterSegment_Radius(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountMeterSegment)instance;
            that.Radius = (double)Value;
        }

        private object get_18_Pill_Enabled(object instance)
        {
            return global::DaltaNex.App.Theme.Pill.GetEnabled((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }

        private void set_18_Pill_Enabled(object instance, object Value)
        { 
            global::DaltaNex.App.Theme.Pill.SetEnabled((global::Microsoft.UI.Xaml.DependencyObject)instance, (bool)Value);
        }

        private object get_19_Pill_Label(object instance)
        {
            return global::DaltaNex.App.Theme.Pill.GetLabel((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }

        private void set_19_Pill_Label(object instance, object Value)
        { 
            global::DaltaNex.App.Theme.Pill.SetLabel((global::Microsoft.UI.Xaml.DependencyObject)instance, (bool)Value);
        }

        private object get_20_Pill_Part(object instance)
        {
            return global::DaltaNex.App.Theme.Pill.GetPart((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }

        private void set_20_Pill_Part(object instance, object Value)
        { 
            global::DaltaNex.App.Theme.Pill.SetPart((global::Microsoft.UI.Xaml.DependencyObject)instance, (string)Value);
        }

        private object get_21_AccountNoticeView_Success(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountNoticeView)instance;
            return that.Success;
        }

        private void set_21_AccountNoticeView_Success(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountNoticeView)instance;
            that.Success = (bool)Value;
        }

        private object get_22_AccountSectionView_Body(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountSectionView)instance;
            return that.Body;
        }

        private void set_22_AccountSectionView_Body(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountSectionView)instance;
            that.Body = (global::Microsoft.UI.Xaml.UIElement)Value;
        }

        private object get_23_WrapPanel_HorizontalSpacing(object instance)
        {
            var that = (global::DaltaNex.App.Controls.WrapPanel)instance;
            return that.HorizontalSpacing;
        }

        private void set_23_WrapPanel_HorizontalSpacing(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.WrapPanel)instance;
            that.HorizontalSpacing = (double)Value;
        }

        private object get_24_WrapPanel_VerticalSpacing(object instance)
        {
            var that = (global::DaltaNex.App.Controls.WrapPanel)instance;
            return that.VerticalSpacing;
        }

        private void set_24_WrapPanel_VerticalSpacing(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.WrapPanel)instance;
            that.VerticalSpacing = (double)Value;
        }

        private object get_25_AccountUsageMeter_SegmentHeight(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            return that.SegmentHeight;
        }

        private void set_25_AccountUsageMeter_SegmentHeight(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            that.SegmentHeight = (double)Value;
        }

        private object get_26_AccountUsageMeter_Spacing(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            return that.Spacing;
        }

        private void set_26_AccountUsageMeter_Spacing(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            that.Spacing = (double)Value;
        }

        private object get_27_AccountUsageMeter_Used(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            return that.Used;
        }

        private void set_27_AccountUsageMeter_Used(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            that.Used = (int)Value;
        }

        private object get_28_AccountUsageMeter_Segments(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            return that.Segments;
        }

        private void set_28_AccountUsageMeter_Segments(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            that.Segments = (int)Value;
        }

        private object get_29_AccountUsageMeter_SegmentWidth(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            return that.SegmentWidth;
        }

        private void set_29_AccountUsageMeter_SegmentWidth(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountUsageMeter)instance;
            that.SegmentWidth = (double)Value;
        }

        private object get_30_ProgressRing_IsActive(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsActive;
        }

        private void set_30_ProgressRing_IsActive(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsActive = (bool)Value;
        }

        private object get_31_ProgressRing_IsIndeterminate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsIndeterminate;
        }

        private void set_31_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsIndeterminate = (bool)Value;
        }

        private object get_32_ProgressRing_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Maximum;
        }

        private void set_32_ProgressRing_Maximum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Maximum = (double)Value;
        }

        private object get_33_ProgressRing_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Minimum;
        }

        private void set_33_ProgressRing_Minimum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Minimum = (double)Value;
        }

        private object get_34_ProgressRing_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.TemplateSettings;
        }

        private object get_35_ProgressRing_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Value;
        }

        private void set_35_ProgressRing_Value(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Value = (double)Value;
        }

        private object get_36_AccountPopup_LoadPicture(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountPopup)instance;
            return that.LoadPicture;
        }

        private void set_36_AccountPopup_LoadPicture(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountPopup)instance;
            that.LoadPicture = (global::System.Func<string, global::System.Threading.Tasks.Task<string>>)Value;
        }

        private object get_37_AccountSidebarRow_LoadPicture(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountSidebarRow)instance;
            return that.LoadPicture;
        }

        private void set_37_AccountSidebarRow_LoadPicture(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountSidebarRow)instance;
            that.LoadPicture = (global::System.Func<string, global::System.Threading.Tasks.Task<string>>)Value;
        }

        private object get_38_AccountSidebarRow_IsSelected(object instance)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountSidebarRow)instance;
            return that.IsSelected;
        }

        private void set_38_AccountSidebarRow_IsSelected(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.Account.AccountSidebarRow)instance;
            that.IsSelected = (bool)Value;
        }

        private object get_39_CardTemplateSelector_Card(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardTemplateSelector)instance;
            return that.Card;
        }

        private void set_39_CardTemplateSelector_Card(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardTemplateSelector)instance;
            that.Card = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        private object get_40_CardTemplateSelector_Skeleton(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardTemplateSelector)instance;
            return that.Skeleton;
        }

        private void set_40_CardTemplateSelector_Skeleton(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardTemplateSelector)instance;
            that.Skeleton = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        private object get_41_ItemsRepeater_ItemTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.ItemTemplate;
        }

        private void set_41_ItemsRepeater_ItemTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.ItemTemplate = (object)Value;
        }

        private object get_42_ItemsRepeater_VerticalCacheLength(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.VerticalCacheLength;
        }

        private void set_42_ItemsRepeater_VerticalCacheLength(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.VerticalCacheLength = (double)Value;
        }

        private object get_43_ItemsRepeater_Layout(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.Layout;
        }

        private void set_43_ItemsRepeater_Layout(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.Layout = (global::Microsoft.UI.Xaml.Controls.Layout)Value;
        }

        private object get_44_ItemsRepeater_Background(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.Background;
        }

        private void set_44_ItemsRepeater_Background(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.Background = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_45_ItemsRepeater_HorizontalCacheLength(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.HorizontalCacheLength;
        }

        private void set_45_ItemsRepeater_HorizontalCacheLength(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.HorizontalCacheLength = (double)Value;
        }

        private object get_46_ItemsRepeater_ItemTransitionProvider(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.ItemTransitionProvider;
        }

        private void set_46_ItemsRepeater_ItemTransitionProvider(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.ItemTransitionProvider = (global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider)Value;
        }

        private object get_47_ItemsRepeater_ItemsSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.ItemsSource;
        }

        private void set_47_ItemsRepeater_ItemsSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            that.ItemsSource = (object)Value;
        }

        private object get_48_ItemsRepeater_ItemsSourceView(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
            return that.ItemsSourceView;
        }

        private object get_49_UniformGridLayout_ItemsStretch(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.ItemsStretch;
        }

        private void set_49_UniformGridLayout_ItemsStretch(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.ItemsStretch = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch)Value;
        }

        private object get_50_UniformGridLayout_MinColumnSpacing(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.MinColumnSpacing;
        }

        private void set_50_UniformGridLayout_MinColumnSpacing(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.MinColumnSpacing = (double)Value;
        }

        private object get_51_UniformGridLayout_MinItemHeight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.MinItemHeight;
        }

        private void set_51_UniformGridLayout_MinItemHeight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.MinItemHeight = (double)Value;
        }

        private object get_52_UniformGridLayout_MinItemWidth(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.MinItemWidth;
        }

        private void set_52_UniformGridLayout_MinItemWidth(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.MinItemWidth = (double)Value;
        }

        private object get_53_UniformGridLayout_MinRowSpacing(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.MinRowSpacing;
        }

        private void set_53_UniformGridLayout_MinRowSpacing(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.MinRowSpacing = (double)Value;
        }

        private object get_54_UniformGridLayout_ItemsJustification(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.ItemsJustification;
        }

        private void set_54_UniformGridLayout_ItemsJustification(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.ItemsJustification = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification)Value;
        }

        private object get_55_UniformGridLayout_MaximumRowsOrColumns(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.MaximumRowsOrColumns;
        }

        private void set_55_UniformGridLayout_MaximumRowsOrColumns(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.MaximumRowsOrColumns = (int)Value;
        }

        private object get_56_UniformGridLayout_Orientation(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            return that.Orientation;
        }

        private void set_56_UniformGridLayout_Orientation(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance;
            that.Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
        }

        private object get_57_Layout_IndexBasedLayoutOrientation(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Layout)instance;
            return that.IndexBasedLayoutOrientation;
        }

        private object get_58_CardGrid_Header(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.Header;
        }

        private void set_58_CardGrid_Header(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            that.Header = (object)Value;
        }

        private object get_59_CardGrid_ShowEndOfList(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.ShowEndOfList;
        }

        private void set_59_CardGrid_ShowEndOfList(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            that.ShowEndOfList = (bool)Value;
        }

        private object get_60_CardGrid_Feed(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.Feed;
        }

        private void set_60_CardGrid_Feed(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            that.Feed = (global::DaltaNex.Presentation.Discover.CardFeed)Value;
        }

        private object get_61_CardGrid_Message(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.Message;
        }

        private void set_61_CardGrid_Message(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            that.Message = (global::DaltaNex.Presentation.Discover.GridMessage)Value;
        }

        private object get_62_CardGrid_CardsVisible(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.CardsVisible;
        }

        private void set_62_CardGrid_CardsVisible(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            that.CardsVisible = (bool)Value;
        }

        private object get_63_CardGrid_ScrollHost(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.ScrollHost;
        }

        private object get_64_CardGrid_ElementsPrepared(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CardGrid)instance;
            return that.ElementsPrepared;
        }

        private object get_65_CoverArt_CoverUrl(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            return that.CoverUrl;
        }

        private void set_65_CoverArt_CoverUrl(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            that.CoverUrl = (string)Value;
        }

        private object get_66_CoverArt_Hue(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            return that.Hue;
        }

        private void set_66_CoverArt_Hue(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            that.Hue = (int)Value;
        }

        private object get_67_CoverArt_Radius(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            return that.Radius;
        }

        private void set_67_CoverArt_Radius(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            that.Radius = (double)Value;
        }

        private object get_68_CoverArt_DecodeWidth(object instance)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            return that.DecodeWidth;
        }

        private void set_68_CoverArt_DecodeWidth(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.CoverArt)instance;
            that.DecodeWidth = (int)Value;
        }

        private object get_69_ValueUnit_Unit(object instance)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            return that.Unit;
        }

        private void set_69_ValueUnit_Unit(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            that.Unit = (string)Value;
        }

        private object get_70_ValueUnit_UnitSize(object instance)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            return that.UnitSize;
        }

        private void set_70_ValueUnit_UnitSize(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            that.UnitSize = (double)Value;
        }

        private object get_71_ValueUnit_Value(object instance)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            return that.Value;
        }

        private void set_71_ValueUnit_Value(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            that.Value = (string)Value;
        }

        private object get_72_ValueUnit_ValueSize(object instance)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            return that.ValueSize;
        }

        private void set_72_ValueUnit_ValueSize(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.ValueUnit)instance;
            that.ValueSize = (double)Value;
        }

        private object get_73_GradientProgress_Value(object instance)
        {
            var that = (global::DaltaNex.App.Controls.GradientProgress)instance;
            return that.Value;
        }

        private void set_73_GradientProgress_Value(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.GradientProgress)instance;
            that.Value = (double)Value;
        }

        private object get_74_GradientProgress_IsPaused(object instance)
        {
            var that = (global::DaltaNex.App.Controls.GradientProgress)instance;
            return that.IsPaused;
        }

        private void set_74_GradientProgress_IsPaused(object instance, object Value)
        {
            var that = (global::DaltaNex.App.Controls.GradientProgress)instance;
            that.IsPaused = (bool)Value;
        }

        private object get_75_AcrylicBrush_TintColor(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintColor;
        }

        private void set_75_AcrylicBrush_TintColor(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintColor = (global::Windows.UI.Color)Value;
        }

        private object get_76_AcrylicBrush_TintLuminosityOpacity(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintLuminosityOpacity;
        }

        private void set_76_AcrylicBrush_TintLuminosityOpacity(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintLuminosityOpacity = (double?)Value;
        }

        private object get_77_AcrylicBrush_TintOpacity(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintOpacity;
        }

        private void set_77_AcrylicBrush_TintOpacity(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintOpacity = (double)Value;
        }

        private object get_78_AcrylicBrush_AlwaysUseFallback(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.AlwaysUseFallback;
        }

        private void set_78_AcrylicBrush_AlwaysUseFallback(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.AlwaysUseFallback = (bool)Value;
        }

        private object get_79_AcrylicBrush_TintTransitionDuration(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintTransitionDuration;
        }

        private void set_79_AcrylicBrush_TintTransitionDuration(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintTransitionDuration = (global::System.TimeSpan)Value;
        }

        private object get_80_PlayerOverlay_Media(object instance)
        {
            var that = (global::DaltaNex.App.Controls.PlayerOverlay)instance;
            return that.Media;
        }

        private object get_81_PlayerOverlay_PictureSize(object instance)
        {
            var that = (global::DaltaNex.App.Controls.PlayerOverlay)instance;
            return that.PictureSize;
        }

        private object get_82_PlayerOverlay_BarsShown(object instance)
        {
            var that = (global::DaltaNex.App.Controls.PlayerOverlay)instance;
            return that.BarsShown;
        }

        private object get_83_PlayerOverlay_CornerLayout(object instance)
        {
            var that = (global::DaltaNex.App.Controls.PlayerOverlay)instance;
            return that.CornerLayout;
        }

        private object get_84_PlayerOverlay_DecoderInUse(object instance)
        {
            var that = (global::DaltaNex.App.Controls.PlayerOverlay)instance;
            return that.DecoderInUse;
        }

        private object get_85_ProgressBar_IsIndeterminate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            return that.IsIndeterminate;
        }

        private void set_85_ProgressBar_IsIndeterminate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            that.IsIndeterminate = (bool)Value;
        }

        private object get_86_ProgressBar_ShowError(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            return that.ShowError;
        }

        private void set_86_ProgressBar_ShowError(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            that.ShowError = (bool)Value;
        }

    }
}
