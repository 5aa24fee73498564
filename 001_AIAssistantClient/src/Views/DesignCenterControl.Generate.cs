/*
 * Turns a click on the generate button into a request to the design service, with each capability
 * getting its own argument shape from the current UI state. That state includes the prompt, the
 * ratio and platform combos, quality, the count index, the loaded image bytes, garments,
 * accessories and sources. Video is handed to a background task, music builds a regenerate
 * callback that replays the same settings, and audio and product-detail go to their own helpers.
 * Design-service property changes are marshalled onto the dispatcher to refresh the canvas, the
 * history drawer or the output feed. For history changes, one-shot flags set on the service choose
 * between an append, a favorite-only refresh or a full rebuild, and this code resets those flags.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    // ══════════════════════════════════════════════════════════════════
    // 事件处理 — 生成
    // ══════════════════════════════════════════════════════════════════

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCap == null) return;
        // Video decomposition is blocked while IsGenerating is set, and every other capability
        // while IsSubmitting is set, so a second click during a pending request is silently
        // ignored.
        if (_selectedCap.Id == "video_decompose" ? _design.IsGenerating : _design.IsSubmitting)
        {
            return;
        }

        // Video is matched by group name rather than by id, and it is tested before music and
        // audio, so the order of these checks decides which path a capability takes.
        var isVideoGen = _selectedCap.GroupName == "视频生成";
        var isMusicGen = _selectedCap.IsMusicCapability;
        var isAudioGen = _selectedCap.IsAudioCapability;

        if (isVideoGen)
        {
            TriggerVideoGenerate();
            return;
        }
        if (isMusicGen)
        {
            var lyricsOn = ChkMusicLyricsEnabled.IsChecked == true;           // 歌词开关

            var cap = _selectedCap;
            var musicPrompt = PromptBox.Text.Trim();
            var isCoverTask = _selectedCap.Id == "music_cover";
            // A cover task is never instrumental. For other music, turning lyrics off means
            // instrumental. For example, music_cover with lyrics off gives isInstrumental false,
            // lyrics "" and no optimizer.
            var isInstrumental = !isCoverTask && !lyricsOn;                    // 翻唱忽略；关歌词=纯音乐
            var lyrics = lyricsOn ? MusicLyricsBox.Text : "";   // 关歌词不发歌词
            // The lyrics optimizer is requested only for a non-cover task with lyrics switched on
            // but a blank lyrics box.
            var lyricsOptimizer = !isCoverTask && lyricsOn && string.IsNullOrWhiteSpace(lyrics);
            // Every setting is read into a local here so the regenerate callback replays exactly
            // these values even if the UI changes afterwards; 24000, 64000 and "mp3" are the
            // fallbacks passed to the combo readers.
            var audioOss = _audioOSSUrl;
            var sampleRate = MusicSelectedInt(MusicSampleRateCombo, 24000);
            var bitrate = MusicSelectedInt(MusicBitrateCombo, 64000);
            var format = MusicSelectedTag(MusicFormatCombo, "mp3");

            // regen is declared as null first so the lambda can refer to itself. Each regeneration
            // passes the same delegate again, which keeps every later repeat on the captured
            // arguments.
            Action? regen = null;
            regen = () => _design.GenerateMusic(cap, musicPrompt, lyrics, isInstrumental, lyricsOptimizer,
                audioOss, sampleRate, bitrate, format, regen);

            _design.GenerateMusic(cap, musicPrompt, lyrics, isInstrumental, lyricsOptimizer,
                audioOss, sampleRate, bitrate, format, regen);
            return;
        }
        if (isAudioGen)
        {
            TriggerAudioGenerate();
            return;
        }

        // 图生图类能力
        if (_selectedCap.Id == "image_superres") // 超清放大：单图 + 档位（无比例/数量）
        {
            // Super-resolution sends an empty prompt and a count of 1, and it takes its quality
            // code from the superres tier rather than QualityValue.
            _design.Generate(_selectedCap, "", _image1Jpeg, null, null, CurrentSuperresTier(), 1);
            return;
        }
        if (_selectedCap.Id == "visual_merchandising") // 穿搭大片：多图（服饰 + 参考图）
        {
            var oparams = new Dictionary<string, object?>();
            // image_ratio is added only when the capability supports ratios and the selected combo
            // item carries a string Tag. The same guard repeats in every branch below.
            if (_selectedCap != null && SupportsRatio(_selectedCap)
                && RatioCombo.SelectedItem is ComboBoxItem ratioItem && ratioItem.Tag is string r) oparams["image_ratio"] = r;
            // The first garment becomes the primary image and the rest go as extras. With 3
            // garments, garment is item 0 and more holds items 1 and 2; with 1, more is null; with
            // 0, both are null.
            var garment = _vmGarments.Count > 0 ? _vmGarments[0] : null;
            var more = _vmGarments.Count > 1 ? _vmGarments.GetRange(1, _vmGarments.Count - 1) : null;
            // The count is _countIndex + 1, so combo index 0 requests one image.
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), garment, null, _referenceImageJpeg,
                QualityValue("1K"), _countIndex + 1, oparams, more);
            return;
        }
        if (_selectedCap.Id == "virtual_tryon") // 虚拟试穿：模特 + 服饰 + parameters{engine,image_ratio}
        {
            var oparams = new Dictionary<string, object?>
            {
                ["engine"] = ResolveEngineCode(),
            };
            if (SupportsRatio(_selectedCap)
                && RatioCombo.SelectedItem is ComboBoxItem ratioItem && ratioItem.Tag is string r) oparams["image_ratio"] = r;
            // Accessories are sent whether or not accessory mode is on. The type list is built in
            // the same order as the image list, so the two stay parallel by index.
            List<byte[]>? tryonAccessories = _accessories.Count > 0 ? _accessories.Select(a => a.Bytes).ToList() : null;
            List<string>? tryonAccessoryTypes = _accessories.Count > 0 ? _accessories.Select(a => MapAccessoryCategory(a.Category)).ToList() : null;

            // 非配饰模式下携带服饰（含类型）
            byte[]? tryonGarment = null;
            List<byte[]>? tryonMore = null;
            // In accessory mode, garments and style_categories are left out entirely, and only the
            // model image plus the accessories are submitted.
            if (!_tryonAccessoryMode)
            {
                // The category list spans all garments in the same order as primary-then-extras,
                // and a null category becomes an empty string so positions still line up.
                oparams["style_categories"] = _styleGarments.Select(g => g.Category ?? "").ToList();
                tryonGarment = _styleGarments.Count > 0 ? _styleGarments[0].Bytes : null;
                tryonMore = _styleGarments.Count > 1 ? _styleGarments.Skip(1).Select(g => g.Bytes).ToList() : null;
            }

            _design.Generate(_selectedCap, PromptBox.Text.Trim(), _image1Jpeg, tryonGarment, null,
                QualityValue("standard"), 1, oparams, tryonMore,
                accessoryImages: tryonAccessories, accessoryTypes: tryonAccessoryTypes);
            return;
        }
        if (_selectedCap.Id == "garment_extraction") // 服装拆解 — 支持多张服装拆解
        {
            var gparams = new Dictionary<string, object?>(){ ["style_categories"] = _styleGarments.Select(g => g.Category ?? "").ToList() };
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem gRatioItem && gRatioItem.Tag is string gRatio)
                gparams["image_ratio"] = gRatio;
            var gGarment = _styleGarments.Count > 0 ? _styleGarments[0].Bytes : null;
            var gMore = _styleGarments.Count > 1 ? _styleGarments.Skip(1).Select(g => g.Bytes).ToList() : null;
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), gGarment, null, null,
                QualityValue("standard"), 1, gparams, gMore);
            return;
        }
        if (_selectedCap.Id == "face_swap") // 人脸迁移：脸图 + 目标图 + parameters{swap_mode,engine}
        {
            // Without a face image and at least one target, nothing is sent and no message is
            // shown.
            if (_image1Jpeg == null || _sources.Count == 0) return; // 必有脸图 + 至少 1 张目标图
            var fsparams = new Dictionary<string, object?>()
            {
                ["swap_mode"] = _swapMode,
                ["engine"] = ResolveEngineCode(),
            };
            if (SupportsRatio(_selectedCap)
                && RatioCombo.SelectedItem is ComboBoxItem fsRatioItem && fsRatioItem.Tag is string fsRatio) fsparams["image_ratio"] = fsRatio;
            List<byte[]>? fsAccessories = _accessories.Count > 0 ? _accessories.Select(a => a.Bytes).ToList() : null;
            List<string>? fsAccessoryTypes = _accessories.Count > 0 ? _accessories.Select(a => MapAccessoryCategory(a.Category)).ToList() : null;
            // _sources is copied with ToList so the request keeps its own list even if the
            // collection changes later.
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), _image1Jpeg, null, null, QualityValue("standard"), 1,
                fsparams, _sources.ToList(), accessoryImages: fsAccessories, accessoryTypes: fsAccessoryTypes);
            return;
        }
        if (_selectedCap.Id == "product_detail_page")
        {
            SubmitProductDetail();
            return;
        }
        if (_selectedCap.Id == "listing_images") // 电商出图 — 平台 + 7 张图
        {
            var listParams = new Dictionary<string, object?>();
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem listRatioItem && listRatioItem.Tag is string listRatio)
                listParams["image_ratio"] = listRatio;
            if (PlatformCombo.SelectedItem is ComboBoxItem platItem && platItem.Tag is string plat)
                listParams["platform"] = plat;
            // ApplyTemplateExtra writes its keys into the same dictionary, after the ratio and
            // platform, so it can override them.
            ApplyTemplateExtra(listParams);

            var listGarment = _styleGarments.Count > 0 ? _styleGarments[0].Bytes : null;
            var listMore = _styleGarments.Count > 1 ? _styleGarments.Skip(1).Select(g => g.Bytes).ToList() : null;
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), listGarment, null, null,
                QualityValue("standard"), 7, listParams,
                garmentImages: listMore);
            return;
        }
        if (_selectedCap.Id == "studio_photography") // 商拍摄影 — 多角度选取 + 商品图
        {
            if (_image1Jpeg == null) return;
            var angles = MultiViewPicker.Angles;
            // With no angle picked, nothing is sent. Otherwise one result is requested per angle,
            // and the product image travels in the extra-image list rather than the primary slot.
            if (angles.Count == 0) return;
            var sparams = new Dictionary<string, object?>();
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem spRatioItem && spRatioItem.Tag is string spRatio)
                sparams["image_ratio"] = spRatio;
            sparams["angles"] = angles;
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), null, null, null,
                QualityValue("standard"), angles.Count, sparams,
                new List<byte[]> { _image1Jpeg });
            return;
        }
        if (_selectedCap.Id is "text_to_image" or "poster_design") // 文生图 / 海报设计 — 可带参考图
        {
            var ttiParams = new Dictionary<string, object?>();
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem ttiRatioItem && ttiRatioItem.Tag is string ttiRatio)
                ttiParams["image_ratio"] = ttiRatio;
            ApplyTemplateExtra(ttiParams);
            var ttiReference = _styleGarments.Count > 0 ? _styleGarments.Select(g => g.Bytes).ToList() : null;
            // Parameters are sent as null when empty, and every style garment is passed as a
            // reference image rather than as a garment.
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), null, null, null,
                QualityValue("standard"), _countIndex + 1, ttiParams.Count > 0 ? ttiParams : null, null,
                referenceImages: ttiReference);
            return;
        }
        if (_selectedCap.Id == "local_restyle") // 局部改款 — 原图 + 参考图，描述必填
        {
            // Local restyle needs either an original image or at least one reference, and it also
            // needs a non-blank prompt.
            if (_image1Jpeg == null && _styleGarments.Count == 0) return;
            if (string.IsNullOrWhiteSpace(PromptBox.Text)) return;
            var lrParams = new Dictionary<string, object?>();
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem lrRatioItem && lrRatioItem.Tag is string lrRatio)
                lrParams["image_ratio"] = lrRatio;
            var lrGarment = _image1Jpeg != null ? new List<byte[]> { _image1Jpeg } : null;
            var lrReference = _styleGarments.Count > 0 ? _styleGarments.Select(g => g.Bytes).ToList() : null;
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), null, null, null,
                QualityValue("standard"), _countIndex + 1, lrParams.Count > 0 ? lrParams : null, lrGarment, lrReference);
            return;
        }

        if (_selectedCap.Id == "accessory_design") // 配饰设计 — 原部件 + 参考图
        {
            if (_image1Jpeg == null) return;
            var adParams = new Dictionary<string, object?>();
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem adRatioItem && adRatioItem.Tag is string adRatio) adParams["image_ratio"] = adRatio;
            // Here the second image fills the reference slot, and the original part image goes in
            // the extra-image list.
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), null, null, _image2Jpeg, QualityValue("standard"),
                _countIndex + 1, adParams.Count > 0 ? adParams : null, new List<byte[]> { _image1Jpeg });
            return;
        }
        if (_selectedCap.Id == "character_customization") // 虚拟人 — parameters{stage:"portrait",character{...}}
        {
            var ccSpec = BuildCharacterSpec();
            // The spec built for this request is kept in _lastCharacterSpec so it stays available
            // after the call.
            _lastCharacterSpec = ccSpec;
            // parameters{stage:"portrait", character:{...}, [shot_type], [image_ratio]}
            var ccParams = new Dictionary<string, object?>
            {
                ["stage"] = "portrait",
                ["character"] = ccSpec,
            };
            var shot = CcComboTag(CcShotTypeCombo);
            // shot_type is included only when the combo yields a non-empty tag.
            if (!string.IsNullOrEmpty(shot)) ccParams["shot_type"] = shot;
            if (SupportsRatio(_selectedCap) && RatioCombo.SelectedItem is ComboBoxItem ccRatioItem && ccRatioItem.Tag is string ccRatio) ccParams["image_ratio"] = ccRatio;
            _design.Generate(_selectedCap, PromptBox.Text.Trim(), null, null, null, QualityValue("standard"), _countIndex + 1, ccParams);
            return;
        }

        // Capabilities not handled above fall through to this generic path, which reads the count
        // through ResolveGenerationCount instead of _countIndex.
        var qualityCode = QualityValue("standard");
        var count = ResolveGenerationCount(_selectedCap?.Id);
        // 构建 parameters
        var parameters = new Dictionary<string, object?>();

        // [图像比例] — 走 image_ratio
        if (_selectedCap != null && SupportsRatio(_selectedCap))
        {
            if (RatioCombo.SelectedItem is ComboBoxItem ratioItem && ratioItem.Tag is string ratioVal)
                parameters["image_ratio"] = ratioVal;
        }
        if (_selectedCap?.Id == "listing_images" && PlatformCombo.SelectedItem is ComboBoxItem platItem3 && platItem3.Tag is string plat3)
            parameters["platform"] = plat3;
        if (_selectedCap?.Id == "xiaohongshu_set" && SocialPlatformCombo.SelectedItem is ComboBoxItem socialItem && socialItem.Tag is string socialPlat)
            parameters["platform"] = socialPlat;
        if (_selectedCap?.Id == "change_pose" && PoseCombo.SelectedItem is ComboBoxItem poseItem && poseItem.Tag is string poseTag)
            parameters["pose"] = poseTag;
        if (_selectedCap?.Id == "image_outpainting" && FillModeCombo.SelectedItem is ComboBoxItem fillItem && fillItem.Tag is string fillTag)
            parameters["fill_mode"] = fillTag;
        if (_selectedCap?.Id == "smart_resize" && SizeCombo.SelectedItem is ComboBoxItem sizeItem && sizeItem.Tag is string sizeTag)
            parameters["size"] = sizeTag;

        // 扩展选件（随当前能力面板显示状态决定是否入参；UI 隐藏时不发，避免误传）
        if (ExtractionModePanel.Visibility == Visibility.Visible)
            parameters["extraction_mode"] = _extractionModeIndex == 0 ? "pattern" : "print";
        if (SmartCutoutPanel.Visibility == Visibility.Visible)
            parameters["smart_cutout"] = SmartCutoutCheck.IsChecked == true;
        if (SliderPanel.Visibility == Visibility.Visible)
            parameters["slider_value"] = CapSlider.Value;
        // This block runs after the slider and cutout entries, so for inpainting it overwrites
        // them with a fixed 0.8 strength and no cutout. The mask is left out when the export
        // returns null.
        if (InpaintMaskPanel.Visibility == Visibility.Visible)
        {
            var maskB64 = ExportMaskBase64();
            if (maskB64 != null) parameters["mask_base64"] = maskB64;
            parameters["slider_value"] = 0.8;        // 擦除固定强度
            parameters["smart_cutout"] = false;
        }
        if (CameraAnglePicker.Visibility == Visibility.Visible)
        {
            // A single camera angle is sent as a one-element array, so the angles key holds a list
            // as it does in the multi-angle path.
            parameters["angles"] = new[]
            {
                new Dictionary<string, object?>
                {
                    ["azimuth"] = CameraAnglePicker.Azimuth,
                    ["pitch"] = CameraAnglePicker.Pitch,
                    ["distance"] = CameraAnglePicker.Distance,
                }
            };
        }
        ApplyTemplateExtra(parameters);

        // 修色：用户未输入描述时，将选中的颜色自动合成 prompt
        var effectivePrompt = PromptBox.Text.Trim();
        // color_hex is not set anywhere in this method, so it can come only from
        // ApplyTemplateExtra. A prompt is synthesized from it only when the user left the prompt
        // blank.
        if (_selectedCap.Id == "color_change" && string.IsNullOrEmpty(effectivePrompt)
            && parameters.TryGetValue("color_hex", out var cv) && cv is string cHex)
            effectivePrompt = $"将服装配色改为 {cHex}";

        // The generic path passes both images and the reference image, and sends parameters as
        // null when nothing was collected.
        _design.Generate(_selectedCap, effectivePrompt, _image1Jpeg, _image2Jpeg, _referenceImageJpeg,
            qualityCode, count, parameters.Count > 0 ? parameters : null);
    }


    // ══════════════════════════════════════════════════════════════════
    // 视频生成触发
    // ══════════════════════════════════════════════════════════════════

    private void TriggerVideoGenerate()
    {
        if (_selectedCap == null) return;

        // All settings are read here on the UI thread, before any background work starts.
        var model = ResolveVideoModel();
        var duration = ResolveVideoDuration();
        var ratio = ResolveVideoRatio();
        var resolution = ResolveVideoResolution();
        var prompt = PromptBox.Text.Trim();

        // subjectType 映射到平台内部类型：0=character, 1=product, 2=scene
        string[] subjectMap = { "character", "product", "scene" };
        // Any index outside 0..2, including -1 for no selection, falls back to "character".
        var subjectType = SubjectTypeCombo.SelectedIndex is >= 0 and <= 2
            ? subjectMap[SubjectTypeCombo.SelectedIndex]
            : "character";

        // 捕获视频参考图副本（在调用线程上）
        List<byte[]>? videoRefSnapshot = _videoRefImages.Count > 0
            ? new List<byte[]>(_videoRefImages)
            : null;

        // The reference list and the capability are both snapshotted so the background task is
        // unaffected by later UI edits or a change of selection.
        var capSnap = _selectedCap; // 捕获当前能力快照
        // The task is started and discarded, so the click handler returns at once and the upload
        // runs off the UI thread.
        _ = Task.Run(() => ProcessVideoUpload(capSnap, videoRefSnapshot, subjectType, model, duration, ratio, resolution, prompt));
    }

    // ══════════════════════════════════════════════════════════════════
    // 监听服务状态变化 → 更新 UI
    // ══════════════════════════════════════════════════════════════════

    private void OnDesignServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each refresh is queued onto the dispatcher, so the UI work runs on the control's thread
        // whatever thread raised the event.
        if (e.PropertyName is nameof(DesignService.IsGenerating) or nameof(DesignService.IsSubmitting) or nameof(DesignService.PendingTasks) or nameof(DesignService.RecentFailures) or nameof(DesignService.ActiveTask) or nameof(DesignService.SelectedHistoryItem))
            Dispatcher.InvokeAsync(UpdateOutputCanvas);

        if (e.PropertyName == nameof(DesignService.LastAudioResult))
            Dispatcher.InvokeAsync(UpdateOutputCanvas);

        if (e.PropertyName == nameof(DesignService.HistoryItems))
        {
            // 收藏 / 取消收藏：仅刷新收藏计数与历史抽屉星标，不重建产出流
            var isFavUpdate = _design.IsFavUpdate;
            // Each flag is read and then cleared immediately, so a later HistoryItems change is
            // not mistaken for a favorite or append update.
            _design.IsFavUpdate = false;

            // 分页追加：只追加新卡片
            var wasAppendUpdate = _design.IsAppendUpdate;
            var appended = _design.AppendedCount;
            _design.IsAppendUpdate = false;

            // An incremental append is used only when the feed is visible and neither the
            // favorites nor the team-space filter is active. Otherwise the change falls through to
            // the favorite or full-refresh branch.
            if (wasAppendUpdate && !_feedFavoriteOnly && !_feedTeamSpace
                && OutputFeed.Visibility == Visibility.Visible)
            {
                // 增量追加：不重排已有卡片
                Dispatcher.InvokeAsync(() =>
                {
                    AppendFeedItems(appended);
                    UpdateFullHistory(); // 抽屉同步
                });
            }
            else if (isFavUpdate && !_feedFavoriteOnly)
            {
                // 收藏事件：避免重建整个产出流
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateFullHistory(); // 收藏分组标题计数 + 抽屉星标
                });
            }
            else
            {
                // 其他情况（首页刷新 / 删除等）：全量刷新
                Dispatcher.InvokeAsync(() =>
                {
                    // A full refresh rebuilds the history list, the drawer and the output canvas
                    // in this order on the dispatcher.
                    UpdateHistory();
                    UpdateFullHistory();  // 更新抽屉图片列表
                    UpdateOutputCanvas(); // 刷新单图输出或产出流
                });
            }
        }

        // Loading-state changes rebuild the feed only while it is visible, which updates the
        // loading indicator and the footer row.
        if (e.PropertyName == nameof(DesignService.HistoryLoading) || e.PropertyName == nameof(DesignService.HistoryLoadingMore) || e.PropertyName == nameof(DesignService.HistoryHasMore))
        {
            Dispatcher.InvokeAsync(() =>
            {
                // 刷新产出流（显示/隐藏加载指示器 + 更新底部行）
                if (OutputFeed.Visibility == Visibility.Visible)
                    BuildOutputFeed();
            });
        }

        if (e.PropertyName == nameof(DesignService.ShowingHistory))
        {
            Dispatcher.InvokeAsync(ApplyShowingHistory);
        }

        if (e.PropertyName == nameof(DesignService.AvailableCapabilities))
        {
            // 收到管理端动态创意类型 → 刷新能力清单
            Dispatcher.InvokeAsync(() =>
            {
                // The capability list is rebuilt using the stored _featureConfig whenever the
                // service publishes a new set of available capabilities.
                RebuildCapabilityList(_featureConfig);
            });
        }
    }
}
