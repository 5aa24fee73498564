using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl : UserControl
    {
        // ═══════════════════════════════════════════════════════════════
        // Selection
        // ═══════════════════════════════════════════════════════════════

        private void SelectCapability(DesignCapability cap)
        {
            // Every panel below is rewritten on each call, so selecting the same capability again
            // resets inputs, counters and the template selection rather than keeping them.
            _selectedCap = cap;
            _design.SelectedCapabilityId = cap.Id;
            _design.ShowingHistory = false;

            // The activity banner takes over the whole right pane. The standard
            // image / video / audio columns are hidden so the user isn't asked
            // for an input image they don't need.
            if (cap.Id == "activity_banner")
            {
                // The banner control is built once and reused, so its own state survives leaving
                // and coming back to the activity banner.
                if (ActivityBannerHost.Content == null)
                {
                    ActivityBannerHost.Content = new ActivityBannerControl(_design);
                }
                ActivityBannerHost.Visibility = Visibility.Visible;
                SetStandardColumnsVisible(false);
                RefreshCardSelection(cap);
                // Returning here skips all the standard panel, counter and template setup below;
                // only the card highlight is refreshed.
                return;
            }
            else
            {
                ActivityBannerHost.Visibility = Visibility.Collapsed;
                SetStandardColumnsVisible(true);
            }

            bool isVideo = cap.IsVideoCapability;
            bool isMusic = cap.IsMusicCapability;
            bool isAudio = cap.IsAudioCapability;
            bool isCharacterCustomization = cap.Id == "character_customization";

            // Input panels visibility
            Image1Panel.Visibility = cap.NeedsImage1 && !isMusic && !isAudio ? Visibility.Visible : Visibility.Collapsed;
            // This is only the first pass at Image1 and Image2 visibility; the video-reference,
            // style-garment, face-swap and visual-merchandising blocks further down may override
            // it, so later blocks win.
            Image2Panel.Visibility = cap.NeedsImage2 && !isMusic && !isAudio ? Visibility.Visible : Visibility.Collapsed;

            // Video reference panel (图生视频) — replaces Image1Panel for video image-ref modes
            bool showVideoRef = isVideo && cap.NeedsImage1 && cap.Id != "video_decompose";
            // video_decompose needs an image but keeps the plain Image1 box, because it is
            // excluded here.
            VideoRefPanel.Visibility = showVideoRef ? Visibility.Visible : Visibility.Collapsed;
            if (showVideoRef)
            {
                // Hide the static Image1/2 panels — video uses a separate panel
                // for multi-image upload.
                Image1Panel.Visibility = Visibility.Collapsed;
                Image2Panel.Visibility = Visibility.Collapsed;
                ClearVideoRefImages();
            }

            // AI prompt / 增加风格 / face-swap / video / music panels
            PromptPanel.Visibility = cap.NeedsPrompt || cap.Id is "virtual_tryon" or "color_change" or "character_customization"
                ? Visibility.Visible : Visibility.Collapsed;
            StyleGarmentPanel.Visibility = cap.Id is "virtual_tryon" or "local_restyle" or "text_to_image"
                or "poster_design" or "garment_extraction" or "listing_images" or "product_detail_page"
                ? Visibility.Visible : Visibility.Collapsed;
            // This reads the visibility that was just assigned above, so it must stay after that
            // assignment; face_swap later collapses the panel again.
            if (StyleGarmentPanel.Visibility == Visibility.Visible)
            {
                // 一键出8张详情页 sends a fixed 3-garment flow, so cap the
                // editor at 3 there; every other style-design tool keeps 4.
                _styleMaxGarments = cap.Id is "listing_images" or "product_detail_page" ? 3 : 4;
                // These tools show a category picker above the drop zone.
                _showsStyleCategory = cap.Id is "virtual_tryon" or "garment_extraction";

                // Virtual try-on hides 图片2; every tool but local restyle
                // hides 图片1. Hide the surplus box BEFORE clearing.
                if (cap.Id == "virtual_tryon") Image2Panel.Visibility = Visibility.Collapsed;
                else if (cap.Id != "local_restyle") Image1Panel.Visibility = Visibility.Collapsed;

                // Clearing after the limit is set keeps the garment counter consistent with the
                // new 3 or 4 maximum.
                ClearStyleGarments();
                // Tool-aware header + pill text (poster → 素材图 / 上传素材图)
                StyleGarmentHeaderLabel.Text = cap.Id switch
                {
                    "poster_design" => "素材图（可选）",
                    "local_restyle" or "text_to_image" => "参考图（可选）",
                    _ => "款式图 *",
                };
                // These optional controls are null-checked because the method can run before every
                // named element exists.
                if (StyleGarmentPillText != null)
                {
                    StyleGarmentPillText.Text = cap.Id switch
                    {
                        "poster_design" => "上传素材图",
                        "text_to_image" => "上传参考图",
                        _ => "上传款式图",
                    };
                }
            }
            else
            {
                // This flag is reset here so a category picker from virtual try-on or garment
                // extraction does not carry over to another tool.
                _showsStyleCategory = false;
            }

            bool faceSwap = cap.Id == "face_swap";
            bool virtualTryon = cap.Id == "virtual_tryon";
            SwapModePanel.Visibility = faceSwap ? Visibility.Visible : Visibility.Collapsed;
            SourcePanel.Visibility = faceSwap ? Visibility.Visible : Visibility.Collapsed;
            TryonContentSegmentPanel.Visibility = virtualTryon ? Visibility.Visible : Visibility.Collapsed;

            // Face swap runs after the generic panel logic and forces its own layout: one model
            // image box, no style-garment panel, and the face_only mode.
            if (faceSwap)
            {
                // single 模特图 box
                Image1Panel.Visibility = Visibility.Visible;
                Image1Label.Text = "模特图 *";
                Image2Panel.Visibility = Visibility.Collapsed;
                // StyleGarmentPanel is never visible for face_swap to begin with; this assignment
                // only keeps the rule explicit.
                StyleGarmentPanel.Visibility = Visibility.Collapsed; // replaced by SourcePanel
                _swapMode = "face_only";
                if (SwapModeFaceOnly != null) SwapModeFaceOnly.IsChecked = true;
                ClearSources();   // reset optional face-source slots every entry
                ClearAccessories();
            }
            if (virtualTryon)
            {
                // virtual try-on: start on the garment segment
                _tryonAccessoryMode = false;
                if (TryonModeGarment != null) TryonModeGarment.IsChecked = true;
                if (AccessoryHeaderLabel != null) AccessoryHeaderLabel.Text = "配饰（可选）";
                ClearAccessories();
            }
            // For virtual try-on, _tryonAccessoryMode was just set to false, so entering try-on
            // always starts with the accessory panel hidden.
            AccessoryPanel.Visibility = (faceSwap || (virtualTryon && _tryonAccessoryMode)) ? Visibility.Visible : Visibility.Collapsed;

            // Design image capabilities read the goods libraries, gated by the
            // `design_goods_selector` flag and limited to the 企划设计 and
            // 商品图生产 groups.
            bool designLib = _featureConfig.IsEnabled("design_goods_selector")
                && cap.GroupName is "企划设计" or "商品图生产";
            // designLib parses as flag && (group is one of the two), because the "is ... or ..."
            // pattern binds tighter than &&.
            bool goodsSelector = _featureConfig.IsEnabled("design_goods_selector");
            // Pattern "or" binds tighter than &&, so this reads (Id in list) && (designLib ||
            // inpaint-with-flag). image_inpaint is the only tool here that shows the picker
            // outside the two design groups.
            BtnImage1GoodsLibrary.Visibility =
                cap.Id is "fashion_sketch" or "image_inpaint" or "local_restyle" or "studio_photography"
                or "ip_image_generation" or "accessory_design" or "change_pose"
                && (designLib || (cap.Id == "image_inpaint" && goodsSelector))
                    ? Visibility.Visible : Visibility.Collapsed;
            // accessory_design needs only the global flag, while ip_image_generation and
            // fashion_with_print also require the design-group check.
            BtnImage2GoodsLibrary.Visibility =
                cap.Id == "accessory_design" && goodsSelector
                || (cap.Id is "ip_image_generation" or "fashion_with_print" && designLib)
                    ? Visibility.Visible : Visibility.Collapsed;

            // Try-on: model pool picker
            BtnModelLibrary.Visibility = cap.Id == "virtual_tryon" && designLib
                ? Visibility.Visible : Visibility.Collapsed;
            // Image-selection dialog for the style garments
            BtnStyleGoodsLibrary.Visibility =
                StyleGarmentPanel.Visibility == Visibility.Visible && designLib
                    ? Visibility.Visible : Visibility.Collapsed;
            // 视觉陈设: VM picker
            BtnVmGoodsLibrary.Visibility = cap.Id == "visual_merchandising" && designLib
                ? Visibility.Visible : Visibility.Collapsed;

            // Image-input slot labels per capability
            Image1Label.Text = cap.Id switch
            {
                "fashion_with_fabric" or "fashion_with_print" => "款式图 *",
                "pattern_extraction" => "款式图 *",
                "material_transfer" => "上传款式图 *",
                "local_restyle" => "上传款式图 *",
                "ip_image_generation" => "上传IP图 *",
                "accessory_design" => "上传设计图 *",
                "sketch_to_garment" => "线稿图 *",
                "virtual_tryon" => "模特图 *",
                "face_swap" => "模特图 *",
                "change_background" or "change_pose" or "color_change" => "商品图 *",
                "image_inpaint" or "listing_images" => "款式图 *",
                "product_detail_page" => "商品图 *",                            // 一键出8张详情页
                "studio_photography" => "款式图 *",
                "white_background" or "product_retouch" => "商品图 *",
                "fashion_sketch" => "上传图片 *",
                "xiaohongshu_set" => "上传图片 *",                               // 仅 1 张
                "background_removal" or "image_outpainting" or "image_enhance"
                    or "ai_eraser" => "上传参考图 *",                            // 图片编辑
                "smart_resize" or "image_superres" => "上传图片 *",              // 图片编辑
                "video_from_video" or "video_ad" => "参考图1 *",                 // 多参考图
                "video_edit_repaint" or "video_remake" => "新主体/参考图 *",     // 视频风格重绘
                _ => isVideo ? "产品图 *" : "图片1 *",
            };
            // Image1Label is assigned again in the face_swap and change_pose blocks; the
            // change_pose override below replaces this mapping.
            Image2Label.Text = cap.Id switch
            {
                "fashion_with_fabric" => "面料 *",
                "fashion_with_print" => "印花 *",
                "virtual_tryon" => "服装图 *",
                "face_swap" => "目标人脸 *",
                "ip_image_generation" => "参考图（可选）",
                "accessory_design" => "材质参考图（可选）",
                _ => "参考图 *",
            };

            // Video input panels
            VideoFilePanel.Visibility = cap.NeedsVideo ? Visibility.Visible : Visibility.Collapsed;
            // Music handles its audio box separately: the cover tool turns it back on right below.
            AudioFilePanel.Visibility = (cap.NeedsAudio && !isMusic) ? Visibility.Visible : Visibility.Collapsed;
            MusicLyricsPanel.Visibility = isMusic ? Visibility.Visible : Visibility.Collapsed;
            // Music tab radio group (文本描述音乐 / 翻唱) — only shown for music capabilities.
            MusicTabPanel.Visibility = isMusic ? Visibility.Visible : Visibility.Collapsed;
            if (isMusic)
            {
                MusicTabFromText.IsChecked = cap.Id == "music_from_text";
                MusicTabCover.IsChecked = cap.Id == "music_cover";
            }

            // 翻唱 reference-audio label: cover-only requirements.
            if (isMusic && cap.Id == "music_cover")
            {
                AudioFilePanel.Visibility = Visibility.Visible;
                // The label is found by walking the layout (first DockPanel, then its first
                // TextBlock). If that XAML structure changes, the lookup silently finds nothing
                // and the text is left unchanged.
                if (AudioFilePanel.Children.OfType<DockPanel>().FirstOrDefault()
                        ?.Children.OfType<TextBlock>().FirstOrDefault() is { } audioLabel)
                    audioLabel.Text = "参考音频 *（6 秒–6 分钟，< 50MB，mp3/wav/flac）";
            }

            if (isMusic)
            {
                bool isCover = cap.Id == "music_cover";
                PromptSectionLabel.Text = isCover ? "翻唱风格描述 *" : "音乐风格描述 *";
                // This overrides the PromptPanel visibility set earlier, which was based on
                // NeedsPrompt.
                PromptPanel.Visibility = Visibility.Visible;   // always show, even though cap.NeedsPrompt=false

                // Reset 歌词创作 toggle & clear lyrics whenever a music capability is entered.
                ChkMusicLyricsEnabled.IsChecked = false;
                ChkMusicLyricsEnabled.Content = isCover ? "自定义歌词" : "歌词创作";
                MusicLyricsHelpIcon.ToolTip = isCover
                    ? "可按您填写的歌词进行翻唱；不填则自动识别原曲歌词"
                    : "默认为纯音乐模式，开启歌词创作，将生成带人声歌词音乐";
                MusicLyricsPlaceholder.Text = isCover
                    ? "请输入新的歌词，如不填写则按原歌词"
                    : "输入歌词内容，建议使用分段标记：[verse]第一段歌词...[chorus]副歌歌词...";
                BtnSmartLyrics.Visibility = isCover ? Visibility.Collapsed : Visibility.Visible;
                MusicLyricsError.Visibility = Visibility.Collapsed;
                MusicLyricsBox.Clear();
                MusicLyricsInputPanel.Visibility = Visibility.Collapsed;
                // The counter is refreshed after the lyrics box is cleared, so it shows 0.
                UpdateMusicLyricsCounter();
            }
            else
            {
                // Manual text description label and optimize-button text
                bool manualDescription = cap.Id is "visual_merchandising" or "studio_photography";
                if (manualDescription)
                {
                    PromptSectionLabel.Text = "输入文本描述";
                    if (BtnOptimizePromptText != null) BtnOptimizePromptText.Text = "AI修改";
                }
                else
                {
                    PromptSectionLabel.Text = "文本描述";
                    if (BtnOptimizePromptText != null) BtnOptimizePromptText.Text = "AI 优化";
                }
            }

            // View picker for design capabilities (企划设计 / 商品图生产).
            PickerButtonsPanel.Visibility = cap.GroupName is "企划设计" or "商品图生产"
                && StyleGarmentPanel.Visibility != Visibility.Visible
                && cap.Id is not ("change_pose" or "fashion_sketch" or "image_inpaint"
                    or "studio_photography" or "ip_image_generation" or "accessory_design")
                && _featureConfig.IsEnabled("design_goods_selector")
                    ? Visibility.Visible : Visibility.Collapsed;
            PickerButtonsPanel2.Visibility = Visibility.Collapsed;   // 图文套餐保留，暂无功能点

            // AI prompt optimization button (跳过音乐)
            bool showOptimize = cap.NeedsPrompt || cap.Id == "virtual_tryon" || cap.Id == "color_change";
            BtnOptimizePrompt.Visibility = (showOptimize && !cap.IsMusicCapability) ? Visibility.Visible : Visibility.Collapsed;
            // The optimize button's enabled state tracks the prompt text that carries over,
            // because PromptBox itself is not cleared on a switch.
            BtnOptimizePrompt.IsEnabled = !string.IsNullOrWhiteSpace(PromptBox.Text);

            // Tool-specific option panels
            bool isPatternExtraction = cap.Id == "pattern_extraction";
            bool isBg = cap.Id == "background_removal";
            bool hasSlider = cap.Id is "four_way_repeat" or "image_outpainting" or "fashion_with_print";
            bool isColorChange = cap.Id == "color_change";
            bool isMaskCapability = cap.Id is "image_inpaint" or "video_edit_repaint";
            bool isCameraAngle = cap.Id == "multi_angle_views";
            bool isMultiView = cap.Id == "studio_photography";
            GarmentTypePanel.Visibility = Visibility.Collapsed;
            ExtractionModePanel.Visibility = isPatternExtraction ? Visibility.Visible : Visibility.Collapsed;
            SmartCutoutPanel.Visibility = isBg ? Visibility.Visible : Visibility.Collapsed;
            SliderPanel.Visibility = hasSlider ? Visibility.Visible : Visibility.Collapsed;
            CameraAnglePicker.Visibility = isCameraAngle ? Visibility.Visible : Visibility.Collapsed;
            // The pickers are reset only when shown, so hidden pickers keep their last state until
            // their tool is entered again.
            if (isCameraAngle) CameraAnglePicker.Reset();
            MultiViewPicker.Visibility = isMultiView ? Visibility.Visible : Visibility.Collapsed;
            if (isMultiView) MultiViewPicker.Reset();
            ColorChangePanel.Visibility = isColorChange ? Visibility.Visible : Visibility.Collapsed;
            InpaintMaskPanel.Visibility = isMaskCapability ? Visibility.Visible : Visibility.Collapsed;
            InpaintRefPanel.Visibility = isMaskCapability ? Visibility.Visible : Visibility.Collapsed;
            // The 参考画面 slot reads the 商品图 library through the same
            // goods-selector gate as the image pickers.
            BtnInpaintRefGoodsLibrary.Visibility = isMaskCapability && goodsSelector
                ? Visibility.Visible : Visibility.Collapsed;
            // Entering the inpaint/remix tool resets its mask + reference canvases.
            if (isMaskCapability)
            {
                MaskInkCanvas.Strokes.Clear();
                // The mask image is regenerated after the strokes are cleared so the preview does
                // not show the previous mask.
                UpdateMaskCanvasImage();
                _inpaintRefJpeg = null;
                InpaintRefPreview.Source = null;
                InpaintRefPreviewZone.Visibility = Visibility.Collapsed;
                InpaintRefPlaceholder.Visibility = Visibility.Visible;
                UpdateInpaintRefCount();
            }
            PopulateGenSettings(cap);
            bool isSuperres = cap.Id == "image_superres";
            SuperresPanel.Visibility = isSuperres ? Visibility.Visible : Visibility.Collapsed;
            SyncProductDetailPanel(cap);
            if (isSuperres) ScheduleSuperresEstimate();

            // Video parameter panel
            VideoParamPanel.Visibility = isVideo ? Visibility.Visible : Visibility.Collapsed;

            // Generation count panel: multi-design capabilities only.
            // 图生视频 is single-shot: not in 生成数量.
            bool showCount = cap.Id is "change_background" or "sketch_to_garment"
                or "material_transfer" or "visual_merchandising" or "fashion_with_print"
                or "local_restyle" or "ip_image_generation" or "accessory_design"
                or "character_customization";
            CountPanel.Visibility = showCount ? Visibility.Visible : Visibility.Collapsed;
            // The count selection defaults to index 1 for these four tools and 0 for all others.
            // It is redrawn only when the index changes, to avoid extra visual updates.
            int newCountIndex = cap.Id is "visual_merchandising" or "material_transfer"
                or "ip_image_generation" or "accessory_design" ? 1 : 0;
            if (_countIndex != newCountIndex)
            {
                _countIndex = newCountIndex;
                RefreshCountVisual();
                RefreshCountThumb(false);
            }

            // 补充图片 (ref_image)
            bool referenceImageTool = cap.Id is not ("background_removal" or "garment_extraction"
                or "pattern_extraction" or "studio_photography" or "image_inpaint" or "image_enhance"
                or "local_restyle" or "text_to_image" or "poster_design" or "multi_angle_views"
                or "image_outpainting" or "sketch_to_garment" or "change_pose" or "white_background"
                or "product_retouch" or "ai_eraser" or "smart_resize" or "image_superres"
                or "listing_images" or "character_customization")
                && !cap.NeedsImage2 && !isVideo && !isMusic && !isAudio;
            ReferenceImagePanel.Visibility = referenceImageTool ? Visibility.Visible : Visibility.Collapsed;
            if (referenceImageTool)
            {
                var (label, pill) = cap.Id switch
                {
                    "change_background" => ("背景图（可选）", "上传背景图"),
                    "visual_merchandising" => ("陈列参考图", "上传参考图"),
                    "material_transfer" => ("上传参考材质（可选）", "上传参考图"),
                    "color_change" => ("参考图 *", "上传参考图"),
                    _ => ("参考图（可选）", "上传参考图"),
                };
                RefImageLabel.Text = label;
                RefImagePillText.Text = pill;
            }
            // This runs for every capability, including ones where ReferenceImagePanel is hidden,
            // so a stale supplement image is never sent.
            ClearReferenceImage();   // reset regardless of tool

            // Visual-merchandising multi-box editor (hides 图片1 too).
            bool vmGarments = cap.Id == "visual_merchandising";
            VmGarmentPanel.Visibility = vmGarments ? Visibility.Visible : Visibility.Collapsed;
            if (vmGarments)
            {
                Image1Panel.Visibility = Visibility.Collapsed;
                Image2Panel.Visibility = Visibility.Collapsed;   // 陈设改为多款式图
                ClearVmGarments();
            }

            // Lexicon picker visibility and seed load (first entry per
            // capability only — re-runs of SelectCapability for the same
            // cap don't clobber user edits).
            bool hasLexicon = HasLexicon(cap.Id);
            // A lexicon is seeded only the first time for a capability, as tracked by
            // _lexiconLoadedForCap. Selecting the same capability again keeps the user's edits.
            if (hasLexicon && _lexiconLoadedForCap != cap.Id)
            {
                LoadVmLexiconCustom(cap.Id);
            }
            BtnVmLexicon.Visibility = hasLexicon ? Visibility.Visible : Visibility.Collapsed;
            // Close any open popup/overlay when leaving the capability.
            if (!hasLexicon && VmLexiconPopup != null)
            {
                VmLexiconPopup.IsOpen = false;
                if (VmLexiconOverlay != null) VmLexiconOverlay.Visibility = Visibility.Collapsed;
            }

            // Slider label per tool
            if (hasSlider)
            {
                // The face_swap label can never appear, because face_swap is not in hasSlider;
                // only the first two labels are used.
                SliderLabel.Text = cap.Id switch
                {
                    "four_way_repeat" or "image_outpainting" => "扩展大小",
                    "fashion_with_print" => "印花大小",
                    "face_swap" => "头部大小",
                    _ => "强度",
                };
                // The slider restarts at 0.5 on every entry to a slider tool.
                CapSlider.Value = 0.5;
            }

            // Placeholder & title per tool
            PromptPlaceholder.Text = cap.PromptPlaceholder;
            if (RefImageCountText != null) RefImageCountText.Visibility = Visibility.Visible;
            if (cap.Id == "visual_merchandising")
            {
                PromptPlaceholder.Text = "挂杆类型：比如侧挂杆\n陈列视角：比如90°纯侧面展示衣服轮廓\n排列规则：重复排列\n门店风格：商务男装旗舰店\n光影氛围：自然光线";
            }
            else if (cap.Id == "studio_photography")
            {
                // The angle picker sits below; the prompt is an optional
                // background/light supplement
                PromptPlaceholder.Text = "拍摄视角在下方勾选，每个视角单独出 1 张图\n可选补充：背景颜色（比如纯白）、光影风格（比如柔和自然光）";
            }

            // 从[商品库]选择: supplement-image pickers read the goods library
            // on design-group tools only.

            bool showRefGoodsLib = cap.Id is "fashion_sketch" or "color_change" or "change_background"
                || cap.Id is "visual_merchandising" or "material_transfer";
            BtnRefImageGoodsLibrary.Visibility = showRefGoodsLib && designLib
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateVmRefCount();

            // change_pose: swap slot and label semantics
            if (cap.Id == "change_pose")
            {
                // This runs after the switch above and replaces its "商品图 *" text with an unstarred
                // label.
                Image1Label.Text = "商品图";
                PromptPlaceholder.Text = "可选补充描述，如：稍微低头、双脚并拢";
            }

            // Clear video files when entering video tools
            if (isVideo)
            {
                ClearVideoFiles();
            }

            // Video-only state reset: model back to default, duration options for cap.
            if (isVideo)
            {
                SelectByTag(VideoModelCombo, "standard");   // 标准 mode default
                RefreshVideoModelHint();
                RefreshVideoDurationOptions();
                // 图生视频拆解 flow: subject type and custom last frame only exist there.
                SubjectTypePanel.Visibility = cap.Id == "video_decompose"
                    ? Visibility.Visible : Visibility.Collapsed;
                CustomLastFramePanel.Visibility = cap.Id == "video_decompose"
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            // Audio target text visibility
            ConfigureAudioPanels(isAudio, cap);

            // 数字IP形象定制 custom panel
            CharacterPanel.Visibility = isCharacterCustomization ? Visibility.Visible : Visibility.Collapsed;
            if (isCharacterCustomization) InitCharacterPanel();

            RefreshCardSelection(cap);

            // Recommendation chips above the PromptBox
            RefreshRecommendationChips();

            // Reset music-specific panels when entering a music capability.
            if (cap.IsMusicCapability)
            {
                PromptBox.MaxLength = cap.Id == "music_cover" ? MusicCoverPromptMax : MusicPromptMax;
                MusicSampleRateCombo.SelectedIndex = 1;   //48kHz
                MusicBitrateCombo.SelectedIndex = 1;       // 320kbps
                MusicFormatCombo.SelectedIndex = 0;        // MP3
                MusicPcmHint.Visibility = Visibility.Collapsed;
            }

            // Load the history feed once if it is still empty.
            if (!_feedTeamSpace && !_design.HistoryLoading
                && (_design.HistoryItems?.Count ?? 0) == 0)
                RefreshFeedWithFilters();

            // A pending input image handed over for this capability is
            // loaded once now that the panels are configured.
            if (_design.PendingInputUrl != null)
            {
                string pending = _design.PendingInputUrl;
                _design.PendingInputUrl = null;
                LoadImageFromUrl(pending);
            }

            // Same handoff for pending extra parameters.
            if (_design.PendingExtraParams != null)
            {
                // The pending parameters are applied after all resets above; running this earlier
                // would let those resets overwrite the restored values.
                var extra = _design.PendingExtraParams;
                _design.PendingExtraParams = null;
                RestorePendingExtraParams(extra);
            }

            UpdateModelCount();
            // Re-seat the counters so a capability switch keeps them consistent.
            if (GarmentCountText != null) GarmentCountText.Text = $"{_styleGarments.Count}/{_styleMaxGarments}";
            if (PromptCountText != null) PromptCountText.Text = $"{PromptBox.Text.Length}/1000";
            // The visual-merchandising limit is shown as a fixed 15.
            if (VmGarmentCountText != null) VmGarmentCountText.Text = $"{_vmGarments.Count}/{VmMaxGarments}";
            // Order the input panels for the selected capability.
            ReorderInputPanels(vmGarments, cap.Id == "image_inpaint");
            UpdateEitherOrTip(cap);

            // Load this capability's template list async. Selection/values
            // are control state; reset them on capability switch.
            _selectedTemplateKey = "";
            _templateValues = new Dictionary<string, string>();
            _ = LoadDesignTemplatesAsync(cap.Id);

            RefreshSectionChrome();
        }

        // ═══════════════════════════════════════════════════════════════
        // Design templates — Released matrix
        // ═══════════════════════════════════════════════════════════════

        /// <summary>
        /// Templates only make sense for image-producing capabilities
        /// (video/music/audio carry extra inputs the template flow doesn't model).
        /// </summary>
        private static bool CapabilitySupportsTemplates(DesignCapability cap)
            => cap != null && !cap.IsVideoCapability && !cap.IsMusicCapability && !cap.IsAudioCapability;

        private DesignTemplatesState TemplateState(string capabilityId)
            => _templateStates.TryGetValue(capabilityId, out var s) ? s : DesignTemplatesState.Idle;

        private DesignTemplate CurrentTemplate => _selectedCap == null || string.IsNullOrEmpty(_selectedTemplateKey)
            ? null
            : TemplateState(_selectedCap.Id).Templates.FirstOrDefault(t => t.Key == _selectedTemplateKey);

        private bool HasTemplateSourceImage => _selectedCap != null && ResolveImage1Ready(_selectedCap);

        private string TemplateBlockReason => DesignTemplates.BlockReason(CurrentTemplate, _templateValues, HasTemplateSourceImage);

        /// <summary>
        /// Fetch and store one capability's Released template list. Already
        /// loaded states aren't refetched unless forced from the retry button.
        /// </summary>
        private async Task LoadDesignTemplatesAsync(string capabilityId, bool force = false)
        {
            // This checks _selectedCap, not capabilityId; a retry or a late call therefore follows
            // the currently selected tool.
            if (!CapabilitySupportsTemplates(_selectedCap))
            {
                RenderTemplatePanel();   // idle panel: unsupported capability
                return;
            }
            if (string.IsNullOrEmpty(capabilityId))
            {
                RenderTemplatePanel();
                return;
            }
            // Both Loaded and Failed states are cached. Failed is not Loaded, so a later visit
            // fetches again even without force.
            if (!force && TemplateState(capabilityId).Status == DesignTemplatesStatus.Loaded)
            {
                RenderTemplatePanel();   // cached from a prior visit
                return;
            }
            // A second request for a capability already in flight returns without rendering; the
            // first request updates the panel when it finishes.
            if (!_templateInflight.Add(capabilityId)) return;   // already fetching
            _templateStates[capabilityId] = DesignTemplatesState.Loading;
            RenderTemplatePanel();
            try
            {
                // A null result means the fetch failed; the failed state can be
                // retried from the panel.
                var templates = await _design.Api.FetchDesignTemplatesAsync(capabilityId);
                // An exception from the fetch propagates after the in-flight mark is removed,
                // which leaves the state at Loading.
                _templateStates[capabilityId] = templates == null
                    ? DesignTemplatesState.Failed("请稍后重试")
                    : DesignTemplatesState.Loaded(templates);
            }
            finally
            {
                _templateInflight.Remove(capabilityId);
            }
            // By the time this runs, the user may have switched capability; RenderTemplatePanel
            // presumably reads the current selection rather than capabilityId.
            RenderTemplatePanel();
            RefreshGenerateButton();
        }

        private void TemplateRetry_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCap != null) _ = LoadDesignTemplatesAsync(_selectedCap.Id, force: true);
        }

        /// <summary>
        /// Selecting the SAME template again un-selects; switching to another
        /// replaces the selection and value state; leaving the capability
        /// clears everything (SelectCapability). Selecting only auto-fills — no request.
        /// </summary>
        private void SelectDesignTemplate(DesignTemplate t)
        {
            // Templates not usable on this client are ignored completely, so they keep no
            // selection or value state.
            if (!t.IsUsableOnThisClient) return;   // disabled styling, no effect
            if (_selectedTemplateKey == t.Key)
            {
                _selectedTemplateKey = "";
                _templateValues = new Dictionary<string, string>();
            }
            else
            {
                _selectedTemplateKey = t.Key;
                // Switching templates replaces all values with the new template's defaults; edits
                // made under the previous template are discarded.
                _templateValues = DesignTemplates.InitialValues(t);
            }
            RenderTemplatePanel();
            RefreshGenerateButton();
        }

    }
}
