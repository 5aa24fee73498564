namespace AIAssistantClient.Views;

/// <summary>设计中心的提示文案。</summary>
internal static class DesignCenterStrings
{
    /// <summary>
    /// User-facing prompt texts; changing a value changes what the design center shows.
    /// </summary>
    public const string ImageUploadFailed = "上传失败";
    public const string AudioRefAudioUploadFailed = "参考音频上传失败，请检查网络后重试";
    public const string Audio_AvatarUploadFailed = "参考图片上传失败，请检查网络后重试";
}
