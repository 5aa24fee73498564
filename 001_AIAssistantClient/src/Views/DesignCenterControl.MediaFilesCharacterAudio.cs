/*
 * Handles the design center's media inputs: file pickers start background uploads whose URLs land
 * in shared fields, the character panel's combos and sliders are read back into a characterSpec
 * dictionary, and the audio-generation section collects its settings for the design service.
 * Uploads carry per-kind sequence numbers, so a clear or a newer pick makes a late result from an
 * older upload be ignored. Entering the audio section resets its settings and selections and
 * switches among three mutually exclusive input modes. On generate, only the active mode's inputs
 * are sent, along with a callback that repeats the same request. Most handlers end with
 * RefreshGenerateButton so the generate button follows upload and selection state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;

namespace AIAssistantClient.Views;

    /// <summary>
    /// 设计中心入口页。
    /// </summary>
    public partial class DesignCenterControl : UserControl
    {
        #region 视频/音频文件选择（UI部分）

        /// <summary>
        /// These counters mark the latest upload of each kind. Every pick increments them, and
        /// clears bump them too. A finishing upload writes its URL only while its captured number
        /// still equals the current value. Example: pick A gets seq 1 and pick B gets seq 2, so A's
        /// callback sees 1 != 2 and is discarded.
        /// </summary>
        private int _videoUploadSeq;
        private int _audioUploadSeq;

        /// <summary>
        /// Opens a modal dialog owned by the hosting window and limited to mp4 and mov. A cancelled
        /// dialog changes nothing.
        /// </summary>
        private void PickVideoFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "视频文件|*.mp4;*.mov",
                Title  = "选择视频文件"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                HandleVideoFilePicked(dlg.FileName);
        }

        private void PickAudioFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "音频文件|*.mp3;*.wav",
                Title  = "选择音频文件"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                HandleAudioFilePicked(dlg.FileName);
        }

        /// <summary>
        /// Drops the previous video URL before the new upload starts, so the old file's URL isn't
        /// kept while this one is in flight. It then shows the name and spinner and uploads on a
        /// thread-pool thread.
        /// </summary>
        private void HandleVideoFilePicked(string path)
        {
            _videoOSSUrl = null;
            VideoFileNameText.Text = Path.GetFileName(path);
            VideoFilePlaceholder.Visibility = Visibility.Collapsed;
            VideoFilePreviewZone.Visibility = Visibility.Visible;
            VideoUploadingPanel.Visibility  = Visibility.Visible;
            _isUploadingVideo = true;
            // Captured so the completion callback can tell whether it is still the latest video
            // upload.
            int seq = ++_videoUploadSeq;
            _ = Task.Run(async () =>
            {
                string? url = null;
                // If the upload throws, url stays null and the finally block still runs. On the UI
                // thread the callback returns early when a newer pick or a clear has changed the
                // counter. Otherwise it stores the URL (possibly null), clears the uploading flag,
                // hides the spinner and refreshes the generate button.
                try   { url = await _design.UploadLocalFilePublicAsync(path); }
                finally { Dispatcher.Invoke(() => { if (seq != _videoUploadSeq) return; _videoOSSUrl = url; _isUploadingVideo = false; VideoUploadingPanel.Visibility = Visibility.Collapsed; RefreshGenerateButton(); }); }
            });
        }

        private void HandleAudioFilePicked(string path)
        {
            // The counter is bumped before validation, so even a file rejected below invalidates
            // any upload still running for an earlier pick.
            int seq = ++_audioUploadSeq;
            // For a music capability, a file that ValidateMusicRefAudio rejects is not uploaded at
            // all. The early return skips the upload path below and leaves _isUploadingAudio
            // false.
            if (_selectedCap?.IsMusicCapability == true)
            {
                string? error = ValidateMusicRefAudio(path);
                if (error != null)
                {
                    // A rejected file drops the previous URL and shows the validation message in
                    // the file-name slot instead of a name.
                    _audioOSSUrl = null;
                    AudioFileNameText.Text          = error;
                    AudioFilePlaceholder.Visibility = Visibility.Collapsed;
                    AudioFilePreviewZone.Visibility = Visibility.Visible;
                    _isUploadingAudio               = false;
                    RefreshGenerateButton();
                    return;
                }
            }
            _audioOSSUrl = null;
            AudioFileNameText.Text          = Path.GetFileName(path);
            AudioFilePlaceholder.Visibility = Visibility.Collapsed;
            AudioFilePreviewZone.Visibility = Visibility.Visible;
            // The generate button is refreshed at once so it sees the uploading flag while the
            // upload runs.
            _isUploadingAudio               = true;
            RefreshGenerateButton();
            _ = Task.Run(async () =>
            {
                string? url = null;
                // Same completion rule as for video: a stale sequence number discards the result,
                // otherwise the URL is stored and the flag cleared on the UI thread.
                try   { url = await _design.UploadLocalFilePublicAsync(path); }
                finally { Dispatcher.Invoke(() => { if (seq != _audioUploadSeq) return; _audioOSSUrl = url; _isUploadingAudio = false; RefreshGenerateButton(); }); }
            });
        }

        /// <summary>
        /// Puts the video slot back to its placeholder and bumps the counter, so an upload still in
        /// flight can't restore its URL when it finishes.
        /// </summary>
        private void VideoFileClear_Click(object sender, RoutedEventArgs e)
        {
            _videoOSSUrl = null;
            VideoFilePlaceholder.Visibility = Visibility.Visible;
            VideoFilePreviewZone.Visibility = Visibility.Collapsed;
            VideoUploadingPanel.Visibility  = Visibility.Collapsed;
            _isUploadingVideo = false;
            _videoUploadSeq++;
        }

        /// <summary>
        /// Same reset for audio; bumping the counter voids a pending upload, and the button is
        /// refreshed because the URL and the uploading flag both changed.
        /// </summary>
        private void AudioFileClear_Click(object sender, RoutedEventArgs e)
        {
            _audioOSSUrl    = null;
            _audioUploadSeq++;
            _isUploadingAudio = false;
            AudioFilePlaceholder.Visibility = Visibility.Visible;
            AudioFilePreviewZone.Visibility = Visibility.Collapsed;
            RefreshGenerateButton();
        }

        /// <summary>
        /// Resets video, audio and custom last-frame state together and bumps both counters to void
        /// pending uploads. Each control is null-checked, so the method tolerates controls that are
        /// still null.
        /// </summary>
        private void ClearVideoFiles()
        {
            _videoOSSUrl           = null;
            _audioOSSUrl           = null;
            _customLastFrameOSSUrl = null;
            _customLastFrameSelected = false;
            _isUploadingVideo      = false;
            _isUploadingAudio      = false;
            _videoUploadSeq++;
            _audioUploadSeq++;
            if (VideoFilePlaceholder  != null) VideoFilePlaceholder.Visibility  = Visibility.Visible;
            if (VideoFilePreviewZone  != null) VideoFilePreviewZone.Visibility  = Visibility.Collapsed;
            if (VideoUploadingPanel   != null) VideoUploadingPanel.Visibility   = Visibility.Collapsed;
            if (AudioFilePlaceholder  != null) AudioFilePlaceholder.Visibility  = Visibility.Visible;
            if (AudioFilePreviewZone  != null) AudioFilePreviewZone.Visibility  = Visibility.Collapsed;
            if (CustomLastFramePlaceholder != null) CustomLastFramePlaceholder.Visibility = Visibility.Visible;
            if (CustomLastFrameSelected    != null) CustomLastFrameSelected.Visibility    = Visibility.Collapsed;
            if (CustomLastFrameLoading     != null) CustomLastFrameLoading.Visibility     = Visibility.Collapsed;
        }

        #endregion

        #region 角色设计面板（UI部分）

        // ==================== 角色设计面板 ====================

        /// <summary>读取某下拉选中项的 Tag（"不限"选项 Tag 为空串）。</summary>
        private static string CcComboTag(ComboBox? combo)
            => (combo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        /// <summary>
        /// Collapses the advanced section and clears _ccAdvancedUsed, so body measurements stay out
        /// of characterSpec until the user expands it again. It then rebuilds the regions for the
        /// current ethnicity and resets the sliders for the current gender.
        /// </summary>
        private void InitCharacterPanel()
        {
            _ccAdvancedUsed = false;
            if (CcAdvancedPanel    != null) CcAdvancedPanel.Visibility = Visibility.Collapsed;
            if (CcAdvancedChevron  != null) CcAdvancedChevron.Text = "\uE76C"; // ChevronDown
            RebuildCcRegionCombo();
            ApplyCcGenderDefaults();
        }

        /// <summary>按当前族裔重建国籍地区列表（Tag 为空=不指定）。</summary>
        private void RebuildCcRegionCombo()
        {
            if (CcRegionCombo == null) return;
            // An unknown or empty ethnicity tag falls back to the Asian region list.
            var source = CcComboTag(CcEthnicityCombo) switch
            {
                "asian"   => _ccRegionAsian,
                "black"   => _ccRegionBlack,
                "western" => _ccRegionWestern,
                "other"   => _ccRegionOther,
                _         => _ccRegionAsian
            };
            // The items are rebuilt from scratch and index 0 (empty tag) is selected. A region
            // chosen under another ethnicity is therefore dropped, and BuildCharacterSpec omits
            // region until a new one is picked.
            CcRegionCombo.Items.Clear();
            CcRegionCombo.Items.Add(new ComboBoxItem { Content = "不指定", Tag = "" });
            foreach (var (id, name) in source)
                CcRegionCombo.Items.Add(new ComboBoxItem { Content = name, Tag = id });
            CcRegionCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// 切换性别时，以该性别中段值重设四个专业维度的滑块。
        /// </summary>
        private void ApplyCcGenderDefaults()
        {
            // Any tag other than "male", including the empty "不限" tag, gets the female defaults.
            bool male = CcComboTag(CcGenderCombo) == "male";
            if (CcHeightSlider != null) CcHeightSlider.Value = male ? 175 : 170;
            if (CcBustSlider   != null) CcBustSlider.Value   = male ? 96  : 84;
            if (CcWaistSlider  != null) CcWaistSlider.Value  = male ? 76  : 64;
            if (CcHipSlider    != null) CcHipSlider.Value     = male ? 94  : 88;
        }

        private void CcGenderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Gender changes reset the sliders only while character_customization is the selected
            // capability; otherwise the event is ignored.
            if (_selectedCap?.Id != "character_customization") return;
            ApplyCcGenderDefaults();
        }

        private void CcEthnicityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_selectedCap?.Id != "character_customization") return;
            RebuildCcRegionCombo();
        }

        private void CcAdvancedToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle works from the panel's current visibility. _ccAdvancedUsed is only set
            // true here and is not cleared on collapse, so once expanded, the measurements stay in
            // characterSpec until InitCharacterPanel resets the flag.
            bool show = CcAdvancedPanel.Visibility != Visibility.Visible;
            CcAdvancedPanel.Visibility   = show ? Visibility.Visible : Visibility.Collapsed;
            CcAdvancedChevron.Text       = show ? "\uE70D" /*ChevronUp*/ : "\uE76C" /*ChevronDown*/;
            if (show) _ccAdvancedUsed    = true; // 展开后才参与 characterSpec
        }

        private void CcHeightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The value is truncated, not rounded, matching the (int) casts in BuildCharacterSpec;
            // for example 170.9 shows as 170 cm.
            if (CcHeightValue != null) CcHeightValue.Text = $"{(int)e.NewValue} cm";
        }

        private void CcBustSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CcBustValue != null) CcBustValue.Text = $"{(int)e.NewValue} cm";
        }

        private void CcWaistSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CcWaistValue != null) CcWaistValue.Text = $"{(int)e.NewValue} cm";
        }

        private void CcHipSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CcHipValue != null) CcHipValue.Text = $"{(int)e.NewValue} cm";
        }

        /// <summary>
        /// 组装 characterSpec：性别/年龄/族裔总是下发；地区仅在已选择时下发；
        /// 体型与四个专业维度仅在展开过"更多外貌细节"时下发。
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> BuildCharacterSpec()
        {
            // These three keys are always present, even when a "不限" choice makes their value an
            // empty string. Example: with region at "不指定" and the advanced panel never opened, the
            // result has exactly gender, ageStage and ethnicity.
            var spec = new System.Collections.Generic.Dictionary<string, object>
            {
                ["gender"]    = CcComboTag(CcGenderCombo),
                ["ageStage"]  = CcComboTag(CcAgeCombo),
                ["ethnicity"] = CcComboTag(CcEthnicityCombo)
            };
            string region = CcComboTag(CcRegionCombo);
            if (!string.IsNullOrEmpty(region)) spec["region"] = region;

            if (_ccAdvancedUsed)
            {
                string bodyType = CcComboTag(CcBodyTypeCombo);
                if (!string.IsNullOrEmpty(bodyType)) spec["bodyType"] = bodyType;
                // Measurements are sent once the advanced panel was opened even if no slider
                // moved, so the gender defaults (male 175/96/76/94 cm) go out as-is.
                spec["heightCm"] = (int)CcHeightSlider!.Value;
                spec["bustCm"]   = (int)CcBustSlider!.Value;
                spec["waistCm"]  = (int)CcWaistSlider!.Value;
                spec["hipCm"]    = (int)CcHipSlider!.Value;
            }
            return spec;
        }

        #endregion

        #region 音频生成（语音 / 音乐）（UI部分）

        // ==================== 音频生成（语音 / 音乐）====================

        /// <summary>
        /// 配置音频相关面板可见性：仅"音频生成"分区显示输入模式与音频设置面板。
        /// </summary>
        private void ConfigureAudioPanels(bool isAudio, DesignCapability cap)
        {
            // isAudio decides between entering and leaving the section. Leaving hides every input
            // panel, sets the prompt limit to MusicCoverLyricsMax, stops playback and returns
            // before any reset.
            AudioInputModePanel.Visibility = isAudio ? Visibility.Visible : Visibility.Collapsed;
            AudioSettingsPanel.Visibility  = isAudio ? Visibility.Visible : Visibility.Collapsed;
            if (!isAudio)
            {
                // 离开音频分区：隐藏输入面板并停止播放
                AudioVoicePanel.Visibility  = Visibility.Collapsed;
                AudioRefAudioPanel.Visibility = Visibility.Collapsed;
                AudioRefImagePanel.Visibility = Visibility.Collapsed;
                PromptBox.MaxLength = MusicCoverLyricsMax;
                StopAudioPlayer();
                return;
            }

            // 切入该分区时清空本地选择
            ClearAudioState();
            // Each entry starts in Voice mode with freshly cleared selections, so nothing chosen
            // on an earlier visit carries over.
            _audioInputMode = AudioInputKind.Voice;

            PromptSectionLabel.Text = "音频内容文本 *";

            PromptPanel.Visibility = Visibility.Visible;
            PromptBox.MaxLength = MusicPromptMax;
            // 音频分区隐藏 AI 优化按钮
            BtnOptimizePrompt.Visibility = Visibility.Collapsed;

            RebuildAudioLanguages();
            AudioFormatCombo.SelectedIndex     = 0; // wav
            AudioSampleRateCombo.SelectedIndex = 2; // 24000
            // Rate, loudness and pitch start at 0 and are sent unchanged by TriggerAudioGenerate
            // unless moved.
            AudioSpeechRateSlider.Value    = 0;
            AudioLoudnessRateSlider.Value  = 0;
            AudioPitchRateSlider.Value     = 0;
            ChkEnableSubtitle.IsChecked    = false;
            // ApplyAudioInputMode shows only the Voice panel. The rebuilds that follow redraw the
            // chip and reference lists from the just-cleared collections, so their empty states
            // appear.
            ApplyAudioInputMode();
            RebuildVoiceChips();
            RebuildAudioRefList();
        }

        /// <summary>语言下拉兜底，再异步刷新真实列表。</summary>
        private void RebuildAudioLanguages()
        {
            // The fallback list fills the combo at once, so it has entries before the fetch
            // completes. The fetched list replaces it only when it is non-empty.
            FillAudioLanguageCombo(AudioLanguageItem.Fallback);
            _ = Task.Run(async () =>
            {
                var list = await _design.FetchAudioLanguagesAsync();
                if (list.Count == 0) return;
                // The combo may only be touched on the UI thread, so the refill is marshalled
                // through the dispatcher.
                Application.Current.Dispatcher.Invoke(() => FillAudioLanguageCombo(list));
            });
        }

        /// <summary>填充语言下拉（优先保留当前选中，否则默认，再否则首项）。</summary>
        private void FillAudioLanguageCombo(IReadOnlyList<AudioLanguageItem> list)
        {
            // The selection priority is the previous code, then the first IsDefault item, then
            // index 0. For example, if "en" was selected and the new list contains it, it stays
            // selected even when another language is the default.
            string? prev = (AudioLanguageCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            AudioLanguageCombo.Items.Clear();
            ComboBoxItem? match = null, def = null;
            foreach (var l in list)
            {
                var item = new ComboBoxItem { Content = l.Name, Tag = l.Code };
                AudioLanguageCombo.Items.Add(item);
                if (l.Code == prev) match = item;
                if (l.IsDefault && def == null) def = item;
            }
            object? target = match ?? def;
            // An empty list leaves SelectedItem null, which TriggerAudioGenerate turns into "zh".
            if (target == null && AudioLanguageCombo.Items.Count > 0) target = AudioLanguageCombo.Items[0];
            AudioLanguageCombo.SelectedItem = target;
        }

        /// <summary>触发音频生成（语音 / 音乐）：收集参数后交给 DesignService.GenerateAudio。</summary>
        private void TriggerAudioGenerate()
        {
            if (_selectedCap == null) return;
            StopAudioPlayer();
            string prompt = (PromptBox.Text ?? "").Trim();

            // 按当前输入模式只下发对应参数（音色 / 参考音频 / 参考图片）
            List<string>? speakers = null;
            string? refImageUrl = null;
            List<string>? refAudioUrls = null;
            switch (_audioInputMode)
            {
                case AudioInputKind.Voice:
                    // Voice mode sends at most three speakers in selection order. The other two
                    // lists stay null, so the service receives only the active mode's inputs.
                    speakers = _selectedVoices.Select(v => v.Speaker).Take(3).ToList();
                    break;
                case AudioInputKind.RefAudio:
                    refAudioUrls = _audioRefs.Select(r => r.Url).Take(AudioMaxRefs).ToList();
                    break;
                case AudioInputKind.RefImage:
                    // An empty reference image URL is passed as null rather than as an empty
                    // string.
                    if (!string.IsNullOrEmpty(_audioRefImageUrl)) refImageUrl = _audioRefImageUrl;
                    break;
            }
            // Defaults apply when nothing is selected or a tag doesn't parse: wav, 24000 Hz and
            // zh. For example, a sample-rate tag of "abc" yields 24000.
            string format = (AudioFormatCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "wav";
            int sampleRate = int.TryParse((AudioSampleRateCombo.SelectedItem as ComboBoxItem)?.Tag as string,
                                          out var sr) ? sr : 24000;
            string language = (AudioLanguageCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "zh";
            // Every input is copied into locals now, so the regen callback replays the exact same
            // request even if the controls change later.
            var cap = _selectedCap;
            int speechRate   = (int)AudioSpeechRateSlider.Value;
            int loudnessRate = (int)AudioLoudnessRateSlider.Value;
            int pitchRate    = (int)AudioPitchRateSlider.Value;
            bool enableSubtitle = ChkEnableSubtitle.IsChecked == true;

            // regen is declared before it is assigned so the lambda can pass itself to
            // GenerateAudio as the retry action; each retry hands the same delegate on again.
            Action? regen = null;
            regen = () => _design.GenerateAudio(
                cap, prompt, speakers, refImageUrl, refAudioUrls, language, format, sampleRate,
                speechRate, loudnessRate, pitchRate, enableSubtitle, regen);
            _design.GenerateAudio(
                cap, prompt, speakers, refImageUrl, refAudioUrls, language, format, sampleRate,
                speechRate, loudnessRate, pitchRate, enableSubtitle, regen);
        }

        /// <summary>
        /// Clears voices, reference audios and the reference image, and puts the image slot back to
        /// its placeholder. The chip and reference lists are not redrawn here; ConfigureAudioPanels
        /// rebuilds them afterwards.
        /// </summary>
        private void ClearAudioState()
        {
            _selectedVoices.Clear();
            _audioRefs.Clear();
            _audioRefImageUrl         = null;
            _isUploadingAudioRef = false;
            if (AudioRefImagePlaceholder != null)
                AudioRefImagePlaceholder.Visibility = Visibility.Visible;
            if (AudioRefImagePreview != null)
                AudioRefImagePreview.Visibility = Visibility.Collapsed;
        }

        /// <summary>按当前模式切换各输入卡片选中状态与面板可见性（互斥）。</summary>
        private void ApplyAudioInputMode()
        {
            // The toggles and panels all derive from the one field, so exactly one card is checked
            // and one panel is visible.
            AudioModeVoice.IsChecked    = _audioInputMode == AudioInputKind.Voice;
            AudioModeRefAudio.IsChecked = _audioInputMode == AudioInputKind.RefAudio;
            AudioModeRefImage.IsChecked = _audioInputMode == AudioInputKind.RefImage;

            AudioVoicePanel.Visibility    = _audioInputMode == AudioInputKind.Voice    ? Visibility.Visible : Visibility.Collapsed;
            AudioRefAudioPanel.Visibility = _audioInputMode == AudioInputKind.RefAudio ? Visibility.Visible : Visibility.Collapsed;
            AudioRefImagePanel.Visibility = _audioInputMode == AudioInputKind.RefImage ? Visibility.Visible : Visibility.Collapsed;

            RefreshSectionChrome();
        }

        /// <summary>切换音频输入模式（三卡片单选互斥）。</summary>
        private void AudioInputMode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton tb) return;
            // A missing or unknown tag maps to Voice. ApplyAudioInputMode then overwrites the
            // clicked toggle's own checked state, so clicking the active card again leaves it
            // checked.
            _audioInputMode = (tb.Tag?.ToString()) switch
            {
                "RefAudio" => AudioInputKind.RefAudio,
                "RefImage" => AudioInputKind.RefImage,
                _          => AudioInputKind.Voice,
            };
            ApplyAudioInputMode();
            RefreshGenerateButton();
        }

        /// <summary>把 @音频N 插到音频内容文本光标处。</summary>
        private void InsertAudioToken(int n)
        {
            if (PromptBox == null) return;
            string token = $"@音频{n}";
            string text = PromptBox.Text ?? "";
            // The caret is clamped into the text, and afterwards moves past the inserted token.
            // Example: text "ab", caret 1 and n=2 give "a@音频2b" with the caret at 5.
            int idx = Math.Max(0, Math.Min(PromptBox.CaretIndex, text.Length));
            PromptBox.Text = text.Insert(idx, token);
            PromptBox.CaretIndex = idx + token.Length;
            PromptBox.Focus();
        }

        /// <summary>打开音色库选择（最多保留 3 个）。</summary>
        private void BtnPickVoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window receives the current selection, and only a confirmed dialog with a
                // non-null result replaces it, capped at three. Any exception is logged and not
                // rethrown.
                var win = new VoiceLibraryWindow(_design, _selectedVoices)
                {
                    Owner = Window.GetWindow(this)
                };
                if (win.ShowDialog() == true && win.SelectedVoices != null)
                {
                    _selectedVoices.Clear();
                    _selectedVoices.AddRange(win.SelectedVoices.Take(3));
                    RebuildVoiceChips();
                    RefreshGenerateButton();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Audio] 打开音色库失败: " + ex.Message);
            }
        }

        /// <summary>按 _selectedVoices 重建已选音色 token 列表；有选中显示列表、空态文案互斥。</summary>
        private void RebuildVoiceChips()
        {
            AudioVoiceChips.Children.Clear();
            bool has = _selectedVoices.Count > 0;
            AudioVoiceChips.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            AudioVoiceEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            // Chip numbers follow list order, so removing voice 1 renumbers the rest on rebuild.
            // An @音频N already typed into the prompt is left as it is.
            for (int i = 0; i < _selectedVoices.Count; i++)
            {
                int n = i + 1; // 1-based，对应 @音频N
                var v = _selectedVoices[i];
                AudioVoiceChips.Children.Add(BuildAudioTokenChip(n, v.Name, () =>
                {
                    // The voice is found by Speaker, then the chips are rebuilt so the numbers
                    // shift and the generate button can react to the smaller selection.
                    _selectedVoices.RemoveAt(_selectedVoices.FindIndex(x => x.Speaker == v.Speaker));
                    RebuildVoiceChips();
                    RefreshGenerateButton();
                }));
            }
        }

        /// <summary>紫色编号圆点 + 名称 + ✕ 的 @音频N token 胶囊（点击整体插入 @音频N）。</summary>
        private Border BuildAudioTokenChip(int n, string label, Action onRemove)
        {
            var purple = new SolidColorBrush(HexToColor("#AF52DE"));
            var chipBg = new SolidColorBrush(Color.FromArgb(31, 175, 82, 222)); // rgba(175,82,222,0.12)

            // 编号圆点（约 18dp，圆角 9）
            var numDot = new Border
            {
                Background = purple,
                CornerRadius = new CornerRadius(9),
                MinWidth = 18, Height = 18,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = n.ToString(), FontSize = 10,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 5, 0)
                }
            };

            var name = new TextBlock
            {
                Text = label, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 120, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Br("TextPrimaryBrush")
            };

            var remove = new Button
            {
                Content = "✕", Width = 16, Height = 16,
                FontSize = 8,
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Br("TextTertiaryBrush"),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            remove.Click += (_, _) => onRemove();

            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(numDot);
            inner.Children.Add(name);
            inner.Children.Add(remove);

            // The outer chip carries the tooltip and the click handler, so clicking the dot or the
            // name inserts this chip's @音频N.
            var chip = new Border
            {
                Background = chipBg,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 6, 6, 0),
                Cursor = Cursors.Hand,
                Child = inner,
                ToolTip = $"点击插入 @音频{n}"
            };
            // 点击整体插入 @音频N（点在 ✕ 按钮上时不插入）
            chip.MouseLeftButtonUp += (_, ev) =>
            {
                if (ev.OriginalSource is DependencyObject ds && FindAncestorButton(ds)) return;
                InsertAudioToken(n);
            };
            return chip;
        }

        /// <summary>
        /// Walks visual parents upward from d and returns true at the first Button, or false after
        /// passing the root.
        /// </summary>
        private static bool FindAncestorButton(DependencyObject d)
        {
            while (d != null)
            {
                if (d is Button) return true;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>添加参考音频（文件选择；最多 3 条）。</summary>
        private void BtnAddRefAudio_Click(object sender, RoutedEventArgs e)
        {
            // The cap is checked before the dialog opens, so no file is chosen once AudioMaxRefs
            // references exist.
            if (_audioRefs.Count >= AudioMaxRefs)
            {
                MessageBox.Show(Window.GetWindow(this), "参考音频最多 3 条。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "音频文件|*.mp3;*.wav;*.m4a;*.aac",
                Title  = "选择参考音频"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                HandleAudioRefPicked(dlg.FileName);
        }

        /// <summary>拖拽添加参考音频（单文件）。</summary>
        private void AudioRefAudio_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used. Drops without file data, or with an empty file
            // list, are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
            HandleAudioRefPicked(files[0]);
        }

        #endregion
    }
